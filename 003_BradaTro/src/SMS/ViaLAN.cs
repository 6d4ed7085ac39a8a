/*
 * StartSending turns an Sms into two message forms. The first is a string with the command NewSMS
 * that wraps the text, phone and SmsID in message tags. The second is an XmlDocument from
 * xmlBuilder.SetupBaseDoc with root PROCESSING, built by AddNode calls passing COMMAND with
 * NEW_SMS, then SMSTEXT, PHONE and SMSNR.
 */
using System.IO.Ports;
using BradaTro.XmlUtils;
using System.Xml;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace BradaTro.SMS {
    public class ViaLAN{
        public void StartSending(Sms sms) {
            string[] message = { "<message><Command>NewSMS</Command>" +
                                                     "<SMSTEXT>" + sms.Text + "</SMSTEXT>" +
                                                     "<PHONE>" + sms.Phone + "</PHONE>" +
                                                     "<SMSNR>" + sms.SmsID.ToString() + "</SMSNR></message>" };
            XmlDocument doc = xmlBuilder.SetupBaseDoc("PROCESSING");
            xmlBuilder.AddNode(doc, "PROCESSING", null, null, null, "COMMAND", null, null, "NEW_SMS");
            xmlBuilder.AddNode(doc, "NEW_SMS", null, null, null, "SMSTEXT", null, null, sms.Text);
            xmlBuilder.AddNode(doc, "NEW_SMS", null, null, null, "PHONE", null, null, sms.Phone);
            xmlBuilder.AddNode(doc, "NEW_SMS", null, null, null, "SMSNR", null, null, sms.SmsID.ToString());
        }
    }
}
