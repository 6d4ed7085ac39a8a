using System;

namespace BradaTro.Mail
{
    /*
     * Called by Mailer when an email send has been complated, or failed
     * May refer some object by id.
     */
    public delegate void MailerSendCompleted(Guid id);
}
