using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Decodes an X line into a single request identifier value.
    /// </summary>
    class Requestldentifier : MGCP_Parameter
    {
        public Requestldentifier(string paramLine)
        {
            // The text between the first and second ':' is kept with its leading space. "X: 1A"
            // gives " 1A".
            this.paramLine = paramLine.Split(':')[1];
        }

        /// <summary>
        /// The single entry has an empty name, so only the value is printed.
        /// </summary>
        public List<object> GetParameterValues()
        {
            RequestldentifierParameter requestldentifierParameter = new RequestldentifierParameter();
            requestldentifierParameter.paramName = string.Empty;
            requestldentifierParameter.paramValue = paramLine;
            paramValueList.Add(requestldentifierParameter);

            return paramValueList;
        }
    }

    class RequestldentifierParameter
    {
        public string paramName;
        public string paramValue;
    }
}
