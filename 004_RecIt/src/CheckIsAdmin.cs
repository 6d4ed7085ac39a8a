using System.Security.Principal;

namespace RecIt
{
    /// <summary>
    /// Whether the user running the program is an administrator of this machine.
    /// </summary>
    public static class CheckIsAdmin
    {
        public static bool IsUserAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
