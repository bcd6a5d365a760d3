/*
 * Checks on first use of the class that the database matches this assembly's version and, when it
 * does, copies the session timeout and page-view retention days from the web configuration into
 * the database configuration. ReCheck refetches the version and repeats the check and copy; the
 * static properties pass Database's state through.
 */
using log4net;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Veldabex.ConfigurationSections;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects {
  [ComVisible(true)]
  public class CheckDatabase {
    private static readonly ILog log = LogManager.GetLogger(typeof(CheckDatabase));

    static string[] compatibleDBVersions = { Assembly.GetExecutingAssembly().GetName().Version.ToString() };

    static CheckDatabase() {
      // Without a database nothing is checked or copied; ReCheck has no such guard.
      if (!Database.DBPresent)
        return;

      if (Database.Check(compatibleDBVersions)) {
        DuplicateWebConfigData();
      }
    }

    public static void ReCheck() {
      Database.FetchDatabaseVersion();
      if (Database.Check(compatibleDBVersions)) {
        DuplicateWebConfigData();
      }
    }

    public static bool   DBOk                      { get { return Database.DBOk; } }
    public static string FailureReason             { get { return Database.FailureReason; } }
    public static string DBVersion                 { get { return Database.DBVersion; } }
    public static bool   DBPresent                 { get { return Database.DBPresent; } }

    #region Private methods

    /// <summary>
    /// Copies some webconfig data into DB configuration
    /// This needs to be done as long as some detail configuration is contained in web.config 
    /// </summary>
    private static void DuplicateWebConfigData() {

      // Nothing is copied when the technical section is missing; both values are stored as decimal
      // text, e.g. a timeout of 20 becomes "20".
      if (VeldabexConfiguration.Technical != null) {
        int timeout = VeldabexConfiguration.Technical.SessionTimeout.Integer;
        string timeKeep = timeout.ToString();
        BOConfiguration.Instance.SetConfiguration("SessionTimeout", timeKeep);

        timeout = VeldabexConfiguration.Technical.PageViewsKeepDays.Integer;
        timeKeep = timeout.ToString();
        BOConfiguration.Instance.SetConfiguration("PageViewsKeepDays", timeKeep);
      }
    }
    #endregion
  }
}
