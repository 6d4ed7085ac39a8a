using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Decodes an M line into a single mode value.
    /// </summary>
    class ConnectionMode : MGCP_Parameter
    {
        public ConnectionMode(string paramLine)
        {
            // "M: sendrecv" gives " sendrecv", with the leading space kept.
            this.paramLine = paramLine.Split(':')[1];
        }

        /// <summary>
        /// The single entry has an empty name, so only the value is printed.
        /// </summary>
        public List<object> GetParameterValues()
        {
            ConnectionModeParameter connectionModeParameter = new ConnectionModeParameter();
            connectionModeParameter.paramName = string.Empty;
            connectionModeParameter.paramValue = paramLine;
            paramValueList.Add(connectionModeParameter);

            return paramValueList;
        }
    }

    class ConnectionModeParameter
    {
        public string paramName;
        public string paramValue;
    }
   
}
