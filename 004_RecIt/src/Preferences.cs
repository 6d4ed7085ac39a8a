namespace RecIt
{
    /// <summary>
    /// The Connect dialog's remembered choices, kept in preferences.pfs. lastServerPort is a
    /// property because the dialog's port box is data-bound to it.
    /// </summary>
    public class Preferences
    {
        public string lastServerPort { get; set; }
        public string lastServerIP { get; set; }
        public bool storeLastServerIp { get; set; }
    }
}
