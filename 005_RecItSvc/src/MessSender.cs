/*
 * Builds flat XML messages and sends them either through the core's TCP server or through a
 * short-lived local client on its own thread. MakeDoc creates a message root and adds one child
 * element per name and value pair, with optional attributes, and both send paths rely on it. Send
 * errors are logged with the router's settings rather than thrown to the caller.
 */
using System;
using System.Xml;
using BradaTro.TCP;
using System.Threading;
using SIP_Recorder;

namespace RecItSvc
{
    public class MessSender
    {
        private MessAndEventRouter mRouter;

        public MessSender(MessAndEventRouter mRouter)
        {
            this.mRouter = mRouter;
        }

        public void SendMess(bool sendToLocalHost, ConnectionInfo connection, string[] elements, string[] elementValues, string[] attributes = null, string[] attrValues = null)
        {
            XmlDocument doc = MakeDoc(elements, elementValues, attributes, attrValues);
            
            try
            {
                // With a connection, the message goes to that connection's name. With null, the
                // name is null and the fourth argument becomes true.
                mRouter.core.server.Send(connection != null ? connection.Name : null, doc.OuterXml, false, connection != null ? false : true, false);
            }
            catch (Exception ex)
            {
                LogUtils.WriteErrLog(ex, "Send Message Error: ", mRouter.core.settings);        
            }
        }

        public void SendFromTcpClient(string[] elements, string[] elementValues, string[] attributes = null, string[] attrValues = null)
        {
            XmlDocument doc = MakeDoc(elements, elementValues, attributes, attrValues);
            // The send runs on a new thread, so the caller does not wait for the connection to
            // local port 15985.
            Thread thr = new Thread(new ParameterizedThreadStart(SendFromClient));
            thr.Start(doc.OuterXml);
        }

        private void SendFromClient(object oMess)
        {
            string message = (string)oMess;
            using (BralerioAppsSyncClient syncClient = new BralerioAppsSyncClient("127.0.0.1", 15985))
            {
                try
                {
                    syncClient.SetupClient();
                    if (syncClient.Connect("127.0.0.1", 15985))
                    {
                        syncClient.Send(message, false, false);
                        // The 50 ms pause runs before the using block disposes the client.
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex)
                {
                    LogUtils.WriteErrLog(ex, "Send Message via Tcp Client: ", mRouter.core.settings);
                }
            }

        }

        private XmlDocument MakeDoc(string[] elements, string[] elementValues, string[] attributes, string[] attrValues)
        {
            XmlDocument doc = SetDocument();

            // elementValues must be at least as long as elements. An attribute is added only when
            // both attribute arrays are given and both entries at that index are non-null, so with
            // elements A and B and attributes null and x, only B gets one. Spaces in names become
            // hyphens because XML names cannot contain spaces.
            for (int i = 0; i < elements.Length; i++)
            {
                XmlElement ele = doc.CreateElement(elements[i].Replace(" ","-"));
                ele.InnerText = elementValues[i];

                if (attributes != null && attrValues != null)
                {
                    if (attributes[i] != null && attrValues[i] != null)
                    {
                        XmlAttribute attr = doc.CreateAttribute(attributes[i]);
                        attr.Value = attrValues[i];
                        ele.SetAttributeNode(attr);
                    }
                }
                doc.DocumentElement.AppendChild(ele);
            }
            return doc;
        }

        public XmlDocument SetDocument()
        {
            XmlDocument doc = new XmlDocument();
            // Every built message has the root element message.
            doc.LoadXml("<message></message>");
            XmlElement ge = doc.DocumentElement;
            doc.AppendChild(ge);
            return doc;
        }
    }
}
