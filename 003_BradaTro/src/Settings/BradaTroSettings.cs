namespace BradaTro.Settings
{
    /// <summary>
    /// The logging switches and files LogUtils reads.
    /// </summary>
    public class BradaTroSettings
    {
        public bool useErrLog = true;
        public string ErrLog = string.Empty;
        public bool logevents = true;
        public string logPath = string.Empty;
    }
}
