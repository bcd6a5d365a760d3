/*
 * Defines mail contexts, the data a mail template is filled from, and the parts they are built of.
 * Placeholders walks a context's public properties by reflection. A property holding a
 * MailContextPart contributes one [Property.PartProperty] entry for each public property of that
 * part. Any other property contributes a single [Property] entry, and every value is converted to
 * a string. The parts are read-only holders filled by their constructors. ForumContext,
 * DataExchangeContext and CorrectionContext combine them with the MandatorId that every context
 * carries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// the data a mail template is filled with: each public value of the context and of its parts is the placeholder
    /// [Part.Property] (e.g. [User.Firstname], [Forum.NameLink]); a value of the context itself is [Property]
    /// </summary>
    [ComVisible(true)]
    public abstract class MailContext
    {
        protected MailContext(Guid mandatorId)
        {
            MandatorId = mandatorId;
        }

        public Guid MandatorId { get; }

        /// <summary>
        /// Works on the runtime type, so subclass properties are included, and MandatorId itself
        /// always yields a [MandatorId] entry.
        /// </summary>
        public IDictionary<string, string> Placeholders()
        {
            var placeholders = new Dictionary<string, string>();
            // Keys are set through the indexer, so if two properties produce the same key, the
            // later value replaces the earlier one instead of throwing.
            foreach (var property in GetType().GetProperties())
            {
                object value = property.GetValue(this);
                // A null part fails this type test. For example, a ForumContext with a null Entry
                // gives a single [Entry] entry with an empty string, and no [Entry.*] entries at
                // all.
                if (value is MailContextPart)
                {
                    foreach (var partProperty in value.GetType().GetProperties())
                    {
                        // Convert.ToString uses the current culture, so dates and numbers follow
                        // the thread's culture. Null values become empty strings, and parts inside
                        // parts are not expanded further.
                        placeholders[string.Format("[{0}.{1}]", property.Name, partProperty.Name)] = Convert.ToString(partProperty.GetValue(value));
                    }
                }
                else
                {
                    // For example, ForumContext.Date becomes [Date] and its Report becomes
                    // [Report].
                    placeholders[string.Format("[{0}]", property.Name)] = Convert.ToString(value);
                }
            }
            return placeholders;
        }
    }

    /// <summary>a part of a mail context (a user, a forum, an entry, ...)</summary>
    [ComVisible(true)]
    public abstract class MailContextPart
    {
    }

    /// <summary>the user a mail is about (and mostly sent to)</summary>
    [ComVisible(true)]
    public class AffectedUser : MailContextPart
    {
        /// <summary>
        /// mandatorId and gender are optional. CorrectionContext takes its mandator from this
        /// MandatorId, using Guid.Empty when it is null.
        /// </summary>
        public AffectedUser(int userId, string userName, string lastname, string firstname, int languageId, string email, Guid? mandatorId = null, Gender gender = Gender.none)
        {
            UserId = userId;
            UserName = userName;
            Lastname = lastname;
            Firstname = firstname;
            LanguageId = languageId;
            Email = email;
            MandatorId = mandatorId;
            Gender = gender;
        }

        public int UserId { get; }
        public string UserName { get; }
        public string Lastname { get; }
        public string Firstname { get; }
        public int LanguageId { get; }
        public string Email { get; }
        public Guid? MandatorId { get; }
        public Gender Gender { get; }
    }

    /// <summary>the user whose action causes a mail</summary>
    [ComVisible(true)]
    public class ExecutingUser : MailContextPart
    {
        /// <summary>
        /// Only the mandator is set here; every other property stays null and renders as an empty
        /// placeholder.
        /// </summary>
        public ExecutingUser(Guid mandatorId)
        {
            MandatorId = mandatorId;
        }

        public ExecutingUser(string name, string phone, string email, Guid mandatorId)
            : this(mandatorId)
        {
            Name = name;
            Phone = phone;
            Email = email;
        }

        /// <summary>
        /// A null name is built from the first and last name and trimmed: ("F", "L") gives "F L", a
        /// null last name gives "F", and both null give an empty string.
        /// </summary>
        public ExecutingUser(int userId, string userName, string lastname, string firstname, int languageId, string email, Guid mandatorId, string phone, string name)
            : this(name ?? (firstname + " " + lastname).Trim(), phone, email, mandatorId)
        {
            UserId = userId;
            UserName = userName;
            Lastname = lastname;
            Firstname = firstname;
            LanguageId = languageId;
        }

        public int? UserId { get; }
        public string UserName { get; }
        public string Name { get; }
        public string Lastname { get; }
        public string Firstname { get; }
        public int? LanguageId { get; }
        public string Phone { get; }
        public string Email { get; }
        public Guid MandatorId { get; }
    }

    /// <summary>a forum: its name as link into the platform and as external link</summary>
    [ComVisible(true)]
    public class ForumData : MailContextPart
    {
        /// <summary>
        /// Leaves both links null, so [Forum.NameLink] and [Forum.ExternalNameLink] render empty.
        /// </summary>
        public ForumData()
        {
        }

        public ForumData(string nameLink, string externalNameLink)
        {
            NameLink = nameLink;
            ExternalNameLink = externalNameLink;
        }

        public string NameLink { get; }
        public string ExternalNameLink { get; }
    }

    /// <summary>an entry (forum posting): its subject as links, its text and date</summary>
    [ComVisible(true)]
    public class EntryData : MailContextPart
    {
        /// <summary>
        /// Only the date is set; the subject links and text render as empty placeholders.
        /// </summary>
        public EntryData(string date)
        {
            Date = date;
        }

        public EntryData(string subjectLink, string externalSubjectLink, string text, string date)
            : this(date)
        {
            SubjectLink = subjectLink;
            ExternalSubjectLink = externalSubjectLink;
            Text = text;
        }

        public string SubjectLink { get; }
        public string ExternalSubjectLink { get; }
        public string Text { get; }
        public string Date { get; }
    }

    /// <summary>
    /// Date here is a DateTime on the context and becomes [Date], while the entry's string Date is
    /// a separate [Entry.Date].
    /// </summary>
    [ComVisible(true)]
    public class ForumContext : MailContext
    {
        public ForumContext(AffectedUser user, ExecutingUser executor, ForumData forum, EntryData entry, DateTime date, Guid mandatorId, string report = null)
            : base(mandatorId)
        {
            User = user;
            Executor = executor;
            Forum = forum;
            Entry = entry;
            Date = date;
            Report = report;
        }

        public AffectedUser User { get; }
        public ExecutingUser Executor { get; }
        public ForumData Forum { get; }
        public EntryData Entry { get; }
        public DateTime Date { get; }
        public string Report { get; }
    }

    /// <summary>a data exchange area: its title and links</summary>
    [ComVisible(true)]
    public class AreaLink : MailContextPart
    {
        public AreaLink(string title, string link, string externalLink)
        {
            Title = title;
            Link = link;
            ExternalLink = externalLink;
        }

        public string Title { get; }
        public string Link { get; }
        public string ExternalLink { get; }
    }

    /// <summary>a file posted to a data exchange area: its title and links</summary>
    [ComVisible(true)]
    public class PostingLink : MailContextPart
    {
        public PostingLink(string title, string link, string externalLink)
        {
            Title = title;
            Link = link;
            ExternalLink = externalLink;
        }

        public string Title { get; }
        public string Link { get; }
        public string ExternalLink { get; }
    }

    /// <summary>when the mail was made</summary>
    [ComVisible(true)]
    public class EntryStamp : MailContextPart
    {
        /// <summary>
        /// Fixed from the local clock when the part is constructed, and exposed as [Stamp.Created]
        /// by DataExchangeContext.
        /// </summary>
        public DateTime Created { get; } = DateTime.Now;
    }

    /// <summary>
    /// Supplies [Area.*], [Posting.*], [User.*], [Executor.*], [Stamp.Created] and [MandatorId]
    /// placeholders.
    /// </summary>
    [ComVisible(true)]
    public class DataExchangeContext : MailContext
    {
        public DataExchangeContext(AreaLink area, PostingLink posting, AffectedUser user, ExecutingUser executor, EntryStamp stamp, Guid mandatorId)
            : base(mandatorId)
        {
            Area = area;
            Posting = posting;
            User = user;
            Executor = executor;
            Stamp = stamp;
        }

        public AreaLink Area { get; }
        public PostingLink Posting { get; }
        public AffectedUser User { get; }
        public ExecutingUser Executor { get; }
        public EntryStamp Stamp { get; }
    }
}

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>a correction an administrator made to a user's status on an item</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ItemCorrection : MailContextPart
    {
        public ItemCorrection(string actionType, string title, string itemType, string reason, string correctedBy, System.DateTime date)
        {
            ActionType = actionType;
            Title = title;
            ItemType = itemType;
            Reason = reason;
            CorrectedBy = correctedBy;
            Date = date;
        }

        public string ActionType { get; }
        public string Title { get; }
        public string ItemType { get; }
        public string Reason { get; }
        public string CorrectedBy { get; }
        public System.DateTime Date { get; }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public class CorrectionContext : MailContext
    {
        /// <summary>
        /// The mandator comes from the affected user, or Guid.Empty when the user has none. A null
        /// user throws in this base call before the body runs.
        /// </summary>
        public CorrectionContext(ItemCorrection correction, AffectedUser user)
            : base(user.MandatorId ?? System.Guid.Empty)
        {
            Correction = correction;
            User = user;
        }

        /// <summary>
        /// Supplies [Correction.*], [User.*] and [MandatorId]; the correction Date is converted to
        /// a string with the current culture.
        /// </summary>
        public ItemCorrection Correction { get; }
        public AffectedUser User { get; }
    }
}
