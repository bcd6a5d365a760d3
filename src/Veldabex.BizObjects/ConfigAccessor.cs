using System;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The application's settings (appSettings of the program's configuration) and its base paths.
    /// </summary>
    [ComVisible(true)]
    public static class ConfigAccessor
    {
        /// <summary>key prefix of the first letters of logon names (UserFirstLetters0, ...) mapped to a mandator</summary>
        public const string UserFirstLetters = "UserFirstLetters";
        /// <summary>key prefix of the mandator name for UserFirstLetters with the same index</summary>
        public const string UserOrganisationname = "UserOrganisationname";

        public static string GetValue(string key, string defaultValue = null)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        /// <summary>folder of the application (UNC for the web farm), ends with a separator</summary>
        public static string AppBasePathUNC => PathSetting("AppBasePathUNC", AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>folder of the web application, ends with a separator</summary>
        public static string WebAppBasepath => PathSetting("WebAppBasepath", AppBasePathUNC);

        /// <summary>folder of the mandators' configuration folders, ends with a separator</summary>
        public static string ConfigurationBasePath => PathSetting("ConfigurationBasePath", Path.Combine(AppBasePathUNC, "Configuration"));

        private static string PathSetting(string key, string defaultPath)
        {
            string path = GetValue(key, defaultPath);
            return path.EndsWith("\\") || path.EndsWith("/") ? path : path + Path.DirectorySeparatorChar;
        }
    }
}
