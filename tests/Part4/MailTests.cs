/*
 * Fills a forum mail template from a ForumContext. Texts come from a delegate that maps a language
 * and a key to a text. Square-bracket placeholders in the body are replaced from the affected
 * user, executor, forum and entry data. A key with no text comes back as the key itself.
 */
using System;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Xunit;

namespace Program.Tests.Part4;

public class MailTests
{
    [Fact]
    public void ForumMailTemplatesAreFilledFromTheContextInTheRecipientsLanguage()
    {
        var context = new ForumContext(
            new AffectedUser(7, "mmuster", "Muster", "Max", 1033, ""),
            new ExecutingUser("Erika Mustermann", "0123", "erika@example.org", Guid.Empty),
            new ForumData("<a href='/forum/1'>Questions</a>", "https://lms.example.org/forum/1"),
            new EntryData("Exam dates", "https://lms.example.org/entry/5", "When is the exam?", "01.02.2024"),
            new DateTime(2024, 2, 1), Guid.Empty);
        // Only the English body key has text, so the subject resolves to its own key,
        // 'Forum.NewEntry.Subject'.
        Func<int, string, string> texts = (language, key) =>
            language == 1033 && key == "Forum.NewEntry.Body" ? "Hello [User.Firstname], [Executor.Name] wrote \"[Entry.Text]\" in [Forum.NameLink]." : key;
        var sender = new TemplateMailSender("Forum.NewEntry", context, texts, context.User);
        // The recipient's LanguageId, 1033, selects the English body text.
        var recipient = new MailRecipient { UserId = 7, LanguageId = context.User.LanguageId };

        Assert.Equal("Hello Max, Erika Mustermann wrote \"When is the exam?\" in <a href='/forum/1'>Questions</a>.", sender.GetMailMessageBody(recipient));
        Assert.Equal("Forum.NewEntry.Subject", sender.GetMailMessageSubject(recipient));
        sender.SendEmail(recipient); // the user has no address: nothing is sent
    }
}
