using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LumiSoft.Net.SDP;

namespace VRL.MGCP
{
    class MGCP_HeaderField
    {
        public string fieldName;
        public string fieldValue;

        public MGCP_HeaderField(string name, string value)
        {
        }
    }

    /// <summary>
    /// Base for commands and responses: first-line fields, the parsed parameter list and a text
    /// description. commandLine, version, sdp and responseString are static, so every instance
    /// shares them and they hold whatever the latest parse stored.
    /// </summary>
    class MGCP_Message
    {
        public static string commandLine;
        public static string version;
        public List<MGCP_Parameter> messParameterList;
        public static LumiSoft.Net.SDP.SDP_Message sdp;
        public string mgcpVerb;
        public string endPoint;
        public string connectionID;
        public string tempTransactionID;
        public string fullCallID;
        public int responseCode;
        public static string responseString;
        public string transactionID;
        public string messDescription;
        public MGCP_Parameters.ResponseAckParameter responseAck;

        public MGCP_Message()
        {
            // -1 stands for "no response code"; MGCP_Command.Parse leaves it at this value.
            responseCode = -1;
            messParameterList = new List<MGCP_Parameter>();
        }

        /// <summary>
        /// Appends one heading per parameter and one line per decoded value to sb, then returns the
        /// whole builder text, including anything sb held before. Commands are written flush left;
        /// responses get one extra tab on every line so they nest under their command.
        /// </summary>
        public string ParametersToString(StringBuilder sb, bool command)
        {
            string tab = command ? "" : "\t";
            foreach (MGCP_Parameter parameter in messParameterList)
            {
                sb.Append(tab + parameter.paramHumanName + " (" + parameter.paramName + "):");

                // S and L values each go on their own indented line, so the heading line ends
                // here. Other values follow on the heading line.
                if (parameter.paramName == "S" || parameter.paramName == "L")
                     sb.AppendLine();
  
                foreach (object paramObj in parameter.paramValueList)
                {
                    if (paramObj is MGCP_Parameters.SignalRequestParameter)
                    {
                        MGCP_Parameters.SignalRequestParameter signalRequestParameter = (MGCP_Parameters.SignalRequestParameter)paramObj;
                        sb.AppendLine("\t" + tab + signalRequestParameter.paramName + ": " + signalRequestParameter.paramValue);
                    }

                    if (paramObj is MGCP_Parameters.RequestldentifierParameter)
                    {
                        MGCP_Parameters.RequestldentifierParameter requestldentifierParameter = (MGCP_Parameters.RequestldentifierParameter)paramObj;
                        sb.Append(tab + (string.IsNullOrEmpty(requestldentifierParameter.paramName) ? "" : requestldentifierParameter.paramName + ": ") +
                                  requestldentifierParameter.paramValue + "\r\n");
                    }

                    if(paramObj is MGCP_Parameters.ResponseAckParameter)
                    {
                        MGCP_Parameters.ResponseAckParameter responseAckParameter = (MGCP_Parameters.ResponseAckParameter)paramObj;
                        sb.Append(tab + (string.IsNullOrEmpty(responseAckParameter.paramName) ? "" : responseAckParameter.paramName + ": ") +
                                  responseAckParameter.paramValue + "\r\n");

                        // If several K values occur, the last one seen is kept.
                        responseAck = responseAckParameter;
                    }

                    if (paramObj is MGCP_Parameters.ConnectionModeParameter)
                    {
                        MGCP_Parameters.ConnectionModeParameter connectionModeParameter = (MGCP_Parameters.ConnectionModeParameter)paramObj;
                        sb.Append(tab + (string.IsNullOrEmpty(connectionModeParameter.paramName) ? "" : connectionModeParameter.paramName + ": ") +
                                  connectionModeParameter.paramValue + "\r\n");
                    }

                    if (paramObj is MGCP_Parameters.CalllDParameter)
                    {
                        MGCP_Parameters.CalllDParameter calllDParameter = (MGCP_Parameters.CalllDParameter)paramObj;
                        sb.Append(tab + (string.IsNullOrEmpty(calllDParameter.paramName) ? "" : calllDParameter.paramName + ": ") +
                                  calllDParameter.paramValue + "\r\n");
                    }

                    if (paramObj is MGCP_Parameters.ConnectionIDParameter)
                    {
                        MGCP_Parameters.ConnectionIDParameter connectionIDParameter = (MGCP_Parameters.ConnectionIDParameter)paramObj;
                        sb.Append(tab + (string.IsNullOrEmpty(connectionIDParameter.paramName) ? "" : connectionIDParameter.paramName + ": ") +
                                  connectionIDParameter.paramValue + "\r\n");
                    }

                    if (paramObj is MGCP_Parameters.LCO_Parameter)
                    {
                        MGCP_Parameters.LCO_Parameter signalRequestParameter = (MGCP_Parameters.LCO_Parameter)paramObj;
                        sb.AppendLine("\t" + tab + signalRequestParameter.paramName + ": " +
                                      signalRequestParameter.paramValue);
                    }
                }
            }

            // Because sdp is static, this prints the session description from the latest Parse of
            // any message. Each line break is followed by tab so the block lines up with the
            // parameters.
            if (sdp != null)
                sb.AppendLine("\r\n" + tab + "Session Description:").Append(tab + sdp.ToStringData().Replace("\r\n", "\r\n" + tab));

            return sb.ToString();
        }
    }
}
