using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.BizObjects.Resources;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A mandator (tenant): its row of tblMandators and its settings and texts, read from its configuration folder
    /// (ConfigAccessor.ConfigurationBasePath + name: Settings.config, Resources.&lt;languageId&gt;.config).
    /// The mandator with the empty id is the default mandator of the configuration (appSetting DefaultMandator).
    /// </summary>
    [ComVisible(true)]
    public class Mandator
    {
        private readonly Dictionary<string, string> _settings;
        private IResourceBundles _resourceBundles;
        private RoleFunctionGrid _roleFunctionGrid;
        private VeldabexSettings _veldabexSettings;
        private MenuManager _menuManager;
        private ExchangeManager _exchangeManager;

        /// <summary>the empty default mandator</summary>
        public Mandator()
        {
            Id = Guid.Empty;
            Name = DefaultMandator;
            _settings = ReadSettingsFile(Path.Combine(ConfigurationFolder, "Settings.config"));
        }

        public Mandator(Guid id)
        {
            Id = id;
            DataRow row = BOMandator.MandantInfo(id);
            if (row == null)
            {
                throw new ArgumentException(string.Format("mandator '{0}' does not exist", id));
            }
            Name = row["name"].ToString();
            Host = row.Table.Columns.Contains("host") ? row["host"] as string : null;
            _settings = ReadSettingsFile(Path.Combine(ConfigurationFolder, "Settings.config"));
        }

        public Guid Id { get; }
        public string Name { get; }
        public string Host { get; }
        public bool IsDefault => Id == Guid.Empty;

        /// <summary>the default mandator of the configuration</summary>
        public Mandator Default => BOMandator.DefaultMandator;

        /// <summary>name of the default mandator of the configuration</summary>
        public string DefaultMandator => ConfigAccessor.GetValue("DefaultMandator", "default");

        private string ConfigurationFolder => Path.Combine(ConfigAccessor.ConfigurationBasePath, Name);

        #region settings

        /// <returns>the mandator's setting, null when it has none</returns>
        public string GetSetting(string key)
        {
            string value;
            return key != null && _settings.TryGetValue(key, out value) ? value : null;
        }

        public VeldabexSettings VeldabexSettings => _veldabexSettings ?? (_veldabexSettings = new VeldabexSettings(GetSetting));

        public int DefaultLanguageId => CommonHelper.GetInt(GetSetting("DefaultLanguageId")) ?? (ResourceBundles.UserLanguages.Length > 0 ? ResourceBundles.UserLanguages[0] : 1031);
        public int FallbackLanguage => CommonHelper.GetInt(GetSetting("FallbackLanguage")) ?? DefaultLanguageId;
        public int? AdminToolLanguage => CommonHelper.GetInt(GetSetting("AdminToolLanguage"));
        public int TasContentDefaultLanguageId => CommonHelper.GetInt(GetSetting("TasContentDefaultLanguageId")) ?? DefaultLanguageId;
        public bool TasContentMultilingual => CommonHelper.GetBool(GetSetting("TasContentMultilingual"), false);
        public bool TasDefaultQuestionLocked => CommonHelper.GetBool(GetSetting("TasDefaultQuestionLocked"), false);
        public bool AllQuestionManagementRightsByDefault => CommonHelper.GetBool(GetSetting("AllQuestionManagementRightsByDefault"), false);
        public bool TasOnly => CommonHelper.GetBool(GetSetting("TasOnly"), false);
        public bool NoTas => CommonHelper.GetBool(GetSetting("NoTas"), false);
        public int MaximumPollExecutions => CommonHelper.GetInt(GetSetting("MaximumPollExecutions")) ?? int.MaxValue;
        public bool TestsystemTestergebnisLinkFalscheAntworten => CommonHelper.GetBool(GetSetting("TestsystemTestergebnisLinkFalscheAntworten"), false);
        public string BaseExternalUrl => GetSetting("BaseExternalUrl");
        public string BaseVeldabexUrl => GetSetting("BaseVeldabexUrl");
        public string ProtocolAfterLogin => GetSetting("ProtocolAfterLogin");
        public bool IgnoreLinkHost => CommonHelper.GetBool(GetSetting("IgnoreLinkHost"), false);
        public string LogoutRedirectLink => GetSetting("LogoutRedirectLink");
        public int PlattformManagerSecurityId => CommonHelper.GetInt(GetSetting("PlattformManagerSecurityId")) ?? 100;
        /// <summary>question numbers kept free (setting ReservedRanges, "from-to;from-to")</summary>
        public List<IntRange> ReservedRanges
        {
            get
            {
                List<IntRange> ranges = new List<IntRange>();
                foreach (string range in (GetSetting("ReservedRanges") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] bounds = range.Split('-');
                    ranges.Add(new IntRange(bounds[0].Trim(), bounds[bounds.Length - 1].Trim()));
                }
                return ranges;
            }
        }
        public int PasswordMinimumLength => CommonHelper.GetInt(GetSetting("PasswordMinimumLength")) ?? 0;
        public string PasswordRequiredChars => GetSetting("PasswordRequiredChars") ?? "";
        public int PasswordExpiryDays => CommonHelper.GetInt(GetSetting("PasswordExpiryDays")) ?? 0;
        public bool TrainingsMultiMandator => CommonHelper.GetBool(GetSetting("TrainingsMultiMandator"), false);
        public bool FeatureCreditPoints => CommonHelper.GetBool(GetSetting("FeatureCreditPoints"), false);
        public ExchangeManager ExchangeManager => _exchangeManager ?? (_exchangeManager = new ExchangeManager(_settings));

        /// <summary>the item types the mandator offers (setting AvailableItemTypes, names as "Test;Document"); when it has none all
        /// but All and UnknownScorable (the items the exchangers create)</summary>
        public IEnumerable<ItemType> AvailableItemTypes => ItemTypes(GetSetting("AvailableItemTypes"));

        /// <summary>the item types external items of the mandator may be of (setting AvailableExternalItemTypes); all when it has none</summary>
        public IEnumerable<ItemType> AvailableExternalItemTypes => ItemTypes(GetSetting("AvailableExternalItemTypes"));

        private static IEnumerable<ItemType> ItemTypes(string setting)
        {
            if (string.IsNullOrWhiteSpace(setting))
            {
                return ((ItemType[])Enum.GetValues(typeof(ItemType))).Where(t => t != ItemType.All && t != ItemType.UnknownScorable);
            }
            var itemTypes = new List<ItemType>();
            foreach (string name in setting.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ItemType itemType;
                if (Enum.TryParse(name.Trim(), true, out itemType))
                {
                    itemTypes.Add(itemType);
                }
            }
            return itemTypes;
        }
        public bool ExcludePassedTests => CommonHelper.GetBool(GetSetting("ExcludePassedTests"), false);
        public bool RemoveTimeFromDatesInEducationHistory => CommonHelper.GetBool(GetSetting("RemoveTimeFromDatesInEducationHistory"), false);
        public int DeleteStatusPhysicalAfterDays => CommonHelper.GetInt(GetSetting("DeleteStatusPhysicalAfterDays")) ?? 0;
        public int LearnerDesktopRemindAppointmentBefore => CommonHelper.GetInt(GetSetting("LearnerDesktopRemindAppointmentBefore")) ?? 1;
        public int AdminToolEducationCardMode => CommonHelper.GetInt(GetSetting("AdminToolEducationCardMode")) ?? 0;
        public bool AutomaticallyCreateUnknownUsers => CommonHelper.GetBool(GetSetting("AutomaticallyCreateUnknownUsers"), false);
        public bool SelectMandatorFromDomain => CommonHelper.GetBool(GetSetting("SelectMandatorFromDomain"), false);
        public bool MobileAppAccessAllowed => CommonHelper.GetBool(GetSetting("MobileAppAccessAllowed"), false);

        /// <summary>the user the mandator's scripts and jobs run as (setting ScriptUser, a logon name)</summary>
        public AppUser ScriptUser => AppUser.Get(GetSetting("ScriptUser") ?? "script", Id, "Script");

        /// <summary>the menu entries of the mandator (settings Menu.&lt;id&gt;.Room)</summary>
        public MenuManager MenuManager => _menuManager ?? (_menuManager = new MenuManager(GetSetting));

        /// <summary>a room is excluded for the roles of its setting Room.&lt;codekey&gt;.ExcludedRoles (security ids, e.g. "90;100-102")</summary>
        public bool RoomIsExcluded(string codekey, int securityId)
        {
            return CommonHelper.GetSettingIntList("Room." + codekey + ".ExcludedRoles", new List<int>(), GetSetting).Contains(securityId);
        }

        public Guid DefaultOrganisationUnit => CommonHelper.GetGuidNullable(GetSetting("DefaultOrganisationUnit")) ?? Guid.Empty;

        /// <summary>a learning type of the mandator: its reference id and the key exports and imports name it by</summary>
        public class LearningType
        {
            public int? ReferenceId { get; set; }
            public string ExportKey { get; set; }
        }

        /// <summary>the learning types by name, from the settings LearningType.&lt;name&gt;.ReferenceId and .ExportKey</summary>
        public Dictionary<string, LearningType> LearningTypeMapping
        {
            get
            {
                var mapping = new Dictionary<string, LearningType>();
                foreach (string key in _settings.Keys)
                {
                    string[] parts = key.Split('.');
                    if (parts.Length == 3 && parts[0] == "LearningType" && !mapping.ContainsKey(parts[1]))
                    {
                        string prefix = "LearningType." + parts[1] + ".";
                        mapping[parts[1]] = new LearningType { ReferenceId = CommonHelper.GetInt(GetSetting(prefix + "ReferenceId")), ExportKey = GetSetting(prefix + "ExportKey") ?? parts[1] };
                    }
                }
                return mapping;
            }
        }

        /// <summary>the learning contents by their value, from the settings LearningContent.&lt;content&gt; = value</summary>
        public Dictionary<string, string> ReverseLearningContentMapping
        {
            get
            {
                var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> setting in _settings)
                {
                    if (setting.Key.StartsWith("LearningContent.", StringComparison.OrdinalIgnoreCase))
                    {
                        mapping[setting.Value] = setting.Key.Substring("LearningContent.".Length);
                    }
                }
                return mapping;
            }
        }

        /// <summary>a function is active unless the setting Function.&lt;name&gt;.Active says false</summary>
        public bool IsFunctionActiveForMandator(Function function)
        {
            return CommonHelper.GetBool(GetSetting("Function." + function + ".Active"), true);
        }

        /// <summary>reads the &lt;add key="..." value="..."/&gt; entries of a configuration file; none when it is missing</summary>
        internal static Dictionary<string, string> ReadSettingsFile(string fileName)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(fileName))
            {
                return settings;
            }
            var document = new XmlDocument();
            document.Load(fileName);
            foreach (XmlElement add in document.GetElementsByTagName("add"))
            {
                settings[add.GetAttribute("key")] = add.GetAttribute("value");
            }
            return settings;
        }

        #endregion

        #region texts

        public IResourceBundles ResourceBundles => _resourceBundles ?? (_resourceBundles = new ResourceBundles(ConfigurationFolder));

        public bool HasLanguage(int languageId) => ResourceBundles.HasLanguage(languageId);

        /// <returns>the text of the key in the language, else in the default language, else the key itself</returns>
        public string ResourceString(int languageId, string key)
        {
            return ResourceBundles.GetString(languageId, key) ?? ResourceBundles.GetString(DefaultLanguageId, key) ?? key;
        }

        /// <returns>the text of the key in the mandator's default language</returns>
        public string ResourceString(string key)
        {
            return ResourceString(DefaultLanguageId, key);
        }

        /// <returns>the text of the key followed by the label separator of the language (LabelSeparatorChar, else ':')</returns>
        public string ResourceStringWithSeparator(int languageId, string key)
        {
            string separator = ResourceBundles.GetString(languageId, "LabelSeparatorChar");
            return ResourceString(languageId, key) + (string.IsNullOrEmpty(separator) ? ":" : separator);
        }

        #endregion

        #region rights

        /// <summary>the rights of the roles on the functions (sp_GetRoleFunctionGrid)</summary>
        public RoleFunctionGrid RoleFunctionGrid
        {
            get
            {
                if (_roleFunctionGrid == null)
                {
                    DbAccess dbAccess = new DbAccess();
                    try
                    {
                        DataSet dataSet;
                        int retCode = dbAccess.GetDataSetRows(out dataSet, "sp_GetRoleFunctionGrid", new List<SqlParameter> { new SqlParameter("@mandator_id", Id) });
                        if (retCode != 0)
                            throw new DatabaseException("sp_GetRoleFunctionGrid", retCode);
                        _roleFunctionGrid = new RoleFunctionGrid(dataSet);
                    }
                    finally
                    {
                        dbAccess.CloseConnection();
                    }
                }
                return _roleFunctionGrid;
            }
        }

        #endregion
    }
}
