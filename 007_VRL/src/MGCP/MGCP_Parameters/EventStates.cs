namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Wraps a SignalRequests parser, so E values follow the S splitting rules.
    /// </summary>
    class EventStates
    {
        public SignalRequests eventStatesSignalRequest;

        public EventStates(string paramLine)
        {
            eventStatesSignalRequest = new SignalRequests(paramLine);
        }
    }
}
