using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Decodes a C line into a single call ID value.
    /// </summary>
    class CalllD : MGCP_Parameter
    {
        public CalllD(string paramLine)
        {
            // The value keeps its leading space and stops at a second ':'. "C: 4F2" gives " 4F2".
            this.paramLine = paramLine.Split(':')[1];
        }

        /// <summary>
        /// The single entry has an empty name, so only the value is printed. Each call appends
        /// another entry.
        /// </summary>
        public List<object> GetParameterValues()
        {
            CalllDParameter calllDParameter = new CalllDParameter();
            calllDParameter.paramName = string.Empty;
            calllDParameter.paramValue = paramLine;
            paramValueList.Add(calllDParameter);

            return paramValueList;
        }
    }

    class CalllDParameter
    {
        public string paramName;
        public string paramValue;
    }
}
