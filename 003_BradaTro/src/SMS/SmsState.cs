using System;

namespace BradaTro.SMS
{
    /// <summary>
    /// Serializable, so the numbers here must stay stable for stored or exchanged records.
    /// </summary>
    [Serializable]
    public enum SmsState
    {
        // Operator Accepted
        idle=0,
        /// <summary>
        /// Values 1 to 7 cover the send path and 8 to 9 the receive path.
        /// </summary>
        accepted=1,// Operator has accepted
        notAcceptedByGateway=2, //Operator has not accepted
        pending=3, //Call has put it in pending
        sent=4,//Call has sent message
        delivered=5, //Operator has delivered
        deliveredToUser=6,
        sendError=7, // Provoked by directly gateway or other reason
        received=8, //Call has received message
        recvError = 9,
        //Confirm state
        confirmed=10,
        /// <summary>
        /// expired and failed follow confirmed as end states of the confirmation stage.
        /// </summary>
        expired=11,
        failed=12
    }
}
