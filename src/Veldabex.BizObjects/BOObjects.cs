/*
 * Reads, saves and deletes generic admin objects through the sp_*Object procedures, telling them
 * apart by an ObjectType number. Most calls go through DbAccess, with the connection closed in
 * finally or by disposal, and turn a non-zero procedure return into a DatabaseException;
 * ChangeObject instead logs and reports -1. MapRowToObject turns a row from these procedures into
 * an ObjectModel using the names in Columns. Temporary versions follow a create, read and remove
 * cycle: CreateTempVersion writes the version output back into the DTO, GetObject(id, version,
 * user) reads it through Dapper, and RemoveTempVersion deletes it through DbVersionData.
 */
using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
	[ComVisible(true)]
	public class BOObjects : IObjectData
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(BOObjects));

		/// <summary>
		/// Column names of result rows from the object procedures. MapRowToObject and
		/// RemoveTempVersion read through them, so they must match what the procedures return.
		/// </summary>
		public static class Columns
		{
			public static readonly string Id = "id";
			public static readonly string Title = "title";
			public static readonly string TitleForLearners = "titleForLearners";
			public static readonly string TitleForLearnersAdmin = "titleForLearnersAdmin";
			public static readonly string Description = "description";
			public static readonly string MandatorId = "mandator_id";
			public static readonly string CreatedBy = "createdBy";
			public static readonly string CreatedDate = "created";
			public static readonly string ModifiedBy = "modifiedBy";
			public static readonly string ModifiedDate = "modified";
			public static readonly string LastModifiedBy = "lastModifiedBy";
			public static readonly string LastModifiedDate = "lastModified";
			public static readonly string Version = "version";
			public static readonly string DeletedBy = "deletedBy";
			public static readonly string DeletedByUserId = "deletedBy_user_id";
			public static readonly string DeletedDate = "deleted";
			public static readonly string MandatorName = "mandator_name";
		}

		[Serializable()]
		public enum SortSpec
		{
			Undef = -1,
			TitleAsc,
			TitleDesc,
			ModifiedAsc,
			ModifiedDesc,
			DescriptionAsc,
			DescriptionDesc
		}

		/// <summary>
		/// Sent to the procedures as an int: None is 0 and the others count up from 1 in
		/// declaration order, so reordering members changes what the database receives.
		/// </summary>
		public enum ObjectType
		{
			None = 0,
			Qualification,
			MainFocus,
			ProtocolType,
			TrainingAgendaSubject,
			TrainingAgendaContent,
			TrainingAgendaLearningTarget,
			TrainingAgendaSkill,
			ExternalItemCategory,
			Chat
		}

		public static DataTable GetObjects(ObjectType objectType, Guid? mandator_id, SortSpec sortOrder,
			string globalSearchValue, string filterModifiedBy,
			int? recordsPerPage, int cursorPos, ref int maxRecordsInDatabase)
		{
			// Seeded with the caller's value and read back after the call.
			var maxRecordsInDatabaseParam = new SqlParameter("@maxRecordsInDatabase", maxRecordsInDatabase)
			{
				Direction = ParameterDirection.InputOutput
			};
			// Empty search strings, and a recordsPerPage of null or -1, are all sent as null
			// rather than as given.
			var sqlparams = new List<SqlParameter>
			{
				new SqlParameter("@objectType", SqlDbType.Int) { Value = (int)objectType },
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
				new SqlParameter("@sortOrder", SqlDbType.Int) { Value = (int)sortOrder },
				new SqlParameter("@globalSearch", globalSearchValue)
				  { Value = globalSearchValue == string.Empty ? null : globalSearchValue },
				new SqlParameter("@filterModifiedBy", SqlDbType.NVarChar)
				  { Value = filterModifiedBy == string.Empty ? null : filterModifiedBy },
				new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursorPos },
				new SqlParameter("@recordsPerPage", SqlDbType.BigInt)
				  { Value = recordsPerPage == null || recordsPerPage == -1 ? null : recordsPerPage }
			, maxRecordsInDatabaseParam
			};

			using (var dbAccess = new DbAccess())
			{
				int nRetVal = dbAccess.GetDataSetRows(out var ds, "sp_GetObjects", sqlparams);

				if (nRetVal != 0)
				{
					throw new DatabaseException("sp_GetObjects", nRetVal);
				}

				// Reset before reading, so an empty first table reports 0 even when the output
				// parameter was filled.
				maxRecordsInDatabase = 0;

				if (ds != null && ds.Tables.Count > 0)
				{
					if (ds.Tables[0].Rows.Count > 0)
					{
						// MaxRecord enthält die Summe aller Datensätze wenn kein recordsPerPage gesetzt wurde sonst Anzahl Datensätze die zum Verarbeiten geholt wurden.
						maxRecordsInDatabase = maxRecordsInDatabaseParam.Value.GetInt(0);
					}

					// The first table is returned even with no rows. Null comes back only when the
					// data set is null or has no tables.
					return ds.Tables[0];
				}
			}

			return null;
		}

		/// <summary>
		/// A null version is passed through as given. The first table is indexed directly, and its
		/// first row is returned, or null when it is empty.
		/// </summary>
		public static DataRow GetObject(Guid id, int? version = null)
		{
			var sqlparams = new List<SqlParameter>();
			sqlparams.Add(new SqlParameter("@id", id));
			sqlparams.Add(new SqlParameter("@version", version));

			DbAccess dbAccess = new DbAccess();

			try
			{
				DataTable table = dbAccess.GetDataSetRows("sp_GetObject", sqlparams).Tables[0];

				if (table.Rows.Count > 0)
				{
					return table.Rows[0];
				}
				return null;
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Add/Edit instance of Object
		/// </summary>
		/// <param name="objectType">Type of the object.</param>
		/// <param name="id">Object GUID</param>
		/// <param name="mandator_id">Mandator GUID</param>
		/// <param name="title">Title</param>
		/// <param name="titleForLearners">Title for learners</param>
		/// <param name="description">Description</param>
		/// <returns>0 if OK, else -1</returns>
		public static int ChangeObject(ObjectType objectType, ref Guid? id, Guid mandator_id, string title, string titleForLearners, string description,
			 AppUser currentUser, out int mainVersion)
		{
			// An id that is null or Guid.Empty marks an insert: @id then goes in as null, and the
			// procedure's output value becomes the new id.
			bool isNew = !id.HasValue || id == Guid.Empty;
			SqlParameter idParm = new SqlParameter("@id", SqlDbType.UniqueIdentifier)
			{
				Direction = ParameterDirection.InputOutput,
				Value = !isNew ? id : null
			};

			SqlParameter mainVersionParm = new SqlParameter("@mainVersion", SqlDbType.Int)
			{
				Direction = ParameterDirection.Output
			};

			var sqlparams = new List<SqlParameter>
			{
				new SqlParameter("@objectType_id", objectType),
				new SqlParameter("@mandatorId", mandator_id),
				new SqlParameter("@title", title),
				new SqlParameter("@titleForLearners", titleForLearners),
				new SqlParameter("@description", description),
				new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId },
				mainVersionParm,
				idParm
			};

			int nRetVal = -1;

			DbAccess dbAccess = new DbAccess();

			try
			{
				nRetVal = dbAccess.Execute("sp_SaveObject", sqlparams);
				if (nRetVal != 0)
				{
					throw new DatabaseException("sp_SaveObject", nRetVal);
				}

				// The ref id is overwritten only for inserts; for updates it keeps the caller's
				// value.
				if (isNew)
				{
					id = (Guid)idParm.Value;
				}

				mainVersion = (int)mainVersionParm.Value;
			}
			catch (Exception ex)
			{
				// Every exception from the save, including the DatabaseException thrown above for
				// a non-zero return, is logged and turned into -1 with mainVersion 0. Save
				// failures therefore reach the caller as -1 rather than as an exception.
				log.Error("Error saving object " + ex);
				mainVersion = 0;
				nRetVal = -1;
			}
			finally
			{
				dbAccess.CloseConnection();
			}

			return nRetVal;
		}

		/// <summary>
		/// Returns true on success. A non-zero return or a failing call surfaces as an exception,
		/// so false is never returned.
		/// </summary>
		public static bool DeleteObject(Guid id, AppUser currentUser)
		{
			var sqlparams = new List<SqlParameter>();
			sqlparams.Add(new SqlParameter("@id", id));
			sqlparams.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId });

			int nRetVal = -1;

			DbAccess dbAccess = new DbAccess();

			try
			{
				nRetVal = dbAccess.Execute("sp_DeleteObject", sqlparams);
				if (nRetVal != 0)
				{
					throw new DatabaseException("sp_DeleteObject", nRetVal);
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
			return nRetVal == 0;
		}

		/// <summary>
		/// Calls sp_DeleteObjectPhysical and throws DatabaseException on a non-zero return. Unlike
		/// DeleteObject, no user id is passed.
		/// </summary>
		public static void DeleteObjectPhysical(Guid id)
		{
			var sqlparams = new List<SqlParameter>();
			sqlparams.Add(new SqlParameter("@id", id));


			int nRetVal = -1;

			DbAccess dbAccess = new DbAccess();

			try
			{
				nRetVal = dbAccess.Execute("sp_DeleteObjectPhysical", sqlparams);
				if (nRetVal != 0)
				{
					throw new DatabaseException("sp_DeleteObjectPhysical", nRetVal);
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		#region Converter

		/// <summary>
		/// Fills existingObject in place when one is given, otherwise a new ObjectModel. Guid.Empty
		/// and 0 are given as the defaults for id, mandator and version.
		/// </summary>
		public static ObjectModel MapRowToObject(DataRow row, ObjectModel existingObject = null)
		{
			existingObject = existingObject ?? new ObjectModel();
			existingObject.Id = row.GetColumnValue(Columns.Id, Guid.Empty);
			existingObject.MandatorId = row.GetColumnValue(Columns.MandatorId, Guid.Empty);
			existingObject.Title = row.GetColumnValue<string>(Columns.Title);
			// When the row carries titleForLearnersAdmin, that column fills TitleForLearners
			// instead of titleForLearners.
			if(row.Table.Columns.Contains(Columns.TitleForLearnersAdmin))
            {
				existingObject.TitleForLearners = row.GetColumnValue<string>(Columns.TitleForLearnersAdmin);
            }
			else
            {
				existingObject.TitleForLearners = row.GetColumnValue<string>(Columns.TitleForLearners);
			}

			existingObject.Description = row.GetColumnValue<string>(Columns.Description);
			existingObject.ModifiedData = new ModifiedData(row);
			existingObject.DeletedBy = row.GetColumnValue<string>(Columns.DeletedBy);
			existingObject.DeletedByUserId = row.GetColumnValue<int?>(Columns.DeletedByUserId);
			existingObject.DeletedDate = row.GetColumnValue<DateTime?>(Columns.DeletedDate);
			existingObject.Version = row.GetColumnValue(Columns.Version, 0);

			// Runs after every assignment, so whatever change state it clears covers the values
			// just loaded.
			existingObject.ResetChanges();

			return existingObject;
		}

		#endregion Converter

		#region Versioning

		/// <summary>
		/// A SqlException is logged and returned as a failed Result, and a non-zero return also
		/// fails. On success the version output is written into obj, and that same instance is
		/// returned.
		/// </summary>
		public Result<Veldabex.Core.DTO.Object> CreateTempVersion(Veldabex.Core.DTO.Object obj, int currentUserId)
		{
			const string spName = "sp_CreateObjectTempVersion";

			var versionParm = new SqlParameter("version", SqlDbType.Int)
			{
				Value = obj.Version,
				Direction = ParameterDirection.InputOutput
			};

			var sqlparams = new List<SqlParameter>
			{
				new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = obj.Id },
				new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = obj.MandatorId },
				new SqlParameter("@objectType_id", obj.ObjectType),
				new SqlParameter("@title", obj.Title),
				new SqlParameter("@titleForLearners", obj.TitleForLearners),
				new SqlParameter("@description", obj.Description),
				new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId },
				versionParm
			};

			using (var dbAccess = new DbAccess())
			{
				int result;
				try
				{
					result = dbAccess.Execute(spName, sqlparams);
				}
				catch (SqlException ex)
				{
					log.Error("Exception executing " + spName + " " + ex);
					return Result.Fail<Veldabex.Core.DTO.Object>($"SqlException occurred calling {spName}, check the log for details.");
				}

				if (result != 0)
				{
					return Result.Fail<Veldabex.Core.DTO.Object>($"Call to {spName} failed with return value {result}");
				}
			}
			if (versionParm.Value != DBNull.Value)
			{
				obj.Version = int.Parse(versionParm.Value.ToString());
			}

			return Result.Ok(obj);
		}

		/// <summary>
		/// Reads one version of an object through Dapper and returns null when sp_GetObject yields
		/// no row.
		/// </summary>
		public ObjectModel GetObject(Guid id, int version, AppUser appUser)
		{
			using (var connection = Database.CreateConnection())
			{
				connection.Open();
				return connection.QueryFirstOrDefault<ObjectModel>("sp_GetObject", new
				{
					id,
					version
				}, commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure);
			}
		}

		/// <summary>
		/// Deletes that temporary version from the objects table, keyed by the id column, and
		/// returns only its Success flag.
		/// </summary>
		public bool RemoveTempVersion(Guid id, int version)
		{
			return DbVersionData.DeleteTempVersion(id, version, TableConstants.Objects, Columns.Id).Success;
		}
		#endregion Versioning
	}
}
