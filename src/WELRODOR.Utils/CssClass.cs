namespace WELRODOR.Utils {

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.InteropServices;

	/// <summary>
	/// Summary description for CssClass.
	/// </summary>
    [ComVisible(true)]
    public class CssClass 
    {
        private new string _name;

        public string Name
        {
            get { return _name; }
        }

        public Dictionary<string, string> Attributes
        {
            get { return _attributes; }
        }

        private new Dictionary<string, string> _attributes = new Dictionary<string, string>();
        private new Dictionary<string, string> _attributesSource = new Dictionary<string, string>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name.</param>
        public CssClass(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Adds an attribute
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        /// <param name="source">The source.</param>
        public void AddAttribute(string name, string value, string source)
        {
			if (Attributes.ContainsKey(name))
			{
                Attributes[name] = value;
			}
			else
			{
                Attributes.Add(name, value);
			}

            // Trimming and lowercasing only affect the url( test; the stored value keeps its
            // original form.
            value = value.Trim().ToLower();

            if (value.ToLower().StartsWith("url(") && value.EndsWith(")"))
            {
                _attributesSource[name] = source;
            }
		}

        /// <summary>
        /// Gets the value of the specified attribute
        /// </summary>
        /// <param name="name">The name of the attribute.</param>
        /// <returns>The value of the attribute.</returns>
        public string this[string name]
        {
            // An unknown name gives an empty string instead of KeyNotFoundException.
            get
            {
                if (Attributes.ContainsKey(name))
                {
                    return Attributes[name];
                }

                return "";
            }
        }

        /// <summary>
        /// Helper function to get the url for a image style
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="physicalServerRoot">The physical server root.</param>
        /// <returns>url for given image style</returns>
        public string UrlFromCSS(string name, string physicalServerRoot)
        {
            // Unknown names give this marker text, not null or an empty string.
            if (!Attributes.ContainsKey(name))
            {
                return "<not defined>";
            }

            string url = Attributes[name].Trim();

            if (url.ToLower().StartsWith("url(") && url.EndsWith(")"))
            {
                // Strips the wrapper: "url(img/a.png)" is 14 characters, Substring(4, 9) gives
                // "img/a.png". Quotes inside the parentheses are kept.
                url = url.Substring(4, url.Length - 5);
            }

            string source = string.Empty;
            
            // Turns the source file into an app-relative folder. With source
            // "C:\site\css\main.css" and root "C:\site" the result is "~/css/", giving
            // "~/css/img/a.png". The root prefix is matched case-insensitively.
            if (_attributesSource.ContainsKey(name))
            {
                source = _attributesSource[name];
                int index = source.LastIndexOf("\\");
                if (index >= 0)
                {
                    source = source.Substring(0, index + 1);
                }
            
                if (source.ToLower().StartsWith(physicalServerRoot.ToLower()))
                {
                    source = "~" + source.Substring(physicalServerRoot.Length).Replace('\\', '/');
                }

                if (!source.EndsWith("/"))
                {
                    source += "/";
                }
            }

            return source + url;
        }

        /// <summary>
        /// Helper function to get the colorvalue for a style
        /// </summary>
        /// <param name="value">Param to get a color from.</param>
        /// <returns>Color of given css color value</returns>
        public static Color ColorFromCSS(string value)
        {
        	if (value == null)
        	{
        		return Color.Empty;
       		}

        	value = value.Trim();
        	if (value.Equals(string.Empty))
        	{
        		return Color.Empty;
           	}

          	Color foreColor;
        	// Only the six-digit "#rrggbb" form is parsed here: "#FF8000" gives 255,128,0. "#fff"
        	// goes to FromName instead.
        	if (value[0] == '#' && value.Length == 7) 
        	{
        		try 
        		{
					int red = Int32.Parse(value.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
					int green = Int32.Parse(value.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
					int blue = Int32.Parse(value.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
					foreColor = Color.FromArgb(red, green, blue);
        		}
        		catch 
        		{
        			// Invalid hex digits give Color.Empty rather than an exception.
        			foreColor = Color.Empty;
        		}
        	}
        	else 
        	{
        		return Color.FromName(value);
        	}
        	return foreColor;
      	}

        /// <summary>
        /// Returns a <see cref="T:System.String"></see> that represents the current <see cref="T:System.Object"></see>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"></see> that represents the current <see cref="T:System.Object"></see>.
        /// </returns>
        public override string ToString()
        {
            string attr = string.Empty;

            foreach (string item in Attributes.Keys)
            {
                // For name "h1" with color red this builds "h1 { color : red; }".
                attr += string.Format(" {0} : {1}; ", item, Attributes[item]);
            }

            return string.Format("{0} {{{1}}}", Name, attr);
        }
	}
}
