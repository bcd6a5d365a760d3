using System.Runtime.InteropServices;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>makes the mails of a kind of context from the mandator's mail templates</summary>
    [ComVisible(true)]
    public interface IMailFactory<TContext>
    {
        /// <summary>
        /// the code key picks the template: its texts are "&lt;codekey&gt;.Subject" and
        /// "&lt;codekey&gt;.Body".
        /// </summary>
        IMailSender GetMailSender(string codekey, TContext context);
    }

    /// <summary>the mails announcing news</summary>
    [ComVisible(true)]
    public class NewsMailFactory : IMailFactory<INewsContext>
    {
        public IMailSender GetMailSender(string codekey, INewsContext context)
        {
            // a context that is not a MailContext throws InvalidCastException; NewsContext is one.
            return new TemplateMailSender(codekey, (MailContext)context, BOMandator.GetMandator(context.MandatorId).ResourceString, context.User);
        }
    }
}
