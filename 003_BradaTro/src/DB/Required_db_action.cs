/*
 * Database action codes, each explicitly numbered; default(Required_db_action) is _null=0.
 */
using System.Data.SqlClient;
using System.Data.SQLite;

namespace BradaTro.DB
{
    public enum Required_db_action
    {
        _null = 0,
        insert_db=1,       update_db=2,
        delete_rec_from_db=3,
        select_query=4,
        insert_db_external=5,
        update_db_no_grid = 6,
        refresh_dt = 7,
        refresh_ds=8,
        init_ds=9,
        init_dt=10,
        getLastId=11,
        update_if_fails = 12, //Try to update. If 0 rows updated, then insert 
        update_accept_dt = 13,
        lastDate = 14,
        /// <summary>
        /// Codes jump from 14 to 20 here and later to 99, so a member's value can't be worked out
        /// from its position in the list.
        /// </summary>
        property_inserted=20,
        property_updated = 21,
        objective_updated = 22,
        convertDateTimes = 99,
    }
}
