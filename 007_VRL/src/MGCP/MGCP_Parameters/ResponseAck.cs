using System;
using System.Collections.Generic;

namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Decodes a K line into a single acknowledgement value.
    /// </summary>
    class ResponseAck : MGCP_Parameter
    {
         public ResponseAck(string paramLine)
        {
            // Everything between the first and second ':' is kept, including the leading space.
            this.paramLine = paramLine.Split(':')[1];
        }

        /// <summary>
        /// The single entry has an empty name, so only the value is printed.
        /// </summary>
        public List<object> GetParameterValues()
        {
            ResponseAckParameter responseAckParameter = new ResponseAckParameter();
            responseAckParameter.paramName = string.Empty;
            responseAckParameter.paramValue = paramLine;
            paramValueList.Add(responseAckParameter);

            return paramValueList;
        }
      }

    class ResponseAckParameter
    {
        public string paramName;
        public string paramValue;
    }
}
