namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Wraps a SignalRequests parser, so O values follow the S splitting rules.
    /// </summary>
    class ObservedEvents
    {
        public SignalRequests observedSignalRequest;

        public ObservedEvents(string paramLine)
        {
            observedSignalRequest = new SignalRequests(paramLine);
        }
    }
}
