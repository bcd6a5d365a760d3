using System.Runtime.InteropServices;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail.Placeholders
{
    /// <summary>the user whose action makes the mails; made without one, the platform itself acts (a job, a reminder)</summary>
    [ComVisible(true)]
    public class ActionExecutingUser
    {
        /// <summary>
        /// without a user, Combine returns the text as it is, so placeholders [Executor.*] stay in
        /// the mail.
        /// </summary>
        public ActionExecutingUser()
        {
        }

        public ActionExecutingUser(ExecutingUser user)
        {
            User = user;
        }

        public ExecutingUser User { get; }
    }

    /// <summary>the subject and the body of a mail for a recipient</summary>
    [ComVisible(true)]
    public interface IMessagePlaceholderCombiner
    {
        string GetSubject(string codekey, MailRecipient recipient);
        string GetBody(string codekey, MailRecipient recipient);
    }

    /// <summary>
    /// fills the mail template of the code key with the placeholders of the context, then the placeholders [Executor.*]
    /// with those of the executing user (they stay when the platform itself acts)
    /// </summary>
    [ComVisible(true)]
    public class MessagePlaceholderCombiner<TContext> : IMessagePlaceholderCombiner
    {
        private readonly TContext _context;
        private readonly IMailFactory<TContext> _factory;
        private readonly ActionExecutingUser _executingUser;

        public MessagePlaceholderCombiner(TContext context, IMailFactory<TContext> factory, ActionExecutingUser executingUser)
        {
            _context = context;
            _factory = factory;
            _executingUser = executingUser;
        }

        public string GetSubject(string codekey, MailRecipient recipient) => Combine(Reader(codekey).GetMailMessageSubject(recipient));

        public string GetBody(string codekey, MailRecipient recipient) => Combine(Reader(codekey).GetMailMessageBody(recipient));

        /// <summary>
        /// a new sender per call; it must also be an IMailContentReader, or the cast throws
        /// InvalidCastException.
        /// </summary>
        private IMailContentReader Reader(string codekey) => (IMailContentReader)_factory.GetMailSender(codekey, _context);

        private string Combine(string text)
        {
            // a null text stays null.
            if (_executingUser?.User == null || text == null)
            {
                return text;
            }
            // each public property of ExecutingUser is a placeholder: FirstName gives
            // "[Executor.FirstName]". Replace is case-sensitive, so "[executor.firstname]" stays.
            foreach (var property in typeof(ExecutingUser).GetProperties())
            {
                // a null property value becomes an empty string. This runs after the template
                // fill, so [Executor.*] in a context value is replaced too.
                text = text.Replace("[Executor." + property.Name + "]", System.Convert.ToString(property.GetValue(_executingUser.User)));
            }
            return text;
        }
    }
}
