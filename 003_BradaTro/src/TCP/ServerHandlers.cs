/*
 * Server-side event callback types; each receives a ConnectionInfo except UserDeadHandler, which
 * gets a RegisteredUser.
 */
using System.Net.Sockets;

namespace BradaTro.TCP
{
        public delegate void ServerConnectiontAcceptedHandler(
                    ConnectionInfo connection,
                    string rvdMess, string errorMess, bool error);
        /// <summary>
        /// This has the same parameters as ServerConnectiontAcceptedHandler but is a separate type,
        /// so one method fits both, yet an instance of one can't be assigned to the other.
        /// </summary>
        public delegate void ServerClientAcceptedHandler(
                    ConnectionInfo connection,
                    string rvdMess, string errorMess, bool error);
        public delegate void ServerMessReceivedHandler(ConnectionInfo connection, string rvdMess,string errorMess,bool error);
        /// <summary>
        /// errCode is object, so a handler must test or cast its type before using it.
        /// </summary>
        public delegate void ServerExceptionHandler(ConnectionInfo connection,string errorMess, object errCode);
        public delegate void ServerConnectioClosedHandler(ConnectionInfo connection, string cause);
        public delegate void ServerNotificationHandler(ConnectionInfo connection, string rvdMess, string errorMess, bool error);
        public delegate void UserDeadHandler(RegisteredUser deadUser);
        public delegate void cbLoginTimerExpired(ConnectionInfo Connection);
   
}
