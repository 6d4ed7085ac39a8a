/*
 * Status callback with an int code and a cause; Protocol values run 0–3.
 */
namespace BradaTro.PROTOCOL
{
    public delegate void ConnectionSatusChanged(int status,string cause);

    public enum Protocol{v1_0,v2_0,v2_1,v2_2}
}
