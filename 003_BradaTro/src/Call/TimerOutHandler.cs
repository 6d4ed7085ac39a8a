/*
 * Timeout callback signature that receives the int CallStNr.
 */
using System.Data.SqlClient;
using System.Data.SQLite;

namespace BradaTro.Call
{
    public delegate void TimerOutHandler(int CallStNr);
}
