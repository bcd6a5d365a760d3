using System.Runtime.InteropServices;

namespace Veldabex.Core.Constants.Database
{
    /// <summary>names of the database tables the business objects address directly</summary>
    [ComVisible(true)]
    public static class TableConstants
    {
        /// <summary>
        /// These must match the database table names exactly. Renaming one here alone breaks the
        /// queries that use it.
        /// </summary>
        public const string ExternalItems = "tblExternalItems";
        public const string Modules = "tblModules";
        public const string ModuleItems = "tblModuleItems";
        public const string Objects = "tblObjects";
    }
}
