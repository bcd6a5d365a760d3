/*
 * Configuration elements that read their attributes as strings. ValueElement parses its value
 * again as int or bool on each read, and Default swaps in a new element carrying a fallback when
 * the value is empty.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;

namespace Veldabex.ConfigurationSections.Elements
{
    /// <summary>an element &lt;name value="..."/&gt;</summary>
    [ComVisible(true)]
    public class ValueElement : ConfigurationElement
    {
        [ConfigurationProperty("value")]
        public string String
        {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }

        public int Integer
        {
            // Empty or missing gives 0; otherwise "12" gives 12 and a value like "abc" throws a
            // FormatException.
            get { return string.IsNullOrEmpty(String) ? 0 : int.Parse(String); }
        }

        public bool Boolean
        {
            // Empty gives false; bool.Parse accepts "true" or "false" in any case and throws on
            // values like "1".
            get { return !string.IsNullOrEmpty(String) && bool.Parse(String); }
        }

        internal static ValueElement Default(ValueElement element, string defaultValue)
        {
            if (string.IsNullOrEmpty(element.String))
            {
                // The replacement exists only in memory and is not part of the configuration; the
                // element passed in must not be null.
                return new ValueElement { String = defaultValue };
            }
            return element;
        }
    }

    /// <summary>an element &lt;name filePath="..." webFolder="..."/&gt;</summary>
    [ComVisible(true)]
    public class PathElement : ConfigurationElement
    {
        [ConfigurationProperty("filePath")]
        public string FilePath { get { return (string)this["filePath"]; } }

        [ConfigurationProperty("webFolder")]
        public string WebFolder { get { return (string)this["webFolder"]; } }
    }
}
