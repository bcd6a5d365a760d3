/*
 * Exercises static helpers of the business objects with no database present: sign-in results and
 * their message keys, the logon name taken from an identity, file naming, sizes and URLs, item
 * type parsing and the mandator comparer. Where a call needs a web context, the test fakes one
 * through HttpContext.Current and AppDomain data and clears them again afterwards.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.Core.Enums;
using Xunit;

namespace Program.Tests.Part4;

public class BusinessObjectTests
{
    [Fact]
    public void SignInWithoutDatabaseEndsInAnApplicationError()
    {
        var result = Authentication.AuthenticateMobileUser("demo", "mmuster", "secret");

        // No database is reachable, so sign-in ends in an application error and the result falls
        // back to the default mandator.
        Assert.Equal(AuthenticateStates.APPLICATION_ERROR, result.State);
        Assert.True(result.Mandator.IsDefault);
        // The resolver returns its key unchanged, so the assert sees which resource key each state
        // looks up. OK has no key and gives an empty string.
        Assert.Equal("Services.MobileContent.ResultMessage.UserBlocked",
            Authentication.AuthenticateStateText(AuthenticateStates.USER_BLOCKED, 1031, (language, key) => key));
        Assert.Equal("", Authentication.AuthenticateStateText(AuthenticateStates.OK, 1031, (language, key) => key));
    }

    [Fact]
    public void AnIdentityWithoutNameSignsInAsAnonymous()
    {
        var anonymous = BOMandator.DefaultMandator.DefaultMandator + @"\Anonymous";
        var identity = new System.Security.Claims.ClaimsIdentity("Cookies");
        System.AppDomain.CurrentDomain.SetData(".appVPath", "/"); // a web application, whose settings can be read
        System.AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.GetTempPath());
        System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("login.aspx", "", new System.IO.StringWriter()));
        // Record.Exception swallows the failure, because the test only needs the claim that is
        // added before it.
        Record.Exception(() => Authentication.GetLogonNameFromIdentity(identity)); // no database here: it stops after the claims
        System.Web.HttpContext.Current = null;
        System.AppDomain.CurrentDomain.SetData(".appVPath", null);
        System.AppDomain.CurrentDomain.SetData(".appPath", null);

        // An identity without a name gets a NameIdentifier claim made of the default mandator
        // followed by \Anonymous.
        Assert.Equal(anonymous, identity.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value);
    }

    [Fact]
    public void FilesGetSafeNamesSizesAndUrls()
    {
        // Each disallowed character becomes a hyphen.
        Assert.Equal("a-b-c.pdf", BOFiles.RemoveNotAllowedChars("a*b:c.pdf"));
        Assert.Equal("512 Bytes", BOFiles.GetDisplaySize(512, "unlimited"));
        // 512 stays in bytes, while 2048 / 1024 = 2 KB. A negative size shows the text passed in.
        Assert.Equal("2 KB", BOFiles.GetDisplaySize(2048, "unlimited"));
        Assert.Equal("unlimited", BOFiles.GetDisplaySize(-1, "unlimited"));
        Assert.Equal("/lms/file.aspx/id/42/disp/inline/", BOFiles.GetFileURL("/lms", "42", true));
        Assert.Equal(BOFiles.FileClasses.ActionLog, BOFiles.ParseFileClass("ActionLog"));
    }

    [Fact]
    public void ItemTypesParseFromNumberOrNameAndKnowWhetherTheyHaveAStatus()
    {
        // A numeric string parses by value and a name parses by member. Anything else throws
        // ArgumentOutOfRangeException.
        Assert.Equal(ItemType.Test, BOItems.ParseItemType("1"));
        Assert.Equal(ItemType.Forum, BOItems.ParseItemType("Forum"));
        Assert.Throws<ArgumentOutOfRangeException>(() => BOItems.ParseItemType("Nothing"));
        Assert.True(BOItems.IsItemTypeWithStatus(ItemType.Test));
        Assert.Contains(ItemType.Theme, BOItems.ScorableItemTypes);
        Assert.DoesNotContain(ItemType.Forum, BOItems.ScorableItemTypes);
    }

    [Fact]
    public void MandatorsCompareByTheirEditedValues()
    {
        var mandator = new MandatorModel { Name = "demo", Description = null, AzureTenantId = Guid.Empty };
        var same = new MandatorModel { Name = "demo", Description = "", AzureTenantId = Guid.Empty };

        // Null and empty descriptions count as equal, and their hash codes must match too, or a
        // hashed collection would treat the two as different entries.
        Assert.True(BOMandator.ViewComparer.Equals(mandator, same));
        Assert.Equal(BOMandator.ViewComparer.GetHashCode(mandator), BOMandator.ViewComparer.GetHashCode(same));
        Assert.False(BOMandator.ViewComparer.Equals(mandator, new MandatorModel { Name = "demo", Host = "lms.example" }));
    }
}
