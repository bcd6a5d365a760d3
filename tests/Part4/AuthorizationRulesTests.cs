/*
 * Tests how a user's right on an item is derived from an Authorization, and how rights are parsed
 * from database values. The nested User is a fixed IAppUser whose id, organisation units and
 * functions each test changes through object initializers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Veldabex.BizObjects.Authorization;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Xunit;

namespace Program.Tests.Part4;

public class AuthorizationRulesTests
{
    /// <summary>
    /// Test user whose resource lookups return the key and whose HasFunction only checks the
    /// Functions list.
    /// </summary>
    private class User : IAppUser
    {
        public int UserId { get; set; } = 7;
        public int LanguageId => 1031;
        public Guid MandantId => Guid.Empty;
        public string Name => "Max Muster";
        public CultureInfo CultureInfo => CultureInfo.InvariantCulture;
        public List<Guid> OrganisationUnits { get; set; } = new List<Guid>();
        public List<Function> Functions { get; set; } = new List<Function>();
        public string ResourceString(string key) => key;
        public string ResourceStringWithSeparator(string key) => key + ":";
        public bool HasFunction(Function function) => Functions.Contains(function);
    }

    [Fact]
    public void TheUsersRightIsTheBestOfOwnerFunctionOrganisationUnitsAndGlobal()
    {
        Guid sales = Guid.NewGuid(), support = Guid.NewGuid();
        // The global right is none, user 3 is the owner, sales grants read and support grants
        // write.
        var authorization = new Authorization(Right.none, 3, new Dictionary<Guid, Right> { { sales, Right.read }, { support, Right.write } });

        Assert.Equal(Right.none, ItemOuAuthorizationChecker.GetUserRight(new User(), authorization));
        Assert.Equal(Right.read, ItemOuAuthorizationChecker.GetUserRight(new User { OrganisationUnits = { sales } }, authorization));
        // A user in both units gets the higher of their rights, which is write.
        Assert.Equal(Right.write, ItemOuAuthorizationChecker.GetUserRight(new User { OrganisationUnits = { sales, support } }, authorization));
        // User 3, the owner, gets write even without any unit.
        Assert.Equal(Right.write, ItemOuAuthorizationChecker.GetUserRight(new User { UserId = 3 }, authorization));
        // The all-items function alone gives write.
        Assert.Equal(Right.write, ItemOuAuthorizationChecker.GetUserRight(new User { Functions = { Function.FcnIsAuthorizedForAllItems } }, authorization));
        // With read passed as the third argument, a user with no other grant gets read.
        Assert.Equal(Right.read, ItemOuAuthorizationChecker.GetUserRight(new User(), authorization, Right.read));
        // Passing a list of functions lets a user who holds one of them get write.
        Assert.Equal(Right.write, ItemOuAuthorizationChecker.GetUserRight(new User { Functions = { Function.FcnHasAccessToAllQuestionPools } }, authorization,
            new List<Function> { Function.FcnHasAccessToAllQuestionPools }));
        Assert.Throws<ArgumentNullException>(() => ItemOuAuthorizationChecker.GetUserRight(null, authorization));
    }

    [Fact]
    public void RightsParseFromDatabaseValuesAndAnEmptyAuthorizationAllowsNothing()
    {
        // Strings and numbers both parse, with 1 giving read, while DBNull and an unknown name
        // give none.
        Assert.Equal(Right.write, AuthorizationHelper.ParseRight("write"));
        Assert.Equal(Right.read, AuthorizationHelper.ParseRight(1));
        Assert.Equal(Right.none, AuthorizationHelper.ParseRight(DBNull.Value));
        Assert.Equal(Right.none, AuthorizationHelper.ParseRight("admin"));
        // An Authorization built from false grants not even read, here to a null user.
        Assert.False(new Authorization(false).IsActionAuthorized(null, Right.read));
    }
}
