/*
 * USB event kinds; dettached follows inserted=2, so it equals 3.
 */
namespace BradaTro.Enviroment.USB
{
    public enum USB_EventType
    {
        inserted = 2, dettached
    }
}
