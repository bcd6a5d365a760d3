/*
 * Writes one mail into the database queue for each SendEmail call. It gets the subject and body
 * through the combiner under the sender's code key, adds the recipient, the optional addresses and
 * the attachment ids, and runs sp_CreateMail. Any return code other than zero becomes a
 * DatabaseException.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// puts the mail into the mail queue of the database (sp_CreateMail), where the mail job sends it; the mails of one
    /// object (e.g. the reminders of a message) share its id, so the unsent ones can be taken back (sp_RemoveUnsentRemindersForMessage)
    /// </summary>
    [ComVisible(true)]
    public class CoordinatedMailSender : IMailSender
    {
        private readonly string _codekey;
        private readonly MailContext _context;
        private readonly IMessagePlaceholderCombiner _combiner;
        /// <summary>
        /// Every mail created by this sender carries this same id.
        /// </summary>
        private readonly Guid _coordinationId;
        /// <summary>
        /// Default attachments, used when a call passes no list of its own.
        /// </summary>
        private readonly List<Guid> _attachmentFileIds;

        public CoordinatedMailSender(string codekey, MailContext context, IMessagePlaceholderCombiner combiner, Guid coordinationId, List<Guid> attachmentFileIds)
        {
            _codekey = codekey;
            _context = context;
            _combiner = combiner;
            _coordinationId = coordinationId;
            _attachmentFileIds = attachmentFileIds;
        }

        /// <summary>
        /// The combiner is asked for subject and body on every call, so each recipient gets his own
        /// language and placeholders; null texts and addresses are sent as DBNull.
        /// </summary>
        public void SendEmail(MailRecipient recipient, string replyTo = null, int? createdByUserId = null, List<Guid> attachmentFileIds = null, string cc = null, string bcc = null)
        {
            // For attachments, the call's list wins, then the constructor's list, then an empty
            // list, so the parameter is never null: a call with null and a constructor list of two
            // ids sends those two ids.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", _context.MandatorId),
                new SqlParameter("@user_id", recipient.UserId),
                new SqlParameter("@email", (object)recipient.Email ?? DBNull.Value),
                new SqlParameter("@subject", (object)_combiner.GetSubject(_codekey, recipient) ?? DBNull.Value),
                new SqlParameter("@body", (object)_combiner.GetBody(_codekey, recipient) ?? DBNull.Value),
                new SqlParameter("@replyTo", (object)replyTo ?? DBNull.Value),
                new SqlParameter("@cc", (object)cc ?? DBNull.Value),
                new SqlParameter("@bcc", (object)bcc ?? DBNull.Value),
                new SqlParameter("@coordination_id", _coordinationId),
                new SqlParameter("@createdBy_user_id", (object)createdByUserId ?? DBNull.Value),
                DbUtil.Param("@attachmentFileIds", attachmentFileIds ?? _attachmentFileIds ?? new List<Guid>())
            };
            using (var dbAccess = new DbAccess())
            {
                // The connection lives only for this call; a return of 0 counts as success.
                int result = dbAccess.Execute("sp_CreateMail", parameters);
                if (result != 0)
                {
                    // The exception names the procedure and carries its return code to the caller.
                    throw new DatabaseException("sp_CreateMail", result);
                }
            }
        }
    }
}
