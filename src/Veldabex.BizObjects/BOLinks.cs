/*
 * Reads links through stored procedures, using either Dapper over Database.CreateConnection or
 * DbAccess, and builds the URLs under which a link tag is opened. Permission-aware reads send
 * sp_GetLinksWithUser the caller's user id and whether the caller holds
 * FcnIsAuthorizedForAllItems. Temporary versions are created with an input/output version
 * parameter and removed through DbVersionData. URL building runs from GenerateLink through
 * LinkFormat to GetLinkBaseUrl, which merges a user URL into the configured paths with CombineUrls
 * before it chooses protocol, host and path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using Dapper;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;
using Veldabex.Core.Interfaces;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Linker;

namespace Veldabex.BizObjects
{
	[ComVisible(true)]
	public class BOLinks : ILinkData
	{
		/// <summary>
		/// GetLinks sends these numbers to sp_GetLinksWithUser as sortOrder. Undef is -1, and the
		/// rest run from 0 to 13 in ascending/descending pairs.
		/// </summary>
		[Serializable()]
		public enum SortSpec
		{
			Undef = -1,
			TitleAsc = 0,
			TitleDesc = 1,
			TitleForLearnersAsc = 2,
			TitleForLearnersDesc = 3,
			CreatedByAsc = 4,
			CreatedByDesc = 5,
			ModifiedByAsc = 6,
			ModifiedByDesc = 7,
			CreatedDateAsc = 8,
			CreatedDateDesc = 9,
			ModifiedDateAsc = 10,
			ModifiedDateDesc = 11,
			TitleForLearnersAdminAsc = 12,
			TitleForLearnersAdminDesc = 13
		}

		/// <summary>
		/// Used both to tell whether a URL is absolute and to rebuild protocol, separator and host
		/// into one string.
		/// </summary>
		public static readonly string ProtocolSeparator = "://";

		/// <summary>
		/// Returns null when sp_GetLinksWithUser yields no row for this id and user.
		/// </summary>
		public LinkModel GetLink(Guid id, IAppUser appUser)
        {
			using (var connection = Database.CreateConnection())
			{
				connection.Open();
				return connection.QueryFirstOrDefault<LinkModel>("sp_GetLinksWithUser", new
				{
					id,
					currentUser = appUser.UserId,
					amIAuthorizedForAllItems = appUser.HasFunction(Function.FcnIsAuthorizedForAllItems)
				}, commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure);
			}
		}

		/// <summary>
		/// Runs the same query as GetLink but always reports the caller as authorized for all
		/// items, so only the id and user id are sent to narrow the result.
		/// </summary>
		public LinkModel GetLinkWithoutPermissionCheck(Guid id, IAppUser appUser)
        {
			using (var connection = Database.CreateConnection())
			{
				connection.Open();
				return connection.QueryFirstOrDefault<LinkModel>("sp_GetLinksWithUser", new
				{
					id,
					currentUser = appUser.UserId,
					amIAuthorizedForAllItems = true
				}, commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure);
			}
		}

        /// <summary>
        /// Returns the first row of the first result of sp_GetItemInfoLink, or null when there is
        /// none. The finally block closes the connection even when the call throws.
        /// </summary>
        public static DataRow GetInfoDetails(Guid itemId)
        {
            List<SqlParameter> sqlparams = new List<SqlParameter>();

			sqlparams.Add(new SqlParameter("@item_id", itemId));

            DbAccess dbAccess = new DbAccess();
            try
            {
				dbAccess.GetDataSetRows(out DataSet ds, "sp_GetItemInfoLink", sqlparams);
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    return ds.Tables[0].Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

		public DataTable GetLinks(IAppUser appUser, string searchText, string lastImportedBy, SortSpec sortOrder, int recordsPerPage, int pageIndex, out int totalRecords)
		{
			// lastImportedBy is split into a search phrase and the field to search in, and both
			// are passed next to the free searchText.
			var (searchPhrase, searchInField) = DbUtil.SplitSeachPattern(lastImportedBy, true);

			var param = new DynamicParameters(new
			{
				searchText,
				searchPhrase,
				searchInField,
				sortOrder,
				pageIndex,
				recordsPerPage,
				currentUser = appUser.UserId,
				amIAuthorizedForAllItems = appUser.HasFunction(Function.FcnIsAuthorizedForAllItems)
			});
			// Output parameter whose value is copied into totalRecords after the query.
			var outputParamName = "@RecordsInDatabase";
			param.Add(outputParamName, direction: ParameterDirection.Output, dbType: DbType.Int32);

			using (var connection = Database.CreateConnection())
			{
				connection.Open();
				var dataTable = new DataTable();
				dataTable.Load(connection.ExecuteReader("sp_GetLinksWithUser", param, commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure));

				// Read only after Load has consumed the reader, because SQL Server fills output
				// parameters once the result rows have been read.
				totalRecords = param.Get<int>(outputParamName);
				return dataTable;
			}
		}

		/// <summary>
		/// Version-specific variant of GetLink that asks the same procedure for the given version.
		/// </summary>
		public LinkModel GetLink(Guid id, int version, IAppUser appUser)
        {
			using (var connection = Database.CreateConnection())
			{
				connection.Open();
				return connection.QueryFirstOrDefault<LinkModel>("sp_GetLinksWithUser", new
				{
					id,
					currentUser = appUser.UserId,
					amIAuthorizedForAllItems = appUser.HasFunction(Function.FcnIsAuthorizedForAllItems),
					version
				}, commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure);
			}
		}

		#region Versioning
		/// <summary>
		/// On success the procedure's version output is written back into the passed link, and that
		/// same instance is returned. A SqlException or a non-zero return comes back as a failed
		/// Result; other exceptions propagate.
		/// </summary>
		public Result<Veldabex.Core.DTO.Link> CreateTempVersion(Veldabex.Core.DTO.Link link)
        {
			const string spName = "sp_CreateLinkTempVersion";

			var versionParm = new SqlParameter("version", SqlDbType.Int)
			{
				Value = link.Version,
				Direction = ParameterDirection.InputOutput
			};

			var sqlparams = new List<SqlParameter>
			{
				new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = link.Id },
				new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = link.MandatorId },
				new SqlParameter("category_id", SqlDbType.UniqueIdentifier) { Value = link.CategoryId },
				new SqlParameter("url", SqlDbType.NVarChar) { Value = link.Url },
				versionParm
			};

			using (var dbAccess = new DbAccess())
			{
				int result;
				try
				{
					result = dbAccess.Execute(spName, sqlparams);
				}
				catch (SqlException)
				{
					return Result.Fail<Veldabex.Core.DTO.Link>($"SqlException occurred calling {spName}, check the log for details.");
				}

				// A non-zero return value counts as failure even when no exception was raised.
				if (result != 0)
				{
					return Result.Fail<Veldabex.Core.DTO.Link>($"Call to {spName} failed with return value {result}");
				}
			}
			// The output version is read after DbAccess is disposed. A DBNull leaves link.Version
			// at the value it was sent with.
			if (versionParm != null && versionParm.Value != System.DBNull.Value)
			{
				link.Version = int.Parse(versionParm.Value.ToString());
			}

			return Result.Ok(link);
		}

		/// <summary>
		/// Deletes the given version of id from tblLinks, keyed on column id, and reduces the
		/// outcome to its Success flag.
		/// </summary>
		public bool RemoveTempVersion(Guid id, int version)
		{
			return DbVersionData.DeleteTempVersion(id, version, "tblLinks", "id").Success;
		}

		#endregion Versioning
		/// <summary>
		/// A Guid.Empty argument omits that parameter entirely. A non-zero return throws, and a
		/// data set with no tables yields null.
		/// </summary>
		public static DataTable SelectTopicLinks(Guid category_id, Guid mandator_id)
        {
			var sqlparams = new List<SqlParameter>();

			if (!category_id.Equals(Guid.Empty))
			{
				sqlparams.Add(new SqlParameter("@category_id", category_id));
			}

			if (!mandator_id.Equals(Guid.Empty))
			{
				sqlparams.Add(new SqlParameter("@mandator_id", mandator_id));
			}

			using (var dbAccess = new DbAccess())
			{
				int nRetVal = dbAccess.GetDataSetRows(out var ds, "sp_GetTopicLinks", sqlparams);
				if (nRetVal != 0)
				{
					throw new System.Exception("sp_GetTopicLinks returned " + nRetVal);
				}

				if (ds.Tables.Count == 0)
				{
					return null;
				}

				return ds.Tables[0];
			}
		}

		public static string LinkFormat(Mandator mandator, string requestVirtualDirectory, string userUrl)
        {
			const string tagPlaceHolder = "<linkTag>";
			const string mandatorPlaceHolder = "<mandatorId>";
			const string infoModePlaceHolder = "<infoMode>";
			return $"{GetLinkBaseUrl(mandator, requestVirtualDirectory, userUrl)}default.aspx?linkTag={tagPlaceHolder}&mandator_id={mandatorPlaceHolder}&infoMode={infoModePlaceHolder}";
		}

		/// <summary>
		/// Only the tag is URL-encoded. The mandator id is a Guid string, and infoMode is 1 or 0.
		/// </summary>
		public static string GenerateLink(string linkTag, Mandator mandator, string requestVirtualDirectory, string userUrl, bool isInfoLink)
		{
			const string infoModeRemove = "&infoMode=";

			const string tagPlaceHolder = "<linkTag>";
			const string mandatorPlaceHolder = "<mandatorId>";
			const string infoModePlaceHolder = "<infoMode>";

			string mandatorId = mandator.Id.ToString();
			string infoMode = isInfoLink ? "1" : "0";

			var link = LinkFormat(mandator, requestVirtualDirectory, userUrl)
				.Replace(tagPlaceHolder, WebUtility.UrlEncode(linkTag))
				.Replace(mandatorPlaceHolder, mandatorId)
				.Replace(infoModePlaceHolder, infoMode);

			// For ordinary links the query is cut at &infoMode=. For example, tag "a b" gives
			// ...default.aspx?linkTag=a+b&mandator_id=<guid> with no infoMode at all.
			if (!isInfoLink)
			{
				link = link.Substring(0, link.IndexOf(infoModeRemove, StringComparison.Ordinal));
			}
			return link;
		}

		/// <summary>
		/// Gets the base url for links of the mandator.
		/// </summary>
		/// <param name="mandator">Mandator to extract baseUrl from</param>
		/// <param name="requestVirtualDirectory">Request virtual directory where the link is going to be inserted</param>
		/// <returns>Returns the base url ending with slash</returns>
		public static string GetLinkBaseUrl(Mandator mandator, string requestVirtualDirectory, string userUrl = null) => GetLinkBaseUrl(mandator.Host,
			mandator.ProtocolAfterLogin, mandator.BaseExternalUrl, userUrl, requestVirtualDirectory, mandator.IgnoreLinkHost);

		/// <summary>
		/// Gets the base url for links from the mandator's host, protocol and external url.
		/// </summary>
		/// <returns>Returns the base url ending with slash</returns>
		public static string GetLinkBaseUrl(string mandatorHost, string protocolAfterLogin, string baseExternalUrl, string userUrl, string requestVirtualDirectory, bool ignoreHost = false)
		{
			// Fallback scheme when neither protocolAfterLogin nor baseExternalUrl supplies one.
			const string scheme = "http";

			// With the host ignored and no external URL, there is nothing absolute to build, so a
			// root-relative base is returned.
			if (ignoreHost && string.IsNullOrEmpty(baseExternalUrl))
            {
				return "/";
            }
			// A userUrl replaces the path part of both candidates, or replaces them entirely when
			// it is absolute (see CombineUrls).
			baseExternalUrl = CombineUrls(baseExternalUrl, userUrl);
			requestVirtualDirectory = CombineUrls(requestVirtualDirectory, userUrl);

			string protocol = scheme;
			string host = string.Empty;

			string linkBaseUrl = null;

			// Position of :// in the combined external URL, or -1 when there is none. It is reused
			// below both to extract the scheme and to cut it off.
			int getProtocolEnd = string.IsNullOrEmpty(baseExternalUrl) ? -1 : baseExternalUrl.IndexOf(ProtocolSeparator, StringComparison.Ordinal);

			// Protocol precedence is protocolAfterLogin, then the scheme written in
			// baseExternalUrl, then http.
			if (!string.IsNullOrEmpty(protocolAfterLogin))
			{
				protocol = protocolAfterLogin;
			}
			else if (baseExternalUrl != null && getProtocolEnd > 0)
			{
				protocol = baseExternalUrl.Substring(0, getProtocolEnd);
			}

			// A configured host wins unless ignoreHost is set. Without one, a non-empty external
			// URL alone defines the result and is returned at once.
			if (!string.IsNullOrEmpty(mandatorHost) && !ignoreHost)
			{
				host = mandatorHost.Trim('/');
			}
			else if (!string.IsNullOrEmpty(baseExternalUrl))
			{
				baseExternalUrl = baseExternalUrl.Trim('/') + "/";
				if (getProtocolEnd > -1)
				{
					return protocol + baseExternalUrl.Substring(getProtocolEnd);
				}
				return protocol + ProtocolSeparator + baseExternalUrl;
			}

			// With a host, the path comes from the virtual directory when one is given. Otherwise
			// it comes from the path of baseExternalUrl with its trailing slash removed.
			if (!string.IsNullOrEmpty(mandatorHost) && !ignoreHost)
			{
				if (string.IsNullOrEmpty(requestVirtualDirectory))
				{
					if (!string.IsNullOrEmpty(baseExternalUrl))
					{
						linkBaseUrl = new Uri(getProtocolEnd > -1 ? baseExternalUrl : protocol + ProtocolSeparator + baseExternalUrl).AbsolutePath.TrimEnd('/');
					}
				}
				else
				{
					// An absolute virtual directory starting with the chosen protocol is kept
					// whole. Otherwise it gets exactly one leading slash and no trailing one, so
					// app/ becomes /app.
					linkBaseUrl = requestVirtualDirectory.StartsWith(protocol + ProtocolSeparator) ?
						requestVirtualDirectory :
						$"{(requestVirtualDirectory.StartsWith("/") ? string.Empty : "/")}" +
						requestVirtualDirectory.TrimEnd('/');
				}
			}

			if (!string.IsNullOrEmpty(host) && (linkBaseUrl == null || !linkBaseUrl.StartsWith(protocol + ProtocolSeparator)))
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}/", protocol, ProtocolSeparator, host, linkBaseUrl ?? string.Empty);
			}

			if (!string.IsNullOrEmpty(linkBaseUrl) && !linkBaseUrl.EndsWith("/"))
			{
				linkBaseUrl += "/";
			}
			// With neither host nor external URL, linkBaseUrl stays null and the base is the site
			// root.
			return linkBaseUrl ?? "/";
		}

		/// <summary>
		/// Returns true only when sp_GetLinkDetailsByTag yields exactly one table with exactly one
		/// row; on any other outcome linkDetails stays null. The connection is closed in finally.
		/// </summary>
		public static bool TryGetLinkDetailsByTag(string tag, Guid mandatorId, int userId, bool isMultiMandator, out LinkDetails linkDetails)
		{
			linkDetails = null;

			var dbAccess = new DbAccess();

			try
			{
				var sqlParams = new List<SqlParameter>
				{
					new SqlParameter("@tag", SqlDbType.NVarChar, 256) { Value = tag },
					new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
					new SqlParameter("@userId", SqlDbType.Int) { Value = userId },
					new SqlParameter("@isMultiMandator", SqlDbType.Bit) { Value = isMultiMandator },
				};

				var ds = dbAccess.GetDataSetRows("sp_GetLinkDetailsByTag", sqlParams);

				if (ds == null || ds.Tables.Count != 1 || ds.Tables[0].Rows.Count != 1)
				{
					return false;
				}

				var row = ds.Tables[0].Rows[0];

				// Field<T> throws on a DBNull in these non-nullable columns. linkedObjectTypeId is
				// cast straight to the LinkedObjectType enum.
				linkDetails = new LinkDetails
				{
					IsAccessible = row.Field<bool>("isAccessible"),
					LinkedObjectId = row.Field<Guid>("id"),
					LinkedObjectType = (LinkedObjectType)row.Field<int>("linkedObjectTypeId"),
					IsLinkGenerated = row.Field<bool>("IsLinkGenerated"),
					IsInfoLinkGenerated = row.Field<bool>("IsInfoLinkGenerated"),
					IsEduCatalogItemAndUnassigned = row.Field<bool>("isEduCatalogItemAndUnassigned"),
				};

				return true;
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		#region Private

		/// <summary>
		/// Merges a possibly relative url onto baseUrl. An empty url keeps baseUrl, and an absolute
		/// url or an empty baseUrl returns url. Otherwise url replaces everything after the first
		/// slash past the host.
		/// </summary>
		private static string CombineUrls(string baseUrl, string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				return baseUrl;
			}

			if (string.IsNullOrEmpty(baseUrl) || url.IndexOf(ProtocolSeparator, StringComparison.Ordinal) > -1)
			{
				return url;
			}
			int protocolIndex = baseUrl.IndexOf(ProtocolSeparator, StringComparison.Ordinal);
			int hostIndex = baseUrl.IndexOf("/", protocolIndex > -1 ? protocolIndex + ProtocolSeparator.Length : 0, StringComparison.Ordinal);
			if (url.IndexOf("/") == 0)
			{
				url = url.Substring(1);
			}

			if (hostIndex < 0)
			{
				return baseUrl + "/" + url;
			}

			if (hostIndex < baseUrl.Length - 1)
			{
				baseUrl = baseUrl.Substring(0, hostIndex + 1);
			}
			return baseUrl + url;
		}

		#endregion

	}
}
