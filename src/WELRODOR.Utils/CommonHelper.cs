using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;


namespace WELRODOR.Utils
{
	[System.Runtime.InteropServices.ComVisible(true)]
	public class CommonHelper
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CommonHelper));

		//key = subtitle for print and export
		public const string SUBTITLE_STRING = "PrintDataTableRenderingSubTitle";
		//key = Boolean string -> if true, all data in the column will be displayed rendered as comma-seperated-list
		public const string DATATABLE_LIST_STRING = "PrintDataTableListRendering";
		/// <summary>
		/// Sentinel values for "no item"; the byte variant is 0 because byte cannot hold -1.
		/// </summary>
		public const string NON_ITEM_VALUE_STRING = "-1";
		public const int NON_ITEM_VALUE_INT = -1;
		public const int ENUM_DEFAULT_INT_ZERO_VALUE = 0;
		public const int MAX_PERCENTAGE_VALUE = 100;
		public const short NON_ITEM_VALUE_SHORT = -1;
		public const byte NON_ITEM_VALUE_BYTE = 0;

		/// <summary>
		/// These lie in the Unicode Private Use Area, so they do not occur in ordinary text and can
		/// separate values safely.
		/// </summary>
		public const char NON_PRINT_SEPARATOR = '\uE000';
		public const char NON_PRINT_SUB_SEPARATOR = '\uE001';


		/// <summary>
		/// Converts a string of format "SOMEKEY;value1,SOMEOTHERKEY;value2,KEY3,value3" to a List of KeyValuePairs
		/// </summary>
		public static List<KeyValuePair<string, string>> GetKeyValuePairsFromString(string keyValuePairsString, char keyValueSpliter, char keyValueDelimiter)
		{
			// ("A;1,B;2,C", ';', ',') gives [(A,1),(B,2)]. Entries without exactly two non-blank
			// parts are dropped silently, and duplicate keys are kept. Null input throws.
			List<string> keyValuePairsLines = new List<string>(keyValuePairsString.Split(keyValueDelimiter));
			List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();

			foreach (string s in keyValuePairsLines)
			{
				if (!string.IsNullOrWhiteSpace(s))
				{
					List<string> keyValues = new List<string>(s.Split(keyValueSpliter));
					if (keyValues.Count == 2 && !string.IsNullOrWhiteSpace(keyValues[0]) && !string.IsNullOrWhiteSpace(keyValues[1]))
					{
						keyValuePairs.Add(new KeyValuePair<string, string>(keyValues[0], keyValues[1]));
					}
				}
			}
			return keyValuePairs;
		}

		/// <summary>
		/// "1-3;6;12" gives [1,2,3,6,12] in input order, duplicates included. Every part must
		/// parse, so an empty string or a trailing ';' throws.
		/// </summary>
		public static List<int> ParseIntList(string list)
		{
			List<string> strList = new List<string>(list.Split(';'));
			List<int> intList = new List<int>();

			foreach (string s in strList)
			{
				// Any '-' marks a range, so a negative number such as "-5" splits into "" and "5"
				// and throws.
				if (s.Contains("-"))
				{
					string[] minMax = s.Split('-');
					if (minMax.Length != 2)
					{
						throw new ApplicationException(string.Format("Cannot parse part '{1}' of value '{0}' to format 1-3;6;12", list, s));
					}
					int min = 0;
					int max = 0;
					try
					{
						min = int.Parse(minMax[0]);
						max = int.Parse(minMax[1]);
						// For min > max the loop adds nothing, and the check below then throws.
						for (int i = min; i <= max; ++i)
						{
							intList.Add(i);
						}
					}
					catch
					{
						throw new ApplicationException(string.Format("Cannot parse part '{1}' of value '{0}' to format 1-3;6;12: one of the numbers could not be parsed", list, s));
					}
					if (min > max)
					{
						throw new ApplicationException(string.Format("Cannot parse part '{1}' of value '{0}' to format 1-3;6;12: first value is greater then second value", list, s));
					}
				}
				else
				{
					try
					{
						intList.Add(int.Parse(s));
					}
					catch (Exception e)
					{
						throw new ApplicationException(string.Format("Cannot parse value '{0}' to format 1-3;6;12", list), e);
					}
				}
			}
			return intList;
		}

		/// <summary>
		/// parses input of string format to target nullable value. 
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="input">parse from</param>
		/// <param name="defaultValue">in case of conversion failure, use this</param>
		/// <returns></returns>
		public static T SafeParseNullable<T>(string input, T defaultValue = default(T))
		{
			if (string.IsNullOrEmpty(input))
				return defaultValue;

			return SafeParseNullableObject(input, defaultValue);
		}

		/// <summary>
		/// parses input of object type to target nullable value 
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="input">parse from</param>
		/// <param name="defaultValue">in case of conversion failure, use this</param>
		/// <returns></returns>
		public static T SafeParseNullableObject<T>(object input, T defaultValue = default(T))
		{
			if (input == null)
				return defaultValue;

			try
			{
				// T is expected to be a Nullable<>. For any other T the conversion throws, is
				// logged and yields defaultValue.
				return (T)Convert.ChangeType(input, Nullable.GetUnderlyingType(typeof(T)));
			}
			catch
			{
				// log that not successful..
				log.WarnFormat("Failed trying to cast '{0}' to type '{1}'", input ?? "<null>", typeof(T).FullName);
			}

			return defaultValue;
		}

		/// <summary>
		/// parses input of object type to target IConvertible value 
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="input">parse from</param>
		/// <param name="defaultValue">in case of conversion failure, use this</param>
		/// <returns></returns>
		public static T SafeParse<T>(object input, T defaultValue = default(T)) where T : IConvertible
		{
			try
			{
				// ChangeType uses the current culture. Null input for a value type fails and gives
				// defaultValue with a warning.
				return (T)Convert.ChangeType(input, typeof(T));
			}
			catch
			{
				// log that not successful..
				log.WarnFormat("Failed trying to cast '{0}' to type '{1}'", (input ?? "<null>"), typeof(T).FullName);
			}

			return defaultValue;
		}

		/// <summary>
		/// Parses enumeration from string by case insensitive search.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static T ParseEnum<T>(object value, bool ignoreCase = true) where T : struct
		{
			if (value == null)
				throw new System.ArgumentNullException("value", string.Format("Value to parse was null when attempting to parse an enumeration of type '{0}'", typeof(T).FullName));

			// Enum.Parse also accepts numeric text, including numbers that no member defines.
			// Unknown names throw ArgumentException.
			return (T)Enum.Parse(typeof(T), value.ToString(), ignoreCase);
		}

		/// <summary>
		/// Parses enumeration from string by case insensitive search. 
		/// If parsing fails or value is null, returns defaultValue
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static T ParseEnum<T>(object value, T defaultValue, bool ignoreCase = true) where T : struct
		{
			T parsedVal = defaultValue;
			if (value != null && TryParseEnum(value, ignoreCase, out parsedVal))
				return parsedVal;
			return defaultValue;
		}

		/// <summary>
		/// Attempts to parse enumeration from string by case insensitive search. 
		/// If parsing fails or value is null it returns false
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <param name="parsedValue"></param>
		/// <returns></returns>
		public static bool TryParseEnum<T>(object value, out T parsedValue) where T : struct
		{
			if (value == null)
			{
				parsedValue = default(T);
				return false;
			}
			// This overload always ignores case.
			return TryParseEnum(value.ToString(), true, out parsedValue);
		}

		/// <summary>
		/// Attempts to parse enumeration from string by case insensitive search. 
		/// If parsing fails or value is null it returns false
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <param name="parsedValue"></param>
		/// <returns></returns>
		public static bool TryParseEnum<T>(object value, bool ignoreCase, out T parsedValue) where T : struct
		{
			if (value == null)
			{
				parsedValue = default(T);
				return false;
			}
			return Enum.TryParse(value.ToString(), ignoreCase, out parsedValue);
		}

		/// <summary>
		/// Parses enumeration by case insensitive search.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <param name="ignoreCase"></param>
		/// <returns></returns>
		public static T ParseEnum<T>(string value, bool ignoreCase = true) where T : struct
		{
			return (T)Enum.Parse(typeof(T), value, ignoreCase);
		}

		/// <summary>
		/// Parses enumeration by case insensitive search.
		/// If parsing fails or value is null, the provided default value is returned
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <param name="defaultValue"></param>
		/// <param name="ignoreCase"></param>
		/// <returns></returns>
		public static T ParseEnum<T>(string value, T defaultValue, bool ignoreCase = true) where T : struct
		{
			T parsedVal = defaultValue;
			if (value != null && TryParseEnum(value, ignoreCase, out parsedVal))
				return parsedVal;
			return defaultValue;
		}

		/// <summary>
		/// reformat a strin to use for file names
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static string CleanFilenameString(string filename)
		{
			// "Bericht 1/2.pdf" gives "Bericht_1-2_pdf". Dots are replaced too, so the extension
			// must be added after cleaning. Only the characters listed are changed.
			return filename
				.Replace("/", "-")
				.Replace(@"\", "-")
				.Replace(":", "-")
				.Replace(".", "_")
				.Replace(" ", "_")
				.Replace("?", "-")
				.Replace("&", "-")
				.Replace(">", "-")
				.Replace("<", "-")
				.Replace("|", "-")
				.Replace("ä", "ae")
				.Replace("ö", "oe")
				.Replace("ü", "ue")
				.Replace("Ä", "Ae")
				.Replace("Ö", "Oe")
				.Replace("Ü", "Ue")
				.Replace("ß", "ss");
		}

		/// <summary>
		/// check whether the given directory is valid or not
		/// </summary>
		/// <param name="dir"></param>
		/// <returns></returns>
		public static bool IsLegalDir(string dir)
		{
			// Separators, dots and several other characters are rejected, so only a single folder
			// name passes: "reports" passes, while "a/b" and "v1.2" fail.
			if (dir == null || dir.Length == 0)
				return false;
			string illegal = "";
			char[] pathinfos = System.IO.Path.GetInvalidPathChars();
			foreach (char info in pathinfos)
			{
				illegal = illegal + info.ToString();
			}
			for (int i = 0; i < dir.Length; i++)
			{
				if (illegal.IndexOf(dir[i]) >= 0)
					return false;
			}
			string pattern = @"[*\\\/?.,;:@&=+\$,]";
			if (System.Text.RegularExpressions.Regex.IsMatch(dir, pattern))
				return false;
			return true;
		}

		/// <summary>
		/// refromate the given version string.
		/// examples: 
		/// "8.0.12.0" -> MaxVersionDigits = 2 -> "8.0"
		/// "8.0.1.1"  -> MaxVersionDigits = 3 -> "8.0.1"
		/// </summary>
		/// <param name="Version"></param>
		/// <param name="MaxVersionDigits"></param>
		/// <returns></returns>
		static string ReformatVersionAsString(string Version, int MaxVersionDigits)
		{
			string Result = string.Empty;
			// A null version or a negative count throws. A count of 0 gives "".
			if (Version != null && MaxVersionDigits >= 0)
			{
				string[] VersionNumbers = Version.Split('.');
				if (VersionNumbers.Length != 0)
				{
					for (int i = 0; i < VersionNumbers.Length; i++)
					{
						if (i <= (MaxVersionDigits - 1))
						{
							if (Result.Equals(string.Empty))
								Result = VersionNumbers[i].ToString();
							else
								Result = Result + "." + VersionNumbers[i].ToString();
						}
						else
						{ break; }
					}

				}
			}
			else
			{ throw new Exception("given version string is empty, or the maximum to used digits are lower 0!"); }
			return Result;
		}

		public static T ReformatVersion<T>(Version Version, int MaxVersionDigits)
		{
			return ReformatVersion<T>(Version.ToString(), MaxVersionDigits);
		}
		public static T ReformatVersion<T>(string Version, int MaxVersionDigits)
		{
			string Result = string.Empty;
			Result = ReformatVersionAsString(Version, MaxVersionDigits);

			if (typeof(T).Equals(typeof(int)))
			{
				Result = Result.Replace(".", "");
			}

			return (T)Convert.ChangeType(Result, typeof(T));
		}

		/// <summary>
		/// serilizes a Name Value Collection into a Json formated string
		/// </summary>
		/// <param name="nvc"></param>
		/// <returns></returns>
		public static string SerializeNameValueCollection(NameValueCollection nvc, params string[] keysToIgnore)
		{
			// Keys with several values are written as JSON arrays.
			var x = Newtonsoft.Json.JsonConvert.SerializeObject(NvcToDictionary(nvc, true, keysToIgnore));
			return x;
		}

		public static string DecimalToStringRegional(decimal value, CultureInfo culture)
		{
			// Whole amounts in the "-" style: 5 gives "5.00", whose last two characters are cut,
			// giving "5.-". This assumes the culture shows two decimal digits.
			if (value % 1 == 0)
			{
				string tmp = value.ToString("N", culture.NumberFormat);
				return tmp.Substring(0, tmp.Length - 2) + "-";
			}
			else
			{
				return value.ToString("N", culture.NumberFormat);
			}
		}

		public static void DisableWebControl(WebControl c, bool disabled)
		{
			// A text box is made read-only rather than disabled, so its text stays readable and is
			// still posted with the form.
			if (c is TextBox)
			{
				((TextBox)c).ReadOnly = disabled;
				if (disabled)
				{
					c.ForeColor = Color.Gray;
					c.Style.Add("background-color", "threedface");
				}
			}
			else
			{
				c.Enabled = !disabled;
			}

			// RadioButton derives from CheckBox and is coloured by this branch.
			if (c is CheckBox)
			{
				if (disabled)
				{
					c.ForeColor = Color.Gray;
				}
				else
				{
					c.ForeColor = Color.Black;
				}
			}
			else if (c is LinkButton)
			{
				if (disabled)
				{
					c.ForeColor = Color.LightGray;
				}
				else
				{
					c.ForeColor = Color.White;
				}
			}
			else if (c is Label)
			{
				if (disabled)
				{
					c.ForeColor = Color.Gray;
				}
				else
				{
					c.ForeColor = Color.Black;
				}
			}
			else if (c is Button)
			{
				if (disabled)
				{
					c.ForeColor = Color.LightGray;
				}
			}
			else if (c is DropDownList)
			{
				if (disabled)
				{
					c.ForeColor = Color.Gray;
				}
			}
		}

		/// <summary>
		/// removes complete xml/html - Tags (like <\html>...</html>) from the given string
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		private static string RemoveHTML(string source)
		{
			// Any exception returns the input unchanged.
			try
			{
				// Remove new lines since they are not visible in HTML
				string result = source.Replace("\r", " ");
				result = result.Replace("\n", " ");

				// Remove tab spaces
				result = result.Replace("\t", string.Empty);

				// Remove multiple white spaces from HTML
				result = HtmlStringTools.FixRepeatingSpaces(result);

				// Remove HEAD tag
				result = HtmlStringTools.RemoveHeadTagElement(result);

				// Remove any JavaScript
				result = HtmlStringTools.RemoveScriptTagElements(result);

				// Remove style tag elements
				result = HtmlStringTools.RemoveStyleTagElements(result);
				
				// Check if there are line breaks (<br>) or paragraph (<p>)
				result = HtmlStringTools.ReplaceTdTagElements(result);
				result = HtmlStringTools.ReplaceBrTagElements(result);
				// Each list item starts on a new line.
				result = Regex.Replace(result, @"<( )*li( )*>", "\r", RegexOptions.IgnoreCase);
				result = HtmlStringTools.ReplaceTrDivTagElements(result);
				result = HtmlStringTools.ReplacePTagElements(result);

				// Remove remaining tags like <a>, links, images, 
				// comments etc - anything that's enclosed inside < >
				result = HtmlStringTools.RemoveAllTagElements(result);

				// replace special characters:
				// (character-sets that are removed are: " ", "", "'", "&", "<", ">", "®", "©", "•", "™")
				result = HtmlStringTools.HtmlDecode(result);

				// After decoding, every "\n" becomes "\r", so the clean-up below only has to
				// handle "\r" as the line end.
				result = result.Replace("\n", "\r");
				// Removes spaces left between line breaks and tabs.
				result = Regex.Replace(result, "(\r)( )+(\r)", "\r\r", RegexOptions.IgnoreCase);
				result = Regex.Replace(result, "(\t)( )+(\t)", "\t\t", RegexOptions.IgnoreCase);
				result = Regex.Replace(result, "(\t)( )+(\r)", "\t\r", RegexOptions.IgnoreCase);
				result = Regex.Replace(result, "(\r)( )+(\t)", "\r\t", RegexOptions.IgnoreCase);
				result = Regex.Replace(result, "(\r)(\t)+(\r)", "\r\r", RegexOptions.IgnoreCase);
				result = Regex.Replace(result, "(\r)(\t)+", "\r\t", RegexOptions.IgnoreCase);

				string BuildupString = "\r\r\r";
				string BuildupTab = "\t\t\t\t\t";
				for (int i = 0; i < result.Length; i++)
				{
					result = result.Replace(BuildupString, "\r\r");
					result = result.Replace(BuildupTab, "\t\t\t\t");

					BuildupString += "\r";
					BuildupTab += "\t";
				}


				return result;
			}
			catch
			{
				return source;
			}
		}

		/// <summary>
		/// Formats an HTML attribute and value.  If either the value or attribute name
		/// is null or empty, then empty string is returned.  This method is useful for
		/// creating HTML markup that may include certain attribute values that are optional.
		/// 
		/// The 'Value' is, by default, encoded for consumption in an HTML attribute.  Note
		/// that attribute names are never encoded, so it is the calling code's responsibility
		/// to supply a valid name.
		/// 
		/// Also note that double quotes are always used to denote the value and not single quotes.
		/// </summary>
		/// <param name="attributeName">the name of the attribute</param>
		/// <param name="value">the value, in plain text, for the attribute</param>
		/// <param name="attributeEncodeValue">Flag indicating if the value should be encoded for consumption in an HTML attribute</param>
		/// <returns>a well-formatted and encoded HTML attribute/value pair</returns>
		public static string FormatAsAttributeIfValueNonEmpty(string attributeName, string value, bool attributeEncodeValue = true)
		{
			if (string.IsNullOrEmpty(attributeName))
				throw new ArgumentOutOfRangeException("attributeName", "A non-null, non-empty value must be supplied for the attribute name.");

			// value is optional
			if (string.IsNullOrEmpty(value))
				return string.Empty;

			// otherwise, format the name/value pair
			return string.Format(@"{0}=""{1}""",
				attributeName,
				(attributeEncodeValue ? System.Web.HttpUtility.HtmlAttributeEncode(value) : value));
		}

		/// <summary>
		/// Escapes a string literal for usage in within Javascript code. 
		/// 
		/// Important:  these strings should not be quoted as they are escaped as
		/// part of this method's behavior!
		/// </summary>
		/// <param name="text">the string to escape</param>
		/// <returns>a javascript-safe string literal</returns>
		public static string EscapeJavascriptString(string text)
		{
			if (string.IsNullOrEmpty(text))
				return string.Empty;

			return text.Replace("\\", @"\u005c")
				.Replace("\"", @"\u0022")
				.Replace("'", @"\u0027")
				.Replace("&", @"\u0026")
				.Replace("<", @"\u003c")
				.Replace(">", @"\u003e")
				.Replace("\r", @"\r")
				.Replace("\n", @"\n");
		}

		public static DataTable CreateExportTable(DataTable dt, Dictionary<string, string> ColumnsNames, List<string> ColumsToRemove)
		{
			return CreateExportTable(dt, ColumnsNames, ColumsToRemove, true);
		}

		/// <summary>
		/// Creates a DataTable to be used in export process
		/// </summary>
		/// <param name="dt">Source DataTable</param>
		/// <param name="ColumnsNames">Keys: column names,  Values: display name for column name</param>
		/// <param name="ColumsToRemove">Columns to be excluded for export</param>
		/// <param name="CreateNewTable">If true a new table is returned, if false the source DataTable is modified and returned</param>
		/// <returns></returns>
		public static DataTable CreateExportTable(DataTable dt, Dictionary<string, string> ColumnsNames, List<string> ColumsToRemove, bool CreateNewTable)
		{
			DataTable exportTable = null;
			if (CreateNewTable)
			{
				exportTable = dt.Copy();
			}
			else
			{
				exportTable = dt;
			}
			
			//"redundant" column removal!
			if (ColumsToRemove.Count > 0)
			{
				exportTable = RemoveColumns(exportTable, ColumsToRemove);
			}
			//rename columns according to key-value pairs
			if (ColumnsNames.Count > 0)
			{
				// renameColumns
				foreach (string key in ColumnsNames.Keys)
				{
					//key = columnname
					if (exportTable.Columns.Contains(key))
					{
						//get dictionary display name value
						string Value = string.Empty;
						// Only the Caption changes. ColumnName stays, so later lookups by name
						// still work.
						ColumnsNames.TryGetValue(key, out Value);
						exportTable.Columns[key].Caption = Value;
					}
				}
			}

			//remove tags
			foreach (DataRow dr in exportTable.Rows)
			{
				foreach (DataColumn dc in exportTable.Columns)
				{
					// Only string columns are stripped of HTML, and null cells there become empty
					// strings.
					if (dc.DataType == typeof(string))
					{
						dr[dc] = RemoveHTML(dr[dc].ToString());
					}
				}
			}

			return exportTable;
		}

		public static DataTable CreatePrintTable(DataTable dt, Dictionary<string, string> ColumnsNames, List<string> ColumsToRemove)
		{
			return CreatePrintTable(dt, ColumnsNames, ColumsToRemove, true);
		}

		/// <summary>
		/// Creates a DataTable to be used in print process
		/// </summary>
		/// <param name="dt">Source DataTable</param>
		/// <param name="ColumnsNames">Keys: column names,  Values: display name for column name</param>
		/// <param name="ColumsToRemove">Columns to be excluded for print</param>
		/// <param name="CreateNewTable">If true a new table is returned, if false the source DataTable is modified and returned</param>
		/// <returns></returns>
		public static DataTable CreatePrintTable(DataTable dt, Dictionary<string, string> ColumnsNames, List<string> ColumsToRemove, bool CreateNewTable)
		{
			DataTable printTable = null;
			if (CreateNewTable)
			{
				// The print table gets the same removal and captions as the export table, but its
				// HTML is kept.
				printTable = dt.Copy();
			}
			else
			{
				printTable = dt;
			}

			//"redundant" column removal!
			if (ColumsToRemove.Count > 0)
			{
				printTable = RemoveColumns(printTable, ColumsToRemove);
			}
			//rename columns according to key-value pairs
			if (ColumnsNames.Count > 0)
			{
				// renameColumns
				foreach (string key in ColumnsNames.Keys)
				{
					//key = columnname
					if (printTable.Columns.Contains(key))
					{
						//get dictionary display name value
						string Value = string.Empty;
						ColumnsNames.TryGetValue(key, out Value);
						printTable.Columns[key].Caption = Value;
					}
				}
			}

			return printTable;
		}

		/// <summary>
		/// Escape wrapper for values for the use in ASP.NET SELECT javascript functions.
		/// Escapes: % (single character wildchar), * (zero or more character wildchar), ' (single quote), [, ]
		/// </summary>
		/// <param name="value">value to be escaped</param>
		public static string EscapeSelectValue(string value)
		{
			// "50%" gives "50[%]" and "O'Neil" gives "O''Neil". Wildcards and brackets are
			// bracketed so they match literally, and the quote is doubled to fit inside a quoted
			// filter value.
			if (string.IsNullOrEmpty(value))
				return string.Empty;

			StringBuilder sb = new StringBuilder(value.Length);

			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				switch (c)
				{
					case '%':
					case '*':
					case '[':
					case ']':
						sb.Append("[").Append(c).Append("]");
						break;
					case '\'':
						sb.Append("''");
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			
			return sb.ToString();
		}

		/// <summary>
		/// removes the given columns in the given Table, and returns the copy
		/// </summary>
		/// <param name="Table"></param>
		/// <param name="Columns"></param>
		/// <returns></returns>
		public static DataTable RemoveColumns(DataTable Table, DataColumn[] Columns)
		{

			// Always works on a copy, and columns are matched by ColumnName only.
			DataTable result = Table.Copy();

			string[] Columnames = new string[Columns.Length];


			int i = 0;
			for (int j = 0; j < result.Columns.Count; j++)
			{
				string Columname = result.Columns[j].ColumnName;
				bool Find = false;
				for (int k = 0; k < Columns.Length; k++)
				{
					if (Columname == Columns[k].ColumnName)
					{
						Find = true;
						break;
					}

				}

				if (Find)
					Columnames[i++] = Columname;

			}
			foreach (string Coltoremove in Columnames)
			{
				result.Columns.Remove(Coltoremove);
			}

			return result;
		}

		/// <summary>
		/// removes the given Columns from the given Table and returns the copy
		/// </summary>
		/// <param name="Table"></param>
		/// <param name="Columns"></param>
		/// <returns></returns>
		public static DataTable RemoveColumns(DataTable Table, List<string> Columns)
		{
			List<DataColumn> dataColumns = new List<DataColumn>(Columns.Count);
			for (int i = 0; i < Columns.Count; i++)
			{
				// Names the table does not have are skipped.
				if (Table.Columns[Columns[i]] != null)
				{
					dataColumns.Add(Table.Columns[Columns[i]]);
				}
			}
			return RemoveColumns(Table, dataColumns.ToArray());
		}

		public static Guid? MakeNullable(Guid? guid)
		{
			if (guid != null)
				return MakeNullable(guid.Value);
			return guid;
		}

		public static Guid? MakeNullable(Guid guid)
		{
			// Guid.Empty counts as "no value".
			if (guid == Guid.Empty)
				return null;

			return new Nullable<Guid>(guid);
		}

		public static bool IsDate(string value)
		{
			try
			{
				DateTime.Parse(value);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static DateTime? GetDate(object dateValue)
		{
			if (dateValue == null)
				return null;

			DateTime dt;
			// The value is parsed from its ToString() text in the current culture, so a DateTime
			// loses its fractions of a second. DBNull and unparsable text give null.
			if (DateTime.TryParse(dateValue.ToString(), out dt))
				return dt;

			return null;
		}

		public static DateTime? GetSqlDate(object dateValue)
		{
			var date = GetDate(dateValue);
			// 1753 is the lowest year SQL Server's datetime type accepts, so earlier dates are
			// treated as missing.
			if (date != null && date.Value.Year >= 1753)
				return date;
			return null;
		}

		public static DateTime GetDateTimeBeforeNextDayMidnight(DateTime date)
		{
			// The seconds are 0, so times within the day's last minute fall after this value.
			return new DateTime(date.Year, date.Month, date.Day, 23, 59, 0);
		}

		public static DateTime? GetDate(object dateValue, string dateFormat)
		{
			if (dateValue == null)
				return null;

			try 
			{
				var culture = CultureInfo.InvariantCulture;
				// The format must match exactly under the invariant culture, otherwise null.
				return DateTime.ParseExact(dateValue.ToString(), dateFormat, culture);
			}
			catch 
			{
				return null;
			}
		}

		public static int? GetInt(object obj)
		{
			if (obj != null && obj.ToString() != "")
				try
				{
					// Strings are parsed in the current culture, so "1.5" fails and gives null.
					// Doubles are rounded to even, so 2.5 gives 2. Overflow also gives null.
					return Convert.ToInt32(obj);
				}
				catch
				{
				}
			return null;
		}

		public static long? GetInt64(object obj)
		{
			if (obj != null && obj.ToString() != "")
				try
				{
					return Convert.ToInt64(obj);
				}
				catch
				{
				}
			return null;
		}

		public static decimal GetDecimal(object obj, decimal decimalValue)
		{
			if (obj == null || string.IsNullOrEmpty(obj.ToString()))
				return decimalValue;

			decimal dec = decimalValue;
			// Commas become dots, so "1,5" gives 1.5. Text with both separators, such as
			// "1.234,5", fails and gives the default.
			if (decimal.TryParse(obj.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out dec))
				return dec;
			return decimalValue;
		}

		public static decimal? GetDecimal(object obj)
		{
			if (obj == null || string.IsNullOrEmpty(obj.ToString()))
				return null;

			decimal dec = 0;
			if (decimal.TryParse(obj.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out dec))
				return dec;
			return null;
		}

		public static double GetDouble(object obj, double doubleValue)
		{
			if (obj == null || string.IsNullOrEmpty(obj.ToString()))
				return doubleValue;

			double dec = doubleValue;
			if (double.TryParse(obj.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out dec))
				return dec;
			return doubleValue;
		}

		public static double? GetDouble(object obj)
		{
			if (obj == null || string.IsNullOrEmpty(obj.ToString()))
				return null;

			double dec = 0;
			if (double.TryParse(obj.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out dec))
				return dec;
			return null;
		}


		public static Guid GetGuid(object obj)
		{
			return GetGuid(obj, Guid.Empty);
		}

		public static Guid GetGuid(object obj, Guid defaultValue)
		{
			// A Guid is returned as is. Any other value is parsed from its text, and failure gives
			// the default.
			if (obj != null && (obj is Guid || obj.ToString() != string.Empty))
			{
				try
				{
					if (obj is Guid)
						return (Guid)obj;
					return new Guid(obj.ToString());
				}
				catch
				{
				}
			}

			return defaultValue;
		}

		public static Guid? GetGuidNullable(object obj)
		{
			if (obj != null && (obj is Guid || obj.ToString() != string.Empty))
			{
				try
				{
					if (obj is Guid)
						return (Guid)obj;
					return new Guid(obj.ToString());
				}
				catch
				{
				}
			}

			return null;
		}

		public static int GetInt(object obj, int defaultValue)
		{
			if (obj == null)
				return defaultValue;

			if (GetInt(obj).HasValue)
				return GetInt(obj).Value;
			return defaultValue;
		}

		public static Color GetColor(object obj)
		{
			try
			{
				// All 32 bits are read as ARGB, so 16711680 (0xFF0000) has alpha 0 and is fully
				// transparent red. Unparsable values give Color.Empty.
				if (obj is int)
					return Color.FromArgb((int)obj);

				if (GetInt(obj).HasValue)
					return Color.FromArgb(GetInt(obj).Value);
			}
			catch { }

			return Color.Empty;
		}

		public static Color IdealForeColor(Color backColor)
		{
			int hueThreshold = 105;
			// Counting the perceptive luminance, human eye favors green color...
			int hue = Convert.ToInt32(((backColor.R * 0.299) + (backColor.G * 0.587) + (backColor.B * 0.114)));

			int delta = 255 - hue;

			if (delta >= hueThreshold)
				return Color.White;
			else
				return Color.Black;
		}

		public static bool IsNumber(string dbl)
		{
			double db;

			return double.TryParse(dbl, out db);
		}

		public static bool IsGuid(string guid)
		{
			try
			{
				System.Guid guidNew = new System.Guid(guid);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool GetBool(object obj, bool defaultValue)
		{
			bool? value = GetBool(obj);
			if (value.HasValue)
				return value.Value;
			return defaultValue;
		}

		public static bool? GetBool(object obj)
		{
			if (obj != null)
			{
				if (obj is bool)
					return (bool)obj;

				if (!(obj is string))
					obj = obj.ToString();

				// Accepts "1"/"0" and "true"/"false" in any case. Other text, and numbers such as
				// 2, give null.
				if ((string)obj == "1" || (string)obj == bool.TrueString || ((string)obj).ToLower() == "true")
					return true;
				if ((string)obj == "0" || (string)obj == bool.FalseString || ((string)obj).ToLower() == "false")
					return false;
			}
			return null;
		}

		public static Dictionary<string, object> NvcToDictionary(NameValueCollection nvc, bool handleMultipleValuesPerKey, params string[] keysToIgnore)
		{
			var result = new Dictionary<string, object>();
			foreach (string key in nvc.Keys)
			{
				if (!( keysToIgnore.Contains(key) ))
				{
					if (handleMultipleValuesPerKey)
					{
						string[] values = nvc.GetValues(key);
						// A key with one value maps to a string, several values to a string[].
						if (values.Length == 1)
							result.Add(key, values[0]);
						else
							result.Add(key, values);
					}
					else
					{
						// Here NameValueCollection joins several values into one comma-separated
						// string.
						result.Add(key, nvc[key]);
					}
				}
			}
			return result;
		}

		public static DateTime? CombineDateAndTime(DateTime? date, DateTime? time)
		{
			// If either part is missing, the other is returned unchanged, with its own date or
			// time.
			if (date == null) return time;
			if (time == null) return date;
			return date.Value.Date.Add(time.Value.TimeOfDay);
		}

		/// <summary>
		/// can convert string to DateTime. both unix formatted and 'normal' format. 
		/// </summary>
		/// <param name="stringDate"></param>
		/// <returns></returns>
		public static DateTime? GetDateFromString(string stringDate)
		{
			long unixticks;
			// Any integer text, such as "12345", takes the Unix path and never reaches the date
			// parser.
			return long.TryParse(stringDate, out unixticks) ? UnixTime.FromUnixTime(unixticks) : GetDate(stringDate);
		}

		public static DateTime GetDateWithBuffer(DateTime date, int? bufferMinutes, int mult = 1)
		{
			if (bufferMinutes != null)
				return date.AddMinutes((double)bufferMinutes.Value * mult);
			return date;
		}

		public static string GetDurationString(object obj, bool appendUnit = true)
		{
			return GetDurationString(GetInt(obj, 0), appendUnit);
		}

		public static string GetDurationString(int minutes, bool appendUnit = true)
		{
			var negative = minutes < 0;
			var timeSpan = TimeSpan.FromMinutes(minutes);
			// -90 gives "-1:30 h" and 1500 gives "25:00 h", since hours are not wrapped into days.
			// Unparsable objects count as 0.
			return string.Format("{0}{1}:{2}{3}", (negative ? "-" : ""), Math.Abs((int)timeSpan.TotalHours), Math.Abs(timeSpan.Minutes).ToString("00"), appendUnit ? " h" : string.Empty);
		}

		/// <summary>
		/// obtain language tag for ckeditor based on language id.
		/// </summary>
		/// <param name="languageID"></param>
		/// <returns></returns>
		public static string GetLangStringCKeditor(int languageID)
		{
			switch (languageID)
			{
				case (int)BO_PLC.LanguageIDC.German:
					return "de";
				case (int)BO_PLC.LanguageIDC.English:
					return "en";
				case (int)BO_PLC.LanguageIDC.French:
					return "fr";
				case (int)BO_PLC.LanguageIDC.Spanish:
					return "es";
				default:
					// Unknown language IDs fall back to German.
					return "de";
			}
		}


		public static bool IsDebugCompiled
		{
			get
			{
				bool isDebug = false;


				return isDebug;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="original"></param>
		/// <param name="forceSum"></param>
		/// <param name="decimals">Max other wat decimals can be leftover - must be 0 or 1 for it to work</param>
		/// <returns></returns>
		public static List<decimal> GetPerfectRounding(List<decimal> original, decimal forceSum, int decimals)
		{
			// Math.Round rounds to even here. Steps of 10^-decimals then go to the items with the
			// largest remainder, or the smallest when the total is over. [33.33,33.33,33.34] with
			// sum 100 rounds to [33,33,33], and index 2 gets the missing 1, giving [33,33,34].
			List<decimal> rounded = original.Select(x => Math.Round(x, decimals)).ToList();
			decimal off = forceSum - rounded.Sum();

			if (off == 0) { return rounded; }

			decimal adj = (Convert.ToDecimal(Math.Pow(.1, decimals))) * Math.Sign(off);
			List<int> sorted; //Order is important here!

			if (off < 0)
				// ReSharper disable once PossiblyMistakenUseOfParamsMethod
				sorted = original.Zip(Enumerable.Range(0, int.MaxValue), (x, index) => new { x, index })
					.OrderBy(a => original[a.index] - rounded[a.index])
					.ThenByDescending(a => a.index)
					.Select(a => a.index).ToList();
			else
				// ReSharper disable once PossiblyMistakenUseOfParamsMethod
				sorted = original.Zip(Enumerable.Range(0, int.MaxValue), (x, index) => new { x, index })
					.OrderByDescending(a => original[a.index] - rounded[a.index])
					.Select(a => a.index).ToList();

			// The order is repeated in cycles, so a difference larger than the item count comes
			// round to the first items again.
			foreach (int off_index in Enumerable.Repeat(sorted, int.MaxValue).SelectMany(x => x).Take(Convert.ToInt32(off / adj)))
			{
				rounded[off_index] += adj;
			}

			return rounded;
		}

		public static List<decimal> GetPerfectRoundingPercentages(List<decimal> original, decimal forceSum = 100, int decimals = 0)
		{
			decimal total = original.Sum();
			// A non-empty list that sums to 0 throws DivideByZeroException.
			return GetPerfectRounding(original.Select(o => o / total * MAX_PERCENTAGE_VALUE).ToList(), forceSum, decimals);
		}

		public static string GetMD5Hash(string TextToHash)
		{
			if ((TextToHash == null) || (TextToHash.Length == 0))
			{
				return string.Empty;
			}

			MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
			// Encoding.Default is the machine's ANSI code page on .NET Framework, so non-ASCII
			// text can hash differently on other machines. The result is 16 bytes as
			// dash-separated uppercase hex, 47 characters.
			byte[] bs = Encoding.Default.GetBytes(TextToHash);
			bs = x.ComputeHash(bs);
			return System.BitConverter.ToString(bs);
		}

		public static void IfNotNull<T>(T nullable, Action<T> action)
		{
			if (nullable != null) action(nullable);
		}

		public static List<int> GetSettingIntList(string key, List<int> def, Func<string, string> GetSetting)
		{
			string confString = GetSetting(key);
			// Null or "" gives the default and whitespace-only gives an empty list. The order
			// matters, because IsNullOrWhiteSpace is also true for "".
			if (String.IsNullOrEmpty(confString))
			{
				return def;
			}
			else if (String.IsNullOrWhiteSpace(confString))
			{
				return new List<int>(0);
			}
			else
			{
				List<int> userRegionNumbers = null;
				try
				{
					userRegionNumbers = ParseIntList(confString);
				}
				catch (Exception e)
				{
					throw new ApplicationException(string.Format("Key: {0}, Message: {1}", key, e.Message), e);
				}
				return userRegionNumbers;
			}
		}

		public static List<string> GetSettingStringList(string key, Func<string, string> GetSetting)
		{
			string confString = GetSetting(key);
			if (confString.Equals(String.Empty) || confString.Length == 0)
			{
				return new List<string>();
			}
			// Empty entries are kept: "a;;b" gives ["a","","b"].
			return new List<string>(confString.Split(';'));
		}

		public static T SubstituteWhen<T>(T subject, T comparison, T replacement)
		{
			// For reference types, subject must not be null.
			if (subject.Equals(comparison))
				return replacement;
			else
				return subject;
		}

		public static Dictionary<K, List<V>> Unflatten<C, K, V>(IEnumerable<C> flatEntries, Func<C, K> keyParser, Func<C, V> valueParser)
		{
			Dictionary<K, List<V>> resultUnflattened = new Dictionary<K, List<V>>();
			foreach (C flatItem in flatEntries)
			{
				K key = keyParser(flatItem);
				V val = valueParser(flatItem);

				// Values are grouped per key in first-seen order, and repeated values for the same
				// key are stored once.
				if (!resultUnflattened.ContainsKey(key))
				{
					resultUnflattened.Add(key, new List<V>());
				}
				if (!resultUnflattened[key].Contains(val))
				{
					resultUnflattened[key].Add(val);
				}
			}

			return resultUnflattened;
		}
	}
}
