/*
 * Declares delegate signatures and a playback-state enum for the RecIt namespaces; nothing here
 * has logic, only the shapes that handlers must match.
 */
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using System.ServiceProcess;
using CommonDataAndTypes;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace RecIt
{
    public delegate void ConnectionCompleted();

    public delegate void ErrorNotification(MainForm mf, string errorNotidication);
    public delegate void RestartNotification(MainForm mf, string restartNotification);
    public delegate void MainFormLoaded();
    public delegate void RestartReadyNotification(string cause);

    public delegate void UpdateActivationForm(string actState, string activationResult, bool activated);
    /// <summary>
    /// With no explicit values, disabled is 0 and so is the default, followed by enabled 1, playing
    /// 2 and stopped 3.
    /// </summary>
    public enum PlayStates { disabled, enabled, playing, stopped }

} // namespace RecIt 

namespace RecIt.NetworkBrowser
{
    public delegate void LinkCompletedHandler();
}
