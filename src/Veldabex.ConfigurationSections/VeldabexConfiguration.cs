/*
 * Reads the <veldabex> section of the application configuration and exposes its four child
 * elements as static properties, so callers can write
 * VeldabexConfiguration.Technical.SessionTimeout without handling the section object. Each static
 * accessor fetches the section anew through ConfigurationManager and casts the named child. The
 * private attributed properties declare those children to the configuration system, and that
 * declaration is what lets the indexer find them by name. Several leaf getters pass the element
 * they read, together with a fallback text, to ValueElement.Default.
 */
using System.Configuration;
using System.Runtime.InteropServices;
using Veldabex.ConfigurationSections.Elements;

namespace Veldabex.ConfigurationSections
{
    /// <summary>
    /// The section &lt;veldabex&gt; of the application's configuration:
    /// &lt;veldabex&gt;&lt;technical&gt;&lt;sessionTimeout value="20"/&gt;...&lt;/technical&gt;&lt;contentFolders&gt;&lt;library filePath="..." webFolder="..."/&gt;...
    /// </summary>
    [ComVisible(true)]
    public class VeldabexConfiguration : ConfigurationSection
    {
        public const string SectionName = "veldabex";
        public const string ConnectionStringName = "Veldabex";

        private static VeldabexConfiguration Section
        {
            // When the section is not registered, or is registered under another type, the as-cast
            // gives null and an empty instance stands in, so the static accessors still return
            // element objects instead of failing on null.
            get { return ConfigurationManager.GetSection(SectionName) as VeldabexConfiguration ?? new VeldabexConfiguration(); }
        }

        /// <summary>the connection string "Veldabex"; throws when the configuration has none</summary>
        public static string ConnectionString
        {
            // A missing entry makes the collection indexer return null, so reading the property
            // fails with a NullReferenceException rather than a configuration error.
            get { return ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString; }
        }

        public static TechnicalElement Technical { get { return (TechnicalElement)Section["technical"]; } }
        public static ContentFoldersElement ContentFolders { get { return (ContentFoldersElement)Section["contentFolders"]; } }
        public static ImportExportElement ImportExport { get { return (ImportExportElement)Section["importExport"]; } }
        public static ServerEnvironmentElement ServerEnvironment { get { return (ServerEnvironmentElement)Section["serverEnvironment"]; } }

        /// <summary>
        /// Not called in this class; the attribute alone registers the child element, and its name
        /// must match the key used by the static accessor above.
        /// </summary>
        [ConfigurationProperty("technical")]
        private TechnicalElement TechnicalSection { get { return (TechnicalElement)this["technical"]; } }
        [ConfigurationProperty("contentFolders")]
        private ContentFoldersElement ContentFoldersSection { get { return (ContentFoldersElement)this["contentFolders"]; } }
        [ConfigurationProperty("importExport")]
        private ImportExportElement ImportExportSection { get { return (ImportExportElement)this["importExport"]; } }
        [ConfigurationProperty("serverEnvironment")]
        private ServerEnvironmentElement ServerEnvironmentSection { get { return (ServerEnvironmentElement)this["serverEnvironment"]; } }
    }

    [ComVisible(true)]
    public class TechnicalElement : ConfigurationElement
    {
        [ConfigurationProperty("sessionTimeout")]
        public ValueElement SessionTimeout { get { return ValueElement.Default((ValueElement)this["sessionTimeout"], "20"); } }
        [ConfigurationProperty("pageViewsKeepDays")]
        public ValueElement PageViewsKeepDays { get { return ValueElement.Default((ValueElement)this["pageViewsKeepDays"], "90"); } }
    }

    [ComVisible(true)]
    public class ContentFoldersElement : ConfigurationElement
    {
        [ConfigurationProperty("library")]
        public PathElement Library { get { return (PathElement)this["library"]; } }
        [ConfigurationProperty("documents")]
        public PathElement Documents { get { return (PathElement)this["documents"]; } }
        [ConfigurationProperty("themes")]
        public PathElement Themes { get { return (PathElement)this["themes"]; } }
        [ConfigurationProperty("versions")]
        public PathElement Versions { get { return (PathElement)this["versions"]; } }
    }

    [ComVisible(true)]
    public class ImportExportElement : ConfigurationElement
    {
        [ConfigurationProperty("statsExportEncoding")]
        public ValueElement StatsExportEncoding { get { return ValueElement.Default((ValueElement)this["statsExportEncoding"], "utf-8"); } }
        [ConfigurationProperty("statsExportExtension")]
        public ValueElement StatsExportExtension { get { return ValueElement.Default((ValueElement)this["statsExportExtension"], "csv"); } }
    }

    [ComVisible(true)]
    public class ServerEnvironmentElement : ConfigurationElement
    {
        [ConfigurationProperty("dataLayerCache")]
        public ValueElement DataLayerCache { get { return (ValueElement)this["dataLayerCache"]; } }
        [ConfigurationProperty("useSqlSetOptions")]
        public ValueElement UseSqlSetOptions { get { return ValueElement.Default((ValueElement)this["useSqlSetOptions"], "false"); } }
    }
}
