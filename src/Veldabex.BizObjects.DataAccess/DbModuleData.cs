/*
 * Creates and removes temporary versions of a module and of its assigned-item relation, and loads
 * one module, all through stored procedures. Both create methods build a SqlParameter list from
 * the passed object and run it through DbAccess.Execute. They treat a SqlException or a non-zero
 * return value as failure, then copy the version the procedure leaves in the InputOutput @version
 * parameter onto the object they return. GetModule reads one row with Dapper. The two remove
 * methods hand DbVersionData.DeleteTempVersion the table and id column that fit each kind of
 * version.
 */
namespace Veldabex.BizObjects.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using Dapper;
    using log4net;
    using WELRODOR.Utils;
    using Veldabex.Core;
    using Veldabex.Core.Constants.Database;
    using Veldabex.Core.DTO;
    using Veldabex.Core.Interfaces;
    using Veldabex.DataAccess;

    /// <summary>
    /// Database module specific data access methods.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class DbModuleData : IModuleData
    {
        public Result<Web.Model.AdminTool.ContentManagement.ModuleItem> CreateAssignedItemsTempVersion(Web.Model.AdminTool.ContentManagement.ModuleItem moduleItem)
        {
            const string procedureName = "sp_CreateModuleItemsTempVersion";
            
            var sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@module_id", moduleItem.ModuleId));
            // @version works both ways. Only a positive existing Version is sent as input; zero or
            // a negative value leaves Value unset. After the call, the parameter holds the
            // procedure's version number.
            var paramVersion = new SqlParameter("@version", SqlDbType.Int) { Direction = ParameterDirection.InputOutput };
            if (moduleItem.Version > 0)
            {
                paramVersion.Value = moduleItem.Version;
            }

            sqlParams.Add(paramVersion);
            sqlParams.Add(new SqlParameter("@hidden", moduleItem.Hidden));
            sqlParams.Add(new SqlParameter("@manualStart", moduleItem.ManualStart));
            sqlParams.Add(new SqlParameter("@availableFrom", moduleItem.AvailableFrom));
            sqlParams.Add(new SqlParameter("@availableTo", moduleItem.AvailableTo));
            sqlParams.Add(new SqlParameter("@showInAppointments", moduleItem.ShowInAppointments));
            sqlParams.Add(new SqlParameter("@sortOrder", moduleItem.SortOrder));
            sqlParams.Add(new SqlParameter("@id", moduleItem.Id));
            // The three flag values pass through CommonHelper.GetInt, with 0 as its second
            // argument, before they are sent.
            sqlParams.Add(new SqlParameter("@isPrecondition", CommonHelper.GetInt(moduleItem.IsPrecondition, 0)));
            sqlParams.Add(new SqlParameter("@dependsOnPreconditions", CommonHelper.GetInt(moduleItem.DependsOnPreconditions, 0)));
            sqlParams.Add(new SqlParameter("@item_id", moduleItem.ItemId));
            sqlParams.Add(new SqlParameter("@isOptional", CommonHelper.GetInt(moduleItem.IsOptional, 0)));

            using (var db = new DbAccess())
            {
                int result;
                try
                {
                    result = db.Execute(procedureName, sqlParams);
                }
                catch (SqlException ex)
                {
                    return Result.Fail<Web.Model.AdminTool.ContentManagement.ModuleItem>(string.Format("SqlException occurred calling {0}, check the log for details." + ex, procedureName));
                }

                // Any non-zero value from Execute is reported as failure together with that value.
                // For example, a return of 1 gives "Call to sp_CreateModuleItemsTempVersion failed
                // with return value 1".
                if (result != 0)
                {
                    return Result.Fail<Web.Model.AdminTool.ContentManagement.ModuleItem>(string.Format("Call to {0} failed with return value {1}", procedureName, result));
                }
            }
            // paramVersion is the instance placed in sqlParams, so its value is read here, after
            // the using block. It is parsed from its string form, and DBNull turns the whole call
            // into a failure.
            if (paramVersion != null && paramVersion.Value != DBNull.Value)
            {
                moduleItem.Version = int.Parse(paramVersion.Value.ToString());
            }
            else
            {
                return Result.Fail<Web.Model.AdminTool.ContentManagement.ModuleItem>("Cannot parse new module items relation version");
            }
            
            return Result.Ok(moduleItem);
        }

        public Result<Module> CreateTempVersion(Module module)
        {
            const string procedureName = "sp_CreateModuleTempVersion";

            // config before connecting
            var sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@moduleId", module.Id));
            sqlParams.Add(new SqlParameter("@mandatorId", module.MandatorId));
            sqlParams.Add(new SqlParameter("@timeRestrictionType", module.TimeRestrictionType));
            sqlParams.Add(new SqlParameter("@availableFromWeeks", module.AvailableFromWeeks));
            sqlParams.Add(new SqlParameter("@availableToWeeks", module.AvailableToWeeks));
            sqlParams.Add(new SqlParameter("@availableFrom", module.AvailableFrom));
            sqlParams.Add(new SqlParameter("@availableTo", module.AvailableTo));
            sqlParams.Add(new SqlParameter("@scoringMode", module.ScoringMode));
            sqlParams.Add(new SqlParameter("@addItemScoreToModuleScore", module.AddItemScoreToModuleScore));
            sqlParams.Add(new SqlParameter("@participants", module.Participants));
            sqlParams.Add(new SqlParameter("@courseUnits", module.CourseUnits));
            sqlParams.Add(new SqlParameter("@trainers", module.Trainers));
            sqlParams.Add(new SqlParameter("@target", module.Target));
            sqlParams.Add(new SqlParameter("@showInAppointments", module.ShowInAppointments));
            sqlParams.Add(new SqlParameter("@notificationEnabled", module.NotificationEnabled));
            sqlParams.Add(new SqlParameter("@notificationStartWeeks", module.NotificationStartWeeks));
            sqlParams.Add(new SqlParameter("@notificationEndWeeks", module.NotificationEndWeeks));
            sqlParams.Add(new SqlParameter("@repeatNotificationInWeeks", module.RepeatNotificationInWeeks));
            sqlParams.Add(new SqlParameter("@availabilityNotificationEnabled", module.AvailabilityNotificationEnabled));
            sqlParams.Add(new SqlParameter("@countAllTrainingTitlesForStatus", module.CountAllTrainingTitlesForStatus));
            sqlParams.Add(new SqlParameter("@isCurriculum", module.IsCurriculum));
            sqlParams.Add(new SqlParameter("@viewMode", module.ViewMode));
            sqlParams.Add(new SqlParameter("@learningPathBackgroundType", module.LearningPathBackgroundType));
            // @chatId is added only for a non-empty Guid. For Guid.Empty the parameter is left out
            // of the call entirely.
            if (module.ChatId != Guid.Empty)
            {
                sqlParams.Add(new SqlParameter("@chatId", module.ChatId));
            }

            // Here the current Version is always sent as input, even when it is 0, and the
            // procedure's value replaces it after the call.
            var paramVersion = new SqlParameter("@version", SqlDbType.Int) { Value = module.Version, Direction = ParameterDirection.InputOutput };
            sqlParams.Add(paramVersion);
            using (var db = new DbAccess())
            {
                int result;
                try
                {
                    result = db.Execute(procedureName, sqlParams);
                }
                catch (SqlException)
                {
                    // The exception itself is not kept; the caller only gets a message naming the
                    // procedure.
                    return Result.Fail<Module>(string.Format("SqlException occurred calling {0}, check the log for details.", procedureName));
                }

                if (result != 0)
                {
                    return Result.Fail<Module>(string.Format("Call to {0} failed with return value {1}", procedureName, result));
                }
            }
            if (paramVersion != null && paramVersion.Value != DBNull.Value)
            {
                module.Version = int.Parse(paramVersion.Value.ToString());
            }

            return Result.Ok(module);
        }

        /// <summary>
        /// Opens its own connection and returns the first row of sp_GetModule mapped onto Module,
        /// or the default value when no row comes back. The user id is taken from appUser, and a
        /// null version is sent by Dapper as a database NULL.
        /// </summary>
        public Module GetModule(Guid id, IAppUser appUser, int? version)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn.QueryFirstOrDefault<Module>(
                    "sp_GetModule",
                    param: new { id, userId = appUser.UserId, version },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Deletes a temporary module-items version, matched on module_id in
        /// TableConstants.ModuleItems. Only the Success flag of the returned result is passed on;
        /// any message is dropped.
        /// </summary>
        public bool RemoveAssignedItemsTempVersion(Guid id, int version)
        {
            return DbVersionData.DeleteTempVersion(id: id, version: version, tableName: TableConstants.ModuleItems, idColumnName: "module_id").Success;
        }

        /// <summary>
        /// Works like the method above, but for the module row itself, matched on its id column in
        /// TableConstants.Modules.
        /// </summary>
        public bool RemoveTempVersion(Guid id, int version)
        {
            return DbVersionData.DeleteTempVersion(id: id, version: version, tableName: TableConstants.Modules, idColumnName: "id").Success;
        }
    }
}
