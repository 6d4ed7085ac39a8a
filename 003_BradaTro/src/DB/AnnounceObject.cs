/*
 * Change notices; members after obj_row_added=1 implicitly become 2, 3 and 4.
 */
using BradaTro.FORMS;
using System.Windows.Forms;

namespace BradaTro.DB
{
    public enum AnnounceObject
    {
        _null = 0,
        obj_row_added = 1,
        obj_prop_row_added,
        obj_prop_updated,
        obj_row_updated,


    }
}
