namespace BradaTro.Settings
{
    /// <summary>
    /// The 16 licence options in Ltypes' order, to be filled from a received activation state.
    /// </summary>
    public class LicOptions
    {
        public Options[] optionsArray = Ltypes.SetUpOptionsArray();
    }
}
