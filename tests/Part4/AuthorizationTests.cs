/*
 * Tests encryption of strings, salted one-way password hashes, the random state of the code-flow
 * sign-in, the grid of role rights on functions and the password rule checks. The code-flow test
 * fakes a web request through HttpContext.Current and AppDomain data, which are process-wide, so
 * it restores them in finally.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authenticator;
using Xunit;

namespace Program.Tests.Part4;

public class AuthorizationTests
{
    [Fact]
    public void CryptorDecryptsWhatItEncryptsAndVerifiesOneWayPasswords()
    {
        string crypted = Cryptor.Encrypt("Server=db;Password=geheim äöü");
        // Non-ASCII text checks that the round trip keeps every character.
        Assert.NotEqual("Server=db;Password=geheim äöü", crypted);
        Assert.Equal("Server=db;Password=geheim äöü", Cryptor.Decrypt(crypted));
        Assert.Equal("", Cryptor.Encrypt(""));
        Assert.Null(Cryptor.Decrypt(null));

        string hash = Cryptor.OneWayEncription("s3cret!");
        Assert.True(Cryptor.VerifyPassword(hash, "s3cret!"));
        Assert.False(Cryptor.VerifyPassword(hash, "S3cret!"));
        Assert.False(Cryptor.VerifyPassword(null, "s3cret!"));
        // Two hashes of the same password differ, so each hash carries its own random part.
        Assert.NotEqual(hash, Cryptor.OneWayEncription("s3cret!"));
    }

    [Fact]
    public void OneWayPasswordsTakeManyIterationsAndTheFormerOnesStillVerify()
    {
        // The decoded hash holds a leading byte, a 16-byte salt and then the derived key.
        byte[] hash = System.Convert.FromBase64String(Cryptor.OneWayEncription("s3cret!"));
        // Recomputing with the same salt at 1000 iterations must not match, so hashing now uses a
        // different iteration count.
        using (var former = new System.Security.Cryptography.Rfc2898DeriveBytes("s3cret!", hash.Skip(1).Take(16).ToArray(), 1000))
            Assert.NotEqual(former.GetBytes(32), hash.Skip(17));
        Assert.True(Cryptor.VerifyPassword("AFh124ZtifBPhE+SS724JnD7pyH5T/6vRRjmrEoVVWUA25FEOJdEqL2vKVR3IG7T7S==", "s3cret!")); // 1000 iterations
    }

    [Fact]
    public void CryptorGivesEachEncryptionARandomIVAndStillDecryptsTheFormerForm()
    {
        Assert.NotEqual(Cryptor.Encrypt("geheim"), Cryptor.Encrypt("geheim"));
        Assert.Equal("geheim", Cryptor.Decrypt(Cryptor.Encrypt("geheim")));
        Assert.Equal("geheim", Cryptor.Decrypt("LnlkAjr8ORJoiyony6LwZg==")); // crypted with the fixed IV
    }

    [Fact]
    public void CodeFlowAsksForTheCodeWithARandomStateKeptInACookie()
    {
        var authenticator = new CodeFlowVeldabexAuthenticator(new Mandator());
        System.AppDomain.CurrentDomain.SetData(".appVPath", "/"); // a web application, where new cookies read their defaults
        System.AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());
        try
        {
            var states = new string[2];
            for (int i = 0; i < states.Length; i++)
            {
                // A fresh context per iteration gives each LogIn its own response, so the second
                // cookie is not read back from the first.
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("login.aspx", "", new StringWriter())) { ApplicationInstance = new HttpApplication() };
                authenticator.LogIn();
                states[i] = HttpContext.Current.Response.Cookies["CodeFlowState"].Value;
            }
            Assert.NotEmpty(states[0]);
            Assert.NotEqual(states[0], states[1]);
        }
        finally
        {
            // Clearing these keeps the fake web context from leaking into other tests in the
            // process.
            HttpContext.Current = null;
            System.AppDomain.CurrentDomain.SetData(".appVPath", null);
            System.AppDomain.CurrentDomain.SetData(".appPath", null);
        }
    }

    [Fact]
    public void RoleFunctionGridGivesTheRightOfARoleOnAFunction()
    {
        var table = new DataTable();
        foreach (string column in new[] { "description", "shortcut", "id", "r90", "r10" })
            table.Columns.Add(column);
        // The first row holds the role ids and the second the role shortcuts. Each later row is a
        // function with its shortcut, its id and a 1 or 0 in each role column.
        table.Rows.Add("", "", "", "90", "10");
        table.Rows.Add("", "", "", "ADMIN", "LEARNER");
        table.Rows.Add("All items", "FcnIsAuthorizedForAllItems", "7", "1", "0");
        var dataSet = new DataSet();
        dataSet.Tables.Add(table);

        var grid = new RoleFunctionGrid(dataSet);
        Assert.True(grid.GetRightByRoleIDAndFunctionShortcut(90, "FcnIsAuthorizedForAllItems"));
        Assert.False(grid.GetRightByRoleIDAndFunctionShortcut(10, "FcnIsAuthorizedForAllItems"));
        // An unknown function shortcut gives false rather than throwing.
        Assert.False(grid.GetRightByRoleIDAndFunctionShortcut(90, "FcnUnknown"));
        Assert.Equal(90, grid.m_rRoleShortcutToID["ADMIN"]);
    }

    [Fact]
    public void PasswordCheckerAppliesTheMandatorsPasswordRules()
    {
        var checker = new Veldabex.BizObjects.User.PasswordChecker(new Veldabex.BizObjects.User.PasswordSettings(8, 0, "a1"));
        // "ab1" is below the minimum length, and "abcdefgh" has the length but fails the
        // required-characters check. "abcdefg1" passes both.
        Assert.Equal(Veldabex.Core.Enums.PasswordCheck.PASSWORD_TOO_SHORT, checker.CheckPassword("ab1", null));
        Assert.Equal(Veldabex.Core.Enums.PasswordCheck.PASSWORD_REQUIRED_CHARS_MISSING, checker.CheckPassword("abcdefgh", null));
        Assert.Equal(Veldabex.Core.Enums.PasswordCheck.PASSWORD_ACCEPTED, checker.CheckPassword("abcdefg1", null));
    }
}
