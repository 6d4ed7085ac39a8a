using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    class ConnectionID : MGCP_Parameter
    {
        public ConnectionID(string paramLine)
        {
            // The text between the first and second ':' is kept with its leading space. "I: 3A"
            // gives " 3A".
            this.paramLine = paramLine.Split(':')[1];
        }

        /// <summary>
        /// The single entry has an empty name, so only the value is printed.
        /// </summary>
        public List<object> GetParameterValues()
        {
            ConnectionIDParameter connectionIDParameter = new ConnectionIDParameter();
            connectionIDParameter.paramName = string.Empty;
            connectionIDParameter.paramValue = paramLine;
            paramValueList.Add(connectionIDParameter);

            return paramValueList;
        }
    }

    class ConnectionIDParameter
    {
        public string paramName;
        public string paramValue;
    }

    /// <summary>
    /// Parses the same way as ConnectionID and yields the same ConnectionIDParameter type, so its
    /// values print through the ConnectionIDParameter branch.
    /// </summary>
    class SecondConnectionID : MGCP_Parameter
    {
        public SecondConnectionID(string paramLine)
        {
            this.paramLine = paramLine.Split(':')[1];
        }

        public List<object> GetParameterValues()
        {
            ConnectionIDParameter connectionIDParameter = new ConnectionIDParameter();
            connectionIDParameter.paramName = string.Empty;
            connectionIDParameter.paramValue = paramLine;
            paramValueList.Add(connectionIDParameter);

            return paramValueList;
        }
    }
}
