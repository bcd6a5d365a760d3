/*
 * Supplies three ordered lists of entry actions for one user's status on one training: one removes
 * it, one moves it to another user before deletion, and one moves it back. The actions name tables
 * and map their columns to SQL parameters such as @user_id, @originalUser_id, @item_id,
 * @status_id, @certificate_id and @educationTime_id, which whatever runs the lists has to bind.
 * PreDeleteActions and RestoreActions mirror each other: where the first passes @user_id as the
 * value for user_id and matches user_id against @originalUser_id, the second swaps the two
 * parameters. Their plain SQL moves rating rows in opposite directions.
 */
namespace Veldabex.BizObjects.StatusDeletion.Items
{
    using System.Collections.Generic;
    using Veldabex.BizObjects.Deletion.Database;
    using Veldabex.BizObjects.Deletion.EntryActions;
    using Veldabex.BizObjects.Deletion.Interfaces;
    using Veldabex.BizObjects.StatusDeletion.Interfaces;

    /// <summary>
    /// Defines the training status action class.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class DBTrainingStatusActions : IStatusActions
    {
        /// <summary>
        /// Returns the commands that has to be run in order to delete a user's status.
        /// </summary>
        /// <returns>DeleteFlagStatusTables</returns>
        public List<IEntryAction<string>> DeleteActions()
        {
            // Runs sp_DeleteUserScorePhysical with @educationTime_id first. It then deletes
            // tblUserItemCertificate, tblPreDeletionDetail and tblStatusUserItemHistory rows by
            // one column each, followed by the four per-user tables matched on user_id = @user_id
            // plus the training column = @item_id (trainingEvent_id for tblTrainingEventCosts,
            // training_id elsewhere). The closing DELETE removes the user's ratings whose item_id
            // is the trainingTitle_id of the tblTrainings row with id @item_id. Because the WHERE
            // clause requires te.id = @item_id, ratings without such a training row stay.
            List<IEntryAction<string>> statusActions = new List<IEntryAction<string>>
            {
                new CustomSqlEntryAction(new List<string>
                {
                    @"EXEC sp_DeleteUserScorePhysical @educationTime_id;"
                }),

                new DeleteTableEntryAction(
                    "tblUserItemCertificate",
                    new Dictionary<string, string>
                    {
                        { "id", "@certificate_id" }
                    }),

                new DeleteTableEntryAction(
                    "tblPreDeletionDetail",
                    new Dictionary<string, string>
                    {
                        { "status_id", "@status_id" }
                    }),

                new DeleteTableEntryAction(
                    "tblStatusUserItemHistory",
                    new Dictionary<string, string>
                    {
                        { "id", "@status_id" }
                    }),

                new DeleteTableEntryAction(
                    "tblUserTrainingStatus",
                    new Dictionary<string,string>
                    {
                        { "user_id", "@user_id" },
                        { "training_id", "@item_id" }
                    }),

                new DeleteTableEntryAction(
                    "tblUserTrainingActions",
                    new Dictionary<string,string>
                    {
                        { "user_id", "@user_id" },
                        { "training_id", "@item_id" }
                    }),

                new DeleteTableEntryAction(
                    "tblTrainingEventCosts",
                    new Dictionary<string,string>
                    {
                        { "user_id", "@user_id" },
                        { "trainingEvent_id", "@item_id" }
                    }),

                new DeleteTableEntryAction(
                    "tblTrainingEventNights",
                    new Dictionary<string,string>
                    {
                        { "user_id", "@user_id" },
                        { "training_id", "@item_id" }
                    }),

                new CustomSqlEntryAction(@"
DELETE
    uir
FROM
    tblUsersItemsRatings uir
    LEFT JOIN tblTrainings te
        ON  te.trainingTitle_id = uir.item_id
WHERE
    uir.user_id = @user_id
    AND te.id = @item_id")
            };

            // Each call builds a new list, so a caller can change the returned list without
            // affecting later calls.
            return statusActions;
        }

        /// <summary>
        /// Returns the commands that has to be run in order to prepare the user's items to be deleted.
        /// </summary>
        /// <returns>PreDeleteFlagStatusTables</returns>
        public List<IEntryAction<string>> PreDeleteActions()
        {
            // Each PreDeleteTableEntryAction here gets user_id and @user_id as its second and
            // third arguments. For the per-user tables, its match dictionary compares user_id to
            // @originalUser_id and the training column to @item_id; the score, certificate and
            // history rows are matched only on their ids. tblUserItemScores appears twice, once
            // matched on referenceScore_id and once on id, both against @educationTime_id.
            List<IEntryAction<string>> statusActions = new List<IEntryAction<string>>
            {
                new PreDeleteTableEntryAction(
                    "tblUserItemScores",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "referenceScore_id", "@educationTime_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserItemScores",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "id", "@educationTime_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserItemCertificate",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "id", "@certificate_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblStatusUserItemHistory",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "id", "@status_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserTrainingStatus",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@originalUser_id" },
                        { "training_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserTrainingActions",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@originalUser_id" },
                        { "training_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblTrainingEventCosts",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@originalUser_id" },
                        { "trainingEvent_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblTrainingEventNights",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@originalUser_id" },
                        { "training_id", "@item_id" }
                    }),
                new PreDeleteTableEntryAction(
                    "tblStatusUserItemOverride",
                    "user_id",
                    "@user_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@originalUser_id" },
                        { "item_id", "@item_id" }
                    },
                    new List<string> { "NOT EXISTS(SELECT * FROM tblStatusUserItemOverride WHERE user_id = @user_id and item_id = @item_id)" }),
                new CustomSqlEntryAction(new List<string>
                {
                    @"
IF NOT EXISTS(SELECT * FROM tblStatusUserItemOverride WHERE user_id = @originalUser_id and item_id = @item_id)
BEGIN
    INSERT INTO
        tblStatusUserItemOverride
        (
            id,
            user_id,
            item_id,
            assignedDate,
            lastStatusCriteriaChangeDate,
            overrideAlertSentDate,
            overrideFinalAlertSentDate,
            overrideDate,
            readyForNewCreditPointsDate,
            voluntaryOverrideDate,
            periodStart,
            isInitialPeriod,
            periodActionType
        )
    SELECT
        NEWID(),
        @originalUser_id,
        item_id,
        assignedDate,
        lastStatusCriteriaChangeDate,
        overrideAlertSentDate,
        overrideFinalAlertSentDate,
        overrideDate,
        readyForNewCreditPointsDate,
        voluntaryOverrideDate,
        periodStart,
        isInitialPeriod,
        periodActionType
    FROM
        tblStatusUserItemOverride
    WHERE
        user_id = @user_id
        AND item_id = @item_id
END"
                }),

                new CustomSqlEntryAction(@"
UPDATE
    uir
SET
    user_id = @user_id
FROM
    tblUsersItemsRatings uir
    LEFT JOIN tblTrainings te
        ON  te.trainingTitle_id = uir.item_id
WHERE
    uir.user_id = @originalUser_id
    AND te.id = @item_id")
            };

            // The override action carries an extra condition string requiring that no
            // tblStatusUserItemOverride row exists yet for @user_id and @item_id. The IF NOT
            // EXISTS block after it runs only when @originalUser_id has no override row for the
            // item. It then copies every @user_id override row for that item under
            // @originalUser_id, with a new NEWID() id and all other columns kept. The closing
            // UPDATE sets user_id to @user_id on @originalUser_id's ratings whose item_id is the
            // training title of training @item_id.
            return statusActions;
        }

        public List<IEntryAction<string>> RestoreActions()
        {
            // The override step differs from PreDeleteActions. The IF EXISTS block first deletes
            // @originalUser_id's override row for the item while @user_id still has one, which
            // removes a row such as the copy inserted by PreDeleteActions. Only after that does
            // the override action with swapped parameters run, and this time it has no extra
            // condition.
            List<IEntryAction<string>> statusActions = new List<IEntryAction<string>>
            {
                new PreDeleteTableEntryAction(
                    "tblTrainingEventNights",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@user_id" },
                        { "training_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblTrainingEventCosts",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@user_id" },
                        { "trainingEvent_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserTrainingActions",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@user_id" },
                        { "training_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserTrainingStatus",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@user_id" },
                        { "training_id", "@item_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblStatusUserItemHistory",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "id", "@status_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserItemCertificate",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "id", "@certificate_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserItemScores",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "id", "@educationTime_id" }
                    }),

                new PreDeleteTableEntryAction(
                    "tblUserItemScores",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "referenceScore_id", "@educationTime_id" }
                    }),

                new CustomSqlEntryAction(new List<string>
                {
                    @"
IF EXISTS(SELECT * FROM tblStatusUserItemOverride WHERE user_id = @user_id AND item_id = @item_id)
BEGIN
    DELETE FROM
        tblStatusUserItemOverride
    WHERE
        user_id = @originalUser_id
        AND item_id = @item_id
END"
                }),

                new PreDeleteTableEntryAction(
                    "tblStatusUserItemOverride",
                    "user_id",
                    "@originalUser_id",
                    new Dictionary<string, string>
                    {
                        { "user_id", "@user_id" },
                        { "item_id", "@item_id" }
                    }),

                new CustomSqlEntryAction(@"
UPDATE
    uir
SET
    user_id = @originalUser_id
FROM
    tblUsersItemsRatings uir
    LEFT JOIN tblTrainings te
        ON  te.trainingTitle_id = uir.item_id
WHERE
    user_id = @user_id
    AND te.id = @item_id"),

                new DeleteTableEntryAction(
                    "tblPreDeletionDetail",
                    new Dictionary<string, string>
                    {
                        { "status_id", "@status_id" }
                    })
            };

            // The ratings UPDATE sets user_id back to @originalUser_id for @user_id's ratings on
            // the training title of training @item_id. The last action deletes the
            // tblPreDeletionDetail rows for @status_id, the same delete that DeleteActions
            // performs.
            return statusActions;
        }
    }
}
