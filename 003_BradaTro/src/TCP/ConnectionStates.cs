using System.Linq;

namespace BradaTro.TCP
{
    // Connection states expected by clients & server
    public enum ConnectionStates
    {
        /// <summary>
        /// connectionAccepted is 0, so a default ConnectionStates reads as accepted, not as an
        /// error.
        /// </summary>
        connectionAccepted =0,
        connected=1,
        // Disconnected from server or whatever
        disconnected=2,
        reconnecting=3,
        // If server has told to disconnect
        closedByServer = 4,
        // Server has disconnect the socket
        serverClosed = 5,
        unspecifiedError = 6,
        specifiedError = 7,
        /// <summary>
        /// connectedButNotReady means the socket is up but not yet usable.
        /// </summary>
        connectedButNotReady=8,
        // Login errors
        userNotFound=9,userAlreadyLoggedIn=10,wrongPsw=11,pending=12,loggedIn=13,closed=14


    }
    
}
