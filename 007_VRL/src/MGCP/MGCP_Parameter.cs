using System;
using System.Collections.Generic;
using VRL.MGCP.MGCP_Parameters;

namespace VRL.MGCP
{
    /// <summary>
    /// One parameter line of a message: its code, display name and decoded values. The typed
    /// parsers derive from it and fill paramValueList.
    /// </summary>
    class MGCP_Parameter
    {
        public string paramLine;
        public string paramName;
        public string paramHumanName;
        public List<object> paramValueList;
        /// <summary>
        /// The message that a C line writes its call ID into.
        /// </summary>
        private MGCP_Message mgcpMess;

        public MGCP_Parameter()
        {
            paramValueList = new List<object>();
        }

        /// <summary>
        /// Used for commands, so that a C line can update its owning message.
        /// </summary>
        public MGCP_Parameter(MGCP_Message mgcpMess)
        {
            paramValueList = new List<object>();
            this.mgcpMess = mgcpMess;
        }

        /// <summary>
        /// Parses a line such as "x: 1A" into this object and returns this. The code is the text
        /// before the first space, uppercased, with a trailing ':' and '\r' removed, so "x: 1A"
        /// gives "X". Exceptions from the typed parsers propagate to the caller's Parse, which then
        /// returns null.
        /// </summary>
        public MGCP_Parameter GetParameter(string parameterLine)
        {
            paramLine = parameterLine;
            paramName = parameterLine.Split(' ')[0].ToUpper().TrimEnd(':').TrimEnd('\r');
            // paramName must exactly match a key of the name table.
            paramHumanName = PacketProcessing.dic.paramNames[paramName];

            // Codes with no case here, or with an empty case, keep an empty value list. Only their
            // heading is printed.
            switch (paramName)
            {
                case "K":
                    {
                        ResponseAck responseAck = new ResponseAck(paramLine);
                        paramValueList = responseAck.GetParameterValues();
                    }
                    break;
                case "B":
                    {
                        // BearerInformation B
                    }
                    break;
                case "E":
                    {
                        EventStates eventStates =
                            new EventStates(paramLine);
                        // E values go through the same splitter as S values.
                        paramValueList = eventStates.eventStatesSignalRequest.GetParameterValues();
                    }
                    break;
                case "C":
                    {
                        // CallID
                        CalllD calllD =
                            new CalllD(paramLine);
                        paramValueList = calllD.GetParameterValues();
                        // The call ID keeps its leading space. fullCallID appends the endpoint,
                        // which must already be set from the first line. For example, "C: 4F2"
                        // with endpoint "aaln/1@gw" gives " 4F2aaln/1@gw".
                        mgcpMess.connectionID = ((CalllDParameter)paramValueList[0]).paramValue;
                        mgcpMess.fullCallID = mgcpMess.connectionID + mgcpMess.endPoint;
                    }
                    break;
                case "I":
                    {
                        // ConnectionIdentifier I
                        ConnectionID connectionId = new ConnectionID(paramLine);
                        paramValueList = connectionId.GetParameterValues();
                    }
                    break;
                case "N":
                    {
                        // Notified Entity N: / NotifiedEntity
                    }
                    break;
                case "X":
                    {
                        // RequestTransactionIdentifier/RequestIdentifier X
                        Requestldentifier requestIdentifier = new Requestldentifier(paramLine);
                        paramValueList = requestIdentifier.GetParameterValues();
                    }
                    break;
                case "L":
                    {
                        // LocalConnectionOptions L
                        LocalConnectionOptions lco = new LocalConnectionOptions(paramLine);
                        paramValueList = lco.GetParameterValues();
                    }
                    break;
                case "M":
                    {
                        // ConnectionMode M
                        ConnectionMode connectionMode = new ConnectionMode(paramLine);
                        paramValueList = connectionMode.GetParameterValues();
                    }
                    break;
                case "R":
                    {
                        // RequestedEvents R 
                    }
                    break;
                case "S":
                    {
                        // SignalRequests S
                        SignalRequests signalRequests = new SignalRequests(paramLine);
                        paramValueList = signalRequests.GetParameterValues();
                    }
                    break;
                case "D":
                    {
                        // DigitMap D
                    }
                    break;
                case "O":
                    {
                        // ObservedEvents  O
                        ObservedEvents observedEvents = new ObservedEvents(paramLine);
                        // O values are split like S values.
                        paramValueList = observedEvents.observedSignalRequest.GetParameterValues();
                    }
                    break;
                case "P":
                    {
                        // ConnectionParameters P
                    }
                    break;
                case "Z":
                    {
                        // SpecifiedEndPointID Z
                    }
                    break;
                case "F":
                    {
                        // RequestedInfo F
                    }
                    break;
                case "Q":
                    {
                        // QuarantineHandling Q
                    }
                    break;
                case "T":
                    {
                        // DetectEvents T
                    }
                    break;
                case "ES":
                    {
                        // EventStates ES
                    }
                    break;
                case "RM":
                    {
                        // RestartMethod RM
                    }
                    break;
                case "RC":
                    {
                        // RemoteConnection-descriptor RC
                    }
                    break;
                case "LC":
                    {
                        // LocalConnection-descriptor LC
                    }
                    break;
                case "RD":
                    {
                        // RestartDelay RD
                    }
                    break;
                case "I2":
                    {
                        // SecondConnectionId I2
                    }
                    break;
                case "Z2":
                    {
                        // SecondEndpointId Z2
                    }
                    break;
                case "A":
                    {
                        // Capabilities A
                    }
                    break;
            }

            return this;
        }
    }
}
