/*
 * Numbered SMS commands and states; codes 1–8 form one run, and 20–22 form a separate group.
 */
using System;

namespace BradaTro.SMS
{
    [Serializable]
    public enum SMS_CommandNames
    {
        _null = 0,
        sendSingleSMS = 1,      
        sendList = 2,
        updateList = 3,
        checkGateways = 4, 
        checkMessStatus = 5, 
        stopList = 6,
        deleteList = 7,
        error = 8,
        receiveSMS = 20,
        inProgress = 21,
        sent = 22,


    }
}
