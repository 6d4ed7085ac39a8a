namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Has no members beyond a default constructor and holds no parsed data.
    /// </summary>
    class RequestedEvents
    {
        public RequestedEvents()
        {
        }
    }
}
