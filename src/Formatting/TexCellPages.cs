/*
 * Defines a string-to-string dictionary type that adds only an empty parameterless constructor.
 */
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;
using System.Drawing.Imaging;

namespace Formatting
{
    internal class StringDictionary2 : Dictionary<string, string>
    {
        public StringDictionary2()
        {
        }
    }
}
