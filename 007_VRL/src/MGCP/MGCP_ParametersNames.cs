using System.Collections.Generic;

namespace VRL.MGCP
{
    /// <summary>
    /// Maps parameter codes to the display names used in headings such as "CalllD (C):". Keys are
    /// case-sensitive, and Add throws on a duplicate key, so each code may appear only once.
    /// </summary>
    public class MGCP_ParametersNames
    {
        public Dictionary<string, string> paramNames;

        public MGCP_ParametersNames()
        {
            paramNames = new Dictionary<string, string>();

            paramNames.Add("K", "ResponseAck");
            paramNames.Add("B", "Bearerlnformation");
            paramNames.Add("E", "ReasonCode");
            paramNames.Add("C", "CalllD");
            paramNames.Add("I", "ConnectionID");
            paramNames.Add("N", "Notified");
            paramNames.Add("X", "Requestldentifier");
            paramNames.Add("L", "LocalConnectionOptions");
            paramNames.Add("M", "ConnectionMode");
            paramNames.Add("R", "RequestedEvents");
            paramNames.Add("S", "SignalRequests");
            paramNames.Add("D", "DigitMap");
            paramNames.Add("O", "ObservedEvents");
            paramNames.Add("P", "ConnectionParameters");
            paramNames.Add("Z", "SpecifiedEndPointID");
            paramNames.Add("F", "Requestedlnfo");
            paramNames.Add("Q", "QuarantineHandling");
            paramNames.Add("T", "DetectEvents");
            paramNames.Add("ES", "EventStates");
            paramNames.Add("RM", "RestartMethod");
            paramNames.Add("RD", "RestartDelay");
            paramNames.Add("A", "Capabilities");
            paramNames.Add("I2", "SecondConnectionId");
            paramNames.Add("Z2", "SecondEndpointId");
            paramNames.Add("RC", "RemoteConnection-descriptor");
            paramNames.Add("LC", "LocalConnection-descriptor");

            // One-letter lowercase keys are distinct from the uppercase codes above because the
            // comparison is case-sensitive; all of them map to "Capabilities".
            paramNames.Add("s", "Capabilities");
            paramNames.Add("v", "Capabilities");
            paramNames.Add("m", "Capabilities");
            paramNames.Add("t", "Capabilities");
            paramNames.Add("a", "Capabilities");
            paramNames.Add("o", "Capabilities");
            paramNames.Add("c", "Capabilities");
            paramNames.Add("n", "Capabilities");
        }
    }
}
