/*
 * Resolves tenants ("mandators") from a database through stored procedures and keeps them in
 * process-wide static Hashtable caches keyed by id, name and host. This lets a web request be
 * mapped from its host name or a mandator_id query value to a Mandator object. A lookup first
 * reads the row through sp_GetMandator, then GetMandator builds and caches the object, while
 * Guid.Empty always holds an empty default entry. Creating a tenant validates the name, copies a
 * template tenant's configuration files, stylesheet and images with placeholders replaced, and
 * then writes the row; removal works logically or physically, database first and files after.
 * Creation, update, logical delete, undelete and full physical removal end with ClearCaches, which
 * rebuilds every cache and re-seeds the default entry.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.IO;
using System.Runtime.InteropServices;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Exceptions;
using WELRODOR.Utils;
using Veldabex.BizObjects.Model.AdminTool;
using System.Collections.Generic;
using System.ComponentModel;

using Veldabex.Core;
using Veldabex.Data;
using Veldabex.BizObjects;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BOMandator
    {
        #region singleton constructor

        /// <summary>
        /// Static constructor, registers the empty default mandator.
        /// </summary>
        static BOMandator()
        {
            // Any exception while seeding is caught so the type still initializes; an exception
            // escaping a static constructor would make every later use of BOMandator throw
            // TypeInitializationException.
            try
            {
                if (loggingDelegator != null)
                    loggingDelegator.Log(Severity.Info, "Initializing BOMandator with empty default mandator");

                // _mandators is already non-null here, because static field initializers,
                // including those declared further down, run before the static constructor body.
                // Seeding Guid.Empty lets GetMandator(Guid.Empty) and DefaultMandator return this
                // parameterless Mandator without any database query; ClearCaches repeats the same
                // seeding.
                _mandators.Add(Guid.Empty, new Mandator());
            }
            catch (Exception e)
            {
                if (loggingDelegator != null)
                    loggingDelegator.Log(Severity.Fatal, "Caught exception while initializing default mandator", e);
            }
        }
        #endregion

        #region spezial infrastructur functions
        /// <summary>
        /// log4net logger named after this type, used for the debug, warning and error output of
        /// the methods below.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOMandator));

        /// <summary>
        /// used to enable log output inside VeldabexComponents or other borderline cases of log4net
        /// </summary>
        public static ILoggingDelegator loggingDelegator = null;
        #endregion

        #region utility functions
        /// <summary>
        /// Reads one tenant row by id through sp_GetMandator, bypassing all caches. A non-zero
        /// return code raises DatabaseException. An empty result (no data set, no table or no rows)
        /// yields null, and if several rows come back only the first is returned. The connection is
        /// closed in finally whether the call returns or throws.
        /// </summary>
        public static DataRow MandantInfo(Guid mandator_id)
        {
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@mandator_id", mandator_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int retCode = dbAccess.GetDataSetRows(out dataSet, "sp_GetMandator", parameterList);
                if (retCode != 0)
                    throw new DatabaseException("Can't get the mandant information", "sp_GetMandator", retCode);
                if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows != null && dataSet.Tables[0].Rows.Count > 0)
                    return dataSet.Tables[0].Rows[0];
                else
                    return null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static DataRow MandantInfo(string mandantName)
        {
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@mandant_name", mandantName));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int retCode = dbAccess.GetDataSetRows(out dataSet, "sp_GetMandator", parameterList);
                if (retCode != 0)
                    throw new DatabaseException("Can't get the mandant information", "sp_GetMandator", retCode);
                if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows != null && dataSet.Tables[0].Rows.Count > 0)
                    return dataSet.Tables[0].Rows[0];
                else
                    return null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static DataRow MandantInfoFromHost(string mandantHost)
        {
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@mandant_host", mandantHost));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int retCode = dbAccess.GetDataSetRows(out dataSet, "sp_GetMandator", parameterList);
                if (retCode != 0)
                    throw new DatabaseException("Can't get the mandant information", "sp_GetMandator", retCode);
                if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows != null && dataSet.Tables[0].Rows.Count > 0)
                    return dataSet.Tables[0].Rows[0];
                else
                    return null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Cache of tenant rows by Guid, filled by MandantInfoId and replaced with an empty table
        /// by ClearCaches.
        /// </summary>
        private static Hashtable _mandantInfosId = new Hashtable();
        public static DataRow MandantInfoId(Guid mandator_id)
        {
            DataRow result = null;

            // Only found rows are stored, so an unknown id queries the database again on every
            // call, while a known id is served from memory until ClearCaches. Cached DataRow
            // objects are shared by every caller.
            if (!_mandantInfosId.Contains(mandator_id))
            {
                result = MandantInfo(mandator_id);

                if (result != null)
                    _mandantInfosId[mandator_id] = result;
            }
            else
                result = (DataRow)_mandantInfosId[mandator_id];

            return result;
        }

        /// <summary>
        /// Returns string.Empty, not null, for an unknown id; GetMandator and Update both treat an
        /// empty name as "this tenant does not exist".
        /// </summary>
        public static string MandantName(Guid mandatorId)
        {
            var mandantInfo = MandantInfoId(mandatorId);

            if (mandantInfo == null)
                return string.Empty;
            else
                return mandantInfo.Field<string>("name");
        }

        /// <summary>
        /// Unlike MandantName, this returns null for an unknown id; otherwise it returns the row's
        /// host column.
        /// </summary>
        public static string MandantHost(Guid mandatorId)
        {
            var mandantInfo = MandantInfoId(mandatorId);

            if (mandantInfo == null)
                return null;
            else
                return mandantInfo.Field<string>("host");
        }

        /// <summary>
        /// Resolves the name to an id with MandantId and then to the object with GetMandator,
        /// reporting each miss as a distinct failed Result instead of throwing. Only a null name
        /// throws, which also keeps MandantId away from a null Hashtable key, for which
        /// Hashtable.Contains throws ArgumentNullException.
        /// </summary>
        public static Result<Mandator> GetMandatorByName(string mandatorName)
        {
            if (mandatorName == null)
                throw new ArgumentNullException("mandatorName");

            Guid mandatorId = BOMandator.MandantId(mandatorName);
            if (mandatorId == Guid.Empty)
                return Result.Fail<Mandator>("No mandator ID found for name.");

            Mandator mandator = BOMandator.GetMandator(mandatorId);
            if (mandator == null)
                return Result.Fail<Mandator>(string.Format("No mandator found for id '{0}'", mandatorId));

            return Result.Ok<Mandator>(mandator);
        }

        /// <summary>
        /// Cache of tenant rows by name; unlike the id cache it also stores null for names that
        /// were not found.
        /// </summary>
        private static Hashtable _mandantInfosName = new Hashtable();
        public static Guid MandantId(string mandant_name)
        {
            DataRow result = null;
            // A miss is cached as null, so a name not found once keeps returning Guid.Empty
            // without asking the database until ClearCaches runs. Create clears the caches after a
            // successful insert, which is what lets a freshly created name resolve. Keys use
            // case-sensitive string equality, so "Acme" and "acme" are separate entries.
            if (!_mandantInfosName.Contains(mandant_name))
            {
                result = MandantInfo(mandant_name);
                _mandantInfosName[mandant_name] = result;
            }
            else
                result = (DataRow)_mandantInfosName[mandant_name];

            // The id column is converted through its string form, which works whether the column
            // arrives as a Guid or as text; Guid.Empty stands for "not found".
            if (result != null)
                return new Guid(result["id"].ToString());
            else
                return Guid.Empty;
        }

        /// <summary>
        /// Builds a directory-safe name by deleting dots, backslashes, slashes, asterisks and
        /// question marks from the tenant name: for example "my.tenant/a" becomes "mytenanta". An
        /// unknown id gives an empty string.
        /// </summary>
        public static string MandantDirectory(Guid mandator_id)
        {
            return MandantName(mandator_id).Replace(".", "").Replace("\\", "").Replace("/", "").Replace("*", "").Replace("?", "");
        }
        #endregion

        #region global cache handling
        /// <summary>
        /// Cache of built Mandator objects by id; it holds the Guid.Empty default from the static
        /// constructor or the latest ClearCaches.
        /// </summary>
        private static Hashtable _mandators = new Hashtable();
        /// <summary>
        /// Cache from host name to Mandator, where a stored null marks a host already known to have
        /// no tenant.
        /// </summary>
        private static Hashtable _mandantInfosHost = new Hashtable();

        /// <summary>
        /// Returns the cached object when present. Otherwise MandantName, which goes through the id
        /// row cache, decides whether the tenant exists, and only then is a new Mandator built and
        /// stored. Repeated calls for one id hand out the same instance until ClearCaches, and an
        /// unknown id returns null without being cached here.
        /// </summary>
        public static Mandator GetMandator(Guid mandator_id)
        {
            if (_mandators.Contains(mandator_id))
                return (Mandator)_mandators[mandator_id];

            if (MandantName(mandator_id).Equals(string.Empty))
                return null;

            Mandator mandator = new Mandator(mandator_id);

            _mandators[mandator_id] = mandator;

            return mandator;
        }

        /// <summary>
        /// Recomputed on every read: it queries sp_GetMandators for templates only, sorted by name
        /// ascending, and returns the first row's tenant through GetMandator, or null when no
        /// template exists. Each access costs a database call, and CreateMandatorWithEnvironment
        /// reads it three times.
        /// </summary>
        public static Mandator MandatorTemplate
        {
            get
            {
                int nCursorPos = 0;
                // Cursor position 0 and page size 0 are passed. Because 0 is not -1, the page size
                // reaches the procedure as a real value; the local variable only receives the
                // total count, which is not used.
                DataTable dt = Select(SortOrder.NameAsc, true, 0, 0, ref nCursorPos);
                if (dt != null && dt.Rows.Count > 0)
                    return GetMandator(new Guid(dt.Rows[0]["id"].ToString()));
                else
                    return null;
            }
        }

        /// <summary>
        /// Hosts are cached both ways. An unknown host stores null and returns null at once, so
        /// later requests for it skip the database until ClearCaches. A found host stores the
        /// Mandator from GetMandator, so host and id lookups share one instance.
        /// </summary>
        public static Mandator GetMandatorFromHost(string mandant_host)
        {
            DataRow result = null;
            if (!_mandantInfosHost.Contains(mandant_host))
            {
                result = MandantInfoFromHost(mandant_host);
                if (result == null)
                {
                    _mandantInfosHost[mandant_host] = null;
                    return null;
                }
                else
                {
                    // The id column is unboxed directly with (Guid), so it must arrive as a
                    // uniqueidentifier value; MandantId instead parses the column's text.
                    _mandantInfosHost[mandant_host] = GetMandator((Guid)result["id"]);
                }
            }
            // For a host cached as null, the indexer returns null and the cast passes it through
            // as null.
            return (Mandator)_mandantInfosHost[mandant_host];
        }

        /// <summary>
        /// caller might override overall way of determing mandator and user by adding mandator_id as
        /// query parameter
        /// </summary>
        /// <param name="request">the incoming request</param>
        /// <returns></returns>
        public static Mandator GetCurrentMandator(HttpRequest request)
        {
            // Resolution order: the host of the request URL first, then a mandator_id query value
            // that overrides it, and the default tenant by name when neither gave a result.
            Mandator mandator = GetMandatorFromHost(request.Url.Host);

            if (request.QueryString["mandator_id"] != null)
            {
                log.Debug(request.QueryString["mandator_id"]);
                // Only the text before the first comma is parsed; QueryString joins a repeated
                // key's values with commas, so "id1,id2" uses id1. A value that is not a Guid
                // makes the Guid constructor throw FormatException. A well-formed but unknown id
                // gives null here and falls through to the default below, even if the host had
                // matched.
                mandator = GetMandator(new Guid(request.QueryString["mandator_id"].Split(',')[0]));
            }

            // The default name is resolved through MandantId, so the result stays null if no
            // tenant carries that name.
            if (mandator == null)
                mandator = GetMandator(BOMandator.MandantId(DefaultMandator.DefaultMandator));

            return mandator;
        }

        /// <summary>
        /// Returns the first table of sp_GetActiveMandators; this GetDataSetRows overload returns
        /// the DataSet directly, and no return code is checked here.
        /// </summary>
        public static DataTable GetActiveMandators()
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> parameterList = new List<SqlParameter>();

            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetActiveMandators", parameterList);
                return dataSet.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region CRUD helper functions
        public enum SortOrder
        {
            NameAsc = 0,
            NameDesc = 1,
            DescriptionAsc = 2,
            DescriptionDesc = 3,
            LearnerCountAsc = 6,
            LearnerCountDesc = 7,
            UserCountAsc = 8,
            UserCountDesc = 9,
            HostAsc = 10,
            HostDesc = 12
        }

        /// <summary>
        /// Convenience overload with userId 0, no text filter, getAllMandators false and no
        /// exclusion list. nMaxRecords converts to int?, so -1 still means no page size.
        /// </summary>
        public static DataTable Select(SortOrder sortOrder, bool onlyTemplates, int nCursorPos, int nMaxRecords, ref int nMaxRecordsInDatabase, bool includeDeleted = false)
        {
            return Select(sortOrder, 0, onlyTemplates, nCursorPos, nMaxRecords, ref nMaxRecordsInDatabase, string.Empty, false, null, includeDeleted);
        }

        /// <summary>
        /// Reads one page from sp_GetMandators and returns its first table. nMaxRecordsInDatabase
        /// is sent in and read back through the same InputOutput parameter, giving the caller the
        /// total count alongside the page. Optional inputs that are absent are added with only
        /// their SQL type and no value, rather than left out.
        /// </summary>
        public static DataTable Select(SortOrder sortOrder, int userId, bool onlyTemplates, int nCursorPos, int? nMaxRecords, ref int nMaxRecordsInDatabase, string filter, bool getAllMandators = false,  List<string> exclusionList = null, bool includeDeleted = false)
        {
            SqlParameter parameterCountRecords = new SqlParameter("@recordsInDatabase", nMaxRecordsInDatabase);
            parameterCountRecords.Direction = ParameterDirection.InputOutput;

            var parameterList = new List<SqlParameter>() { 
                parameterCountRecords,
                new SqlParameter("@cursorPos", nCursorPos),
                new SqlParameter("@sortOrder", (int)sortOrder),
                new SqlParameter("@boolOnlyTemplates", onlyTemplates?1:0), 
                new SqlParameter("@intUserCn", userId),
                new SqlParameter("@getAllMandators", getAllMandators?1:0),
                new SqlParameter("@includeDeleted", SqlDbType.Bit) { Value = includeDeleted},
            };

            // Null and -1 both mean "no page size": @recordsPerPage is then added with its type
            // but no value. Any other number, including 0, is sent as given.
            if (nMaxRecords.HasValue && nMaxRecords.Value != -1)
                parameterList.Add(new SqlParameter("@recordsPerPage", nMaxRecords));
            else
                parameterList.Add(new SqlParameter("@recordsPerPage", SqlDbType.Int));

            // The exclusion parameter is added only when a list is passed; an empty list is still
            // passed on to DbUtil.Param.
            if (exclusionList != null)
            {
                parameterList.Add(DbUtil.Param("@excludedMandator", exclusionList));
            }

            // Null and empty filters are treated alike and sent as a typed NVarChar parameter
            // without a value.
            if (string.IsNullOrEmpty(filter))
                parameterList.Add(new SqlParameter("@filter", SqlDbType.NVarChar));
            else
                parameterList.Add(new SqlParameter("@filter", filter));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int retCode = dbAccess.GetDataSetRows(out dataSet, "sp_GetMandators", parameterList);
                if (retCode != 0)
                    throw new DatabaseException("sp_GetMandators", retCode);

                // The output value is read only after the call has completed. It is parsed from
                // its string form, so a non-numeric output makes int.Parse throw FormatException.
                nMaxRecordsInDatabase = int.Parse(parameterCountRecords.Value.ToString());
                return dataSet.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region utility functions for object-level access

        /// <summary>
        /// The empty default mandator.
        /// </summary>
        public static Mandator DefaultMandator
        {
            get
            {
                return GetMandator(Guid.Empty);
            }
        }

        /// <summary>
        /// Names a new tenant may not take. CreateMandatorWithEnvironment lowercases the candidate
        /// before comparing, and every entry here is lowercase, so "Web" and "WEB" are rejected
        /// just like "web".
        /// </summary>
        public static readonly string[] INVALID_MANDATOR_NAMES = new string[]
        {
            "configuration", "web", "admintool", "scorm", "images", "stylesheets", "contentfenster", "default",
            "temp", "logfiles", "rte", "adminstyles", "adminprinthiddenstyles", "adminprintstyles", "veldabex", "tmenu"
        };

        /// <summary>
        /// Copies a text file while replacing every "##mandator##" with name and, when templateName
        /// is not null, every "##templateMandator##" with templateName. The whole file is read into
        /// memory, and the destination is created or overwritten. Any exception from opening,
        /// reading or writing yields false instead of propagating, and a destination opened before
        /// the failure may be left partly written.
        /// </summary>
        private static bool CopyAndExchange(string sourceFile, string destFile, string name, string templateName)
        {
            FileStream oStream = null;
            StreamReader oReader = null;
            FileStream oStreamWriter = null;
            StreamWriter oWriter = null;

            try
            {
                oStream = File.Open(sourceFile, FileMode.Open, FileAccess.Read);
                oReader = new StreamReader(oStream);   //Open original file for reading

                string fileContent = oReader.ReadToEnd();
                fileContent = fileContent.Replace("##mandator##", name);

                if (templateName != null)
                    fileContent = fileContent.Replace("##templateMandator##", templateName);

                oStreamWriter = File.Open(destFile, FileMode.Create, FileAccess.Write);
                oWriter = new StreamWriter(oStreamWriter);//Open replace file for writing

                oWriter.Write(fileContent);    //Write file
            }
            catch
            {
                return false;
            }
            finally
            {
                // The writer is closed first so its buffered text is flushed to the file before
                // the streams are released.
                if (oWriter != null) oWriter.Close();
                if (oStreamWriter != null) oStreamWriter.Close();
                if (oReader != null) oReader.Close();
                if (oStream != null) oStream.Close();
            }
            return true;

        }

      

        /// <summary>
        /// Create a new mandator with a customized environment by copying the template.
        /// </summary>
        /// <param name="name">the mandator login name of the new tenant.</param>
        public static int CreateMandatorWithEnvironment(string name, string description, string host, int createdBy_user_id, string educationProvider, string companyId, string certificatePassword,  DateTime? logicallyDeletionDate)
        {
            // Return codes: 0 success, 1 empty name or a name the character check changes, 2
            // reserved name or existing directory, 3 name already in the database, 4 directories
            // could not be created, 5 a configuration file copy failed, 6 stylesheet or database
            // creation failed, and 7 no template tenant. All checks up to code 3 run before any
            // directory is created.
            if (MandatorTemplate == null || MandatorTemplate.Id.Equals(Guid.Empty))
                return 7;

            if (name == null || name.Equals(string.Empty))
                return 1;

            // The name is accepted only if StringChecker.RemoveIllegalChars returns it unchanged
            // against the listed letters, digits, hyphen and underscore. When the call changes the
            // name, 1 is returned instead of using the changed name.
            string tmp = StringChecker.RemoveIllegalChars(name, "abcdefghijklmnopqrstuvwxyvzABCDEFGHIJKLMNOPQRESTUVWXYZ-_1234567890");
            if (!tmp.Equals(name))
                return 1;

            // The lowercased copy serves only the reserved-name check; the original casing is used
            // for directories and the database row.
            tmp = tmp.ToLower();
            foreach (string wrongName in INVALID_MANDATOR_NAMES)
                if (tmp.Equals(wrongName))
                    return 2;

            // The path is built by plain concatenation, so AppBasePathUNC has to end with a
            // separator for this check to hit the tenant's folder.
            if (Directory.Exists(ConfigAccessor.AppBasePathUNC + name))
                return 2;

            // MandantId caches the miss for this name. The ClearCaches inside a successful Create
            // later drops that entry, so the new tenant becomes resolvable.
            Guid mandatorId = BOMandator.MandantId(name);
            if (!mandatorId.Equals(Guid.Empty))
                return 3;

            string configurationPath = ConfigAccessor.ConfigurationBasePath + name;

            try
            {
                // CreateDirectory does nothing when the directory already exists, so only real
                // failures such as missing rights return 4.
                Directory.CreateDirectory(configurationPath);
                Directory.CreateDirectory(ConfigAccessor.WebAppBasepath + "Images\\" + name);
            }
            catch
            {
                return 4;
            }

            // The template's name fills "##templateMandator##" in the stylesheet and selects the
            // configuration and image folders copied from.
            string templateName = BOMandator.MandatorTemplate.Name;

            configurationPath += "\\";

            // Configuration and stylesheet are copied only when Settings.config is absent, so
            // repeating the call after a partial run keeps existing configuration files instead of
            // overwriting them.
            if (!File.Exists(configurationPath + "Settings.config"))
            {
                int createConfigResult = CopyMandatorConfiguration(templateName, name, configurationPath);

                if (createConfigResult != 0) return createConfigResult;

                // Creates the tenant stylesheet from _cssTemplate.css when none exists yet; a
                // failed copy returns 6.
                if (!File.Exists(ConfigAccessor.WebAppBasepath + "Stylesheets\\" + name + ".css") &&
                    !CopyAndExchange(string.Format(@"{0}Stylesheets\_cssTemplate.css", ConfigAccessor.AppBasePathUNC),
                                     string.Format(@"{0}Stylesheets\{1}.css", ConfigAccessor.AppBasePathUNC, name), name, templateName))
                    return 6;
            }

            //Copy images for the new group
            try
            {
                // Only files directly inside the template's image folder are copied, not
                // subfolders, and files already present are kept. Any failure, including a missing
                // template folder, is swallowed, so image problems never stop the creation.
                string[] imagePathNames = Directory.GetFiles(ConfigAccessor.WebAppBasepath + "Images\\" + templateName, "*.*");

                foreach (string imagePathName in imagePathNames)

                {
                    string strNewPathName = ConfigAccessor.WebAppBasepath + "Images\\" + name + "\\" + Path.GetFileName(imagePathName);

                    if (!File.Exists(strNewPathName))
                        File.Copy(imagePathName, strNewPathName);
                }
            }
            catch
            {
            }

            // Files and directories are created before the database row, so a return of 6 here
            // leaves them in place. The null id makes Create send @mandator_id without a value.
            if (Create(null, name, description, host, createdBy_user_id, educationProvider, companyId, certificatePassword, logicallyDeletionDate) != 0)
                return 6;

            return 0;
        }

        /// <summary>
        /// Copies every *.config file and then every *.sql file from the template's configuration
        /// folder into configPath. Only "##mandator##" is replaced because no template name is
        /// passed. It then creates the stylesheet unless it already exists. The first failed file
        /// returns 5 and leaves the files copied so far, and a failed stylesheet returns 6. A
        /// missing template folder makes GetFiles throw DirectoryNotFoundException, which is not
        /// caught here.
        /// </summary>
        private static int CopyMandatorConfiguration(string template, string name, string configPath)
        {
            DirectoryInfo dir = new DirectoryInfo(ConfigAccessor.ConfigurationBasePath + template + @"\");

            FileInfo[] finfos = dir.GetFiles("*.config");

            foreach (FileInfo file in finfos)
            {
                if (!CopyAndExchange(file.FullName, configPath + file.Name, name, null))
                    return 5;
            }

            finfos = dir.GetFiles("*.sql");

            foreach (FileInfo file in finfos)
            {
                if (!CopyAndExchange(file.FullName, configPath + file.Name, name, null))
                    return 5;
            }

            if (!File.Exists(ConfigAccessor.AppBasePathUNC + "Stylesheets\\" + name + ".css") && !CopyAndExchange(string.Format(@"{0}Stylesheets\_cssTemplate.css", ConfigAccessor.WebAppBasepath),
                                                                    string.Format(@"{0}Stylesheets\{1}.css", ConfigAccessor.WebAppBasepath, name), name, template))
                return 6;

            return 0;
        }

        private static int Create(Guid? mandator_id, string name, string description, string host, int currentUserId, string educationProvider, string companyId, string certificatePassword, DateTime? logicallyDeletionDate)
        {
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@name", name));
            parameterList.Add(new SqlParameter("@description", description));
            parameterList.Add(new SqlParameter("@host", host));
            parameterList.Add(new SqlParameter("@current_user_id", currentUserId));
            parameterList.Add(new SqlParameter("@educationProvider", educationProvider));
            parameterList.Add(new SqlParameter("@companyId", companyId));

            // A certificate password is sent only after Cryptor.Encrypt; a null or empty password
            // is sent as a typed NVarChar parameter without a value.
            if (!string.IsNullOrEmpty(certificatePassword))
                parameterList.Add(new SqlParameter("@certificatePassword", Cryptor.Encrypt(certificatePassword)));
            else
                parameterList.Add(new SqlParameter("@certificatePassword", SqlDbType.NVarChar));

            // Guid.Empty is treated like null, so it never reaches the procedure as an id.
            if (mandator_id != null && mandator_id.Value != Guid.Empty)
                parameterList.Add(new SqlParameter("@mandator_id", mandator_id.Value));
            else
                parameterList.Add(new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier));

            // Unlike the other optional values, the deletion date is left out entirely when absent
            // instead of being sent without a value.
            if (logicallyDeletionDate.HasValue)
                parameterList.Add(new SqlParameter("@logicallyDeletionDate", logicallyDeletionDate));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int retCode = dbAccess.GetDataSetRows(out dataSet, "sp_CreateMandator", parameterList);

                if (retCode == 0)
                    BOMandator.ClearCaches();

                return retCode;
            }
            catch (Exception e)
            {
                log.Error("call to sp_CreateMandator failed", e);
                throw;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// The stored name is looked up and passed back unchanged, so Update cannot rename a
        /// tenant. An unknown id (empty name) returns false without touching the database, and any
        /// non-zero procedure code also returns false.
        /// </summary>
        public static bool Update(Guid mandator_id, string description, string host, int createdBy_user_id, string educationProvider, string companyId, string certificatePassword, DateTime? logicallyDeletionDate)
        {
            string mandatorName = MandantName(mandator_id);
            if (mandatorName.Equals(string.Empty))
                return false;

            if (Create(mandator_id, mandatorName, description, host, createdBy_user_id, educationProvider, companyId, certificatePassword, logicallyDeletionDate) != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Drops every tenant cache after the AppUser caches. The tables are replaced with new
        /// instances rather than emptied, and the Guid.Empty default is seeded again. Without that
        /// seed, GetMandator(Guid.Empty) would fall back to a name lookup in the database, and
        /// DefaultMandator could become null.
        /// </summary>
        public static void ClearCaches()
        {
            AppUser.ClearCaches();

            _mandators = new Hashtable();
            _mandators.Add(Guid.Empty, new Mandator());
            _mandantInfosId = new Hashtable();
            _mandantInfosName = new Hashtable();
            _mandantInfosHost = new Hashtable();
        }

        /// <summary>
        /// Mark this mandator as deleted (logically).
        /// This is not physical! For this, call DeleteMandatorAndEnvironmentPhysical.
        /// </summary>
        /// <param name="mandator_id"></param> The mandator to delete.
        /// <param name="currentUserId">Current user, for logging purpose.</param>
        public static void DeleteMandator(Guid mandator_id, int? currentUserId)
        {
            // Logical delete through sp_DeleteMandator, whose return value is ignored. A null
            // currentUserId is sent as a typed Int parameter without a value.
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@mandator_id", mandator_id));

            if (currentUserId.HasValue)
            {
                parameterList.Add(new SqlParameter("@current_user_id", currentUserId));
            }
            else
            {
                parameterList.Add(new SqlParameter("@current_user_id", SqlDbType.Int));
            }

            DbAccess dbAccess = new DbAccess();
            try
            {
                dbAccess.Execute("sp_DeleteMandator", parameterList);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // Runs only when Execute did not throw; an exception propagates after finally has
            // closed the connection, leaving the caches untouched.
            BOMandator.ClearCaches();
        }

		/// <summary>
		/// Counterpart of DeleteMandator using sp_UnDeleteMandator, with the same parameter
		/// handling and the same cache reset after a call that did not throw.
		/// </summary>
		public static void UnDeleted(Guid mandator_id, int? currentUserId)
		{
			var parameterList = new List<SqlParameter>();
			parameterList.Add(new SqlParameter("@mandator_id", mandator_id));

			if (currentUserId.HasValue)
			{
				parameterList.Add(new SqlParameter("@current_user_id", currentUserId));
			}
			else
			{
				parameterList.Add(new SqlParameter("@current_user_id", SqlDbType.Int));
			}

			DbAccess dbAccess = new DbAccess();
			try
			{
				dbAccess.Execute("sp_UnDeleteMandator", parameterList);
			}
			finally
			{
				dbAccess.CloseConnection();
			}

			BOMandator.ClearCaches();
		}

        /// <summary>
        /// Removes a tenant: delete the evironment (files, settings) and all data in the data base.
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <param name="currentUserId"></param>
        /// <returns></returns>
        public static bool DeleteMandatorAndEnvironmentPhysical(Guid mandator_id, int? currentUserId)
        {
            // Reads the row directly instead of from the cache and also requires GetMandator to
            // succeed, so unknown ids return false before anything is removed. The name is
            // captured now because it locates the folders, and the row is gone after the database
            // delete. Database data is removed first; if that fails, false is returned and no
            // files are touched.
            DataRow mandantInfo = MandantInfo(mandator_id);
            if (GetMandator(mandator_id) == null || mandantInfo == null)
                return false;

            String mandantName = mandantInfo["name"].ToString();
            String mandantHost = mandantInfo["host"].ToString();

            log.Warn(string.Format("Received request to delete mandator {0}:'{1}' from user {2}",
                mandator_id, mandantName, currentUserId));


            //First delete in the database
            //-----------------------------
            if (!DeleteMandatorPhysical(mandator_id, currentUserId))
                return false;

            //Now delete environment (configuration, images, stylesheet)
            //----------------------------------------------------------
            try
            {
                // The tree first goes through BOFiles.RecursiveRemoveAllAttributesFromFiles, since
                // a recursive Directory.Delete fails on read-only entries. Each folder or file
                // below is removed in its own try block, so one failure does not stop the rest.
                // Failures are ignored, so true is returned once the database part succeeded.
                BOFiles.RecursiveRemoveAllAttributesFromFiles(ConfigAccessor.ConfigurationBasePath + mandantName);
                Directory.Delete(ConfigAccessor.ConfigurationBasePath + mandantName, true);
            }
            catch{}

            try
            {
                BOFiles.RecursiveRemoveAllAttributesFromFiles(ConfigAccessor.WebAppBasepath + @"images\" + mandantName);
                Directory.Delete(ConfigAccessor.WebAppBasepath + @"images\" + mandantName, true);
            }
            catch{}

            try
            {
                BOFiles.RecursiveRemoveAllAttributesFromFiles(ConfigAccessor.WebAppBasepath + @"Login\" + mandantName);
                Directory.Delete(ConfigAccessor.WebAppBasepath + @"Login\" + mandantName, true);
            }
            catch{}

            try
            {
                File.Delete(ConfigAccessor.WebAppBasepath + @"stylesheets\" + mandantName + ".css");
            }
            catch{}


            // Caches are reset only on this path; a failed database delete returns earlier and
            // leaves them as they were.
            BOMandator.ClearCaches();
            return true;
        }

        /// <summary>
        /// Removes all data in the database associated with this mandator.
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <param name="currentUserId"></param>
        /// <returns></returns>
        public static bool DeleteMandatorPhysical(Guid mandator_id, int? currentUserId)
        {
            // Removes the tenant's database data only, with no files and no cache reset. It
            // returns true only for a procedure result of 0. Exceptions are logged and turned into
            // false, unlike DeleteMandator, which lets them propagate.
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@mandator_id", mandator_id));
            
            if (currentUserId.HasValue)
            {
                parameterList.Add(new SqlParameter("@current_user_id", currentUserId));
            }
            else
            {
                parameterList.Add(new SqlParameter("@current_user_id", SqlDbType.Int));
            }
            
            DbAccess dbAccess = new DbAccess();
            try
            {
                // A timeout of 0 is set instead of leaving the default, so a long delete is not
                // cut off; for SqlCommand, 0 means waiting without a time limit.
                dbAccess.CommandTimeout = 0; // not set means 30 seconds default.
                return dbAccess.Execute("sp_DeleteMandatorPhysical", parameterList) == 0;
            }
            catch(Exception e)
            {
                log.Error(string.Format("Exception occurred when trying to delete mandator {0} with user {1}", mandator_id, currentUserId), e);
                return false;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Check per SP the multi mandator conficts
        /// </summary>
        /// <param name="mandator_id">the mandator id</param>
        /// <returns></returns>
        public static bool HasMultimandatorConflicts(Guid mandator_id)
        {
            // Any non-zero result of sp_HasMultimandatorConflicts counts as a conflict, and 0
            // means none.
            var parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@mandator_id", mandator_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                return dbAccess.Execute("sp_HasMultimandatorConflicts", parameterList) != 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Check with SP, if username exists already for the mandator
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public static bool CheckUsernameExistsInMandator(Guid mandator_id, string username)
        {
            // Only a result of exactly 1 means the username exists; 0 and every other value give
            // false.
            var parameterList = new List<SqlParameter>(2);
            parameterList.Add(new SqlParameter("@mandator_id", mandator_id));
            parameterList.Add(new SqlParameter("@username", username));

            var dbAccess = new DbAccess();
            try
            {
                return dbAccess.Execute("sp_CheckUsernameExistsInMandator", parameterList) == 1;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion

        #region Web Methods
        /// <summary>
        /// Physically removes mandators that were logically deleted more than a month ago.
        /// </summary>
        public class WebMethods
        {
            /// <summary>
            /// Scans tenants including deleted ones and physically removes each whose deleted date
            /// lies more than one calendar month back, returning the removed ids with their names.
            /// Only one page from Select is read, at cursor position 1 with up to 1000 rows; the
            /// total count written to cnt is not used to fetch more pages.
            /// </summary>
            public static Dictionary<Guid, string> DeleteAllOldMandators()
            {
                // List
                int cnt = 0;
                var dt = Select(BOMandator.SortOrder.NameAsc, false, 1, 1000, ref cnt, true);

                Dictionary<Guid, string> deletedMandators = new Dictionary<Guid, string>();

                foreach (DataRow dr in dt.Rows)
                {
                    // Rows whose deleted column is DBNull are skipped, as are rows where GetDate
                    // yields no value.
                    if (dr["deleted"] != DBNull.Value)
                    {
                        var deleted = dr["deleted"].GetDate();
                        if (deleted.HasValue)
                        {
                            // The comparison uses local time. A tenant deleted 40 days ago has a
                            // deletion date plus one month lying about 10 days in the past, so it
                            // is removed; one deleted 20 days ago is kept until the month has
                            // passed.
                            if (deleted.Value.AddMonths(1) < DateTime.Now)
                            {
                                // Remove Mandator
                                Guid mandatorId = dr["id"].GetGuid();
                                string mandatorName = dr["name"].ToString();
                                // The user who deleted the tenant is passed on as the acting user
                                // for the physical removal and its warning log entry. Only
                                // successful removals are added to the result, and failed ones
                                // stay in place for a later run.
                                int userId = dr["deletedBy_user_id"].GetInt();
                                if (BOMandator.DeleteMandatorAndEnvironmentPhysical(mandatorId, userId))
                                {
                                    deletedMandators.Add(mandatorId, mandatorName);
                                }
                            }
                        }
                    }
                }

                return deletedMandators;
            }
        }
        #endregion

        #region Columns

        /// <summary>
        /// Column-name constants for callers reading tenant rows; Id holds the "id" column name
        /// that this class also reads directly.
        /// </summary>
        public static class Columns
        {
            public static String Id = "id";
        }

        #endregion

        #region Comparers

        /// <summary>
        /// Returns a comparer that has custom code for comparing only the relevant properties
        /// for <see cref="MandatorModel"/>, plus providing type inference for the generic type.
        /// </summary>
        public static IEqualityComparer<MandatorModel> ViewComparer
        {
            // Hands out one shared comparer instance, created once with the class.
            get { return ViewModelComparerInstance; }
        }
        private static readonly IEqualityComparer<MandatorModel> ViewModelComparerInstance = new MandatorModelViewComparer();

        /// <summary>
        /// A custom comparer that compares only the relevant fields for <see cref="MandatorModel"/>
        /// </summary>
        private sealed class MandatorModelViewComparer : IEqualityComparer<MandatorModel>
        {
            #region Implementation of IEqualityComparer<in MandatorModel>
            /// <summary>
            /// Determines whether the specified objects are equal.
            /// </summary>
            /// <returns>
            /// true if the specified objects are equal; otherwise, false.
            /// </returns>
            /// <param name="x">The first object to compare.</param>
            /// <param name="y">The second object to compare.</param>
            public bool Equals(MandatorModel x, MandatorModel y)
            {
                // The same reference, including both arguments being null, is equal, while a
                // single null is not. Objects of different runtime types are never equal, even
                // when both derive from MandatorModel.
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null)
                    return false;
                if (y == null)
                    return false;

                if (x.GetType() != y.GetType())
                    return false;

                // Equality covers exactly the eleven fields below, with strings going through
                // AreStringsEqual and nullable dates and Guids through their own helpers. Two
                // models describing different tenants therefore compare equal when these values
                // match.
                return x.Name.AreStringsEqual(y.Name)
                    && x.Description.AreStringsEqual(y.Description)
                    && x.Host.AreStringsEqual(y.Host)
                    && x.EducationProvider.AreStringsEqual(y.EducationProvider)
                    && x.CompanyId.AreStringsEqual(y.CompanyId)
                    && x.CertificatePassword.AreStringsEqual(y.CertificatePassword)
                    && x.CertificateTempFileName.AreStringsEqual(y.CertificateTempFileName)
                    && x.LogicallyDeletionDate.AreNullableDateTimesEqual(y.LogicallyDeletionDate)
                    && x.AzureSyncAppId.AreNullableGuidsEqual(y.AzureSyncAppId)
                    && x.AzureTenantId.AreNullableGuidsEqual(y.AzureTenantId)
                    && x.AzureDomain.AreStringsEqual(y.AzureDomain);
            }

            /// <summary>
            /// Returns a hash code for the specified object.
            /// </summary>
            /// <returns>
            /// A hash code for the specified object.
            /// </returns>
            /// <param name="obj">The <see cref="MandatorModel"/> for which a hash code is to be returned.</param>
            /// <exception cref="T:System.ArgumentNullException">The type of <paramref name="obj"/> is a reference type and <paramref name="obj"/> is null.</exception>
            public int GetHashCode(MandatorModel obj)
            {
                // Hashes the same eleven fields that Equals compares, so models that are equal
                // there get the same code as long as HashString agrees with AreStringsEqual. A
                // nullable field without a value hashes as 0.
                return HashUtilities.CombineHashCodes(
                    obj.Name.HashString(),
                    obj.Description.HashString(),
                    obj.Host.HashString(),
                    obj.EducationProvider.HashString(),
                    obj.CompanyId.HashString(),
                    obj.CertificatePassword.HashString(),
                    obj.CertificateTempFileName.HashString(),
                    obj.LogicallyDeletionDate.GetHashCode(),
                    obj.AzureSyncAppId.GetHashCode(),
                    obj.AzureTenantId.GetHashCode(),
                    obj.AzureDomain.HashString()
                    );
            }
            #endregion
        }
        #endregion
    }
}
