/*
 * Checks the SQL that the training status and table entry actions produce, and that a deletion run
 * without a database reports failure with an error text. It also checks the order of lock, expire
 * and unlock calls made by the voluntary override manager and operation, using a fake
 * IVoluntaryOverrideData that records each call.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Deletion;
using Veldabex.BizObjects.Deletion.EntryActions;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.BizObjects.StatusDeletion.Interfaces;
using Veldabex.BizObjects.StatusDeletion.Items;
using Veldabex.BizObjects.VoluntaryOverride;
using Xunit;

namespace Program.Tests.Part4;

public class MaintenanceTests
{
    [Fact]
    public void TrainingStatusActionsAreSqlOnTheStatusParameters()
    {
        IStatusActions actions = new DBTrainingStatusActions();

        // The commands take @user_id, @item_id, @educationTime_id and @originalUser_id as
        // parameters rather than inlined values.
        Assert.Contains(actions.DeleteActions(), a => a.Command == "DELETE FROM tblUserTrainingStatus WHERE user_id = @user_id AND training_id = @item_id;");
        Assert.Contains(actions.PreDeleteActions(), a => a.Command == "UPDATE tblUserItemScores SET user_id = @user_id WHERE referenceScore_id = @educationTime_id;");
        Assert.Contains(actions.RestoreActions(), a => a.Command.StartsWith("UPDATE tblStatusUserItemOverride SET user_id = @originalUser_id WHERE user_id = @user_id AND item_id = @item_id"));
        // The single condition string ends up verbatim after WHERE.
        Assert.Equal("DELETE FROM tblActionLog WHERE id='42';", new DeleteTableEntryAction("tblActionLog", null, new List<string> { "id='42'" }).Command);
    }

    [Fact]
    public void DeletionWithoutDatabaseFailsAsAWhole()
    {
        // The one custom SQL action cannot run without a database. The result then carries Failure
        // and a non-empty Error instead of throwing.
        var result = new DBDeletionManager(new List<IEntryAction<string>> { new CustomSqlEntryAction("SELECT 1") }).Execute();

        Assert.True(result.Failure);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    /// <summary>
    /// Records each lock, expire and unlock call in Calls, and unlock records how many item ids it
    /// got. When Failure is set, ExpireItem records its call first and then throws.
    /// </summary>
    private class OverrideData : IVoluntaryOverrideData
    {
        public Exception Failure;
        public List<string> Calls = new List<string>();
        public VoluntaryOverrideTrigger TriggerForVoluntaryOverride(int userId, Guid itemId) => VoluntaryOverrideTrigger.None;
        public void ExpireItem(int userId, Guid itemId) { Calls.Add("expire"); if (Failure != null) throw Failure; }
        public bool DoesScormSessionExist(int userId, Guid itemId, out List<string> themesWithSessions) { themesWithSessions = null; return false; }
        public bool LockUserItem(int userId, params Guid[] itemIds) { Calls.Add("lock"); return true; }
        public bool UnlockUserItem(int userId, params Guid[] itemIds) { Calls.Add("unlock " + itemIds.Length); return true; }
        public List<Guid> GetExpirableModuleItems(Guid moduleId, int userId) => new List<Guid>();
    }

    [Fact]
    public void VoluntaryOverrideExpiresTheItemReportsAndAlwaysUnlocks()
    {
        var data = new OverrideData();
        object result = null;
        // The callback's last argument is the result. Start returns true, and the callback
        // receives true after lock, expire and an unlock of the one item.
        Assert.True(new VoluntaryOverrideManager(data).Start(7, Guid.NewGuid(), (s, finished, percent, message, r) => result = r));
        Assert.Equal(new[] { "lock", "expire", "unlock 1" }, data.Calls);
        Assert.Equal(true, result);

        var failing = new OverrideData { Failure = new InvalidOperationException("item is locked") };
        string reported = null;
        // The exception message from ExpireItem reaches the callback as its message, with result
        // false. An unlock of two item ids, matching the two listed, still follows as the second
        // recorded call.
        new LongTermVoluntaryOverrideOperation(failing, 7, Guid.NewGuid(), new List<Guid> { Guid.NewGuid(), Guid.NewGuid() })
            .Run((s, finished, percent, message, r) => { reported = message; result = r; });
        Assert.Equal("item is locked", reported);
        Assert.Equal(false, result);
        Assert.Equal("unlock 2", failing.Calls[1]);
    }
}
