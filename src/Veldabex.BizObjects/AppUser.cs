/*
 * Loads a user's database row into an in-memory object and keeps recently built users in a static
 * cache keyed by "mandator\login", so repeated lookups within a short window skip the database.
 * The static Get overloads normalise the logon name, check the cache through InternalGet and
 * otherwise build a new instance. The constructor fills the properties through SqlFillUserData and
 * then registers the instance in the cache. Most properties read the copied row columns through
 * SavePropertyValue, while language, culture, formatting and resource lookups go through the
 * lazily loaded Mandator. Static LogAction overloads write action records through the stored
 * procedure sp_CreateAction and can first upload a text or CSV attachment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Resources;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using Veldabex.Web.UI;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Exposes one user's row data, language and culture, permissions and formatting helpers, and
    /// implements IFormatProvider by delegating to the user's CultureInfo so the instance can be
    /// passed directly to ToString or string.Format.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class AppUser : System.IFormatProvider, IAppUser
    {
        /// <summary>
        /// Column names of the user row, used as keys into _properties by SavePropertyValue and the
        /// property getters.
        /// </summary>
        public static class Const
        {
            public const string PropertyLanguageName = "Language_Name";
            public const string PropertyDescUserCn = "descUserCn";
            public const string PropertySurname = "Vorname"; //Spaltename in SQL stimmen nicht überein
            public const string PropertyFirstname = "Vorname"; //Spaltename in SQL stimmen nicht überein
            public const string PropertyLastname = "Nachname"; //Spaltename in SQL stimmen nicht überein
            public const string PropertyUserId = "intUserCn";
            public const string PropertyViewDoorpage = "ViewDoorpage"; //setting or null
            public const string PropertyMandantId = "mandator_id";
            public const string PropertySecurityId = "SecurityID";
            public const string PropertyVirtualClassroomId = "VirtualClassroomId";
            public const string PropertyLanguageId = "Language_ID";
            public const string PropertyOrganisation = "Organisation";
            public const string PropertyEmail = "email";
            public const string PropertyTelephoneNumber = "telephoneNumber";
            public const string PropertyBlocked = "blocked";
            public const string PropertyRemindAppointment = "remindAppointment"; //0,1
            public const string PropertyRemindAppointmentBefore = "remindAppointmentBefore";
            public const string PropertyRemindForumAsap = "remindForumASAP";
            public const string PropertyRemindForumDaily = "remindForumDaily";
            public const string PropertyRemindDataExchangeAsap = "remindDataExchangeASAP";
            public const string PropertyRemindDataExchangeDaily = "remindDataExchangeDaily";
            public const string PropertyRemindNews = "remindNews";
            public const string PropertyTitle = "title";
            public const string PropertyBirthday = "birthday";
            public const string PropertyGender = "gender";
            public const string PropertyEmployeeId = "employeeId";
            public const string PropertyHasQualification = "hasQualification";
            public const string PropertyRegisterNumber = "registernumber";
            public const string PropertyRegion = "region";
            public const string PropertyOrganisationUnitRole = "organisationunitrole";
            public const string PropertyOrganisationUnit = "organisationunit_id";
            public const string PropertyTrainerId = "trainer_id";
            public const string PropertyOrganisationUnitType = "organisationunit_type";
            public const string PropertyUserStatus = "userStatus";
            public const string PropertyUserStatusStart = "userStatusStart";
            public const string PropertyPseudonym = "pseudonym";
        }

        /// <summary>
        /// Parsed from the ViewDoorpage column by the ViewDoorpage property, either by name or by
        /// numeric value.
        /// </summary>
        public enum DoorpageDisplayOption
        {
            DoNotDisplay = 0,
            OnlyOnce = 1,
            Everytime = 2,
            CanSkip = 3
        }

        /// <summary>
        /// Row columns whose names match one of these members are copied into _propertiesExt
        /// instead of _properties, and are read and written through GetUserCustomAttribute and
        /// SetUserCustomAttribute.
        /// </summary>
        public enum ExtendedProperties
        {
            customAttribute1,
            customAttribute2,
            customAttribute3,
            customAttribute4,
            customAttribute5,
            customAttribute6,
            customAttribute7,
            customAttribute8,
            customAttribute9,
            customAttribute10,
            customAttribute11,
            customAttribute12,
            customAttribute13,
            customAttribute14,
            customAttribute15,
            customAttribute16,
            customAttribute17,
            customAttribute18,
            customAttribute19,
            customAttribute20,
            customAttribute21,
            customAttribute22,
            customAttribute23,
            customAttribute24,
            customAttribute25,
            customAttribute26,
            customAttribute27,
            customAttribute28,
            customAttribute29,
            customAttribute30,
            customAttribute31,
            customAttribute32,
            customAttribute33,
            customAttribute34,
            customAttribute35,
            customAttribute36,
            customAttribute37,
            customAttribute38,
            customAttribute39,
            customAttribute40
        }

        /// <summary>
        /// Shared logger used by the static LogAction path, default mandator resolution, user auto
        /// creation and menu checks.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AppUser));

        /// <summary>
        /// Created on first access of VeldabexSettings and kept for the life of the instance.
        /// </summary>
        private VeldabexSettings _veldabexSettings;
        /// <summary>
        /// Holds every non-extended column of the loaded user row, keyed by column name, with
        /// DBNull values kept as they are; cleared at the start of each SqlFillUserData.
        /// </summary>
        private readonly Hashtable _properties = new Hashtable();
        /// <summary>
        /// Holds the custom attribute columns, with DBNull stored as an empty string so ToString on
        /// a value always succeeds.
        /// </summary>
        private Dictionary<string, object> _propertiesExt = new Dictionary<string, object>();

        /// <summary>
        /// Lazily resolved from _languageId by GetCultureInfo; reset to null whenever the language
        /// changes or the data is reloaded.
        /// </summary>
        private CultureInfo _cultureInfo;
        /// <summary>
        /// The three string caches below are derived from _cultureInfo on first read and hold an
        /// empty string when no culture matches _languageId.
        /// </summary>
        private string _culture;
        private string _language;
        private string _languageCulture;

        /// <summary>
        /// Both are set once by the constructor; _logonName is the full "mandator\login" key under
        /// which the instance is cached.
        /// </summary>
        private readonly string _authMode = "";
        private readonly string _logonName = "";
        /// <summary>
        /// Stays -1 until SqlFillUserData sets it from the row's Language_ID, falling back to the
        /// mandator default.
        /// </summary>
        private int _languageId = -1;

        /// <summary>
        /// Replaced on every SqlFillUserData with the positions assigned to UserId.
        /// </summary>
        private System.Collections.Generic.List<Core.DTO.OrgUnitPosition> _organisationUnitsPositions =
            new System.Collections.Generic.List<Core.DTO.OrgUnitPosition>();

        /// <summary>
        /// Both are created on first access; _favorites is also discarded by OverrideLogonName so
        /// the next access rebuilds it.
        /// </summary>
        private Mandator _mandantor;
        private Favorites _favorites;

        /// <summary>
        /// Built from CultureInfo on first use and then reused.
        /// </summary>
        private StringComparer _caseInsensitiveStringComparer;
        private StringComparer _caseSensitiveStringComparer;

        /// <summary>
        /// Database time of the last load; RemoveExpiredUsers and InternalGet compare it with
        /// UserTimeout to expire cached instances.
        /// </summary>
        private DateTime _created = Database.GetDatabaseTime();

        /// <summary>
        /// Empties the user cache, so the next Get for any login reloads from the database.
        /// </summary>
        public static void ClearCaches()
        {
            lock (AppUsers) AppUsers.Clear();
        }

        /// <summary>
        /// Static cache of AppUser instances keyed by "mandator\login"; writes take a lock on the
        /// table itself.
        /// </summary>
        private static readonly Hashtable AppUsers = new Hashtable();
        /// <summary>
        /// A sweep of the whole cache runs at most once per FlushUsersTimeout (10 minutes), while a
        /// single entry counts as expired once it is older than UserTimeout (20 seconds).
        /// </summary>
        private static readonly TimeSpan FlushUsersTimeout = new TimeSpan(0, 10, 0);
        private static readonly TimeSpan UserTimeout = new TimeSpan(0, 0, 20);
        /// <summary>
        /// Database time of the last completed sweep, read and advanced by RemoveExpiredUsers.
        /// </summary>
        private static DateTime _lastExpiryRemove = Database.GetDatabaseTime();

        /// <summary>
        /// Sweeps expired entries out of the cache, but returns at once unless ten minutes have
        /// passed since the last completed sweep; for example after a sweep at 10:00, every call
        /// before 10:10 does nothing.
        /// </summary>
        private static void RemoveExpiredUsers()
        {
            if (_lastExpiryRemove.Add(FlushUsersTimeout) > Database.GetDatabaseTime())
            {
                return;
            }
            lock (AppUsers)
            {
                try
                {
                    // The keys are copied into an array first, so that removing entries inside the
                    // loop does not change the collection being enumerated.
                    var users = new string[AppUsers.Count];
                    AppUsers.Keys.CopyTo(users, 0);
                    foreach (var user in users)
                    {
                        var appUser = ((AppUser)AppUsers[user]);
                        if (appUser._created.Add(UserTimeout) < Database.GetDatabaseTime())
                            AppUsers.Remove(user);
                    }
                }
                catch
                {
                    // Returning here skips the timestamp update below, so the next call attempts
                    // the sweep again instead of waiting another ten minutes.
                    return;
                }
            }
            _lastExpiryRemove = Database.GetDatabaseTime();
        }

        /// <summary>
        /// Returns the cached instance for a full "mandator\login" key, or null when none is cached
        /// or the cached one is older than UserTimeout.
        /// </summary>
        private static AppUser InternalGet(string name)
        {
            RemoveExpiredUsers();

            var user = (AppUser)AppUsers[name];
            // The periodic sweep can leave stale entries for up to ten minutes, so the age is
            // checked again here; an entry built 30 seconds ago is dropped and null returned,
            // making the caller build a fresh instance.
            if (user != null && user._created.Add(UserTimeout) < Database.GetDatabaseTime())
            {
                lock (AppUsers) AppUsers.Remove(name);
                user = null;
            }
            return user;
        }

        /// <summary>
        /// The instance overloads below all funnel into the nine-argument static LogAction, passing
        /// this user's MandantId and UserId and null for every identifier not supplied.
        /// </summary>
        public System.Guid LogAction(EnumAction action, string description)
        {
            return LogAction(action, description, 0, null, null, null, null);
        }

        public System.Guid LogAction(EnumAction action, string description, int executionTimeMs)
        {
            return LogAction(action, description, executionTimeMs, null, null, null, null);
        }

        public System.Guid LogAction(EnumAction action, string description, int executionTimeMs, Guid? effectedObjectId)
        {
            return LogAction(action, description, executionTimeMs, effectedObjectId, null, null, null);
        }

        public System.Guid LogAction(EnumAction action, string description, int executionTimeMs, Guid? effectedObjectId,
            Guid? effectedObjectId2)
        {
            return LogAction(action, description, executionTimeMs, effectedObjectId, effectedObjectId2, null, null);
        }

        public System.Guid LogAction(EnumAction action, string description, int executionTimeMs, int? effectedObjectIntId)
        {
            return LogAction(action, description, executionTimeMs, null, null, effectedObjectIntId, null);
        }

        public System.Guid LogAction(EnumAction action, string description, int executionTimeMs, int? effectedObjectIntId,
            int? effectedObjectIntId2)
        {
            return LogAction(action, description, executionTimeMs, null, null, effectedObjectIntId, effectedObjectIntId2);
        }

        public System.Guid LogAction(EnumAction action, string description, int executionTimeMs, Guid? effectedObjectId,
            Guid? effectedObjectId2, int? effectedObjectIntId, int? effectedObjectIntId2)
        {
            return LogAction(this.MandantId, UserId, action, description, executionTimeMs, effectedObjectId, effectedObjectId2, effectedObjectIntId, effectedObjectIntId2);
        }

        public static Guid LogAction(Guid mandatorId, int userId, EnumAction action, string description, int executionTimeMs,
            Guid? effectedObjectId = null)
        {
            return LogAction(mandatorId, userId, action, description, executionTimeMs, effectedObjectId, null, null, null);
        }

        /// <summary>
        /// Uploads the stream's contents as a plain text file of the action log file class and then
        /// records the action with the new file's id attached.
        /// </summary>
        public static Guid LogAction(Guid mandatorId, int userId, EnumAction action, string description, int executionTimeMs,
    Guid? effectedObjectId, Guid? effectedObjectId2, int? effectedObjectIntId, int? effectedObjectIntId2, System.IO.MemoryStream stream)
        {
            // The name takes the form "<action name>_yyyyMMdd_HHmmss.txt" and uses local server
            // time, not database time.
            string fileName = string.Format("{0}_{1}.txt", action.ToString(), System.DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            // Removes every character that is invalid in file names, one character at a time, from
            // the composed name.
            fileName = System.IO.Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
            // ToArray copies the whole stream buffer regardless of its current position; stream
            // must not be null.
            Guid logFileId = BOFiles.UploadNewFile(mandatorId, fileName, fileName, description, "text/plain", BOFiles.FileClasses.ActionLog, stream.ToArray(), "", userId);
            return LogAction(mandatorId, userId, action, description, executionTimeMs, effectedObjectId, effectedObjectId2, effectedObjectIntId, effectedObjectIntId2, logFileId);
        }

        /// <summary>
        /// Same flow as the text attachment overload, but the file name starts with the caller's
        /// prefix and the file is uploaded as text/csv.
        /// </summary>
        public static Guid LogActionAttachCsvFile(Guid mandatorId, int userId, EnumAction action, string fileNamePrefix, string description, int executionTimeMs,
    Guid? effectedObjectId, Guid? effectedObjectId2, int? effectedObjectIntId, int? effectedObjectIntId2, System.IO.MemoryStream stream)
        {
            string fileName = string.Format("{0}_{1}.csv", fileNamePrefix, System.DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            fileName = System.IO.Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
            Guid logFileId = BOFiles.UploadNewFile(mandatorId, fileName, fileName, description, "text/csv", BOFiles.FileClasses.ActionLog, stream.ToArray(), "", userId);
            return LogAction(mandatorId, userId, action, description, executionTimeMs, effectedObjectId, effectedObjectId2, effectedObjectIntId, effectedObjectIntId2, logFileId);
        }

        /// <summary>
        /// Builds the parameters for sp_CreateAction and returns the Guid in the first column of
        /// the first returned row, or Guid.Empty when no row comes back or any exception is thrown
        /// and logged.
        /// </summary>
        public static Guid LogAction(Guid mandatorId, int userId, EnumAction action, string description, int executionTimeMs,
    Guid? effectedObjectId, Guid? effectedObjectId2, int? effectedObjectIntId, int? effectedObjectIntId2, Guid? logFileId = null)
        {
            var dbAccess = new DbAccess();

            try
            {
                var parameter = new List<SqlParameter>();

                parameter.Add(new SqlParameter("@mandator_id", mandatorId));

                var sqlParameter1 = new SqlParameter("@user_id", System.Data.SqlDbType.Int);
                sqlParameter1.Value = userId;
                parameter.Add(sqlParameter1);

                var sqlParameter2 = new SqlParameter("@action_id", System.Data.SqlDbType.Int);
                sqlParameter2.Value = (int)action;
                parameter.Add(sqlParameter2);

                // The timestamp is taken from the database clock rather than the web server clock.
                parameter.Add(new SqlParameter("@timestamp", Database.GetDatabaseTime()));

                var sqlParameter3 = new SqlParameter("@executionTimeMS", System.Data.SqlDbType.Int);
                sqlParameter3.Value = executionTimeMs;
                parameter.Add(sqlParameter3);

                // A null or empty Guid is not sent at all, so the procedure receives no value for
                // that parameter; the same applies to the second Guid and to logFileId below.
                if (effectedObjectId != null && effectedObjectId != System.Guid.Empty)
                    parameter.Add(new SqlParameter("@effectedObject_id", effectedObjectId));

                if (effectedObjectId2 != null && effectedObjectId2 != System.Guid.Empty)
                    parameter.Add(new SqlParameter("@effectedObject_id2", effectedObjectId2));

                // Integer identifiers are sent whenever they are non-null, including zero.
                if (effectedObjectIntId != null)
                {
                    var sqlParameter = new SqlParameter("@effectedObjectInt_id", System.Data.SqlDbType.Int);
                    sqlParameter.Value = effectedObjectIntId;
                    parameter.Add(sqlParameter);
                }

                if (effectedObjectIntId2 != null)
                {
                    var sqlParameter = new SqlParameter("@effectedObjectInt_id2", System.Data.SqlDbType.Int);
                    sqlParameter.Value = effectedObjectIntId2;
                    parameter.Add(sqlParameter);
                }

                parameter.Add(new SqlParameter("@description", description));

                if (logFileId != null && logFileId != System.Guid.Empty)
                    parameter.Add(new SqlParameter("@logFile_id", logFileId));

                var dr = dbAccess.GetDataRows("sp_CreateAction", parameter);

                if (dr.HasRows)
                {
                    dr.Read();
                    // The first column is read as a string and parsed, so it must hold a Guid in
                    // text form.
                    return new Guid(dr[0].ToString());
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("sp_CreateAction failed", ex);
            }
            finally
            {
                // Runs on every path, including the early return above, so the connection is
                // closed after each call.
                dbAccess.CloseConnection();
            }
            return System.Guid.Empty;
        }

        /// <summary>
        /// Built on first access with the mandator's GetSetting method as its lookup function.
        /// </summary>
        public VeldabexSettings VeldabexSettings => _veldabexSettings ?? (_veldabexSettings = new VeldabexSettings(this.Mandator.GetSetting));

        public static AppUser Get(string logonName)
        {
            return Get(logonName, false);
        }

        /// <summary>
        /// Unless forceThisUser is true, an active session's logon name replaces the argument, so
        /// the same user object is returned for the whole session.
        /// </summary>
        public static AppUser Get(string logonName, bool forceThisUser)
        {
            SessionManagerBase sm;
            sm = new SessionManagerBase();

            // hack: if is active and login name is not custom login -> force to use username from session
            // we have to keep the parameter "forceThisUser" to not get errors in deeper business logic
            if (!forceThisUser && sm.HasSession && sm.LogonName != null)
                logonName = sm.LogonName;

            // use Open Id authenfication default mandator
            if (logonName.IndexOf("\\") < 0)
            {
                // A name without a backslash gets a mandator prefix chosen by its first letter, so
                // "bob" becomes "<mandator>\bob" when a configured letter group contains "b", or
                // "<default mandator>\bob" otherwise.
                logonName = GetMandantFromLoginName(logonName) + "\\" + logonName;
            }

            var user = InternalGet(logonName);
            if (user == null)
            {
                // New users found through this path are created with "Forms" as their
                // authentication mode; the constructor also adds them to the cache.
                user = new AppUser(logonName, "Forms");
            }
            // change culture to selected culture
            System.Threading.Thread.CurrentThread.CurrentCulture = user.CultureInfo;
            // The thread's culture and UI culture are switched to the user's culture on every
            // call, cache hit or not, so later formatting on this thread follows the user's
            // language.
            System.Threading.Thread.CurrentThread.CurrentUICulture = user.CultureInfo;
            return user;
        }

        /// <summary>
        /// Resolves the user row by id and rebuilds the "mandator\descUserCn" key, then goes
        /// through Get(string, bool) so the session override still applies; returns null for ids of
        /// zero or below and for ids without a row.
        /// </summary>
        public static AppUser Get(int userId, bool forceThisUser = false)
        {
            if (userId > 0)
            {
                var user = BOUser.SelectByID(userId);
                if (user != null)
                    return Get(user["mandator"].ToString() + "\\" + user["descUserCn"].ToString(), forceThisUser);
            }

            return null;
        }

        public static AppUser Get(string login, System.Guid mandatorId, string authMode)
        {
            // The mandator id is only used to look up its name for the key.
            var mandator = new Mandator(mandatorId);
            return Get(login, mandator.Name, authMode);
        }

        public static AppUser Get(string login, string mandatorName, string authMode)
        {
            // Builds the cache key with the invariant culture as "mandatorName\login".
            var logonName = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", mandatorName, login);

            // Unlike Get(string, bool), this path ignores the session and does not switch the
            // thread culture on a cache hit; a newly built user still switches it inside
            // SqlFillUserData.
            var user = InternalGet(logonName);
            if (user == null)
            {
                user = new AppUser(logonName, authMode);
            }
            return user;
        }

        [Obsolete(
            "Get(IIdentity identity) is deprecated, please use Get(int userId, bool forceThisUser = false) if possible instead.")]
        public static AppUser Get(System.Security.Principal.IIdentity identity)
        {
            // Unauthenticated identities are rejected before the session or the cache is touched.
            if (!identity.IsAuthenticated)
            {
                throw new System.Security.Authentication.AuthenticationException(
                    "User is not authorized to view this page!");
            }

            SessionManagerBase sm;
            // When a session with a logon name exists, the method returns Get(string.Empty), whose
            // session override replaces the empty name with the session's logon name.
            sm = new SessionManagerBase();

            var logonName = identity.Name;

            // hack: if is active and login name is not custom login -> force to use username from session
            if (sm.HasSession && sm.LogonName != null)
                return Get(string.Empty);

            // The cache key comes from Authentication.GetLogonNameFromIdentity, and the identity's
            // AuthenticationType becomes the auth mode of a new instance.
            logonName = Authentication.GetLogonNameFromIdentity(identity);

            var user = InternalGet(logonName);
            if (user == null)
            {
                user = new AppUser(logonName, identity.AuthenticationType);
            }
            // change culture to selected culture
            System.Threading.Thread.CurrentThread.CurrentCulture = user.CultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = user.CultureInfo;

            return user;
        }

        /// <summary>
        /// Loads the user's data first and registers the instance in the cache only afterwards, so
        /// a load that throws leaves nothing cached.
        /// </summary>
        internal AppUser(string logonName, string authMode, BOUser.UserType? type = null)
        {
            this._logonName = logonName;
            this._authMode = authMode;

            SqlFillUserData(type);

            lock (AppUsers) AppUsers[logonName] = this;
        }

        public void Refresh()
        {
            // Reloads only through the normal user lookup, never the system user lookup, and
            // restarts the instance's cache lifetime because SqlFillUserData resets _created.
            SqlFillUserData(BOUser.UserType.Normal);
        }

        public void OverrideLogonName(string newLogonName)
        {
            // Changes only the session's logon name, which later Get calls without forceThisUser
            // pick up; this instance keeps its own LogonName, and only its Favorites are
            // discarded.
            SessionManagerBase sm = new SessionManagerBase();
            sm.LogonName = newLogonName;
            this._favorites = null;
        }

        public DateTime Created => this._created;

        private static System.Guid DefaultMandatorId
        {
            get
            {
                // Resolves the configured default mandator by name and falls back to the default
                // mandator's own Id, logging a warning, when that name has no id in the database.
                var defaultMandatorName = BOMandator.DefaultMandator.DefaultMandator;
                var mandatorId = BOMandator.MandantId(defaultMandatorName);
                if (mandatorId.Equals(Guid.Empty))
                {
                    Log.Warn(string.Format("The configured default mandator {0} from the web.config does not exists in the database", defaultMandatorName));
                    mandatorId = BOMandator.DefaultMandator.Id;
                }
                return mandatorId;
            }
        }

        private static string DefaultMandantorName => BOMandator.MandantName(DefaultMandatorId);

        public static Mandator DefaultMandantor => BOMandator.GetMandator(DefaultMandatorId);

        /// <summary>
        /// Chooses a mandator by the first letter of the login: config values UserFirstLetters0,
        /// UserFirstLetters1 and so on hold letter groups, and the matching UserOrganisationname
        /// value with the same index names the mandator.
        /// </summary>
        private static string GetMandantFromLoginName(string loginName)
        {
            // Null, empty or whitespace-only logins go straight to the default mandator.
            if (loginName == null)
            {
                return DefaultMandantorName;
            }

            loginName = loginName.ToLower().Trim();
            if (loginName.Equals(string.Empty))
            {
                return DefaultMandantorName;
            }

            var index = 0;
            string s;
            // Scanning stops at the first index with no config value, so the indexed entries must
            // be numbered without gaps from 0.
            while ((s = ConfigAccessor.GetValue(string.Format("{0}{1}", ConfigAccessor.UserFirstLetters, index))) != null)
            {
                s = s.Trim().ToLower();
                // Letters are compared after lowercasing and trimming both sides; with
                // UserFirstLetters0 set to "abc", the login "Bob" matches index 0.
                if (!s.Equals(string.Empty) && s.IndexOf(loginName[0]) >= 0)
                {
                    var l = ConfigAccessor.GetValue(string.Format("{0}{1}", ConfigAccessor.UserOrganisationname, index));
                    if (l != null && !l.Equals(string.Empty))
                    {
                        var mandantId = BOMandator.MandantId(l);
                        // A configured mandator name that does not exist in the database does not
                        // end the scan; later indexes are still checked.
                        if (!mandantId.Equals(Guid.Empty))
                        {
                            return BOMandator.MandantName(mandantId);
                        }
                    }
                }
                index++;
            }
            // Reached when no letter group matches or none of the matching groups names an
            // existing mandator.
            return DefaultMandantorName;
        }

        /// <summary>
        /// Loads the user row for _logonName, copies its columns into the property tables, then
        /// derives language, org unit positions, the cache timestamp and the thread culture;
        /// returns true only if a row with at least one column was loaded.
        /// </summary>
        private bool SqlFillUserData(BOUser.UserType? type = null)
        {
            _properties.Clear();

            _culture = null;
            _cultureInfo = null;

            bool dataAvailable = false;
            // "M\jdoe" splits into mandator M and login jdoe; a name without a backslash uses the
            // default mandator, as does an unknown mandator name.
            var arguments = this._logonName.Split('\\');
            Guid mandantId;
            string logonName;
            if (arguments.Length == 1)
            {
                mandantId = DefaultMandatorId;
                logonName = arguments[0];
            }
            else
            {
                mandantId = BOMandator.MandantId(arguments[0]);
                if (mandantId.Equals(Guid.Empty))
                {
                    mandantId = DefaultMandatorId;
                }
                logonName = arguments[1];
            }

            // Try to select the current user from database...
            var userRow = (System.Data.DataRow)null;
            // Normal users are searched before system users; a type argument limits the search to
            // that one kind.
            if (userRow == null && (type == null || type == BOUser.UserType.Normal))
                userRow = BOUser.Select(logonName, mandantId);

            // Check if the current user is a homegrown user ..
            if (userRow == null && (type == null || type == BOUser.UserType.System))
                userRow = BOUser.GetSpecialUser(logonName, mandantId, BOUser.UserType.System);

            if (userRow == null)
            {
                // When nothing is found, the mandator must allow automatic creation of unknown
                // users, otherwise loading fails with an exception and the user is not cached.
                if (!BOMandator.GetMandator(mandantId).AutomaticallyCreateUnknownUsers)
                {
                    throw new Exception("user is not authorized to view this page (not in database), logonName=" + _logonName);
                }
                // The name "administrator" is matched in any letter case; when the four-argument
                // Select returns a row, the user is given role 90, its password is set through
                // SetUserPassword, it is imported and then re-read.
                if (logonName.ToLower().Equals("administrator"))
                {
                    userRow = BOUser.Select(logonName, mandantId, true, mandantId);
                    if (userRow != null)
                    {
                        var userCn = (int)userRow["intUserCn"];
                        BOUser.AssignRole(userCn, 90);
                        BOUser.SetUserPassword(userCn, "", null, 0);
                        var mandantName = BOMandator.MandantName(mandantId);
                        BOUser.Import("Administrator", "", "Administrator", mandantName, null, null, null, null, null, null, mandantName, mandantId, false);
                        userRow = BOUser.Select(logonName, mandantId);
                    }
                }
                else
                {
                    // A null type is treated as a normal user, so the third Select argument is
                    // true unless a system user was requested.
                    if (type == null)
                    {
                        type = BOUser.UserType.Normal;
                    }
                    userRow = BOUser.Select(logonName, mandantId, type == BOUser.UserType.Normal, mandantId);
                    Log.Info(string.Format("A user with the name '{0}' for mandator '{1}' was automatically created.", logonName, mandantId));
                }
            }

            if (userRow != null)
            {
                // Each column goes to exactly one of the two tables, depending on whether its name
                // is a member of ExtendedProperties.
                for (var idx = 0; idx < userRow.Table.Columns.Count; idx++)
                {
                    var name = userRow.Table.Columns[idx].ColumnName;
                    if (Enum.IsDefined(typeof(ExtendedProperties), name))
                    {
                        this._propertiesExt[name] = userRow[idx] == DBNull.Value ? string.Empty : userRow[idx];
                    }
                    else
                        this._properties[name] = userRow[idx];
                    dataAvailable = true;
                }
            }

            // Requires a numeric Language_ID column, otherwise int.Parse throws; a language the
            // mandator does not offer is replaced by the mandator's default language.
            var langId = int.Parse(SavePropertyValue(Const.PropertyLanguageId));
            this._languageId = (this.Mandator.HasLanguage(langId) ? langId : this.Mandator.DefaultLanguageId);

            // Requires the intUserCn column, since UserId parses it.
            this._organisationUnitsPositions = BOUsersOrganisations.GetUserAssignedOrgUnitsPositions(UserId);

            // Restarts the 20-second cache lifetime used by InternalGet and RemoveExpiredUsers.
            this._created = Database.GetDatabaseTime();

            // change culture to selected culture
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo;

            return dataAvailable;
        }

        #region properties

        /// <summary>
        /// Returns "" for a null key, a missing column, a null value or DBNull, because
        /// DBNull.Value.ToString() yields an empty string.
        /// </summary>
        private string SavePropertyValue(string key)
        {
            return key == null ? "" : _properties[key]?.ToString() ?? "";
        }

        /// <summary>
        /// Returns null for a null key, a missing or empty value; otherwise the stored object is
        /// unboxed to T, so the column must really hold a T or the cast throws
        /// InvalidCastException.
        /// </summary>
        private T? SaveTypedPropertyValue<T>(string key) where T : struct
        {
            if (key == null)
                return null;

            var value = _properties[key];
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
                return (T?)value;

            return null;
        }

        public string AuthenticationMode => this._authMode;

        /// <summary>
        ///     gets the username with which the user authenticated himself against a system (eg authentication with the username
        ///     domain\fistname.lastname)
        ///     the default value veldabex\administrator is used for administration purposes
        /// </summary>
        public string LogonName => this._logonName;

        /// <summary>
        ///     gets the username which is stored in the database
        /// </summary>
        public string DescUserCn => SavePropertyValue(Const.PropertyDescUserCn);

        /// <summary>
        /// Same value as DescUserCn, read from the descUserCn column.
        /// </summary>
        public string UserName => DescUserCn;

        /// <summary>
        /// Throws FormatException when the row has no intUserCn value.
        /// </summary>
        public int UserId => int.Parse(SavePropertyValue(Const.PropertyUserId));

        /// <summary>
        /// Reads the "Vorname" column, the same column as Firstname.
        /// </summary>
        public string Surname => SavePropertyValue(Const.PropertySurname);

        public string Lastname => SavePropertyValue(Const.PropertyLastname);

        public string Firstname => SavePropertyValue(Const.PropertyFirstname);

        /// <summary>
        /// Joins the Vorname and Nachname values and trims the result, so "X" with an empty last
        /// name gives "X".
        /// </summary>
        public string Name => (this.Surname + " " + this.Lastname).Trim();

        /// <summary>
        /// Returns the fullname, but first the surname and then the lastname
        /// </summary>
        public string FullName
        {
            get
            {
                // Each part is trimmed first and a space is added only between two non-empty
                // parts, so "X" and "Y" give "X Y" while "" and "Y" give "Y".
                var isName = this.Surname.Trim();
                var firstName = this.Lastname.Trim();

                if (firstName != string.Empty)
                {
                    if (isName == string.Empty)
                        return firstName;

                    return isName + " " + firstName;
                }

                return isName;
            }
        }

        /// <summary>
        /// Returns the FullNameDb, see WELRODOR.Utils.FullUserNameCreator.Create(Surname,Lastname, LogonName);
        /// </summary>
        public string FullNameDb => FullUserNameCreator.Create(this.Surname, this.Lastname, this.LogonName);

        /// <summary>
        /// Accepts either a member name or a number; an empty or unparsable value gives
        /// DoNotDisplay, while a number outside the defined values is returned as it is.
        /// </summary>
        public DoorpageDisplayOption ViewDoorpage
        {
            get
            {
                DoorpageDisplayOption option;
                if (!Enum.TryParse(SavePropertyValue(Const.PropertyViewDoorpage), out option))
                {
                    return DoorpageDisplayOption.DoNotDisplay;
                }
                return option;
            }
        }

        public string Organisation => SavePropertyValue(Const.PropertyOrganisation);

        /// <summary>
        /// Only the exact string "1" counts as blocked.
        /// </summary>
        public bool IsBlocked => SavePropertyValue(Const.PropertyBlocked).Equals("1");

        /// <summary>
        /// True when userStatus equals the numeric value of UserStatus.resign ("2") and the status
        /// start is missing or already past; a start date in the future keeps the user not
        /// resigned.
        /// </summary>
        public bool IsResigned
        {
            get
            {
                var userStatusStart = SaveTypedPropertyValue<DateTime>(Const.PropertyUserStatusStart);
                return SavePropertyValue(Const.PropertyUserStatus).Equals(((int)UserStatus.resign).ToString())
                    && (userStatusStart == null || userStatusStart < DateTime.Now);
            }
        }

        public string Email => SavePropertyValue(Const.PropertyEmail);

        /// <summary>
        ///     Phone-Nummer des Users
        /// </summary>
        public string Phone => SavePropertyValue(Const.PropertyTelephoneNumber);

        /// <summary>
        /// The setter ignores values equal to the current one and languages the mandator's resource
        /// bundles lack; accepted values clear the cached culture strings so they are derived
        /// again.
        /// </summary>
        public int LanguageId
        {
            get => this._languageId;

            set
            {
                if (this._languageId == value)
                {
                    return;
                }
                if (!this.ResourceBundles.HasLanguage(value))
                {
                    return;
                }

                this._languageId = value;
                this._cultureInfo = null;

                // update culture info related properties
                this._culture = null;
                this._language = null;
                this._languageCulture = null;
            }
        }

        /// <summary>
        /// Language ids are matched against the LCID of specific cultures, for example 1031 finds
        /// de-DE; when none matches, _cultureInfo stays null and the scan repeats on the next call.
        /// </summary>
        private void GetCultureInfo()
        {
            if (this._cultureInfo != null)
                return;
            foreach (var info in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                if (info.LCID == this._languageId)
                {
                    this._cultureInfo = info;
                    return;
                }
            }
        }

        public CultureInfo CultureInfo
        {
            get
            {
                GetCultureInfo();
                return this._cultureInfo;
            }
        }

        /// <summary>
        /// Returns the part after the first hyphen of the culture name, so de-DE gives "DE", or an
        /// empty string when no culture matches; the result is cached until LanguageId changes.
        /// </summary>
        public string Culture
        {
            get
            {
                if (this._culture == null)
                {
                    this._culture = "";
                    GetCultureInfo();
                    if (this._cultureInfo != null)
                    {
                        this._culture = this._cultureInfo.Name;
                        if (this._culture.IndexOf('-') >= 0)
                        {
                            this._culture = this._culture.Substring(this._culture.IndexOf('-') + 1);
                        }
                    }
                }
                return this._culture;
            }
        }

        /// <summary>
        /// The two-letter ISO language code, for example "de" for de-DE, cached like Culture.
        /// </summary>
        public string Language
        {
            get
            {
                if (this._language == null)
                {
                    this._language = "";
                    GetCultureInfo();
                    if (this._cultureInfo != null)
                    {
                        this._language = this._cultureInfo.TwoLetterISOLanguageName;
                    }
                }
                return this._language;
            }
        }

        /// <summary>
        /// The full culture name such as "de-DE", cached like Culture.
        /// </summary>
        public string LanguageCulture
        {
            get
            {
                if (this._languageCulture == null)
                {
                    this._languageCulture = "";
                    GetCultureInfo();
                    if (this._cultureInfo != null)
                    {
                        this._languageCulture = this._cultureInfo.Name;
                    }
                }
                return this._languageCulture;
            }
        }

        public string LanguageName =>
            SavePropertyValue(Const.PropertyLanguageName);

        public bool RemindAppointment
        {
            // Only the stored string "1" counts as true here; the internal setters in this group
            // store the raw value into _properties without writing to the database.
            get => SavePropertyValue(Const.PropertyRemindAppointment).Equals("1");

            internal set => _properties[Const.PropertyRemindAppointment] = value;
        }

        /// <summary>
        /// While appointment reminders are off, the mandator's default lead time is returned;
        /// otherwise the stored value must parse as an int.
        /// </summary>
        public int RemindAppointmentBefore
        {
            get
            {
                if (!RemindAppointment)
                    return Mandator.LearnerDesktopRemindAppointmentBefore;

                return int.Parse(SavePropertyValue(Const.PropertyRemindAppointmentBefore));
            }

            internal set => _properties[Const.PropertyRemindAppointmentBefore] = value;
        }

        /// <summary>
        /// "1" and any letter case of "true" count as true, so a bool stored by the setter, whose
        /// ToString is "True", reads back correctly; the remaining reminder flags follow the same
        /// rule.
        /// </summary>
        public bool RemindForumAsap
        {
            get
            {
                var val = SavePropertyValue(Const.PropertyRemindForumAsap);
                return (val.Equals("1") || val.ToLower().Equals("true"));
            }

            internal set => _properties[Const.PropertyRemindForumAsap] = value;
        }

        public bool RemindForumDaily
        {
            get
            {
                var val = SavePropertyValue(Const.PropertyRemindForumDaily);
                return (val.Equals("1") || val.ToLower().Equals("true"));
            }

            internal set => _properties[Const.PropertyRemindForumDaily] = value;
        }

        public bool RemindNews
        {
            get
            {
                var val = SavePropertyValue(Const.PropertyRemindNews);
                return (val.Equals("1") || val.ToLower().Equals("true"));
            }

            internal set => _properties[Const.PropertyRemindNews] = value;
        }

        public bool RemindDataExchangeAsap
        {
            get
            {
                var val = SavePropertyValue(Const.PropertyRemindDataExchangeAsap);
                return (val.Equals("1") || val.ToLower().Equals("true"));
            }

            internal set => _properties[Const.PropertyRemindDataExchangeAsap] = value;
        }

        public bool RemindDataExchangeDaily
        {
            get
            {
                var val = SavePropertyValue(Const.PropertyRemindDataExchangeDaily);
                return (val.Equals("1") || val.ToLower().Equals("true"));
            }
            internal set => _properties[Const.PropertyRemindDataExchangeDaily] = value;
        }

        /// <summary>
        /// Filled by SqlFillUserData; the derived lists below are recomputed from it on every
        /// access.
        /// </summary>
        public List<Core.DTO.OrgUnitPosition> OrganisationUnitsPositions
        {
            get => _organisationUnitsPositions;
            set => _organisationUnitsPositions = value;
        }

        public List<Guid> OrganisationUnits => _organisationUnitsPositions.Select(ou => ou.OrganisationUnitId).ToList();

        public List<string> OrganisationUnitsPaths => _organisationUnitsPositions.Select(ou => ou.OrgUnitPath).ToList();

        /// <summary>
        /// True when every position is of the unassigned node type, and also when the user has no
        /// positions at all.
        /// </summary>
        public bool OrganisationUnitIsNotAssigned => _organisationUnitsPositions.Select(ou => ou.NodeType).All(nodeType => nodeType == OrgUnitNodeType.unassigned);

        /// <summary>
        /// True whenever the trainer_id value converts to a non-null Guid.
        /// </summary>
        public bool IsTrainer => TrainerId != null;

        public Guid? TrainerId => SavePropertyValue(Const.PropertyTrainerId).GetGuidNullable();

        /// <summary>
        /// Reads any column of the loaded row by name, with the same empty-string fallback as
        /// SavePropertyValue.
        /// </summary>
        public string this[string key] => SavePropertyValue(key);
        /// <summary>
        /// Requires a numeric SecurityID column; used for room exclusion, function rights and the
        /// platform manager check.
        /// </summary>
        public int SecurityId => int.Parse(SavePropertyValue(Const.PropertySecurityId));

        public string VirtualClassroomId => SavePropertyValue(Const.PropertyVirtualClassroomId);

        /// <summary>
        /// Requires mandator_id to hold Guid text, otherwise the Guid constructor throws.
        /// </summary>
        public System.Guid MandantId => new Guid(SavePropertyValue(Const.PropertyMandantId));

        /// <summary>
        /// Loaded once from MandantId and kept, also across Refresh.
        /// </summary>
        public Mandator Mandator
        {
            get
            {
                if (this._mandantor == null)
                    this._mandantor = BOMandator.GetMandator(MandantId);
                return this._mandantor;
            }
        }

        public Mandator MandantAttributes => this.Mandator;

        /// <summary>
        ///     Determines if a LearnerDesktop menu entry (or one of its sub-entries) is blocked for this current user
        /// </summary>
        /// <param name="menuId">Id of a LearnerDesktop.MenuEntry node</param>
        /// <returns>True if the menu entry and/or one of its sub-entries is blocked for this user. False otherwise</returns>
        public bool MenuItemIsExcluded(int menuId)
        {
            // A menu id that cannot be resolved, or whose entry has no room, counts as excluded,
            // so unknown menus stay hidden.
            var menuEntry = Mandator.MenuManager[menuId];

            if (menuEntry == null)
            {
                Log.DebugFormat("Menu {0} could not be resolved for mandator {1}", menuId, this.Mandator.Name);
                return true;
            }

            if (menuEntry.Room == null)
            {
                Log.DebugFormat("Menu {0} has no room for mandator {1}", menuId, this.Mandator.Name);
                return true;
            }

            return this.RoomIsExcluded(menuEntry.Room.Codekey);
        }

        /// <summary>
        ///     Determines if a LearnerDesktop room is blocked or not for this current user
        /// </summary>
        /// <param name="codekey">Room Codekey</param>
        /// <returns>True if room is blocked. False otherwise.</returns>
        public bool RoomIsExcluded(string codekey)
        {
            // Exclusion depends on the user's SecurityId and is decided by the mandator.
            return this.Mandator.RoomIsExcluded(codekey, this.SecurityId);
        }

        /// <summary>
        /// A function inactive for the mandator is denied to everyone, platform managers included;
        /// otherwise platform managers get every function and other users are checked in the role
        /// function grid by SecurityId and the function's name.
        /// </summary>
        public bool HasFunction(Function function)
        {
            if (!Mandator.IsFunctionActiveForMandator(function))
            {
                return false;
            }

            var functionShortKey = function.ToString();

            if (IsPlattformManager)
            {
                return true;
            }

            return Mandator.RoleFunctionGrid.GetRightByRoleIDAndFunctionShortcut(SecurityId, functionShortKey);
        }

        /// <summary>
        /// Compares the user's SecurityId with the mandator's platform manager security id.
        /// </summary>
        public bool IsPlattformManager => SecurityId == Mandator.PlattformManagerSecurityId;

        #endregion

        #region LanguageSupport

        /// <summary>
        /// Stored in the session under "tmpLangID"; without an HTTP context the call does nothing.
        /// </summary>
        public void SetTempLanguageId(int langId)
        {
            if (System.Web.HttpContext.Current != null)
                System.Web.HttpContext.Current.Session["tmpLangID"] = langId;
        }

        /// <summary>
        /// Later sources override earlier ones: the session value, then a tmpLangID query string
        /// value, then the mandator's admin tool language on request paths containing "admintool";
        /// a non-numeric query value makes int.Parse throw.
        /// </summary>
        public int? TmpLangId
        {
            get
            {
                int? langId = null;
                var context = System.Web.HttpContext.Current;

                if (context != null)
                {
                    if (context.Session != null && context.Session["tmpLangID"] != null)
                        langId = (int)context.Session["tmpLangID"];

                    if (context.Request.QueryString["tmpLangID"] != null)
                        langId = int.Parse(context.Request.QueryString["tmpLangID"]);

                    if (Mandator.AdminToolLanguage != null && context.Request.Path.ToLower().Contains("admintool"))
                        langId = Mandator.AdminToolLanguage.Value;
                }

                return langId;
            }
        }

        /// <summary>
        /// Gives a query string fragment such as "tmpLangID=1031", or an empty string when no
        /// temporary language is set.
        /// </summary>
        public string TmpLangIdParam
        {
            get
            {
                if (TmpLangId == null)
                    return string.Empty;

                return string.Format("tmpLangID={0}", TmpLangId);
            }
        }

        /// <summary>
        /// A temporary language from TmpLangId takes precedence over the user's LanguageId for this
        /// lookup.
        /// </summary>
        public string ResourceString(string key)
        {
            var langId = TmpLangId == null ? this._languageId : TmpLangId.Value;
            return Mandator.ResourceString(langId, key);
        }

        public string AnonymisedUserName()
        {
            // Looks up the display name for anonymised users in the current language.
            return ResourceString("AdminTool.DefaultValues.DeletedUserSettings.AnonimiziedUserName");
        }

        /// <summary>
        /// Appends the language's "LabelSeparatorChar" resource when it is non-empty, and ":"
        /// otherwise, so a label "Name" becomes "Name:" by default.
        /// </summary>
        public string ResourceStringWithSeparator(string key)
        {
            var langId = TmpLangId ?? this._languageId;

            var separator = Mandator.ResourceString(langId, "LabelSeparatorChar");
            if (!string.IsNullOrEmpty(separator))
            {
                return string.Format("{0}{1}", Mandator.ResourceString(langId, key), separator);
            }
            return Mandator.ResourceString(langId, key) + ":";
        }

        public string ResourceStringFormat(string key, params object[] args)
        {
            // The resource text is used as the format string, so its placeholders must match the
            // supplied arguments or string.Format throws.
            return string.Format(this.ResourceString(key), args);
        }

        public string ResourceStringWithUserName(string key)
        {
            // Placeholders {0}, {1} and {2} in the resource text receive Name, Surname and
            // Lastname in that order.
            return string.Format(this.ResourceString(key), Name, Surname, Lastname);
        }

        public IResourceBundles ResourceBundles => Mandator.ResourceBundles;

        /// <summary>
        /// A key starting with ":" is treated as a resource key, so ":Title" returns
        /// ResourceString("Title"), while any other text is returned unchanged and null or empty
        /// gives an empty string.
        /// </summary>
        public string DisplayText(string key)
        {
            if (key == null || key.Equals(string.Empty))
            {
                return string.Empty;
            }
            if (key[0] == ':')
            {
                return this.ResourceString(key.Substring(1));
            }
            return key;
        }

        #endregion

        #region Format Support

        /// <summary>
        /// Null or whitespace-only input gives null; other input is parsed with the user's culture
        /// and throws FormatException when it is not a valid date.
        /// </summary>
        public DateTime? ParseDateTimeString(string dateTime)
        {
            if (dateTime == null || string.Empty.Equals(dateTime.Trim()))
                return null;

            return DateTime.Parse(dateTime, CultureInfo);
        }

        public string GetDateTimeString(System.Data.DataRow row, string field)
        {
            return GetDateTimeString(row, field, false);
        }

        /// <summary>
        /// DBNull gives an empty string, a DateTime value is formatted, and any other type throws
        /// ArgumentException naming the field.
        /// </summary>
        public string GetDateTimeString(System.Data.DataRow row, string field, bool withTime)
        {
            var value = row[field];
            if (value == DBNull.Value)
                return "";

            if (value is DateTime dateValue)
                return GetDateTimeString(dateValue, withTime);

            throw new ArgumentException(string.Format("field \"{0}\" is not of type DateTime in the given row!", field));
        }

        public string GetDateTimeString(DateTime? date, bool withTime)
        {
            if (date == null)
                return "";

            // Formats are taken from the user's LanguageId, not from the temporary language, using
            // the mandator's resource lookup.
            var localization = new Localization(LanguageId, this.Mandator.ResourceString);
            return DateRangeFormatter.FormatDateRange(date, null,
                withTime ? localization.ShortDateTimeFormat : localization.ShortDateOnlyFormat);
        }

        public string GetDateTimeNoWeekLongString(DateTime? date)
        {
            return GetDateTimeNoWeekLongString(date, false);
        }

        public string GetDateTimeNoWeekLongString(DateTime? date, bool withTime)
        {
            if (date == null)
                return "";

            var localization = new Localization(LanguageId, this.Mandator.ResourceString);
            return DateRangeFormatter.FormatDateRange(date, null,
                withTime ? localization.LongDateTimeNoWeekFormat : localization.LongDateOnlyNoWeekFormat);
        }

        /// <summary>
        /// Returns one resource string per enum member, looked up under prefix plus member name, in
        /// the order Enum.GetNames returns them.
        /// </summary>
        public System.Collections.Generic.List<string> GetEnumResources(string prefix, Type enumType)
        {
            var itemList = new System.Collections.Generic.List<string>();
            var enumItemNames = Enum.GetNames(enumType);

            foreach (var enumName in enumItemNames)
                itemList.Add(ResourceString(prefix + enumName));

            return itemList;
        }

        #endregion

        #region LannetraProperties

        /// <summary>
        /// Delegates to the user's CultureInfo, so formatting with this object as provider uses the
        /// user's number and date conventions.
        /// </summary>
        public object GetFormat(System.Type formatType)
        {
            return CultureInfo.GetFormat(formatType);
        }

        public string Region => SavePropertyValue(AppUser.Const.PropertyRegion);

        public string EmployeeId => SavePropertyValue(AppUser.Const.PropertyEmployeeId);

        public string RegisterNumber => SavePropertyValue(AppUser.Const.PropertyRegisterNumber);

        /// <summary>
        /// Parsed with the current thread culture, which the Get methods set to the user's culture;
        /// an empty or unparsable value gives DateTime.MinValue.
        /// </summary>
        public DateTime Birthday
        {
            get
            {
                var result = DateTime.MinValue;
                try
                {
                    result = DateTime.Parse(SavePropertyValue(AppUser.Const.PropertyBirthday));
                }
                catch
                {
                }
                return result;
            }
        }

        /// <summary>
        /// The stored text is parsed as a Gender name or number; any parse failure, including an
        /// empty value, gives Gender.none.
        /// </summary>
        public Gender UserSex
        {
            get
            {
                var result = Gender.none;
                try
                {
                    result = (Gender)Enum.Parse(typeof(Gender), SavePropertyValue(AppUser.Const.PropertyGender));
                }
                catch
                {
                }
                return result;
            }
        }

        public string Title => SavePropertyValue(AppUser.Const.PropertyTitle);

        /// <summary>
        /// A missing attribute makes the lookup throw, which is caught, so missing and empty
        /// attributes both return an empty string.
        /// </summary>
        public string GetUserCustomAttribute(ExtendedProperties attr)
        {
            var result = string.Empty;
            try
            {
                result = _propertiesExt[getEnumAsString(attr)].ToString();
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Changes only the in-memory value of this instance; nothing here writes it to the
        /// database.
        /// </summary>
        public void SetUserCustomAttribute(ExtendedProperties attr, string value)
        {
            _propertiesExt[getEnumAsString(attr)] = value;
        }

        /// <summary>
        /// Returns the member name of the value, for example "customAttribute3", which is the key
        /// used in _propertiesExt.
        /// </summary>
        public static string getEnumAsString(System.Enum enumeration)
        {
            return Enum.GetName(enumeration.GetType(), enumeration);
        }

        /// <summary>
        /// catch for hasQualification property (0 = NON QUALIFIED PROCESSOR, 1 = QUALIFIED PROCESOR)
        /// </summary>
        public bool HasQualification
        {
            get
            {
                return SavePropertyValue(AppUser.Const.PropertyHasQualification) == "1";
            }
        }
        #endregion

        /// <summary>
        /// Returns the user Favorites
        /// </summary>
        public Favorites Favorites
        {
            // Created on first access for this user and kept until OverrideLogonName discards it.
            get
            {
                if (this._favorites == null)
                {
                    this._favorites = new Favorites(this);
                }

                return this._favorites;
            }
        }

        /// <summary>
        /// # Returns a case insensitive string comparer, with the user's country/region
        /// </summary>
        public StringComparer CaseInsensitiveStringComparer
        {
            // Created on first use from the culture current at that moment and reused afterwards.
            get
            {
                if (this._caseInsensitiveStringComparer == null)
                {
                    this._caseInsensitiveStringComparer = StringComparer.Create(this.CultureInfo, true);
                }

                return this._caseInsensitiveStringComparer;
            }
        }

        /// <summary>
        /// # Returns a case sensitive string comparer, with the user's country/region
        /// </summary>
        public StringComparer CaseSensitiveStringComparer
        {
            // Created on first use from the culture current at that moment and reused afterwards.
            get
            {
                if (this._caseSensitiveStringComparer == null)
                {
                    this._caseSensitiveStringComparer = StringComparer.Create(this.CultureInfo, false);
                }

                return this._caseSensitiveStringComparer;
            }
        }

        /// <summary>
        /// Numbered from 0, so resign has the value 2 that IsResigned compares with the userStatus
        /// column.
        /// </summary>
        public enum UserStatus
        {
            unknown,
            active,
            resign,
            absent,
            resetting
        }
    }
}
