/*
 * Represents one SMS message: its target and text, options for waiting and repeating, delivery and
 * confirmation flags with their timestamps, and the gateway used. It is marked Serializable and
 * travels inside SMS_Command.
 */
using System;

namespace BradaTro.SMS {
    [Serializable]
    public class Sms {
        public string Phone{ get; set; }
        public string Text{ get; set; }
        public int Priority{ get; set; }
        public int WaitForConfirm{ get; set; }
        public bool Finalized { get; set; }
        public string[] ChoiseLine{ get; set; }
        public string[] ChoiseReplyCode{ get; set; }
        public int MaxRepeatAttempts{ get; set; }
        public int RepeatInterval{ get; set; }
        public int WaitForDelivery{ get; set; }
        public int WaitForDeliveryToUser{ get; set; }
        public Guid SmsID{ get; set; }
        public long dbID { get; set; }
        public SmsState SmsCurrentState{ get; set; }
        public DateTime StartTime { get; set; }
        public DateTime SentTime{ get; set; }
        public DateTime DeliveredToProviderTime{ get; set; }
        public DateTime DeliveredToUserTime{ get; set; }
        public DateTime ConfirmationTime{ get; set; }
        public DateTime LastRepeatTime { get; set; }
        public TimeSpan TimeToExpire { get; set; }
        public string SmsReplyCode{ get; set; }
        public string SelectedReplyCode { get; set; }
        public Guid UsedGatewayID { get; set; }
        public string UsedGatewayModel { get; set; }
        public bool DeliveredToProvider { get; set; }
        public bool DeliveredToUser { get; set; }
        public bool Confirmed{ get; set; }
        public int Parts { get; set; }
        public int RepeatAttempts{ get; set; }
        public int FileLineNumber { get; set; }
        /// <summary>
        /// The waits start at -1, which FromFileToSmsList keeps when a CSV row gives no parsable
        /// wait. Both repeat counters start at 1 and SmsReplyCode starts empty rather than null.
        /// FileLineNumber stays -1 until FromFileToSmsList sets it.
        /// </summary>
        public Sms() {
            SmsReplyCode = string.Empty;
            TimeToExpire = new TimeSpan(0,0,0,0);
            DeliveredToProvider = false;
            DeliveredToUser = false;
            Confirmed = false;
            Finalized = false;
            Priority = 0;
            WaitForConfirm = -1;
            WaitForDeliveryToUser = -1;
            WaitForDelivery = -1;
            RepeatAttempts = 1;
            MaxRepeatAttempts = 1;
            FileLineNumber = -1;
        }
        /// <summary>
        /// Appends one 'line:code' pair and a CRLF to Text for each choice, only when both arrays
        /// exist, are non-empty and have equal length. Lines Yes and No with codes a1 and b2 add
        /// 'Yes:a1' and 'No:b2' as two lines. Each call appends again.
        /// </summary>
        public void SetupChoises() {
            if(ChoiseLine != null && ChoiseLine.Length != 0 && ChoiseReplyCode != null && ChoiseReplyCode.Length == ChoiseLine.Length) {
                for(int i = 0; i < ChoiseLine.Length; i++) {
                    Text += ChoiseLine[i] + ":" + ChoiseReplyCode[i] + "\r\n";
                }
            }//end if
        }
    }
}
