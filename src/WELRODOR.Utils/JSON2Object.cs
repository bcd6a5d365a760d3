/*
 * Turns a flat JSON object into a string-to-string dictionary using Json.NET, with isValid telling
 * whether any input was parsed.
 */
namespace WELRODOR.Utils
{
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    [ComVisible(true)]
    public class JSON2Object {
        public JSON2Object(StreamReader input) : this(input.ReadToEnd()) { }
            
        private bool _dataSerialized;
        private Dictionary<string, string> _value = new Dictionary<string, string>();

        
        
        public JSON2Object(string input) {
            // Null or empty input leaves the dictionary empty and isValid false, while malformed
            // or non-object JSON throws from JObject.Parse.
            if (!string.IsNullOrEmpty(input)) {
                _value = JObject.Parse(input).ToObject<Dictionary<string, string>>();
                _dataSerialized = true;
            }
        }

        public bool isValid {
            get { return _dataSerialized; }
        }

        public Dictionary<string, string> Object {
            get { return _value; }
        }
    }
}
