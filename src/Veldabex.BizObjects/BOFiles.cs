using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using System.Web;
using Veldabex.BizObjects.Common;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BOFiles
    {
        // Local objects  
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOFiles));

        /// <summary>
        /// Replacement for *, ?, |, <,>, these are not valid in paths (on Windows at least)
        /// </summary>
        private static Dictionary<string, string> PathCharacterReplacements = new Dictionary<string, string> {
            { "*", "-" },
            { "?", "-" },
            { "|", "-" },
            { "<", "-" },
            { ">", "-" },
        };

        /// <summary>
        /// Replacement for \ , / , : , " , # , { , } , % , ~ , & . These are not valid characters in HTML file link URLs, so we need to replace
        /// these in the filename.
        /// </summary>
        private static Dictionary<string, string> FileCharacterReplacements = new Dictionary<string, string>{
            { "\\", "-" },
            { "/", "-" },
            { ":", "-" },
            { "\"", "-" },
            { "#", "-" },
            { "{", "-" },
            { "}", "-" },
            { "%", "-" },
            { "~", "-" },
            { "&", "-" }
        };

        // Constructors
        public BOFiles() { }

        // Enums
        [Serializable()]
        public enum FileClasses
        {
            /// <summary>
            /// Both the member names and the numbers are sent to the database. Create, select and
            /// purge send the name (for example "DocTraining"), while the user delete and mandator
            /// listing send the number (for example 1). Renaming a member or renumbering one
            /// changes what those procedures receive. The localized name key is also built from the
            /// name.
            /// </summary>
            Null = -1,
            TrainingICS = 0,
            DocTraining = 1,
            InvitationTraining = 2,
            DataExchangeDocument = 3,
            Temporary = 4,
            UserProfileImage = 5,
            ContactImage = 6,
            NewsImage = 7,
            CertificateImage = 8,
            MultilingualBinary = 9,
            AdminDocTraining = 10,
            ExchangerLogFiles = 11,
            AnnotationFile = 12,
            AnnotationFileVersioned = 13,
            /// <summary>
            ///  Identifies XML files for the dashboard, which combines online and offline data in a XML file for every user
            /// </summary>
            DashBoardXml = 14,
            ItemImage = 15,
            ActionLog = 16,
            ExternalItemCertificate = 17,
            XML_Format = 18,
        }



        // Operations 
        public static FileClasses ParseFileClass(string fileClassString)
        {
            // A null string throws before the check. IsDefined with a string matches member names
            // exactly and case-sensitively, so numeric text such as "3" is rejected even though
            // Enum.Parse would accept it.
            fileClassString = fileClassString.Trim();
            if (!Enum.IsDefined(typeof(FileClasses), fileClassString))
            {
                throw new ArgumentOutOfRangeException(
                    string.Format("'{0}' is not a valid FileClass", fileClassString));
            }
            return (FileClasses)Enum.Parse(typeof(FileClasses), fileClassString);
        }

        public static string GetFileClassLocalizedName(AppUser user, FileClasses fileClass)
        {
            // The key is built from the member name, for example
            // "AdminTool.General.Lists.FileClasses.DocTraining", so every member needs a matching
            // resource entry.
            return user.ResourceString(string.Format("AdminTool.General.Lists.FileClasses.{0}", fileClass.ToString()));
        }

        /// <summary>
        /// Gets a string that represents a filesize based on a size.
        /// </summary>
        /// <param name="size"></param>
        /// <param name="unlimitedString">Value that must be placed in the string if file size is -1</param>
        /// <returns>a string representing input size</returns>
        public static String GetDisplaySize(long size, string unlimitedString)
        {
            // Any negative size, not just -1, counts as unlimited.
            if (size < 0)
            {
                return unlimitedString;
            }

            if (size < 1024)
            {
                return size.ToString() + " Bytes";
            }
            else if (size < 1024 * 1024)
            {
                // Integer division truncates, so 1536 shows "1 KB" and 1048575 shows "1023 KB".
                return (size / 1024).ToString() + " KB";
            }
            else
            {
                double d = size;
                // 1048576 is 1024 × 1024, so 1572864 shows "1.50 MB". The decimal separator
                // follows the current culture.
                d /= 1048576.0;
                return d.ToString("0.00") + " MB";
            }
        }
		
		public static void RecursiveRemoveAllAttributesFromFiles(string directory)
		{
			var dirInfo = new DirectoryInfo(directory);
			// The directory's own attributes are reset as well as those of its files.
			File.SetAttributes(dirInfo.FullName, FileAttributes.Normal);

			foreach (FileInfo file in dirInfo.GetFiles())
			{
				File.SetAttributes(file.FullName, FileAttributes.Normal);
			}


			foreach (DirectoryInfo directoryToClean in dirInfo.GetDirectories())
			{
				// Recursion depth follows the depth of the directory tree, and files are handled
				// before subdirectories.
				RecursiveRemoveAllAttributesFromFiles(directoryToClean.FullName);
			}
		}

		/// <summary>
		/// Create a new file
		/// </summary>
		/// <param name="mandatorID"></param>
		/// <param name="name"></param>
		/// <param name="description"></param>
		/// <param name="fileClassCodeKey"></param>
		/// <param name="filedata"></param>
		/// <param name="links"></param>
		/// <param name="createdBy_user_id"></param>
		/// <returns></returns>
		public static Guid UploadNewFile(Guid mandatorID, string filename, string name, string description, string mimeType,
			BOFiles.FileClasses fileClassCodeKey, byte[] filedata, string links, int createdBy_user_id)
		{
			// A fresh ID goes through the same create/update procedure, keyed by @file_id. The
			// caller gets the ID back to refer to the new record.
			Guid fileID = Guid.NewGuid();
			UpdateExistingFile(mandatorID, fileID, filename, name, description, mimeType, fileClassCodeKey, filedata, links, createdBy_user_id);

			return fileID;
		}

		/// <summary>
		/// Update an existing file
		/// </summary>
		/// <param name="mandatorID"></param>
		/// <param name="fileID"></param>
		/// <param name="name"></param>
		/// <param name="description"></param>
		/// <param name="fileClassCodeKey"></param>
		/// <param name="filedata"></param>
		/// <param name="links"></param>
		/// <param name="user_id"></param>
		public static void UpdateExistingFile(Guid mandatorID, Guid fileID, string filename, string name, string description, string mimeType,
			BOFiles.FileClasses fileClassCodeKey, byte[] filedata, string links, int user_id)
		{
			// Files created or updated through this overload carry no area.
			UpdateExistingFile(mandatorID, null, fileID, filename, name, description, mimeType, fileClassCodeKey, filedata, links, user_id);
		}

        /// <summary>
        /// Upload a new file, add with an area
        /// </summary>
        /// <param name="mandatorID"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="filedata"></param>
        /// <param name="links"></param>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public static Guid UploadNewFile(Guid mandatorID, Guid area_id, string filename, string name, string description, string mimeType,
            BOFiles.FileClasses fileClassCodeKey, byte[] filedata, string links, int user_id)
        {
            Guid fileID = Guid.NewGuid();
            UpdateExistingFile(mandatorID, area_id, fileID, filename, name, description, mimeType, fileClassCodeKey, filedata, links, user_id);

            return fileID;
        }

        /// <summary>
        /// Update an existing file, add with an area
        /// </summary>
        /// <param name="mandatorID"></param>
        /// <param name="fileID"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="filedata"></param>
        /// <param name="links"></param>
        /// <param name="user_id"></param>
        private static void UpdateExistingFile(Guid mandatorID, Guid? area_id, Guid fileID, string filename, string name, string description, string mimeType,
            BOFiles.FileClasses fileClassCodeKey, byte[] filedata, string links, int user_id)
        {
            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@file_id", fileID));
            sqLParams.Add(new SqlParameter("@mandator_id", mandatorID));
            // A SqlParameter built with only a type carries a null Value, which SqlClient passes
            // to the procedure as its default rather than as an explicit value. Every other
            // optional argument below follows this pattern.
            sqLParams.Add(area_id != null ? new SqlParameter("@area_id", area_id.Value) : new SqlParameter("@area_id", SqlDbType.UniqueIdentifier));
            sqLParams.Add(filename != null ? new SqlParameter("@filename", filename) : new SqlParameter("@filename", SqlDbType.NVarChar));
            sqLParams.Add(name != null ? new SqlParameter("@name", name) : new SqlParameter("@name", SqlDbType.NVarChar));
            sqLParams.Add(description != null ? new SqlParameter("@description", description) : new SqlParameter("@description", SqlDbType.NVarChar));
            sqLParams.Add(mimeType != null ? new SqlParameter("@mimeType", mimeType) : new SqlParameter("@mimeType", SqlDbType.NVarChar));
            // FileClasses.Null means no class; any other member is stored by name, so a renamed
            // member no longer matches rows written earlier.
            sqLParams.Add(fileClassCodeKey == FileClasses.Null ? new SqlParameter("@fileClassCodeKey", SqlDbType.NVarChar) :
                new SqlParameter { ParameterName = "@fileClassCodeKey", Value = fileClassCodeKey.ToString() });
            
            SqlParameter sqlParam_bi = new SqlParameter("@filedata", SqlDbType.Image);
            if (filedata != null)
            {
                // Size is set to the full array length so the whole blob is sent; @filesize below
                // carries the same count, for example 2048 for a 2048-byte array.
                sqlParam_bi.Size = filedata.GetLength(0);
                sqlParam_bi.Value = filedata;
            }

            sqLParams.Add(sqlParam_bi);
            // With no data both @filedata and @filesize go without a value; a zero-length array
            // sends 0.
            sqLParams.Add(filedata != null ? new SqlParameter("@filesize", filedata.GetLength(0)) : new SqlParameter("@filesize", SqlDbType.Int));
            sqLParams.Add(links != null ? new SqlParameter("@links", links) : new SqlParameter("@links", SqlDbType.NVarChar));
            sqLParams.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                dbAccess.GetDataSetRows(out ds, "sp_CreateUpdateFile", sqLParams);
            }
            finally
            {
                // The connection is closed even when the procedure call throws. The same pattern
                // is used in the methods below.
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Physically delete a file from the database
        /// </summary>
        /// <param name="file_id"></param>
        public static void DeleteFilePhysical(Guid fileID)
        {
            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@file_id", fileID));

            var dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                dbAccess.GetDataSetRows(out ds, "sp_DeleteFilePhysical", sqLParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static void DeleteUserFileClasses(int user, BOFiles.FileClasses classType)
        {
            List<SqlParameter> sqLParams = new List<SqlParameter>();
            sqLParams.Add(new SqlParameter("@user_id", user));
            // For an enum, GetHashCode yields the underlying value, so this sends the number
            // (AnnotationFile gives 12), not the name that sp_CreateUpdateFile receives.
            sqLParams.Add(new SqlParameter("@fileClassType", classType.GetHashCode()));

            var dbAccess = new DbAccess();
            try
            {
                dbAccess.GetDataSetRows(out DataSet ds, "sp_DeleteUserFiles", sqLParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Selects all the file records for the specified mandator
        /// </summary>
        /// <param name="mandatorId"></param>
		/// <param name="maxRecordsInDatabase">Total count in db regardless off pageSize and cursor</param>
		/// <param name="page_size">(-1 for all records, no pagination)</param>
		/// <returns>a DataTable with the records</returns>
		public static DataTable GetFilesForMandator(Guid mandatorId, int cursor_position, int? page_size, ref int maxRecordsInDatabase, FileClasses? type, int? user_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> sqlParams = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId},
				new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursor_position },
				new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = page_size == null || page_size == -1 ? null : page_size},
				new SqlParameter("@fileClass", SqlDbType.Int) { Value = type == null || type == FileClasses.Null ? (int?)null : type.GetHashCode() },
				new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id == null || user_id == -1 ? null : user_id },
				new SqlParameter("@recordsInDatabase", SqlDbType.Int) { Direction = ParameterDirection.Output }
			};

			try
            {
                DataSet dataSet;
				int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetFilesForMandator", sqlParams);
                // The finally block still closes the connection when this throws.
                if (result != 0)
                    throw new Exceptions.DatabaseException("Error reading messages ", "sp_GetFilesForMandator", result);
				
				// The output count is only available after the procedure has run. It is parsed
				// from its string form, and is left unchanged if the call throws.
				maxRecordsInDatabase = int.Parse(sqlParams.Find(x => x.ParameterName == "@recordsInDatabase").Value.ToString());
	
				// Null is returned when the procedure yields no result set.
				return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Selects a specific file (in this case, the 'filedata' is also given on output).
        /// </summary>
        /// <param name="file_id"></param>
		/// <param name="fileName"></param>
		/// <param name="mimeType"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="fileClassDescription"></param>
        /// <param name="created"></param>
        /// <param name="createdBy"></param>
        /// <param name="modified"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="links"></param>
        public static void SelectFile(Guid fileID, out string name, out string fileName, out string fileClassCodekey)
        {
            string filename = null;
            string description = null;
            string mimeType = null;
            DateTime created = DateTime.MinValue;
            string createdBy = null;
            DateTime modified = DateTime.MinValue;
            string modifiedBy = null;
            byte[] data = null;
            int length = 0;
            string links = null;
            string fileClassDesc = null;
            // Only name, fileName and the class code key reach the caller. The other values are
            // read and then discarded.
            SelectFile(fileID, null, out fileName, out name, out filename, out description, out fileClassCodekey, out fileClassDesc, out created, out createdBy, out modified,
                out modifiedBy, out data, out length, out links);
        }

		/// <summary>
		/// Selects a specific file (in this case, the 'filedata' is also given on output).
		/// </summary>
		/// <param name="file_id"></param>
		/// <param name="fileName"></param>
		/// <param name="mimeType"></param>
		/// <param name="data"></param>
		/// <param name="length"></param>
		public static void SelectFile(Guid fileID, out string fileName, out string mimeType, out byte[] data, out int length)
		{
			SelectFile(fileID, null, out fileName, out mimeType, out data, out length);
		}

		/// <summary>
		/// Selects a specific file (in this case, the 'filedata' is also given on output).
		/// </summary>
		/// <param name="file_id"></param>
		/// <param name="version"></param>
		/// <param name="fileName"></param>
		/// <param name="mimeType"></param>
		/// <param name="data"></param>
		/// <param name="length"></param>
		public static void SelectFile(Guid fileID, int? version, out string fileName, out string mimeType, out byte[] data, out int length)
        {
            string name = null;
            string description = null;
            string fileClassCodekey = null;
            string fileClassDesc = null;
            DateTime created = DateTime.MinValue;
            string createdBy = null;
            DateTime modified = DateTime.MinValue;
            string modifiedBy = null;
            string links = null;
            SelectFile(fileID, version, out fileName, out name, out description, out mimeType, out fileClassCodekey, out fileClassDesc, out created, out createdBy, out modified,
                out modifiedBy, out data, out length, out links);
        }

        /// <summary>
        /// Selects a specific version of a file (in this case, the 'filedata' is also given on output).
        /// </summary>
        /// <param name="file_id"></param>
        /// <param name="version"></param>
        /// <param name="fileName"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="mimeType"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="fileClassDescription"></param>
        /// <param name="created"></param>
        /// <param name="createdBy"></param>
        /// <param name="modified"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="links"></param>
        public static void SelectFile(Guid fileID, int? version, out string fileName, out string name, out string description, out string mimeType, out string fileClassCodeKey, out string fileClassDescription,
            out DateTime created, out string createdBy, out DateTime modified, out string modifiedBy, out byte[] data, out int length, out string links)
        {
            fileName = null;
            name = null;
            description = null;
            mimeType = null;
            fileClassDescription = null;
            fileClassCodeKey = null;
            created = DateTime.MinValue;
            createdBy = null;
            modified = DateTime.MinValue;
            modifiedBy = null;
            data = null;
            // Int32.MinValue marks "not found", so a caller can tell a missing row from a stored
            // zero-length file.
            length = Int32.MinValue;
            links = null;

            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@file_id", fileID));
            sqLParams.Add(version != null ? new SqlParameter("@version", version.Value) : new SqlParameter("@version", SqlDbType.Int));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int errorcode = dbAccess.GetDataSetRows(out ds, "sp_GetFile", sqLParams);
                // Anything other than exactly one row returns with every out value still at the
                // defaults set above. A zero error code must come with at least one table, or
                // Tables[0] throws.
                if (errorcode != 0 || ds.Tables[0].Rows.Count != 1)
                {
                    return;
                }

                DataRow record = ds.Tables[0].Rows[0];
                fileName = record["fileName"].ToString();
                name = record["name"].ToString();
                description = record["description"].ToString();
                mimeType = record["mimeType"].ToString();
                fileClassDescription = record["fileClassDescription"].ToString();
                // The code key is trimmed here but returned untrimmed by the overload that also
                // yields the area ID.
                fileClassCodeKey = record["fileClassCodeKey"].ToString().Trim();
                created = record["created"] == DBNull.Value ? DateTime.MinValue : (DateTime)record["created"];
                createdBy = record["createdBy"].ToString();
                modified = record["modified"] == DBNull.Value ? DateTime.MinValue : (DateTime)record["modified"];
                modifiedBy = record["modifiedBy"].ToString();
                // A found row must have filedata and filesize set; DBNull in either makes these
                // casts throw.
                data = (byte[])record["filedata"];
                length = (int)record["filesize"];
                links = record["links"].ToString();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Selects (for internal usage) a specific file (in this case, the 'filedata' is also given on output).
        /// IMPORTANT: This is for INTERNAL usage only - since it bypasses the permission check!
        /// </summary>
        /// <param name="file_id"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="fileClassDescription"></param>
        /// <param name="created"></param>
        /// <param name="createdBy"></param>
        /// <param name="modified"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="links"></param>
        /// <param name="areaID"></param>
        public static bool SelectFile(Guid fileID, out string fileName, out string name, out string description, out string mimeType, out string fileClassCodeKey, out string fileClassDescription,
            out DateTime created, out string createdBy, out DateTime modified, out string modifiedBy, out byte[] data, out int length, out string links, out int createdBy_user_id, out Guid areaID)
        {
            fileName = null;
            name = null;
            description = null;
            mimeType = null;
            fileClassDescription = null;
            fileClassCodeKey = null;
            created = DateTime.MinValue;
            createdBy = null;
            modified = DateTime.MinValue;
            modifiedBy = null;
            data = null;
            length = Int32.MinValue;
            links = null;
            createdBy_user_id = Int32.MinValue;
            areaID = Guid.Empty;

            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@file_id", fileID));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int errorcode = dbAccess.GetDataSetRows(out ds, "sp_GetFile", sqLParams);
                if (errorcode != 0 || ds.Tables[0].Rows.Count != 1)
                {
                    return false;
                }

                DataRow record = ds.Tables[0].Rows[0];
                fileName = record["fileName"].ToString();
                name = record["name"].ToString();
                description = record["description"].ToString();
                mimeType = record["mimeType"].ToString();
                fileClassDescription = record["fileClassDescription"].ToString();
                fileClassCodeKey = record["fileClassCodeKey"].ToString();
                created = record["created"] == DBNull.Value ? DateTime.MinValue : (DateTime)record["created"];
                createdBy = record["createdBy"].ToString();
                modified = record["modified"] == DBNull.Value ? DateTime.MinValue : (DateTime)record["modified"];
                modifiedBy = record["modifiedBy"].ToString();
                data = (byte[])record["filedata"];
                length = (int)record["filesize"];
                links = record["links"].ToString();
                // A stored NULL creator gives -1, while a missing file leaves Int32.MinValue, so
                // the two cases stay apart.
                createdBy_user_id = record["createdBy_user_id"] == DBNull.Value ? -1 : Int32.Parse(record["createdBy_user_id"].ToString());
                if (record["area_id"] != DBNull.Value)
                {
                    // Guid.Empty stays as the area ID when the row has no area.
                    areaID = new Guid(record["area_id"].ToString());
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return true;
        }

        /// <summary>
        /// Selects a specific file for internal purposes only. 
        /// IMPORTANT: This is for INTERNAL usage only - since it bypasses the permission check!
        /// </summary>
        /// <param name="file_id">GUID as STRING of file to retrieve</param>
        /// <param name="mandator_id">GUID of mandator</param>
        /// <returns>FileData in a column 'filedata'</returns>
        public static DataRow SelectFile(Guid fileID)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@file_id", fileID));

            try
            {
                DataSet ds;
                int result = dbAccess.GetDataSetRows(out ds, "sp_GetFile", sqLParams);

                // The result code is not checked here. The first row is returned even if more came
                // back, and null when none did. The DataRow stays readable after the connection
                // closes because the DataSet is disconnected.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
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

        /// <summary>
        /// Select files
        /// </summary>
        /// <param name="mandatorID"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="trainingID"></param>
        /// <param name="includeByTitle">Omit the parameter trainingID to get all trainings</param>
        /// <returns>A DataTable with all the matching file records</returns>
        public static System.Data.DataTable SelectFiles(Guid mandatorID, FileClasses fileClassCodeKey, string trainingID, bool includeByTitle)
        {
            return SelectFiles(mandatorID, fileClassCodeKey, trainingID, trainingVersion: null, includeByTitle: includeByTitle);
        }

        /// <summary>
        /// Select files
        /// </summary>
        /// <param name="mandatorID"></param>
        /// <param name="fileClassCodeKey"></param>
        /// <param name="trainingID"></param>
        /// <param name="includeByTitle">Omit the parameter trainingID to get all trainings</param>
        /// <returns>A DataTable with all the matching file records</returns>
        public static System.Data.DataTable SelectFiles(Guid mandatorID, FileClasses fileClassCodeKey, string trainingID, int? trainingVersion, bool includeByTitle)
        {
            List<SqlParameter> sqLParams = new List<SqlParameter>()
            {
                new SqlParameter("@mandator_id", mandatorID),
                fileClassCodeKey != FileClasses.Null
                    ? new SqlParameter("@fileClassCodeKey", fileClassCodeKey.ToString())
                    : new SqlParameter("@fileClassCodeKey", SqlDbType.NVarChar),
                trainingID != null ? new SqlParameter("@training_id", trainingID) : new SqlParameter("@training_id", SqlDbType.UniqueIdentifier),
                new SqlParameter("@includeByTitle", includeByTitle ? 1 : 0),
                trainingVersion.HasValue ? new SqlParameter("@training_version", trainingVersion) : new SqlParameter("@training_version", SqlDbType.Int)
            };

            // Here the connection is released by disposal instead of CloseConnection. A non-zero
            // result returns null.
            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet ds;
                int result = dbAccess.GetDataSetRows(out ds, "sp_GetFiles", sqLParams);
                if (result == 0)
                {
                    return ds.Tables[0];
                }
            }

            return null;
        }

        public static void ApplyAttachment(Guid id, Guid fileId)
        {
            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@id", id));
            sqLParams.Add(new SqlParameter("@file_id", fileId));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                dbAccess.GetDataSetRows(out ds, "sp_ApplyAttachment", sqLParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static void RemoveAttachment(Guid id, Guid fileId)
        {
            List<SqlParameter> sqLParams = new List<SqlParameter>();

            sqLParams.Add(new SqlParameter("@id", id));
            sqLParams.Add(new SqlParameter("@file_id", fileId));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                dbAccess.GetDataSetRows(out ds, "sp_RemoveAttachment", sqLParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }


        public static void PurgeTempDBFiles()
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> sqLParams = new List<SqlParameter>();
            // Temporary files are selected by the enum name, not its number.
            sqLParams.Add(new SqlParameter("@fileClassCodeKey", FileClasses.Temporary.ToString()));

            try
            {
                dbAccess.Execute("sp_PurgeTempDBFiles", sqLParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Replace characters which cannot occur on MS Windows and which are invalid in HTML file links (URL's)
        /// </summary>
        public static string RemoveNotAllowedChars(string file)
        {
            // These characters are replaced in the whole string, directory part included, before
            // the Path calls below parse it.
            foreach (var change in PathCharacterReplacements)
            {
                file = file.Replace(change.Key, change.Value);
            }

            // Any directory part is dropped here, so only the last segment survives, for example
            // "dir\rep#1.pdf" becomes "rep-1.pdf".
            string fileNameNoExt = Path.GetFileNameWithoutExtension(file);
            // The extension is taken from the last dot and is not filtered, so ".v1&2" keeps its
            // '&'.
            string extension = Path.GetExtension(file);

            foreach (var change in FileCharacterReplacements)
            {
                fileNameNoExt = fileNameNoExt.Replace(change.Key, change.Value);
            }

            // Example: "a*b#c.pdf" becomes "a-b-c.pdf".
            return fileNameNoExt + extension;
        }

        /// <summary>
        /// Gets the URL to the File read controller [url]/file.aspx
        ///  - inline: Indicates if the file should be 'downloaded' (attachment) or 'displayed' (inline)
        /// </summary>
        /// <param name="root"></param>
        /// <param name="id"></param>
        /// <param name="filename"></param>
        /// <param name="inline"></param>
        /// <returns></returns>
        public static string GetFileURL(string root, DataRowView document, bool inline)
        {
            string vers = "";
            // The version segment is added only when the source table has a version column. For
            // example, root "/app/", id 5 and version 2, shown inline, give
            // "/app/file.aspx/id/5/version/2/disp/inline/".
            if (document.Row.Table.Columns.Contains("version"))
            {
                vers = String.Format("version/{0}/", document["version"]);
            }
			// Unlike the string overload, this does not add a trailing slash, so root must already
			// end with one.
			return String.Format("{0}file.aspx/id/{1}/{2}disp/{3}/", root, document["id"], vers, inline ? "inline" : "attachment");
        }

        /// <summary>
        /// Gets the URL to the File read controller [url]/file.aspx
        ///  - inline: Indicates if the file should be 'downloaded' (attachment) or 'displayed' (inline)
        /// </summary>
        /// <param name="root"></param>
        /// <param name="id"></param>
        /// <param name="filename"></param>
        /// <param name="inline"></param>
        /// <returns></returns>
        public static string GetFileURL(string root, string id, string filename, bool inline)
        {
            // The filename is not part of the URL.
            return GetFileURL(root, id, inline);
        }

        /// <summary>
        /// Gets the file url.
        /// </summary>
        /// <param name="root"></param>
        /// <param name="id">The id.</param>
        /// <param name="inline">if set to <c>true</c> [inline].</param>
        public static string GetFileURL(string root, string id, bool isInline)
        {
            // The slash is appended only if missing, so "/app" and "/app/" both give
            // "/app/file.aspx/id/…".
            root = VirtualPathUtility.AppendTrailingSlash(root);
            return String.Format("{0}file.aspx/id/{1}/disp/{2}/", root,
                    id, isInline ? "inline" : "attachment");
        }

        /// <summary>
        /// used for email to not show the certificates after 30 days from training end
        /// </summary>
        /// <param name="root"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetFileURLAnonym(string root, string id)
        {
            // No slash is added here, so root must end with one.
            return string.Format("{0}Anonym/GetImage.aspx?fileId={1}", root, id);
        }
    }
}
