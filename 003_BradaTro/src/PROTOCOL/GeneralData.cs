namespace BradaTro.PROTOCOL
{
    /// <summary>
    /// The agent's start or stop information handed to a StartStopJobHandler.
    /// </summary>
    public class GeneralData
    {
    }
}
