/*
 * Sends one email per queued action and tracks those actions in a shared list.
 * PlanedActions.MakePlannedActions picks each action that is neither in progress nor completed,
 * marks it in progress, and starts a background thread that builds a Mailer from its
 * MailArguments. The Mailer constructor resolves SMTP settings, builds the message with recipients
 * and an optional file attachment, sends it synchronously, then raises EventMailerSendCompleted
 * with the action id. That event is wired to PlanedActions.RemoveAction, so the action leaves the
 * static ActionList. Static helpers collect recipient addresses from the configured users and read
 * a mail endpoint from a downloaded text list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using BradaTro.TCP.TcpConsole;
using System.Net.Mail;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Net.Mime;

namespace SIP_Recorder
{
    public class Mailer
    {
        /// <summary>
        /// Set from MailArguments.id and passed to completion-event handlers so they can find the
        /// matching queued action.
        /// </summary>
        private Guid id;
        /// <summary>
        /// Filled by SetSmtpData from either user settings or built-in values; smtpLogin doubles as
        /// the sender address.
        /// </summary>
        private string smtpServer;
        private int smtpPort;
        private string smtpLogin;
        private string smtpPassword;

        public Mailer(MailArguments mailArgs)
        {
            SetSmtpData(mailArgs.smtp_local);
            // With an empty destination array the constructor returns before id is set and before
            // sending, so no completion event is raised for this action.
            if (mailArgs.emailDestinations.Length == 0) return;

            id = mailArgs.id;
            SendMail(smtpServer, smtpPort, smtpLogin, smtpPassword, mailArgs.fromDisplayName, mailArgs.emailDestinations,
                mailArgs.subj, mailArgs.body, mailArgs.attachmentPath);
        }

        /// <summary>
        /// The parameters shadow the fields of the same names, and from is both the sender address
        /// and the SMTP login. Exceptions from sending are caught and logged, so the completion
        /// event fires after every send attempt, whether it succeeded or failed.
        /// </summary>
        public void SendMail(string smtpServer,
          int port,
          string from,
          string password,
          string fromDisplayName,
          string[] emailDestinations,
          string caption,
          string message,
          string attachFile)
        {

            // Subscribes RemoveAction so the finished action is dropped from
            // PlanedActions.ActionList by id; each Mailer sends once, so each instance gets one
            // subscription.
            EventMailerSendCompleted += PlanedActions.RemoveAction;
            using (System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage())
            {

                mail.From = new System.Net.Mail.MailAddress(from, fromDisplayName);
                // Each non-empty address is parsed separately; a malformed one makes MailAddress
                // throw, is logged and skipped, and the others still receive the mail. Duplicates
                // are not filtered.
                foreach (string email in emailDestinations)
                {
                    if (!String.IsNullOrEmpty(email))
                    {
                        try
                        {
                            System.Net.Mail.MailAddress to = new System.Net.Mail.MailAddress(email);
                            mail.To.Add(to);
                            TcpConsole.WriteLine("Mailer. Email added: " + email);
                        }
                        catch
                        {
                            TcpConsole.WriteLine("Mailer. Email address is incorrect: " + email);
                        }
                    }
                }
                mail.Subject = caption;
                mail.Body = message;
                // An attachment failure is logged, and the mail is still sent without the file.
                if (!String.IsNullOrEmpty(attachFile))
                {
                    try
                    {
                        AttachOne(attachFile, mail);
                    }
                    catch
                    {
                        TcpConsole.WriteLine("Mailer. File attacment error. File: " + attachFile);
                    }
                }

                using (System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient())
                { 
                    try
                    {
                        smtp.Host = smtpServer;
                        smtp.Port = port;
                        if (port != 25 && port != 1234)
                        {
                            smtp.EnableSsl = true;
                            smtp.Credentials = new NetworkCredential(from, password);
                        }
                        else
                        {
                            smtp.EnableSsl = false;
                            smtp.Credentials = new NetworkCredential(from.Split('@')[0], password);
                        }

                        smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                        // Send blocks until the server answers; if no valid recipient was added it
                        // throws and control goes to the catch below.
                        smtp.Send(mail);
                        TcpConsole.WriteLine("Send complete. ");
                    }
                    catch (Exception e)
                    {
                        // Builds a diagnostic dump of recipients, host, port and login for the
                        // log; the password is not included.
                        string emailsReceiver = string.Empty;
                        foreach (MailAddress ma in mail.To)
                        {
                            emailsReceiver += "\r\n" + ma.Address;
                        }
                        TcpConsole.WriteLine("Error send email. \r\n" + e.Message + "\r\n" + e.StackTrace + "\r\nMail.From: " + mail.From.Address + "\r\nMail.To: " + emailsReceiver + "\r\nHost: " + smtp.Host + "\r\nPort: " + smtp.Port + "\r\nLogin: " + from);
                    }
                }

                // Raised after the client is disposed but while the message is still open, so
                // handlers run exactly once per send attempt.
                On_MailerSendCompleted(null, null);
            }
        }

        /// <summary>
        /// A missing file is logged and skipped without throwing. The Attachment keeps the file
        /// open until SendMail's using block disposes the message. The disposition dates copy the
        /// file's creation, write and access times, so the receiver sees the file's own timestamps.
        /// </summary>
        private void AttachOne(string attachFile, System.Net.Mail.MailMessage mail)
        {
            if (!System.IO.File.Exists(attachFile))
            {
                TcpConsole.WriteLine("File doesn't exists: " + attachFile);
                return;
            }

            string file = attachFile;
            Attachment data = new System.Net.Mail.Attachment(file, MediaTypeNames.Application.Octet);
            ContentDisposition disposition = data.ContentDisposition;
            disposition.CreationDate = System.IO.File.GetCreationTime(file);
            disposition.ModificationDate = System.IO.File.GetLastWriteTime(file);
            disposition.ReadDate = System.IO.File.GetLastAccessTime(file);
            mail.Attachments.Add(data);
            TcpConsole.WriteLine("\r\nAttachment done. Content ID: " + data.ContentId);
        }

        public static MailIPEndPoint GetLicenseServerIP()
        {
            MailIPEndPoint remoteEp = new MailIPEndPoint { ip = "203.0.113.10", port = 1234 };
            try
            {
                using (System.Net.WebClient w = new System.Net.WebClient())
                {
                    string[] ss = w.DownloadString("http://lic.vendor.example").Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in ss)
                    {
                        if (s.ToLower().StartsWith("email") && s.Contains(":"))
                        {
                            remoteEp.ip = s.Split(':')[1];
                            remoteEp.port = Convert.ToInt32(s.Split(':')[2]);
                            break;
                        }
                    }
                    return remoteEp;
                }
            }
            catch (Exception)
            {
                return remoteEp;
            }
        }

        /// <summary>
        /// The flag comes from MailArguments.smtp_local. When it is true the built-in account is
        /// always used. When it is false, the user's SMTP settings are used only if every field is
        /// filled and differs from its template placeholder; otherwise the built-in account is
        /// used. Settings are re-read from settings.xml beside the executable on each call, and if
        /// deserialization yields null the in-memory Recorder.settings is used instead.
        /// </summary>
        private void SetSmtpData(bool telemetry)
        {
            RecSettings settings;
            using (CfgManager cfgManager = new CfgManager(AppDomain.CurrentDomain.BaseDirectory + "settings.xml"))
            {
                cfgManager.DeserializeSettings();
                if (cfgManager.settings != null)
                    settings = cfgManager.settings;
                else
                    settings = Recorder.settings;
            }

            if (!telemetry)
            {
                // The port must be at least 25 and not the template value 123456; for example, a
                // port of 0 from an unset field fails this check.
                if (!String.IsNullOrEmpty(settings.smtpServer) && settings.smtpServer != "smtpservr.yourcompany.com" && settings.smtpPort!=123456 && settings.smtpPort >= 25 && !String.IsNullOrEmpty(settings.smtpFrom) && settings.smtpFrom != "youremailaddresfrom@yourcompany.com" && !String.IsNullOrEmpty(settings.smtpPassword) && settings.smtpPassword != "yourpassword")
                {
                    smtpServer = settings.smtpServer;
                    smtpPort = settings.smtpPort;
                    smtpLogin = settings.smtpFrom;
                    smtpPassword = settings.smtpPassword;
                    TcpConsole.WriteLine("\r\nUser defined SMTP settings used.");
                    return;
                }
                else
                {
                    smtpServer = "smtp.gmail.com";
                    smtpPort = 587;
                    smtpLogin = "noreply@mailer.example";
                    smtpPassword = "<SMTP_PASSWORD>";
                    TcpConsole.WriteLine("\r\nDefault SMTP settings used.");
                }
            }
            else 
            { 
                smtpServer = "smtp.gmail.com";
                smtpPort = 587;
                smtpLogin = "noreply@mailer.example";
                smtpPassword = "<SMTP_PASSWORD>";            
            }
        }

        /// <summary>
        /// A user contributes addresses only if GetEmailRecords is on and both the call filter over
        /// ext, cid, dialed and dir and the time filter accept connectTime. Up to three non-empty
        /// addresses per user are added, in the order Email1, Email2, Email3, and duplicates across
        /// users are kept. Example: Email1 "a@x", an empty Email2 and Email3 "b@x" add "a@x" and
        /// then "b@x".
        /// </summary>
        public static List<string> PopulateEmailAddresses(RecSettings settings, DateTime connectTime, string ext = null, string cid = null, string dialed = null, int dir = 0)
        {
            List<string> emailAddresses = new List<string>();
            foreach (User user in settings.usersMailList)
            {
                if (user.GetEmailRecords == false) continue;
                if (user.CheckCallConditions(ext, cid, dialed, dir, connectTime) && user.CheckTimeConditions(connectTime))
                {
                    if (!String.IsNullOrEmpty(user.Email1))
                        emailAddresses.Add(user.Email1);
                    if (!String.IsNullOrEmpty(user.Email2))
                        emailAddresses.Add(user.Email2);
                    if (!String.IsNullOrEmpty(user.Email3))
                        emailAddresses.Add(user.Email3);
                }
            }
            return emailAddresses;
        }

        /// <summary>
        /// Collects addresses the same way as PopulateEmailAddresses, but selects users by
        /// GetEmailNotifications and filters them only with CheckTimeConditions.
        /// </summary>
        public static List<string> PopulateTechniciansEmailAddresses(RecSettings settings, DateTime connectTime, string ext = null, string cid = null, int dir = 0)
        {
            List<string> emailAddresses = new List<string>();
            foreach (User user in settings.usersMailList)
            {
                if (user.GetEmailNotifications == false) continue;
                if (user.CheckTimeConditions(connectTime))
                {
                    if (!String.IsNullOrEmpty(user.Email1))
                        emailAddresses.Add(user.Email1);
                    if (!String.IsNullOrEmpty(user.Email2))
                        emailAddresses.Add(user.Email2);
                    if (!String.IsNullOrEmpty(user.Email3))
                        emailAddresses.Add(user.Email3);
                }
            }
            return emailAddresses;
        }

        #region EVENTS
        /// <summary>
        /// Handlers receive the action id; SendMail subscribes PlanedActions.RemoveAction here.
        /// </summary>
        public event MailerSendCompleted EventMailerSendCompleted;
        /// <summary>
        /// The sender and event-args parameters are ignored, and handlers receive only id. With no
        /// subscriber, the firing is only logged.
        /// </summary>
        public void On_MailerSendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            TcpConsole.WriteLine("Fire Event Send Complete... ID: " + id.ToString());
            if (EventMailerSendCompleted != null)
                EventMailerSendCompleted(id);
            else
                TcpConsole.WriteLine("Fire Event Is Null.");
        }
        #endregion
    }
    /// <summary>
    /// Host and port pair returned by GetLicenseServerIP; ip is kept as text.
    /// </summary>
    public class MailIPEndPoint
    {
        public string ip { get; set; }
        public int port { get; set; }
    }



    /// <summary>
    /// One queued job: InProgress and IsCompleted decide whether MakePlannedActions picks it up,
    /// and id ties it to the Mailer's completion event.
    /// </summary>
    public class P_Action
    {
        public string ActionName { get; set; }
        public Guid id { get; set; }
        public DateTime ActionStartTime { get; set; }
        public DateTime ActionEndTime { get; set; }
        public ActionArguments ActionArgument { get; set; }
        public bool InProgress { get; set; }
        public bool IsCompleted { get; set; }
    }

    public class ActionArguments
    {
        public ActionTypes actionType { get; set; }
        /// <summary>
        /// Untyped payload; for sendRecordByEmail and sendAlarmByEmail it must be a MailArguments,
        /// because PlanedActions.SendMail casts it without a check.
        /// </summary>
        public object ActionArgument { get; set; }
    }



    public class PlanedActions
    {
        /// <summary>
        /// Shared by every instance and by the static RemoveAction; mail threads remove entries
        /// from it while it may be scanned by MakePlannedActions.
        /// </summary>
        public static BradaTro.ExtendedTypes.BlockingList<P_Action> ActionList;

        /// <summary>
        /// Replaces the static list, so creating another instance discards every queued action.
        /// </summary>
        public PlanedActions()
        {
            ActionList = new BradaTro.ExtendedTypes.BlockingList<P_Action>();
        }

        /// <summary>
        /// Only the two email action types are started, and other types stay untouched. InProgress
        /// is set before the thread starts, so a later scan does not send the same action twice.
        /// IsCompleted is not set here; finished actions disappear through RemoveAction instead.
        /// </summary>
        public void MakePlannedActions()
        {
            foreach (P_Action action in ActionList)
            {
                if (action.InProgress == false && action.IsCompleted == false)
                {
                    if (action.ActionArgument.actionType == ActionTypes.sendRecordByEmail)
                    {
                        action.InProgress = true;
                        SendMail(action);
                    }

                    if (action.ActionArgument.actionType == ActionTypes.sendAlarmByEmail)
                    {
                        action.InProgress = true;
                        SendMail(action);
                    }
                }
            }
        }


        /// <summary>
        /// Linear scan that removes the first action with the given id and stops; an unknown id
        /// leaves the list unchanged.
        /// </summary>
        public static void RemoveAction(Guid id)
        {
            for (int i = 0; i < ActionList.Count; i++)
            {
                if (ActionList[i].id == id)
                {
                    ActionList.RemoveAt(i);
                    TcpConsole.WriteLine("Action with id = " + id.ToString() + " has been deleted.");
                    break;
                }
            }
        }

        /// <summary>
        /// The whole send runs inside the Mailer constructor on a background thread, so this call
        /// returns at once and the process can exit without waiting for delivery.
        /// </summary>
        private void SendMail(P_Action action)
        {
            Thread emailerThread = new Thread(delegate ()
                                   {
                                       Mailer mailer = new Mailer((MailArguments)action.ActionArgument.ActionArgument);
                                   });
            TcpConsole.WriteLine("Starting record email delivery...\r\nID: " + action.id.ToString());
            emailerThread.IsBackground = true;
            emailerThread.Start();
        }
    }
}
