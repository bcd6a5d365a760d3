/*
 * Manages library and document items for a mandator: writes go through stored procedures via
 * DbAccess, and reads come either from the database alone or from the mandator's material folder
 * on disk merged with the matching database rows. Import, Update and DeleteLibraryPhysical each
 * close the connection and call BOSearch.DeleteSearchResultsPhysical for the item in a finally
 * block, so that call runs on success and on failure. GetMaterialFolderAsUnc resolves and creates
 * the on-disk folder that the listing, file and removal methods build their paths from. Apart from
 * the logger and one shared comparer instance, the class holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Exceptions;
using Veldabex.ConfigurationSections;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.Core.Localization;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;
using log4net;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Exposed to COM; every operation is a static method, so no instance state is involved.
    /// </summary>
    [ComVisible(true)]
    public class BOLibrary
    {
        /// <summary>
        /// Static logger used for the warnings and errors that the file-system methods catch and
        /// swallow.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(BOLibrary));
        /// <summary>
        /// Lower-case folder entry name that the file-system listing always skips; it is compared
        /// against the lower-cased directory name.
        /// </summary>
        private static string sCatalogWci = "catalog.wci";

        /// <summary>
        /// Imports an item, then hands sZielgruppen to BOTargetGroup.UpdateForLibrary for the new
        /// id. The inner overload is called with applyDefTargetGroup false, so target groups come
        /// only from the string passed here.
        /// </summary>
        public static string Import(LibraryType libraryType, string sFolderName, string sTitle, string sHRef, string sDescription,
            string sTitleForLearners, Guid? mediaId, Guid? categoryId, List<Guid> keywordIDs, Guid mandator_id, int currentUserId,
            string sZielgruppen, int? weight, int? language_id)
        {
            // The returned string is the Guid produced by sp_CreateLibrary, parsed back into a
            // Guid for the target group update.
            string newLibId = Import(libraryType, sFolderName, sTitle, sHRef, sDescription, sTitleForLearners,
                mediaId, categoryId, keywordIDs, mandator_id, currentUserId, false, weight, language_id);

            BOTargetGroup.UpdateForLibrary(new Guid(newLibId), sZielgruppen);

            return newLibId;
        }

        /// <summary>
        /// Creates an item row through sp_CreateLibrary, reads the new id from the first row, and
        /// then attaches media, category and keyword tags. Any nonzero error code raises
        /// DatabaseException.
        /// </summary>
        public static string Import(LibraryType libraryType, string sFolderName, string sTitle, string sHRef, string sDescription,
            string sTitleForLearners, Guid? mediaId, Guid? categoryId, List<Guid> keywordIDs, Guid mandator_id, int currentUserId,
            bool applyDefTargetGroup, int? weight, int? language_id)
        {
            // Starts as Guid.Empty so the finally block has a value even when the procedure fails
            // before an id is read; in that case the search cleanup receives Guid.Empty.
            Guid newLibId = Guid.Empty;

            List<SqlParameter> param = new List<SqlParameter>
            {
                new SqlParameter("@vchFolderName", sFolderName),
                new SqlParameter("@vchTitle", sTitle),
                new SqlParameter("@vchHref", sHRef),
                new SqlParameter("@vchDescription", sDescription),
                new SqlParameter("@intType", (int)libraryType),
                new SqlParameter("@vchTitleForLearners", sTitleForLearners),
                new SqlParameter("@mandator_id", mandator_id)
            };

            param.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            // The flag is sent as an integer, 1 or 0, rather than as a bool.
            param.Add(new SqlParameter("@applyDefTargetGroup", applyDefTargetGroup ? 1 : 0));

            // A lifted comparison: a null weight compares false, so null and int.MinValue both
            // produce a typed Int parameter with no value set. For example, weight 5 is sent as 5.
            param.Add(weight > int.MinValue
                ? new SqlParameter("@weight", weight)
                : new SqlParameter("@weight", SqlDbType.Int));

            // A null language_id, or one of zero or less, produces a typed parameter with no
            // value. For example, 3 is sent as 3 and 0 is not sent as a value.
            param.Add(language_id > 0
                ? new SqlParameter("@language_id", language_id)
                : new SqlParameter("@language_id", SqlDbType.Int));

            var prams = param;

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                // GetDataSetRows returns an error code and fills the DataSet through the out
                // parameter; 0 means success.
                int nError = dbObj.GetDataSetRows(out ds, "sp_CreateLibrary", prams);
                if (nError != 0)
                {
                    throw new DatabaseException("sp_CreateLibrary", nError);
                }

                // Expects a column named NewLibId that holds a uniqueidentifier in the first row
                // of the first table; any other type makes the cast throw.
                newLibId = (Guid)ds.Tables[0].Rows[0]["NewLibId"];

                // Tags are applied only after the row exists, because they reference the new id.
                ApplyMetaData(newLibId, mediaId, categoryId, keywordIDs);

                return newLibId.ToString();
            }
            finally
            {
                // The connection is closed before the search cleanup runs, and both steps run even
                // if tagging threw.
                dbObj.CloseConnection();
                BOSearch.DeleteSearchResultsPhysical(newLibId);
            }
        }

        /// <summary>
        /// Updates an item and then replaces its target groups from sZielgruppenAdd via
        /// BOTargetGroup.UpdateForLibrary. The mandator and user arguments are forwarded
        /// positionally to the core overload.
        /// </summary>
        public static void Update(LibraryType libraryType, Guid library_id, string sHRef, string sDescription, string sTitle, string sTitleForLearners,
            Guid? sMedia, Guid? sCategory, List<Guid> keywordIDs, string sZielgruppenAdd, Guid currentMandatorId, int modifiedBy_user_id, int? weight, int? language_id)
        {
            Update(libraryType, library_id, sHRef, sDescription, sTitle, sTitleForLearners,
                sMedia, sCategory, keywordIDs, currentMandatorId, modifiedBy_user_id, weight, language_id);

            BOTargetGroup.UpdateForLibrary(library_id, sZielgruppenAdd);
        }

        /// <summary>
        /// Updates the stored fields through sp_ChangeLibrary and then re-applies tags. Unlike
        /// Import, a null weight or language_id is detected with HasValue, and any non-null value,
        /// including zero, is sent.
        /// </summary>
        public static void Update(LibraryType libraryType, Guid library_id, string sHRef, string sDescription, string sTitle, string sTitleForLearners,
            Guid? mediaId, Guid? categoryId, List<Guid> keywordIDs, Guid currentMandatorId, int currentUserId, int? weight, int? language_id)
        {
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@library_id", library_id));
            param.Add(new SqlParameter("@vchHref", sHRef));
            param.Add(new SqlParameter("@vchDescription", sDescription));
            param.Add(new SqlParameter("@vchTitle", sTitle));
            param.Add(new SqlParameter("@vchTitleForLearners", sTitleForLearners));
            param.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            param.Add(weight.HasValue
                            ? new SqlParameter("@weight", weight.Value)
                            : new SqlParameter("@weight", SqlDbType.Int));

            param.Add(language_id.HasValue
                            ? new SqlParameter("@language_id", language_id.Value)
                            : new SqlParameter("@language_id", SqlDbType.Int));

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                int nError = dbObj.GetDataSetRows(out ds, "sp_ChangeLibrary", param);
                if (nError != 0)
                {
                    throw new DatabaseException("sp_ChangeLibrary", nError);
                }

                // The single-argument ApplyTagToLibrary call runs before the media, category and
                // keyword tags are applied, so this order must be kept when changing the tag
                // logic.
                BOCategories.ApplyTagToLibrary(library_id);
                ApplyMetaData(library_id, mediaId, categoryId, keywordIDs);
            }
            finally
            {
                dbObj.CloseConnection();
                BOSearch.DeleteSearchResultsPhysical(library_id);
            }
        }

        /// <summary>
        /// Attaches each optional tag id to the item: media first, then category, then each keyword
        /// in list order. keywordIDs must not be null, because foreach over null throws.
        /// </summary>
        private static void ApplyMetaData(Guid library_id, Guid? mediaID, Guid? categoryId, List<Guid> keywordIDs)
        {
            if (mediaID.HasValue)
            {
                BOCategories.ApplyTagToLibrary(library_id, mediaID.Value);
            }

            if (categoryId.HasValue)
            {
                BOCategories.ApplyTagToLibrary(library_id, categoryId.Value);
            }

            foreach (Guid tagID in keywordIDs)
            {
                BOCategories.ApplyTagToLibrary(library_id, tagID);
            }
        }

        /// <summary>
        /// Physically deletes the item via sp_DeleteLibraryPhysical and clears its search results
        /// in the finally block. Files on disk are not touched here; RemoveLibraryFolders handles
        /// those.
        /// </summary>
        public static void DeleteLibraryPhysical(Guid library_id)
        {
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@library_id", library_id));

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                int nError = dbObj.GetDataSetRows(out ds, "sp_DeleteLibraryPhysical", param);
                if (nError != 0)
                {
                    throw new DatabaseException("sp_DeleteLibraryPhysical", nError);
                }
            }
            finally
            {
                dbObj.CloseConnection();
                BOSearch.DeleteSearchResultsPhysical(library_id);
            }
        }

        /// <summary>
        /// Dispatches by mode. "edit" and "delete" page directly in the database. "import" and
        /// "remove" list folders on disk, using every database row for the library type as lookup
        /// data.
        /// </summary>
        public static DataTable Select(LibraryType libraryType, string sMode, SortSpec sortSpec, int nCursorPos, int nMaxRecords,
            ref int nMaxRecordsInDatabase, string filterTitle, string filterImportedBy, DateTime? filterImportedDate,
            AppUser currentUser)
        {
            switch (sMode)
            {
                case "edit":
                case "delete":
                    // Paging, sorting, filtering and the total count are all handled by the stored
                    // procedure.
                    return SelectFromDatabase(libraryType, sortSpec, nCursorPos, nMaxRecords, ref nMaxRecordsInDatabase, filterTitle, filterImportedBy, filterImportedDate, currentUser);

                case "import":
                case "remove":
                    // A throwaway count is needed because the database total does not apply here;
                    // the file-system listing computes its own total.
                    int nTmpMaxRecords = -1;

                    // Cursor 1 with int.MaxValue fetches every row, and selectForImport is true.
                    // No filters are applied, so each folder can be matched against a database
                    // entry.
                    DataTable dbEntries = SelectFromDatabase(libraryType, sortSpec, 1, int.MaxValue, ref nTmpMaxRecords, null, null, null, currentUser, true);

                    // In "remove" mode only folders without a database entry are returned; in
                    // "import" mode both imported and unimported folders appear.
                    return SelectFromFileSystem(currentUser, dbEntries, libraryType, sortSpec, nCursorPos, nMaxRecords, out nMaxRecordsInDatabase, filterTitle, filterImportedBy, filterImportedDate, currentUser.MandantId, sMode.Equals("remove"));

                default:
                    // Any other mode string, including null, falls through to this exception; the
                    // case labels are matched exactly, so case matters.
                    throw new Exception("Unknown Mode " + sMode);
            }
        }

        /// <summary>
        /// Lists the subfolders of the mandator's material folder as rows, joins each to its
        /// database entry by folder name, applies the text, importer, date and rights filters,
        /// sorts in memory, and returns one page. The out count is the number of rows after
        /// filtering, not the number of database rows.
        /// </summary>
        public static DataTable SelectFromFileSystem(AppUser currentUser, DataTable dbEntries, LibraryType libraryType, SortSpec sortSpec, int nCursorPos, int nMaxRecords,
            out int nMaxRecordsInDatabase, string filterGlobal, string filterImportedBy, DateTime? filterImportedDate, Guid mandator_id, bool onlyNotImported)
        {
            // The % wildcards are stripped because the filters here are plain substring matches
            // rather than SQL LIKE patterns; a null filter becomes empty and disables that filter.
            filterGlobal = MakeCodeFilter(filterGlobal);

            Tuple<string, string> filterImportedByEntry = new Tuple<string, string>(String.Empty, String.Empty);
            {
                if (!String.IsNullOrEmpty(filterImportedBy))
                {
                    // Splits only at the first space, so "Anna Maria Smith" becomes "Anna" and
                    // "Maria Smith". Each part must occur in ImportedBy for the row to pass.
                    string[] importedBy = filterImportedBy.Split(new char[] { ' ' }, 2);
                    filterImportedByEntry = new Tuple<string, string>(MakeCodeFilter(importedBy[0]), importedBy.Length == 2 ? MakeCodeFilter(importedBy[1]) : null);
                }
            }

            //Hash db entries to find faster
            Dictionary<string, DocumentDbEntry> dbDictionary = new Dictionary<string, DocumentDbEntry>(dbEntries.Rows.Count, StringComparer.CurrentCultureIgnoreCase);
            {
                foreach (DataRow row in dbEntries.Rows)
                {
                    // Entries are keyed by FolderName with case-insensitive comparison. When two
                    // rows share a folder name, only the first one is kept.
                    DocumentDbEntry dbEntry = new DocumentDbEntry(row);
                    if (!dbDictionary.ContainsKey(dbEntry.FolderName))
                    {
                        dbDictionary.Add(dbEntry.FolderName, dbEntry);
                    }
                }
            }

            //result table with zero rows, write all possible rows with fileSystemEntry... then go further on that
            DataTable filesystemEntries;
            {
                // Intermediate table: id is a string column here and becomes Guid in the result
                // table; rows without a database entry leave every column except folderName empty.
                filesystemEntries = new DataTable("Result");

                filesystemEntries.Columns.Add("id", typeof(string));
                filesystemEntries.Columns.Add("folderName", typeof(string));
                filesystemEntries.Columns.Add("title", typeof(string));
                filesystemEntries.Columns.Add("titleForLearnersAdmin", typeof(string));
                filesystemEntries.Columns.Add("titleForLearners", typeof(string));
                filesystemEntries.Columns.Add("importedBy", typeof(string));
                filesystemEntries.Columns.Add("importedDate", typeof(DateTime));
            }

            // GetMaterialFolderAsUnc creates the folder if it is missing, so an empty folder
            // yields zero rows rather than an exception.
            DirectoryInfo directoryInfo = new DirectoryInfo(GetMaterialFolderAsUnc(libraryType, mandator_id));
            foreach (DirectoryInfo material in directoryInfo.GetDirectories("*"))
            {
                // Lower-cased for the lookup and the catalog comparison, while the row keeps the
                // folder name in its original case.
                string materialFolderName = material.Name.ToLower();
                bool itemFound = dbDictionary.ContainsKey(materialFolderName);

                if (onlyNotImported && itemFound)
                    continue; //skip this one, because only items that are NOT imported yet are wanted

                if (sCatalogWci.Equals(materialFolderName))
                    continue;
                if ((material.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) /* skip hidden files */
                    continue;

                DocumentDbEntry dbEntry = null;
                if (itemFound)
                {
                    dbEntry = dbDictionary[materialFolderName];
                }

                //filter...
                if (!filterGlobal.Equals(String.Empty) &&
                    ((itemFound && !dbEntry.Title.ContainsCI(filterGlobal) &&
                            !dbEntry.TitleForLearnersAdmin.ContainsCI(filterGlobal) &&
                            !dbEntry.FolderName.ContainsCI(filterGlobal)) ||
                        (!itemFound && !materialFolderName.ContainsCI(filterGlobal))))
                {
                    //db entry contains none of the search strings
                    continue;
                }

                // With an importer filter set, folders that have no database entry are always
                // excluded, since there is nobody to match.
                if (filterImportedByEntry.Item1 != null && !filterImportedByEntry.Item1.Equals(String.Empty) && (!itemFound || !dbEntry.ImportedBy.ContainsCI(filterImportedByEntry.Item1)))
                    continue; //filter not fullfilled...

                if (filterImportedByEntry.Item2 != null && !filterImportedByEntry.Item2.Equals(String.Empty) && (!itemFound || !dbEntry.ImportedBy.ContainsCI(filterImportedByEntry.Item2)))
                    continue; //filter not fullfilled...

                // DateTime.MinValue counts as no filter. Otherwise the stored date must equal the
                // filter exactly, including its time part, so a filter at midnight matches only
                // entries stored at midnight.
                if (filterImportedDate.HasValue && !filterImportedDate.Equals(DateTime.MinValue) &&
                    (!itemFound || !dbEntry.ImportedDate.Equals(filterImportedDate.Value)))
                    continue;

                // Rights are checked only for entries that carry Authorization data. A folder with
                // no database entry, or with an entry without an owner, is listed without a check.
                if (itemFound && dbEntry.Authorization != null)
                {
                    Right? right = ItemOuAuthorizationChecker.GetUserRight(currentUser, dbEntry.Authorization);
                    if (right.Value < Right.read)
                    {
                        continue;
                    }
                }

                DataRow newRow = filesystemEntries.NewRow();
                newRow["folderName"] = material.Name;
                if (dbEntry != null)
                {
                    newRow["id"] = dbEntry.Id;
                    newRow["title"] = dbEntry.Title;
                    newRow["titleForLearnersAdmin"] = dbEntry.TitleForLearnersAdmin;
                    // TitleForLearnersAdmin comes from ToString on the row, so it is an empty
                    // string rather than null for DBNull values.
                    newRow["titleForLearners"] = dbEntry.TitleForLearnersAdmin ?? dbEntry.Title;
                    newRow["importedBy"] = dbEntry.ImportedBy;
                    newRow["importedDate"] = dbEntry.ImportedDate;
                }
                filesystemEntries.Rows.Add(newRow);
            }

            //Getting all records => no pagination needed
            nMaxRecordsInDatabase = filesystemEntries.Rows.Count;

            //Sort
            string sortExp = String.Empty;
            // Only the folder, title, learner-title, importer, import-date and admin-title specs
            // map to a sort. Undef and the Modified variants leave the expression empty, and rows
            // keep their enumeration order.
            switch (sortSpec)
            {
                case SortSpec.FolderNameAsc:
                    sortExp = "folderName ASC";
                    break;

                case SortSpec.FolderNameDesc:
                    sortExp = "folderName DESC";
                    break;

                case SortSpec.TitleAsc:
                    sortExp = "title ASC";
                    break;

                case SortSpec.TitleDesc:
                    sortExp = "title DESC";
                    break;

                case SortSpec.TitleForLearnersAsc:
                    sortExp = "titleForLearners ASC";
                    break;

                case SortSpec.TitleForLearnersDesc:
                    sortExp = "titleForLearners DESC";
                    break;

                case SortSpec.ImportedByAsc:
                    sortExp = "importedBy ASC";
                    break;

                case SortSpec.ImportedByDesc:
                    sortExp = "importedBy DESC";
                    break;

                case SortSpec.ImportedDateAsc:
                    sortExp = "importedDate ASC";
                    break;

                case SortSpec.ImportedDateDesc:
                    sortExp = "importedDate DESC";
                    break;

                case SortSpec.TitleForLearnersAdminAsc:
                    sortExp = "titleForLearnersAdmin ASC";
                    break;

                case SortSpec.TitleForLearnersAdminDesc:
                    sortExp = "titleForLearnersAdmin DESC";
                    break;
            }

            // DataTable.Select with a null filter returns all rows in the order given by the sort
            // expression.
            DataRow[] sortedFiles = filesystemEntries.Select(null, sortExp);

            //Cut the relevant part ("pagination")
            DataTable resultTable = new DataTable("Library");
            resultTable.Columns.Add("id", typeof(Guid));
            resultTable.Columns.Add("folderName", typeof(string));
            resultTable.Columns.Add("title", typeof(string));
            resultTable.Columns.Add("titleForLearnersAdmin", typeof(string));
            resultTable.Columns.Add("titleForLearners", typeof(string));
            resultTable.Columns.Add("importedBy", typeof(string));
            resultTable.Columns.Add("importedDate", typeof(DateTime));

            // nCursorPos is 1-based. For example, cursor 11 with 10 records per page copies
            // indices 10 to 19, and a cursor past the end copies nothing.
            nCursorPos--;
            for (int i = nCursorPos; i < sortedFiles.Length && i - nCursorPos < nMaxRecords; i++)
            {
                DataRow newRow = resultTable.NewRow();
                // The string id is copied into the Guid column; rows without a database entry stay
                // DBNull.
                newRow["id"] = sortedFiles[i]["id"];
                newRow["folderName"] = sortedFiles[i]["folderName"];
                newRow["title"] = sortedFiles[i]["title"];
                newRow["titleForLearnersAdmin"] = sortedFiles[i]["titleForLearnersAdmin"];
                newRow["titleForLearners"] = sortedFiles[i]["titleForLearners"];
                newRow["importedBy"] = sortedFiles[i]["importedBy"];
                newRow["importedDate"] = sortedFiles[i]["importedDate"];
                resultTable.Rows.Add(newRow);
            }

            // Both the intermediate table and the caller's dbEntries table are disposed here, so
            // the caller must not reuse dbEntries afterwards.
            filesystemEntries.Dispose();
            dbEntries.Dispose();

            return resultTable;
        }

        /// <summary>
        /// Lists the files directly inside one subfolder of the material folder as Name and HRef
        /// pairs, with HRef set to sFolder, a slash, then the file name. Any failure, including a
        /// path outside the material folder, is logged as a warning and yields an empty table.
        /// </summary>
        public static DataTable SelectHRefFilesFromFileSystem(LibraryType libraryType, string sFolder, Guid mandator_id)
        {
            DataTable tblHRef = new DataTable("HRef");
            tblHRef.Columns.Add("Name", typeof(string));
            tblHRef.Columns.Add("HRef", typeof(string));

            string sMaterialFolder = GetMaterialFolderAsUnc(libraryType, mandator_id);
            // The UNC folder always ends with a backslash or is null, so plain concatenation forms
            // the subfolder path.
            string sFileSystemPath = sMaterialFolder + sFolder;
            try
            {
                // Rejects relative segments such as "..\other" that would resolve outside the
                // material folder once GetFullPath normalises the path.
                if (!IsWithinFolder(sMaterialFolder, sFileSystemPath))
                {
                    throw new ArgumentException("Folder '" + sFolder + "' is outside of the material folder.", "sFolder");
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(sFileSystemPath);
                FileInfo[] fileInfo = directoryInfo.GetFiles();
                for (int i = 0; i < fileInfo.Length; i++)
                {
                    DataRow row = tblHRef.NewRow();
                    row["Name"] = fileInfo[i].Name;
                    row["HRef"] = sFolder + "/" + fileInfo[i].Name;
                    tblHRef.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                //all fine. the subfolders contains only content, but not 'complete courses', hence we can not href the folder...
                Log.Warn("trying to list file of an directory", ex);
            }

            return tblHRef;
        }

        /// <summary>
        /// Pages library items through sp_GetLibraryItems. nMaxRecordsInDatabase is sent as an
        /// input-output parameter and replaced with the total the procedure reports. With
        /// selectForImport true, Select uses this to load all entries.
        /// </summary>
        public static DataTable SelectFromDatabase(LibraryType libraryType, SortSpec sortSpec, int nCursorPos, int? nMaxRecords,
            ref int nMaxRecordsInDatabase, string filterTitle, string filterImportedBy, DateTime? filterImportedDate,
            AppUser currentUser, bool selectForImport = false)
        {
            Tuple<String, String> importedBy;
            // Splits the importer filter into two patterns, which are sent as separate parameters.
            importedBy  = DbUtil.SplitSeachPattern(filterImportedBy);

            List<SqlParameter> param = new List<SqlParameter>
            {
                new SqlParameter("@Searchstring", filterTitle),
                new SqlParameter("@libraryType_id", (int)libraryType),
                new SqlParameter("@cursorPos", nCursorPos),
                new SqlParameter("@intSortOrder", (int)sortSpec),
                new SqlParameter("@currentUserId", currentUser.UserId),
                new SqlParameter("@LanguageId", currentUser.LanguageId)
            };

            param.Add(new SqlParameter("@importedByPattern1", SqlDbType.NVarChar) { Value = importedBy.Item1 });
            param.Add(new SqlParameter("@importedByPattern2", SqlDbType.NVarChar) { Value = importedBy.Item2 });

            // Boolean.GetHashCode returns 1 for true and 0 for false, so this sends the right as
            // an integer flag.
            param.Add(new SqlParameter("@hasFullItemRight", currentUser.HasFunction(Function.FcnIsAuthorizedForAllItems).GetHashCode()));

            // Null or -1 sends a typed parameter with no value. int.MaxValue, as used by Select,
            // is sent as an actual number.
            param.Add(!nMaxRecords.HasValue || nMaxRecords == -1
                                 ? new SqlParameter("@recordsPerPage", SqlDbType.Int)
                                 : new SqlParameter("@recordsPerPage", nMaxRecords));

            // An empty mandator id is not sent as a value, so Guid.Empty is never passed to the
            // procedure.
            param.Add(currentUser.MandantId.Equals(Guid.Empty)
                ? new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier)
                : new SqlParameter("@mandator_id", currentUser.MandantId));

            param.Add(filterImportedDate.HasValue && !filterImportedDate.Equals(DateTime.MinValue)
                ? new SqlParameter("@filterImportedDate", filterImportedDate)
                : new SqlParameter("@filterImportedDate", SqlDbType.DateTime));

            param.Add(new SqlParameter("@selectForImport", SqlDbType.Bit) { Value = selectForImport });

            SqlParameter recordCount = new SqlParameter("@recordsInDatabase", nMaxRecordsInDatabase)
            {
                Direction = ParameterDirection.InputOutput
            };
            param.Add(recordCount);

            var prams = param;

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                int nError = dbObj.GetDataSetRows(out ds, "sp_GetLibraryItems", prams);
                if (nError != 0)
                {
                    throw new DatabaseException("sp_GetLibraryItems", nError);
                }

                // Use the out parameter value for pagination in admin
                nMaxRecordsInDatabase = int.Parse(recordCount.Value.ToString());

                return ds.Tables[0];
            }
            finally
            {
                dbObj.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the items of one library type for a user and tag. An empty tag id is sent as a
        /// typed parameter with no value.
        /// </summary>
        public static DataTable SelectByLibraryTagId(int UserId, LibraryType libraryType, Guid libraryTagId)
        {
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@user_id", UserId));
            param.Add(new SqlParameter("@libraryType_id", (int)libraryType));
            param.Add(libraryTagId.Equals(Guid.Empty) ? new SqlParameter("@libraryTagId", SqlDbType.UniqueIdentifier) : new SqlParameter("@libraryTagId", libraryTagId));

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                int nError = dbObj.GetDataSetRows(out ds, "sp_GetLibraryItemsByLibraryTagId", param);
                if (nError != 0)
                {
                    throw new DatabaseException("sp_GetLibraryItemsByLibraryTagId", nError);
                }

                return ds.Tables[0];
            }
            finally
            {
                dbObj.CloseConnection();
            }
        }

        public static DataRow SelectSingle(Guid library_id, AppUser currentUser, int? languageIdOverride = null)
        {
            List<SqlParameter> param = new List<SqlParameter>
            {
                new SqlParameter("@library_id", library_id),
                new SqlParameter("@LanguageId", languageIdOverride ?? currentUser.LanguageId),
                new SqlParameter("@currentUserId", currentUser.UserId),
                new SqlParameter("@hasFullItemRight", currentUser.HasFunction(Function.FcnIsAuthorizedForAllItems).GetHashCode()),
                new SqlParameter("@recordsInDatabase", SqlDbType.BigInt)
                {
                    Direction = ParameterDirection.InputOutput
                }
            };

            var prams = param;

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                int nError = dbObj.GetDataSetRows(out ds, "sp_GetLibraryItems", prams);
                if (nError != 0)
                {
                    throw new DatabaseException("sp_GetLibraryItems", nError);
                }

                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    return ds.Tables[0].Rows[0];
                }

                return null;
            }
            finally
            {
                dbObj.CloseConnection();
            }
        }

        public static DataTable SelectByUser(int userId, LibraryType libraryType, DateTime? fromDate)
        {
            // Lists items for one user via @searchPerUser. The count parameter is declared only
            // because the procedure expects it, and its output is never read here.
            var prams = new List<SqlParameter>
            {
                new SqlParameter("@searchPerUser", true),
                new SqlParameter("@currentUserId", userId),
                new SqlParameter("@libraryType_id", (int)libraryType),
                new SqlParameter("@recordsInDatabase", SqlDbType.BigInt)
                {
                    Direction = ParameterDirection.InputOutput
                },
                fromDate.HasValue
                    ? new SqlParameter("@fromDate", fromDate.Value)
                    : new SqlParameter("@fromDate", DateTime.Now.AddYears(-100))
            };

            DbAccess dbObj = new DbAccess();
            try
            {
                DataSet ds;
                int nError = dbObj.GetDataSetRows(out ds, "sp_GetLibraryItems", prams);
                // An empty DataSet raises the same DatabaseException as a procedure error, so
                // callers always get a table or an exception.
                if (nError != 0 || ds == null || ds.Tables.Count == 0)
                {
                    throw new DatabaseException("sp_GetLibraryItems", nError);
                }

                return ds.Tables[0];
            }
            finally
            {
                dbObj.CloseConnection();
            }
        }

        /// <summary>
        /// returns the url of the library/documents material folder
        /// </summary>
        public static string GetMaterialFolderAsUrl(LibraryType libraryType, Guid mandator_id, string host)
        {
            // Only Library and Documents have configured folders; every other LibraryType throws.
            // A null WebFolder returns null, and the result otherwise ends with the mandator
            // directory and a slash. For example, WebFolder "x/%hostname%/lib" with host "srv"
            // gives "x/srv/lib/" followed by the mandator directory and "/".
            string sMaterialFolder;
            switch (libraryType)
            {
                case LibraryType.Library:
                    sMaterialFolder = VeldabexConfiguration.ContentFolders.Library.WebFolder;
                    break;

                case LibraryType.Documents:
                    sMaterialFolder = VeldabexConfiguration.ContentFolders.Documents.WebFolder;
                    break;

                default:
                    throw new Exception("Invalid ContentType: " + libraryType.ToString());
            }

            if (sMaterialFolder == null)
            {
                return null;
            }

            if (!sMaterialFolder.EndsWith("/"))
            {
                sMaterialFolder += "/";
            }

            sMaterialFolder = sMaterialFolder + BOMandator.MandantDirectory(mandator_id) + "/";

            return sMaterialFolder.Replace("%hostname%", host);
        }

        /// <summary>
        /// returns the url for a library using the hostname, appUser and library type
        /// </summary>
        public static string GetContentServerAsUrl(LibraryType libraryType, AppUser appUser, string host)
        {
            // A null host falls back to "localhost" before the %hostname% placeholder is replaced.
            if (host == null)
                host = "localhost";
            string sMaterialFolder;
            switch (libraryType)
            {
                case LibraryType.Library:
                    // The server URL is chosen per user by BOServer; a trailing slash is added
                    // when missing.
                    sMaterialFolder = BOServer.GetServerForUser(VeldabexServer.ServerType.LIBRARY, appUser).Url;
                    break;

                case LibraryType.Documents:
                    sMaterialFolder = BOServer.GetServerForUser(VeldabexServer.ServerType.DOCUMENTS, appUser).Url;
                    break;

                default:
                    throw new Exception("Invalid ContentType: " + libraryType.ToString());
            }

            if (!sMaterialFolder.EndsWith("/"))
            {
                sMaterialFolder += "/";
            }

            return sMaterialFolder.Replace("%hostname%", host);
        }

        /// <summary>
        /// returns the url for a library using the hostname, appUser and library type
        /// </summary>
        public static string GetMaterialFolderAsUrl(LibraryType libraryType, AppUser appUser, string host)
        {
            // Builds on the content server URL and appends the mandator directory taken from
            // appUser.Mandator.Id, not from MandantId.
            string sMaterialFolder = GetContentServerAsUrl(libraryType, appUser, host);
            if (sMaterialFolder == null)
            {
                return null;
            }

            sMaterialFolder = sMaterialFolder + BOMandator.MandantDirectory(appUser.Mandator.Id) + "/";

            return sMaterialFolder.Replace("%hostname%", host);
        }

        /// <summary>
        /// returns a file system location for the library/documents matrial folder
        /// </summary>
        public static string GetMaterialFolderAsUnc(LibraryType libraryType, Guid mandator_id)
        {
            // Resolves the file-system folder for the library type, with a guaranteed trailing
            // backslash, and creates it if needed.
            string sMaterialFolder;
            switch (libraryType)
            {
                case LibraryType.Library:
                    sMaterialFolder = VeldabexConfiguration.ContentFolders.Library.FilePath;
                    break;

                case LibraryType.Documents:
                    sMaterialFolder = VeldabexConfiguration.ContentFolders.Documents.FilePath;
                    break;

                default:
                    throw new Exception("Invalid ContentType: " + libraryType.ToString());
            }

            if (sMaterialFolder == null)
            {
                return null;
            }

            if (!sMaterialFolder.EndsWith("\\"))
            {
                sMaterialFolder += "\\";
            }

            // An empty mandator id returns the root content folder itself rather than a mandator
            // subfolder.
            if (mandator_id != Guid.Empty)
            {
                sMaterialFolder = sMaterialFolder + BOMandator.MandantDirectory(mandator_id) + "\\";
            }

            try
            {
                // The folder is created on demand, so this getter can touch the file system.
                // Failures are wrapped in a generic Exception that names the path.
                if (!Directory.Exists(sMaterialFolder))
                {
                    Directory.CreateDirectory(sMaterialFolder);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Problem creating directory '" + sMaterialFolder + "'. Does the user has access to do this?", e);
            }

            return sMaterialFolder;
        }

        /// <summary>
        /// Splits an href into URL-encoded directory segments and a file name. For example, "my
        /// docs/a b.htm" gives File "a%20b.htm" and Directory ["my%20docs"]. A null or empty href
        /// leaves an empty list and an empty file name.
        /// </summary>
        public class LocationInfo
        {
            private const char URLPATHSEPARATOR = '/';
            private readonly List<string> _directory = new List<string>();
            private readonly string _file = string.Empty;

            public LocationInfo(string href)
            {
                if (!string.IsNullOrEmpty(href))
                {
                    // The file is the part after the last slash; an href ending in "/" therefore
                    // has an empty file name.
                    _file = UrlEncodeHref(href.Split(URLPATHSEPARATOR).Last());
                    // The encoded file name is removed from the encoded href by string
                    // replacement, and the rest is split on "/" with empty segments dropped.
                    _directory =
                        UrlEncodeHref(href)
                            .Replace(File, string.Empty)
                            .Split(URLPATHSEPARATOR)
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Select(x => x.Replace(URLPATHSEPARATOR.ToString(), string.Empty))
                            .ToList();
                }
            }

            public List<string> Directory
            {
                get { return _directory; }
            }

            public string File
            {
                get { return _file; }
            }
        }

        /// <summary>
        /// Datenbestand der zu löschenden Bibliotheken löschen
        /// </summary>
        public static bool RemoveLibraryFolders(AppUser appUser, LibraryType libraryType, List<string> folderNames)
        {
            // Deletes each named folder under the mandator's material folder and logs an action
            // per deletion. Processing stops at the first failure, which returns false; folders
            // already deleted stay deleted.
            if (appUser == null)
            {
                throw new ArgumentNullException("appUser");
            }

            if (folderNames == null)
            {
                throw new ArgumentNullException("folderNames");
            }

            foreach (var folderName in folderNames)
            {
                // Recomputed on each iteration; the result is the same for every folder because
                // only appUser.MandantId is used.
                string materialFolder = GetMaterialFolderAsUnc(libraryType, appUser.MandantId);
                string directoryName = materialFolder + folderName;
                try
                {
                    // Blocks names such as "..\x" that would delete outside the material folder.
                    // The exception raised here is caught below and turns into a false return.
                    if (!IsWithinFolder(materialFolder, directoryName))
                    {
                        throw new ArgumentException("Folder '" + folderName + "' is outside of the material folder.", "folderNames");
                    }

                    var directoryInfo = new DirectoryInfo(directoryName);
                    // For a junction, only the link itself is removed and the target directory's
                    // contents are left untouched.
                    if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) > 0 &&
                        JunctionPoint.Exists(directoryInfo.FullName))
                    {
                        JunctionPoint.Delete(directoryInfo.FullName);
                    }
                    else
                    {
                        // File attributes are cleared first so that recursive deletion does not
                        // fail on read-only files.
                        BOFiles.RecursiveRemoveAllAttributesFromFiles(directoryName);
                        System.IO.Directory.Delete(directoryName, true);
                    }

                    string logText = string.Format("REMOVE: user: ID={0}, login={1}, surname={2}, lastname={3}; directory:{4}; section={5}",
                        appUser.UserId, appUser.LogonName, appUser.Surname, appUser.Lastname,
                        directoryName,
                        libraryType);
                    // Library deletions and document deletions are logged under different actions;
                    // every type other than Library is logged as a document deletion.
                    appUser.LogAction(libraryType == LibraryType.Library ? EnumAction.ActDeleteLibrary : EnumAction.ActDeleteDocument, logText);
                }
                catch (Exception e)
                {
                    Log.Error("Exception occurred when trying to remove library folders.", e);
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Looks up the item imported from a given path for a mandator and checks whether the user
        /// may access it. Only the first row is read; with no row, the result is null and
        /// isAccessible is false.
        /// </summary>
        public static Guid? GetLibraryItemAccessibileByImportPathAndUser(string importFolder, Guid mandatorId, int userId, out bool isAccessible)
        {
            isAccessible = false;
            Guid? libraryID = null;

            List<SqlParameter> param = new List<SqlParameter>
            {
                new SqlParameter("@importPath", SqlDbType.NVarChar, 255) {Value= importFolder},
                new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) {Value = mandatorId},
                new SqlParameter("@userId", SqlDbType.Int) { Value = userId }
            };

            using (DbAccess dbObj = new DbAccess())
            using (SqlDataReader reader = dbObj.GetDataRows("sp_GetLibraryAccessibilityByImportPathAndUser", param))
            {
                if (reader.Read())
                {
                    libraryID = reader.GetGuid(reader.GetOrdinal("id"));
                    isAccessible = reader.GetBoolean(reader.GetOrdinal("isAccessible"));
                }
            }

            return libraryID;
        }

        /// <summary>
        /// Encodes each segment with Uri.EscapeDataString while keeping "/" as the separator. For
        /// example, "a b/c&amp;d.htm" becomes "a%20b/c%26d.htm". Null or empty input returns an
        /// empty string.
        /// </summary>
        public static string UrlEncodeHref(string href)
        {
            if (string.IsNullOrEmpty(href)) { return string.Empty; }

            // das encoden wir nochmal komplett, allerdings nach / splitten, und das / nicht escapen
            string[] hrefParts = href.Split(new[] { '/' });
            string encodedHref = string.Join("/", hrefParts.Select(Uri.EscapeDataString));
            return encodedHref;
        }

        /// <summary>
        /// Compares fully resolved paths, with trailing separators trimmed and case ignored.
        /// Requiring the base followed by a separator stops a sibling folder such as "lib2" from
        /// passing as inside "lib". An empty argument resolves to the current directory.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string MakeCodeFilter(string databaseFilter)
        {
            if (databaseFilter == null)
            {
                return string.Empty;
            }

            return databaseFilter.Replace("%", string.Empty);
        }

        /// <summary>
        /// Column names used by callers to read the returned tables.
        /// </summary>
        public static class ColumnNames
        {
            public const string Id = "id";
            public const string LibraryId = "library_id";
            public const string FolderName = "folderName";
            public const string Title = "title";
            public const string TitleForLearnersAdmin = "titleForLearnersAdmin";
            public const string TitleForLearners = "titleForLearners";
            public const string ImportedBy = "importedBy";
            public const string ImportedDate = "importedDate";
            public const string CreatedBy = "createdBy";
            public const string CreatedDate = "created";
            public const string ModifiedBy = "modifiedBy";
            public const string ModifiedDate = "modified";
        }

        /// <summary>
        /// One database row reduced to the fields the file-system listing filters on. It tolerates
        /// both the importedBy/importedDate and the createdBy/created column sets, and missing
        /// owner or rights columns default to 0.
        /// </summary>
        private class DocumentDbEntry
        {
            public Guid Id
            { get; set; }

            public string Title
            { get; set; }

            public string TitleForLearnersAdmin
            { get; set; }

            public string ImportedBy
            { get; set; }

            public DateTime ImportedDate
            { get; set; }

            public string FolderName
            { get; set; }

            public Authorization.Authorization Authorization
            { get; set; }

            /// <summary>
            /// Title and TitleForLearnersAdmin use ToString, so DBNull becomes an empty string;
            /// folderName must exist or the indexer throws.
            /// </summary>
            public DocumentDbEntry(DataRow row)
            {
                this.Title = row["title"].ToString();
                this.TitleForLearnersAdmin = row["titleForLearnersAdmin"].ToString();

                if (row.Table.Columns.Contains("item_id"))
                {
                    this.Id = CommonHelper.GetGuid(row["item_id"]);
                }

                if (row.Table.Columns.Contains("importedBy"))
                {
                    this.ImportedBy = row["importedBy"].ToString();
                }
                else if (row.Table.Columns.Contains("createdBy"))
                {
                    this.ImportedBy = row["createdBy"].ToString();
                }

                if (row.Table.Columns.Contains("importedDate"))
                {
                    // The direct cast throws if the column exists but holds DBNull.
                    this.ImportedDate = (DateTime)row["importedDate"];
                }
                else if (row.Table.Columns.Contains("created"))
                {
                    this.ImportedDate = (DateTime)row["created"];
                }
                int ownerId = row.Table.Columns.Contains("owner_id") && !row.IsNull("owner_id")
                    ? CommonHelper.GetInt(row["owner_id"], 0)
                    : 0;
                int rightGlobal = row.Table.Columns.Contains("right_global") && !row.IsNull("right_global")
                    ? CommonHelper.GetInt(row["right_global"], 0)
                    : 0;

                this.FolderName = row["folderName"].ToString();
                // Authorization is built only when the owner column has a value; otherwise the
                // listing skips the rights check for this entry.
                if (row.Table.Columns.Contains(BOItems.Columns.OwnerId)
                    && row[BOItems.Columns.OwnerId] != DBNull.Value)
                {
                    Dictionary<Guid, Right> organisationUnitsPermissions = new Dictionary<Guid, Right>();

                    // On failure the permissions dictionary stays empty, so only the global right
                    // and the owner decide access.
                    BOItems.GetAssignedItemOrganisationUnitsPermissions(Id)
                        .OnSuccess(p => organisationUnitsPermissions = p)
                        .OnFailure(organisationUnitsPermissions.Clear);

                    this.Authorization = new Authorization.Authorization((Right)rightGlobal, ownerId, organisationUnitsPermissions);
                }
            }
        }

        /// <summary>
        /// Shared comparer for LibraryEntryModel instances that compares only the fields shown in
        /// the edit view.
        /// </summary>
        public static IEqualityComparer<LibraryEntryModel> ViewComparer
        {
            get { return ViewModelComparerInstance; }
        }

        /// <summary>
        /// Treats two models as equal when titles, href, description, topic, media, language and
        /// target group lists match. GetHashCode combines the same fields so that equal models hash
        /// alike.
        /// </summary>
        private sealed class LibraryEntryModelViewComparer : IEqualityComparer<LibraryEntryModel>
        {
            public bool Equals(LibraryEntryModel x, LibraryEntryModel y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x == null)
                {
                    return false;
                }

                if (y == null)
                {
                    return false;
                }

                // Models of different runtime types are never equal, even if their field values
                // match.
                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                return ValueEquality.AreStringsEqual(x.Title, y.Title)
                       && ValueEquality.AreStringsEqual(x.TitleForLearners, y.TitleForLearners)
                       && ValueEquality.AreStringsEqual(x.Href, y.Href)
                       && ValueEquality.AreStringsEqual(x.Description, y.Description)
                       && ValueEquality.AreNullableGuidsEqual(x.SelectedTopicId, y.SelectedTopicId)
                       && ValueEquality.AreNullableGuidsEqual(x.SelectedMediaId, y.SelectedMediaId)
                       && x.LanguageId == y.LanguageId
                       && ValueEquality.AreListsEqual(x.AssignedTargetGroupIDsDst, y.AssignedTargetGroupIDsDst, false);
            }

            public int GetHashCode(LibraryEntryModel obj)
            {
                return HashUtilities.CombineHashCodes(
                    HashUtilities.HashString(obj.Title)
                    , HashUtilities.HashString(obj.TitleForLearners)
                    , HashUtilities.HashString(obj.Href)
                    , HashUtilities.HashString(obj.Description)
                    , obj.SelectedTopicId.HasValue ? obj.SelectedTopicId.GetHashCode() : 0
                    , obj.SelectedMediaId.HasValue ? obj.SelectedMediaId.GetHashCode() : 0
                    , obj.LanguageId.GetValueOrDefault()
                    , HashUtilities.HashEnumerableValues(obj.AssignedTargetGroupIDsDst));
            }
        }

        /// <summary>
        /// Created once when the class initialises and returned by ViewComparer for every caller.
        /// </summary>
        private static readonly IEqualityComparer<LibraryEntryModel> ViewModelComparerInstance = new LibraryEntryModelViewComparer();

        [Serializable]
        public enum LibraryType : int
        {
            None = 0,
            Library = 1,
            Documents = 2,
            FAQ = 4,
            Links = 5,
            Rooms = 6,
            Media = 7
        }

        [Serializable]
        public enum SortSpec : int
        {
            Undef = -1,
            TitleAsc = 0,
            TitleDesc = 1,
            ImportedByAsc = 2,
            ImportedByDesc = 3,
            ImportedDateAsc = 4,
            ImportedDateDesc = 5,
            ModifiedByAsc = 6,
            ModifiedByDesc = 7,
            ModifiedDateAsc = 8,
            ModifiedDateDESC = 9,
            TitleForLearnersAsc = 10,
            TitleForLearnersDesc = 11,
            FolderNameAsc = 12,
            FolderNameDesc = 13,
            TitleForLearnersAdminAsc = 14,
            TitleForLearnersAdminDesc = 15
        }
    }
}
