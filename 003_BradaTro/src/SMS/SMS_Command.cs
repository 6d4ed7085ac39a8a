/*
 * A serializable queue command: the command name, plus a single Sms, a list of Sms and a reply
 * text.
 */
using System;
using System.Collections.Generic;

namespace BradaTro.SMS {
    [Serializable]
    public enum SMS_QueueCommandNames{ Add_2_Queue, GetQueue, Clear_Queue_SMS, GetSmsStats}
    [Serializable]
    public class SMS_Command{
        public SMS_QueueCommandNames command{ get; set; }
        public Sms sms{ get; set; }
        public List<Sms> smsList{ get; set; }
        public string replyText{ get; set; }
    }
}
