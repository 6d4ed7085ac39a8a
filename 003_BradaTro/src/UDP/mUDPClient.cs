namespace BradaTro.UDP
{
    /// <summary>
    /// The UDP forwarder of a registered user: the TCP console's UDP_Sender under the name the
    /// user registry gives it.
    /// </summary>
    public class mUDPClient : BradaTro.TCP.TcpConsole.UDP_Sender
    {
    }
}
