/*
 * Logoff reasons, numbered implicitly from FinishJob=0 through Other=4.
 */
using System.Data.SqlClient;
using System.Windows.Forms;

namespace BradaTro.Agent
{
    public enum Logoff_reasons
    {
        FinishJob,
        Break,
        Lunch,
        TechnicalPause,
        Other
    }
}
