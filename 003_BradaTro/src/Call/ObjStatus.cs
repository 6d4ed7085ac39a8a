/*
 * Call object states with explicit codes; default(ObjStatus) is _null=0, and no member uses 2.
 */
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BradaTro.Call
{
    public enum ObjStatus
    {
        _null = 0,
        NewCall = 1,
        Reassigned = 3, //Assigned to another agent
        Comment_edited = 4, // Updated
        Objective_updated = 5,// Updated
        ClosedNotSaved = 6,
        SavedStillTalking = 7,
        SavedAfterTalking = 8,
        ClosedNotSavedStillTalking=9

    }
}
