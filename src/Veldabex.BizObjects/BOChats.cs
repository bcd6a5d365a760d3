/*
 * Reads and writes chat data through SQL Server stored procedures and inline SQL. This covers the
 * paged, searchable chat list, target-group assignments, and the link from a chat's Guid to its
 * Teams chat id and web URL in tblChats. It also provides the feeds of target-group membership
 * changes and deleted chats since a given time, which a Teams sync uses. Most methods use Dapper
 * on connections from Database.CreateConnection. SelectTargetGroups uses DbAccess instead and
 * closes it in finally. Error handling varies by method: some return Result failures, some return
 * null, one only logs, and others let exceptions propagate.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Dapper;
using Veldabex.Core;
using System.ComponentModel.DataAnnotations;
using Veldabex.BizObjects.User;
using Veldabex.DataAccess;
using Microsoft.Graph;
using Veldabex.BizObjects.MsTeams;
using Veldabex.BizObjects.Comparers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BOChats
    {
        public BOChats()
        {
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(BOChats));

        /// <summary>
        /// Loads every chat with no search or paging and projects the Id and Title columns into
        /// pairs. A failed query gives an empty list, not an error.
        /// </summary>
        public static List<KeyValuePair<Guid, string>> GetAllChatsForDropdown(Guid mandator_id, string sortColumn = null, bool sortAscending = true)
        {
            var totalRecords = 0;
            var chats = GetChats(mandator_id, ref totalRecords, null, sortColumn, sortAscending);
            if (chats.Failure)
            {
                return new List<KeyValuePair<Guid, string>>();
            }

            return chats
                .Value
                .AsEnumerable()
                .Select(row => new KeyValuePair<Guid, string>(CommonHelper.GetGuid(row[BOObjects.Columns.Id]), row[BOObjects.Columns.Title].ToString()))
                .ToList();
        }

        /// <summary>
        /// totalRecords is filled from the procedure's output parameter, which lets paged callers
        /// get the full match count along with one page of rows.
        /// </summary>
        public static Result<DataTable> GetChats(Guid mandator_id, ref int totalRecords, string globalSearchValue = null, string sortColumn = null, bool sortAscending = true, int? pageIndex = null, int? recordsPerPage = null)
        {
            var storedProcName = "sp_GetChats";
            var totalRecordParamName = "@totalRecords";

            // The global search value is split into two parts that the procedure receives as
            // firstname and lastname.
            var searchPattern = DbUtil.SplitSeachPattern(globalSearchValue, true);

            var ds = new DataTable();
            var parameters = new DynamicParameters(new
            {
                mandator_id = mandator_id,
                firstname = searchPattern.Item1,
                lastname = searchPattern.Item2,
                sortColumn = sortColumn,
                sortAscending = sortAscending,
                pageIndex = pageIndex,
                recordsPerPage = recordsPerPage
            });

            parameters.Add(totalRecordParamName, direction: ParameterDirection.Output, dbType: DbType.Int32);

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                try
                {
                    ds.Load(connection.ExecuteReader(storedProcName, parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure));
                    // The output parameter can only be read here, after ExecuteReader's results
                    // have been fully consumed by DataTable.Load.
                    totalRecords = parameters.Get<int>(totalRecordParamName);
                    return Result.Ok(ds);
                }
                catch (SqlException ex)
                {
                    var errorMsg = $"SQL Exception occurred when executing '{storedProcName}'";
                    log.Error(errorMsg, ex);
                    totalRecords = 0;
                    return Result.Fail<DataTable>(errorMsg);
                }
            }
        }

        /// <summary>
        /// Returns the first result table of sp_GetChatTargetGroups for the chat. It returns null
        /// when there is no table or when any exception occurs, so callers must check for null.
        /// </summary>
        public static DataTable SelectTargetGroups(Guid chatId)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@id", chatId));

            try
            {
                var dataSet = dbAccess.GetDataSetRows("sp_GetChatTargetGroups", paramList);

                if (dataSet != null &&
                    dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }

                return null;
            }
            catch (Exception ex)
            {
                log.Error("Exception in sp_GetChatTargetGroups" + ex);
                return null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Passes the target-group ids to sp_GetChatTargetGroups's counterpart
        /// sp_SaveChatTargetGroups as one parameter built by DbUtil.DapperParam. Any exception
        /// becomes a failed Result that includes the exception message.
        /// </summary>
        public static Result SaveAssignedTargetGroups(Guid chatId, IEnumerable<int> targetGroups)
        {
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    connection.Execute(
                        "sp_SaveChatTargetGroups",
                        new
                        {
                            id = chatId,
                            targetGroups = DbUtil.DapperParam(targetGroups)
                        },
                        commandTimeout: Database.CommandTimeout,
                        commandType: CommandType.StoredProcedure);

                    return Result.Ok();
                }
            }
            catch (Exception ex)
            {
                var errorMsg = "Exception saving chat target groups";
                log.Error(errorMsg, ex);
                return Result.Fail(errorMsg + ": " + ex.Message);
            }
        }


        /// <summary>
        /// Inserts or updates the Teams chat id and web URL for a chat Guid. Errors are only
        /// logged, so callers cannot tell whether the row was saved.
        /// </summary>
        public static void SaveChat(Guid id, string teamsChatId, string webURL)
        {
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    // The INSERT lists no columns, so it depends on tblChats having exactly the
                    // columns id, teamsChatId and webURL in that order.
                    connection.Execute(@"IF(NOT EXISTS(SELECT * FROM tblChats WHERE id = @id))
BEGIN
    INSERT INTO tblChats VALUES(@id, @teamsChatId, @webURL)
END
ELSE
BEGIN
    UPDATE tblChats SET teamsChatId = @teamsChatId, webURL = @webURL WHERE id = @id    
END",
                       new { id, teamsChatId, webURL },
                       commandTimeout: Database.CommandTimeout,
                       commandType: CommandType.Text);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error saving chat ID in tblChats", ex);
            }
        }

        /// <summary>
        /// The Item1 and Item2 aliases let Dapper fill the Tuple's constructor. If there is no row,
        /// the result is null. Database exceptions propagate.
        /// </summary>
        public static Tuple<string, string> GetChatIdAndWebURL(Guid id)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return connection.Query<Tuple<string, string>>("SELECT teamsChatId AS Item1, webURL AS Item2 FROM tblChats WHERE id = @id", new { id }, commandTimeout: Database.CommandTimeout, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        /// <summary>
        /// Groups membership rows by Teams chat id into lists of Graph conversation members. Rows
        /// with an empty chat id are skipped.
        /// </summary>
        public static Dictionary<string, List<AadUserConversationMember>> GetChatTGMembershipChanges(Guid mandatorId, DateTime? changedSince)
        {
            var result = new Dictionary<string, List<AadUserConversationMember>>();

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                using (var dbReader = connection.ExecuteReader("sp_GetChatTGMembershipChanges", new { mandatorId, changedSince }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure))
                {
                    while (dbReader.Read())
                    {
                        var teamsChatId = dbReader["teamsChatId"].ToString();
                        var veldabexId = CommonHelper.GetInt(dbReader["user_id"]);
                        var azureAdId = CommonHelper.GetGuidNullable(dbReader["azureAD_id"]);
                        var userPrincipalName = dbReader["businessEmail"].ToString();

                        if (!string.IsNullOrEmpty(teamsChatId))
                        {
                            // The chat entry is added before the empty-user check, so a chat with
                            // no remaining members still appears in the result with an empty list.
                            if (!result.ContainsKey(teamsChatId))
                            {
                                result.Add(teamsChatId, new List<AadUserConversationMember>());
                            }

                            // In the case of an empty chat, we'll get a single row back with null userId-related values
                            if (azureAdId == null && string.IsNullOrEmpty(userPrincipalName))
                            {
                                log.InfoFormat("Teams chat '{0}' has an entry with no user details, assuming this is due to chat having no remaining members.", teamsChatId);
                                continue;
                            }

                            var chatAttendee =
                                new ChatAttendee
                                {
                                    VeldabexId = veldabexId,
                                    AzureAdId = azureAdId,
                                    UserPrincipalName = userPrincipalName,
                                    IsOwner = false
                                }.GetChatParticipantInfo();

                            // A row is dropped if its member matches an existing one by user id or
                            // by email. For example, two rows for chat A with user 5 and the same
                            // email give one member.
                            if (!result[teamsChatId].Contains(chatAttendee, ChatMemberComparer.UserIdComparer)
                                && !result[teamsChatId].Contains(chatAttendee, ChatMemberComparer.EmailComparer))
                            {
                                result[teamsChatId].Add(chatAttendee);
                            }
                            else
                            {
                                // Ignore noise rows due to the SQL SP query
                                log.WarnFormat(
                                    "Skipping duplicate TG membership change row with values: {{ teamsChatId: '{0}', userId: {1}, azureId: {2}, businessEmail: '{3}' }}",
                                    teamsChatId ?? "<null>",
                                    veldabexId.ToString() ?? "<null>",
                                    azureAdId.ToString() ?? "<null>",
                                    userPrincipalName ?? "<null>");
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns (chat Guid, text) pairs of chats deleted since changedSince, built by Dapper
        /// multi-mapping through Tuple.Create. Only a SqlException is turned into a failed Result.
        /// </summary>
        public static Result<List<Tuple<Guid, string>>> GetDeletedChats(Guid mandatorId, DateTime? changedSince)
        {
            string storedProcedureName = "sp_GetDeletedChats";

            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    return Result.Ok(connection.Query<Guid, string, Tuple<Guid, string>>(
                        storedProcedureName,
                        Tuple.Create,
                        new { mandatorId, changedSince },
                        commandTimeout: Database.CommandTimeout,
                        commandType: CommandType.StoredProcedure,
                        splitOn: "*").ToList()
                    );
                }
            }
            catch (SqlException ex)
            {
                var errorMsg = "Error occurred when executing " + storedProcedureName;
                log.Error(errorMsg, ex);
                return Result.Fail<List<Tuple<Guid, string>>>(errorMsg);
            }
        }
    }
}
