/*
 * Exposes the data of a news mail through a COM-visible interface. NewsContext fills its get-only
 * properties once, in the constructor, and never changes them afterwards. The mandator id is not
 * stored here; it goes to the MailContext base. That base class must therefore supply the
 * MandatorId that INewsContext asks for.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>a news item a mail announces</summary>
    [ComVisible(true)]
    public interface INewsContext
    {
        string Headline { get; }
        string Subject { get; }
        string Body { get; }
        string Author { get; }
        /// <summary>
        /// Date is a ready-made text, kept apart from ValidFrom, so the two can differ.
        /// </summary>
        string Date { get; }
        DateTime ValidFrom { get; }
        Guid MessageId { get; }
        /// <summary>
        /// User and UserId are passed in separately, and nothing here checks that they describe the
        /// same person.
        /// </summary>
        AffectedUser User { get; }
        int UserId { get; }
        Guid MandatorId { get; }
    }

    [ComVisible(true)]
    public class NewsContext : MailContext, INewsContext
    {
        /// <summary>
        /// mandatorId only reaches the base constructor; every other argument goes to the matching
        /// property below.
        /// </summary>
        public NewsContext(string headline, string subject, string body, string author, string date, DateTime validFrom, Guid messageId, AffectedUser user, int userId, Guid mandatorId)
            : base(mandatorId)
        {
            Headline = headline;
            Subject = subject;
            Body = body;
            Author = author;
            Date = date;
            ValidFrom = validFrom;
            MessageId = messageId;
            User = user;
            UserId = userId;
        }

        public string Headline { get; }
        public string Subject { get; }
        public string Body { get; }
        public string Author { get; }
        public string Date { get; }
        public DateTime ValidFrom { get; }
        public Guid MessageId { get; }
        public AffectedUser User { get; }
        public int UserId { get; }
    }
}
