/*
 * Turns a code key and a context into a filled mail and sends it over SMTP. Each factory looks up
 * the mandator from the context's MandatorId and builds a TemplateMailSender around the mandator's
 * ResourceString and the context's affected user. The sender reads "<codekey>.Subject" and
 * "<codekey>.Body" in the recipient's language and replaces the context's placeholders in both. It
 * then picks an address, loads any attachments, sends the mail and logs the result.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>who a mail goes to; a user id alone is enough, his address then comes from the context</summary>
    [ComVisible(true)]
    public class MailRecipient
    {
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Chooses the language of the resource texts the subject and body are read from.
        /// </summary>
        public int LanguageId { get; set; }
        public Guid MandatorId { get; set; }
    }

    [ComVisible(true)]
    public interface IMailSender
    {
        /// <summary>fills the template for the recipient and sends it (SMTP of the configuration, system.net/mailSettings)</summary>
        void SendEmail(MailRecipient recipient, string replyTo = null, int? createdByUserId = null, List<Guid> attachmentFileIds = null, string cc = null, string bcc = null);
    }

    [ComVisible(true)]
    public interface IMailContentReader
    {
        string GetMailMessageSubject(MailRecipient recipient);
        string GetMailMessageBody(MailRecipient recipient);
    }

    /// <summary>
    /// a mail template of the mandator's texts: &lt;codekey&gt;.Subject and &lt;codekey&gt;.Body in the recipient's language,
    /// its placeholders filled from the context
    /// </summary>
    [ComVisible(true)]
    public class TemplateMailSender : IMailSender, IMailContentReader
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TemplateMailSender));

        private readonly string _codekey;
        private readonly MailContext _context;
        /// <summary>
        /// Takes a language id and a resource key and returns the text; the factories pass the
        /// mandator's ResourceString here.
        /// </summary>
        private readonly Func<int, string, string> _resource;
        /// <summary>
        /// Its Email is the fallback address when the recipient has none.
        /// </summary>
        private readonly AffectedUser _user;

        public TemplateMailSender(string codekey, MailContext context, Func<int, string, string> resource, AffectedUser user)
        {
            _codekey = codekey;
            _context = context;
            _resource = resource;
            _user = user;
        }

        /// <summary>
        /// Code key "X" and language 2 read the resource "X.Subject" for language 2, then fill it.
        /// </summary>
        public string GetMailMessageSubject(MailRecipient recipient) => Fill(_resource(recipient.LanguageId, _codekey + ".Subject"));

        public string GetMailMessageBody(MailRecipient recipient) => Fill(_resource(recipient.LanguageId, _codekey + ".Body"));

        /// <summary>
        /// Each placeholder key is replaced literally, in the order Placeholders() returns them, so
        /// text inserted by one pair can be replaced again by a later pair.
        /// </summary>
        private string Fill(string text)
        {
            foreach (KeyValuePair<string, string> placeholder in _context.Placeholders())
            {
                text = text.Replace(placeholder.Key, placeholder.Value);
            }
            return text;
        }

        public void SendEmail(MailRecipient recipient, string replyTo = null, int? createdByUserId = null, List<Guid> attachmentFileIds = null, string cc = null, string bcc = null)
        {
            // The recipient's own address wins; a null or empty one falls back to the affected
            // user's address.
            string to = !string.IsNullOrEmpty(recipient.Email) ? recipient.Email : _user?.Email;
            // Without any address, the mail is only logged as a warning and the call returns
            // without throwing.
            if (string.IsNullOrEmpty(to))
            {
                log.WarnFormat("Mail {0} not sent: user {1} has no e-mail address", _codekey, recipient.UserId);
                return;
            }
            using (var message = new MailMessage())
            {
                message.To.Add(to);
                if (!string.IsNullOrEmpty(replyTo)) message.ReplyToList.Add(replyTo);
                if (!string.IsNullOrEmpty(cc)) message.CC.Add(cc);
                if (!string.IsNullOrEmpty(bcc)) message.Bcc.Add(bcc);
                message.Subject = GetMailMessageSubject(recipient);
                message.Body = GetMailMessageBody(recipient);
                // Only the call's list is attached here; this sender has no default attachment
                // list.
                if (attachmentFileIds != null)
                {
                    foreach (Guid fileId in attachmentFileIds)
                    {
                        string fileName, mimeType;
                        byte[] data;
                        int length;
                        BOFiles.SelectFile(fileId, out fileName, out mimeType, out data, out length);
                        // Only the first length bytes of the loaded data become the attachment.
                        message.Attachments.Add(new Attachment(new System.IO.MemoryStream(data, 0, length), fileName, mimeType));
                    }
                }
                using (var client = new SmtpClient())
                {
                    // An exception from Send leaves the method before the success log, and both
                    // using blocks still dispose the client and the message.
                    client.Send(message);
                }
            }
            log.InfoFormat("Mail {0} sent to user {1} (by {2})", _codekey, recipient.UserId, createdByUserId);
        }
    }

    /// <summary>the mails about forum entries</summary>
    [ComVisible(true)]
    public class ForumMailFactory
    {
        /// <summary>
        /// Each call looks up the mandator again and returns a new sender; the three factories
        /// differ only in the context type they accept.
        /// </summary>
        public IMailSender GetMailSender(string codekey, ForumContext context)
        {
            return new TemplateMailSender(codekey, context, BOMandator.GetMandator(context.MandatorId).ResourceString, context.User);
        }
    }

    /// <summary>the mails about the files of the data exchange areas</summary>
    [ComVisible(true)]
    public class DataExchangeMailFactory
    {
        public IMailSender GetMailSender(string codekey, DataExchangeContext context)
        {
            return new TemplateMailSender(codekey, context, BOMandator.GetMandator(context.MandatorId).ResourceString, context.User);
        }
    }

    /// <summary>the mails about corrections of a user's status</summary>
    [ComVisible(true)]
    public class CorrectionMailFactory
    {
        public IMailSender GetMailSender(string codekey, CorrectionContext context)
        {
            return new TemplateMailSender(codekey, context, BOMandator.GetMandator(context.MandatorId).ResourceString, context.User);
        }
    }
}
