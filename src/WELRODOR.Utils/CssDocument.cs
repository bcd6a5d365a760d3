/*
 * Parses one or more CSS files line by line into a dictionary of CssClass objects keyed by
 * selector text, without a full CSS grammar. ParseFile feeds each trimmed line to ParseText, which
 * recursively peels off imports, comments and braces. Its state lives in the _comment and
 * _classBody flags and the _currentClass list, which carry across lines and across files.
 * Selectors seen outside a body are collected, and declarations inside the body are added to every
 * collected class. The closing brace merges them into _classes through AddCssClass, where a later
 * file's values overwrite earlier ones for the same selector.
 */
namespace WELRODOR.Utils {
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using log4net;

	/// <summary>
	/// Summary description for CssDocument.
	/// </summary>
    [ComVisible(true)]
    public class CssDocument 
    {
		private string _filename;

        private new Dictionary<string, CssClass> _classes = new Dictionary<string, CssClass>();

        private bool _comment = false;
        private bool _classBody = false;

        private static ILog log = LogManager.GetLogger(typeof(CssDocument));

        private string IMPORT_KEYWORD = "@import url";
        private string COMMENT_KEYWORD_START = "/*";
        private string COMMENT_KEYWORD_END = "*/";

        /// <summary>
        /// Holds the selectors waiting for their body; it is null after each closing brace until
        /// the next selector creates a new list.
        /// </summary>
        private List<CssClass> _currentClass = new List<CssClass>();

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="fileNames"></param>
        public CssDocument(string customFile, params string[] fileNames)
        {
            // Base files are parsed in order and customFile last, so its declarations overwrite
            // same-named attributes from the base files.
            foreach (string fileName in fileNames)
            {
                log.DebugFormat("Loading file '{0}'", fileName);
                _filename = fileName;
                ParseFile(fileName, false);
            }
            log.DebugFormat("Loading file '{0}'", customFile);
            _filename = customFile;
            ParseFile(customFile, false);
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="fileName"></param>
        public CssDocument(string fileName)
        {
            _filename = fileName;
            ParseFile(_filename, false);
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="fileName"></param>
        public CssDocument(string fileName, bool ignoreImport)
        {
            _filename = fileName;
            ParseFile(_filename, ignoreImport);
        }

        /// <summary>
        /// get CssClass reference
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public CssClass this[string name]
        {
            get
            {
                // Tries the exact key first, then the name with a leading dot. If neither exists
                // it returns a fresh empty CssClass that is not stored, so callers never get null.
                if (_classes.ContainsKey(name))
                {
                    return _classes[name];
                }
                // if css class from current doc does not exist, try referenced css class
                else if (_classes.ContainsKey("." + name))
                {
                    return _classes["." + name];
                }
                else
                {
                    return new CssClass(name);
                }
            }
        }

        /// <summary>
        /// Gets the filename of this CssDocument
        /// </summary>
        public string Filename
        {
            get
            {
                return _filename;
            }
        }

        /// <summary>
        /// Gets the CssClasses in this CssDocument
        /// </summary>
        public Dictionary<string, CssClass> CssClasses
        {
            get
            {
                return _classes;
            }
        }

        private void ParseFile(string fileName, bool ignoreImport)
        {
            // Any exception while reading or parsing silently ends this file; classes already
            // merged stay in _classes, and the parser flags keep whatever values they had.
            try
            {
                // A missing file is skipped; null or empty names are skipped without logging a
                // warning.
                if (!File.Exists(fileName))
                {
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        log.WarnFormat("Could not find file '{0}'", fileName);
                    }
                    return;
                }

                Stream fileStream = null;
                TextReader reader = null;

                try
                {
                    // FileShare.Read lets other readers open the file while it is being parsed.
                    fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    reader = new StreamReader(fileStream);

                    string line = reader.ReadLine();

                    while (line != null)
                    {
                        ParseText(line.Trim(), fileName, ignoreImport);
                        line = reader.ReadLine();
                    }
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Each branch handles the first construct it finds and calls itself on the leftover text,
        /// so one line can hold several selectors, bodies and comments.
        /// </summary>
        private void ParseText(string text, string fileName, bool ignoreImport)
        {
            if (text == string.Empty)
            {
                return;
            }

            if (text.Contains(IMPORT_KEYWORD))
            {

                if (ignoreImport)
                {
                    return;
                }

                // For @import url("base.css"); the text between the keyword and the first ';' is
                // ("base.css"), which is trimmed to base.css and combined with the directory of
                // _filename. A line with no ';' makes Substring throw, which ends parsing of the
                // current file.
                int importBeginsAt = text.IndexOf(IMPORT_KEYWORD) + IMPORT_KEYWORD.Length;
                string importFileName = text.Substring(importBeginsAt, text.IndexOf(";") - importBeginsAt);

                importFileName = importFileName.Trim(' ');
                importFileName = importFileName.TrimStart('(');
                importFileName = importFileName.TrimEnd(')');
                importFileName = importFileName.Trim('"');
				importFileName = importFileName.Replace('/', '\\');
                importFileName = Path.Combine(Path.GetDirectoryName(_filename), importFileName);

                // The imported file is parsed completely, into the same _classes and with the same
                // state, before the rest of this line is handled.
                ParseFile(importFileName, ignoreImport);

                ParseText(text.Remove(0, text.IndexOf(";") + 1).Trim(), fileName, ignoreImport);
                return;
            }

            if (text.Contains(COMMENT_KEYWORD_START))
            {
                int commentBeginsAt = text.IndexOf(COMMENT_KEYWORD_START);
                if (text.Contains(COMMENT_KEYWORD_END) &&
                    commentBeginsAt < text.IndexOf(COMMENT_KEYWORD_END))
                {
                    ParseText(text.Remove(commentBeginsAt, text.IndexOf(COMMENT_KEYWORD_END) - commentBeginsAt + COMMENT_KEYWORD_END.Length).Trim(), fileName, ignoreImport);
                    return;
                }
                _comment = true;
                ParseText(text.Remove(commentBeginsAt).Trim(), fileName, ignoreImport);
                return;
            }

            if (text.Contains(COMMENT_KEYWORD_END))
            {
                _comment = false;
                ParseText(text.Remove(0, text.IndexOf(COMMENT_KEYWORD_END) + COMMENT_KEYWORD_END.Length).Trim(), fileName, ignoreImport);
                return;
            }
            else if (_comment)
            {
                return;
            }

            if (text.Contains("{"))
            {
                // The part before { is parsed first, while _classBody is still false, so it is
                // read as selectors. Only then is the flag set and the remainder read as
                // declarations, as in .a, .b { color: red; }.
                ParseText(text.Remove(text.IndexOf("{")).Trim(), fileName, ignoreImport);
                _classBody = true;
                ParseText(text.Remove(0, text.IndexOf("{") + 1).Trim(), fileName, ignoreImport);
                return;
            }
            else if (text.Contains("}"))
            {
                // Declarations before } are applied while still inside the body. Then each
                // collected class is merged and the list dropped, and any text after } may start
                // the next selector.
                ParseText(text.Remove(text.IndexOf("}")).Trim(), fileName, ignoreImport);
                _classBody = false;
                if (_currentClass != null)
                {
                    foreach (CssClass cssClass in _currentClass)
                    {
                        AddCssClass(cssClass, fileName);
                    }
                }
                _currentClass = null;
                ParseText(text.Remove(0, text.IndexOf("}") + 1).Trim(), fileName, ignoreImport);
                return;
            }
            else if (_classBody && _currentClass != null)
            {
                // Each ';'-separated item is split on its first ':' only, so a value that itself
                // contains ':' stays whole. The name and value go to every pending class, with
                // this file recorded as the source.
                foreach (string item in text.Split(';'))
                {
                    string[] attr = item.Trim().Split(new char[] { ':' }, 2);
                    if (attr.Length >= 2)
                    {
                        foreach (CssClass cssClass in _currentClass)
                        {
                            cssClass.AddAttribute(attr[0], attr[1], fileName);
                        }
                    }
                }
                return;
            }

            // Selectors are split on commas and spaces, so .a .b registers .a and .b as separate
            // classes, and the empty pieces produced by ", " are dropped; td, tr, th and a are
            // never registered.
            string[] classes = text.Split(',', ' ');

            if (classes.Length > 0)
            {
                foreach (string className in classes)
                {
                    if (!(className.Trim().ToLower() == "td" ||
                        className.Trim().ToLower() == "tr" ||
                        className.Trim().ToLower() == "th" ||
                        className.Trim().ToLower() == "a" ||
                        className.Trim() == string.Empty))
                    {
                        if (_currentClass == null)
                        {
                            _currentClass = new List<CssClass>();
                        }
                        _currentClass.Add(new CssClass(className));
                    }
                }
            }
        }

        /// <summary>
        /// An existing class absorbs the new attributes, with later values overwriting earlier ones
        /// and the source recorded for url values; a new name stores this instance itself.
        /// </summary>
        private void AddCssClass(CssClass cssClass, string source)
        {
            log.DebugFormat("Found cssClass: {0}", cssClass.Name);
            if (_classes.ContainsKey(cssClass.Name))
            {
                foreach (string attribute in cssClass.Attributes.Keys)
                {
                    _classes[cssClass.Name].AddAttribute(attribute, cssClass[attribute], source);
                }
            }
            else
            {
                _classes.Add(cssClass.Name, cssClass);
            }
        }

        /// <summary>
        /// Returns the background image defined for the given CSS class
        /// </summary>
        /// <param name="cssClass">The CSS class.</param>
        /// <returns>image url</returns>
		public string ImageUrlFromCSS(string cssClass)
		{
            // The indexer never returns null, and CssClass returns "" for a missing attribute, so
            // an unknown class yields "". For url(img/a.png) the result is img/a.png, with the
            // whole value lowercased.
            CssClass cl = this[cssClass];

            if (cl != null)
            {
                // background image property is link url("...")
                return cl["background-image"].ToLower().Replace("url", "").Trim().TrimStart('(').TrimEnd(')');
            }
            return "";
		}
	}
}
