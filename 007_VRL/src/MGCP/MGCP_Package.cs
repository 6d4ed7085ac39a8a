namespace VRL.MGCP
{
    /// <summary>
    /// Has no members beyond a default constructor and holds no state.
    /// </summary>
    class MGCP_Package
    {
        public MGCP_Package()
        {
        }
    }
}
