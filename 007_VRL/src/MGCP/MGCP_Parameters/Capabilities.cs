namespace VRL.MGCP.MGCP_Parameters
{
    /// <summary>
    /// Has no members beyond a default constructor. A lines are not decoded into it.
    /// </summary>
    class Capabilities
    {
        public Capabilities()
        {
        }
    }
}
