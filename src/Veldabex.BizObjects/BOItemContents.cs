/*
 * Keeps versioned zip archives of item content folders on disk and records each version in the
 * database. A folder's identity is a checksum built from the MD5 hashes of all its files, and a
 * new archive is written only when that checksum differs from the stored one. CreateContentVersion
 * zips to a provisional name, saves the version row, then renames the archive with the returned
 * number. CreateTempVersion computes the next number first, zips straight to the final name and
 * saves a temp row through SaveTempVersion. Paths come from the configured versions folder plus
 * content-type and mandator directories.
 */
using System;
using System.Collections.Generic;
using Veldabex.Core.DTO;
using Veldabex.Core;

namespace Veldabex.BizObjects
{
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using ConfigurationSections;
    using Dapper;
    using log4net;
    using Veldabex.BizObjects.DataAccess;
    using Veldabex.DataAccess;
    using WELRODOR.Utils;
    using System.Linq;

    /// <summary>
    /// Summary description for BOItemContents.
    /// </summary>
    [ComVisible(true)]
    public sealed class BOItemContents : IItemContentData
    {
        /// <summary>
        /// One logger shared by the zip, rename and temp-version error paths.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOItemContents));

        /// <summary>
        /// Returns null when no versions folder is configured. Otherwise it appends the mandator
        /// directory and a backslash directly to the configured path, adding no separator in
        /// between, and creates the folder if it is missing.
        /// </summary>
        public static String GetFolderAsUnc(Guid mandator_id)
        {
            string folderName = VeldabexConfiguration.ContentFolders.Versions.FilePath;

            if (folderName == null)
                return null;

            folderName += BOMandator.MandantDirectory(mandator_id) + "\\";

            try
            {
                if (!Directory.Exists(folderName))
                    Directory.CreateDirectory(folderName);
            }
            catch (Exception ex)
            {
                throw new Exception("Problem creating directory '" + folderName + "'. Does the user has access to do this?", ex);
            }

            return folderName;
        }

        public static bool CreateContentVersion(Guid mandator_id, Guid item_id, string contentPath, string contentTypeFolder, SqlTransaction sqlTransaction = null)
        {
            long size;
            string checksum = GetFolderChecksum(contentPath, out size);   // Recursive scan of directory
            string name = new DirectoryInfo(contentPath).Name;   // Name only of deepest directory
            // Looks up the stored version by item, folder name and content type. A null row or a
            // different checksum leads to a new archive; an equal checksum returns false and
            // writes nothing.
            DataRow version = GetContentVersion(mandator_id, item_id, name, contentTypeFolder, null);

            if (version == null || version["checksum"].ToString() != checksum)
            {
                // Build destination paths
                string destinationFolder = GetContentVersionsPath(contentTypeFolder, mandator_id) + name + "\\";
                CreateFolder(destinationFolder);
                // The archive is first written as {item_id}.zip and renamed only after the version
                // row is saved, so a failed save leaves that provisional file in place.
                string destinationFile = destinationFolder + item_id.ToString() + ".zip";

                if (ZipContent(contentPath, destinationFile))
                {
                    // Insert as temp version
                    int newVersion;
                    if (!SaveContentVersion(mandator_id, item_id, name, contentTypeFolder, size, checksum, out newVersion, sqlTransaction))
                        return false;
                    // The number is padded to five digits and appended with no separator: version
                    // 7 gives {item_id}00007.zip.
                    string destinationFileFinal = destinationFolder + item_id.ToString() + newVersion.ToString().PadLeft(5, '0') + ".zip";
                    RenameFile(destinationFile, destinationFileFinal);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the item content from the database.
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public ItemContent GetItemContent(Guid itemId, Guid mandatorId, int? version = default)
        {
            // With version left null the procedure decides which version to return;
            // QueryFirstOrDefault yields null when no row matches.
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn.QueryFirstOrDefault<ItemContent>(
                    sql: "sp_GetItemContent",
                    param: new { itemId, mandatorId, version },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure
                );
            }
        }

        /// <summary>
        /// Checks whether the stored content version has the same checksum as the given folder.
        /// </summary>
        public bool ValidContentVersionExists(Guid itemId, Guid mandatorId, string contentPath)
        {
            // Compares against the version GetItemContent returns when no version number is given;
            // false when nothing is stored.
            var storedVersion = GetItemContent(itemId, mandatorId);

            long size;
            string checksum = GetFolderChecksum(contentPath, out size);

            return storedVersion != null && storedVersion.Checksum == checksum;
        }

        /// <summary>
        /// Creates a temporary version of the item content. 
        /// </summary>
        /// <param name="itemContent">Required: ItemId, MandatorId, Name, ContentTypeFolder, Size, Checksum</param>
        /// <param name="currentContentFolder"></param>
        /// <returns></returns>
        public Result<ItemContent> CreateTempVersion(ItemContent itemContent, string currentContentFolder)
        {
            Guid itemId = itemContent.ItemId;
            Guid mandatorId = itemContent.MandatorId;

            long size;
            // Checksum and size are written into the caller's itemContent first, so it is changed
            // even when no version is created.
            itemContent.Checksum = GetFolderChecksum(currentContentFolder, out size);
            itemContent.Size = size;

            // Check to see if an existing version exists
            var currentVersion = GetItemContent(itemId, mandatorId);

            // An unchanged checksum returns Ok with a null value, meaning nothing was written or
            // saved.
            if (currentVersion != null && currentVersion.Checksum == itemContent.Checksum)
            {
                // Everything is identital, no changes, just return
                return Result.Ok<ItemContent>(null);
            }
            else if (currentVersion == null || currentVersion.Checksum != itemContent.Checksum)
            {
                try
                {
                    // The archive goes to <versions path>\<Name>\{ItemId}_{Version}.zip with a
                    // five-digit version. The version is the current one plus 1, or 1 when none
                    // exists: current version 4 gives {ItemId}_00005.zip.
                    string folder = System.IO.Path.Combine(
                        GetContentVersionsPath(itemContent.ContentTypeFolder, itemContent.MandatorId),
                        itemContent.Name
                    );

                    // Create the folder if it doesn't exist
                    CreateFolder(folder);

                    // Set new version no (version on the current data version + 1)
                    itemContent.Version = currentVersion != null ? currentVersion.Version + 1 : 1;

                    // Zip up the contents of the source folder to the destination folder
                    string destinationFile = System.IO.Path.Combine(
                        folder,
                        itemContent.ItemId.ToString() + "_" + itemContent.Version.ToString().PadLeft(5, '0') + ".zip"
                    );

                    // ZipContent logs and rethrows its errors, so a zip failure normally lands in
                    // the catch below, which returns a general failure.
                    if (!ZipContent(currentContentFolder, destinationFile))
                    {
                        return Result.Fail<ItemContent>("Failed when attempting to zip contents of folder '{0}' to destination '{1}'", currentContentFolder, destinationFile);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Unhandled exception occurred during file operations of CreateTempVersion", ex);
                    return Result.Fail<ItemContent>("Error saving temp content version.");
                }
            }

            // Insert as temp version in the database
            return SaveTempVersion(itemContent);
        }

        /// <param name="itemContent">Required: ItemId, MandatorId, Name, ContentTypeFolder, Size, Checksum</param>
        private Result<ItemContent> SaveTempVersion(ItemContent itemContent)
        {
            string sqlCmd = "sp_CreateItemContentTempVersion";

            // The version parameter is InputOutput and is sent as null. If the procedure returns a
            // version, it replaces itemContent.Version; a DBNull value keeps the number set by the
            // caller.
            SqlParameter paramVersion = new SqlParameter("version", SqlDbType.Int)
            {
                Direction = ParameterDirection.InputOutput
            };

            List<SqlParameter> paramList = new List<SqlParameter>()
            {
                  new SqlParameter("item_id", SqlDbType.UniqueIdentifier) { Value = itemContent.ItemId },
                  new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = itemContent.MandatorId },
                  new SqlParameter("name", SqlDbType.NVarChar) { Value = itemContent.Name },
                  new SqlParameter("size", SqlDbType.BigInt) { Value = itemContent.Size },
                  new SqlParameter("checksum", SqlDbType.NVarChar) { Value = itemContent.Checksum },
                  new SqlParameter("contentType", SqlDbType.NVarChar) { Value = itemContent.ContentTypeFolder },
                  paramVersion
            };

            using (var dbaccess = new DbAccess())
            {
                int retVal;
                // A SqlException and a non-zero return value both become failed results; the
                // exception details go only to the log.
                try
                {
                    retVal = dbaccess.Execute(sqlCmd, paramList);
                }
                catch (SqlException sx)
                {
                    log.Error($"Call to {nameof(SaveTempVersion)} failed.", sx);
                    return Result.Fail<ItemContent>($"SqlException occurred calling {sqlCmd}, check the log for details.");
                }
                if (retVal != 0)
                    return Result.Fail<ItemContent>($"Call to {sqlCmd} failed with return value {retVal}");
            }

            if (paramVersion.Value != System.DBNull.Value)
            {
                itemContent.Version = Int32.Parse(paramVersion.Value.ToString());
            }

            return Result.Ok<ItemContent>(itemContent);
        }

        public bool RemoveTempVersion(Guid id, int version)
        {
            // Deletes the temp version for this id and version in tblItemContents, keyed by
            // item_id, and reports the result's Success flag.
            return DbVersionData.DeleteTempVersion(id, version, "tblItemContents", "item_id").Success;
        }

        #region private methods

        /// <summary>
        /// Filters are added only when given. A row is returned only when exactly one matches, so
        /// no match and several matches both give null.
        /// </summary>
        private static DataRow GetContentVersion(Guid mandator_id, Guid? item_id, string name, string contentType, int? version)
        {
            List<SqlParameter> paramList = new List<SqlParameter>()
            {
                  new SqlParameter("@mandator_id", mandator_id)
            };

            if (item_id.HasValue)
                paramList.Add(new SqlParameter("@item_id", item_id));
            if (!String.IsNullOrEmpty(name))
                paramList.Add(new SqlParameter("@name", name));
            if (!String.IsNullOrEmpty(contentType))
                paramList.Add(new SqlParameter("@contentType", contentType));
            if (version != null)
                paramList.Add(new SqlParameter("@version", version));

            using (DbAccess dbaccess = new DbAccess())
            {
                // Get existing content version, if it exists
                DataSet ds = dbaccess.GetDataSetRows("sp_GetContentVersion", paramList); ;
                if (ds != null && (ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count == 1))
                    return ds.Tables[0].Rows[0];
            }
            return null;
        }

        private static bool SaveContentVersion(Guid mandator_id, Guid item_id, string name, string contentType, long size, string checksum, out int version, SqlTransaction sqlTransaction = null)
        {
            // With a transaction, DbAccess runs on that transaction's connection so the save joins
            // it; otherwise it opens its own connection.
            DbAccess dbaccess = sqlTransaction != null ? new DbAccess(sqlTransaction.Connection, sqlTransaction) : new DbAccess();
            var outvar = new SqlParameter("@subVersion", SqlDbType.Int); outvar.Direction = ParameterDirection.Output;
            List<SqlParameter> paramList = new List<SqlParameter>()
            {
                  new SqlParameter("@item_id", item_id),
                  new SqlParameter("@mandator_id", mandator_id),
                  new SqlParameter("@name", name),
                  new SqlParameter("@contentType", contentType),
                  new SqlParameter("@size", size),
                  new SqlParameter("@checksum", checksum),
                  outvar
            };

            try
            {
                // version is set to 0 first so the out parameter has a value on the false path. A
                // return of 1 from Execute means failure; any other value counts as success, and
                // the new number is read from @subVersion.
                version = 0;
                if (dbaccess.Execute("sp_SaveContentVersion", paramList) == 1)
                    return false;

                version = outvar.Value.GetInt();
            }
            finally
            {
                dbaccess.CloseConnection();
            }
            return true;
        }

        public static string GetContentVersionsPath(string contentTypeFolder, Guid mandator_id, bool createIfNotExists = true)
        {
            string folderName = VeldabexConfiguration.ContentFolders.Versions.FilePath;

            if (folderName == null)
                return null;

            // A backslash is added after the content-type folder if missing, then the mandator
            // directory and another backslash, e.g. base + 'Media' becomes base + 'Media\' +
            // directory + '\'.
            folderName += contentTypeFolder;
            if (!folderName.EndsWith("\\"))
                folderName += "\\";
            folderName += BOMandator.MandantDirectory(mandator_id) + "\\";
            if (createIfNotExists)
                CreateFolder(folderName);

            return folderName;
        }

        /// <summary>
        /// Concatenates the 32-character MD5 hex of every file under the folder, subfolders
        /// included, in the order Directory.GetFiles returns them, and sums their sizes. Three
        /// files give a 96-character string; an empty folder gives an empty string and size 0.
        /// </summary>
        private static string GetFolderChecksum(string folderName, out long size)
        {
            size = 0;
            StringBuilder sb = new StringBuilder();
            foreach (string filename in Directory.GetFiles(folderName, "*", SearchOption.AllDirectories))
            {
                sb.Append(GetFileChecksum(filename, out long fileSize));
                size += fileSize;
            }
            return sb.ToString();
        }

        private static string GetFileChecksum(string fileName, out long size)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    size = stream.Length;
                    // BitConverter produces dash-separated hex pairs; removing the dashes leaves
                    // 32 uppercase hex characters per file.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }

        /// <summary>
        /// Builds the same kind of concatenated hex string from a zip archive's entries, hashing
        /// each unzipped stream and disposing it afterwards.
        /// </summary>
        private static string GetZipFileChecksum(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    foreach (Stream streamAttachment in WELRODOR.Utils.Compression.UnzipAllFiles(stream))
                    {
                        using (streamAttachment)
                        {
                            sb.Append(BitConverter.ToString(md5.ComputeHash(streamAttachment)).Replace("-", string.Empty));
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates or overwrites the zip file and writes the folder into it; errors are logged and
        /// rethrown, so the method either returns true or throws.
        /// </summary>
        private static bool ZipContent(string sourceFolder, string zipFileName)
        {
            try
            {
                using (FileStream fsOut = System.IO.File.Create(zipFileName))
                {
                    WELRODOR.Utils.Compression.ZipFolder(sourceFolder, fsOut);
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error in ZipContent.", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns false when the source file does not exist. File.Move throws if the destination
        /// already exists; such errors are logged with both paths and rethrown.
        /// </summary>
        private static bool RenameFile(string sourceFile, string destinationFile)
        {
            try
            {
                if (File.Exists(sourceFile))
                {
                    File.Move(sourceFile, destinationFile);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error in {nameof(RenameFile)} when trying to move source file '{sourceFile ?? "<null>"}' to destination '{destinationFile ?? "<null>"}'.", ex);
                throw;
            }

            return false;
        }

        /// <summary>
        /// Any failure creating the directory is wrapped in a new Exception that names the path and
        /// keeps the original as inner exception.
        /// </summary>
        private static void CreateFolder(string folderName)
        {
            try
            {
                if (!Directory.Exists(folderName))
                    Directory.CreateDirectory(folderName);
            }
            catch (Exception ex)
            {
                throw new Exception("Problem creating directory '" + folderName + "'. Does the user has access to do this?", ex);
            }
        }
        #endregion
    }
}
