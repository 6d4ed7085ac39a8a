/*
 * Column kinds, numbered in order from txt=0 through chbx=3.
 */
namespace BradaTro.Utilits
{
    public enum ColTypes
    {
        txt=0, cmb, btn, chbx
    }
}
