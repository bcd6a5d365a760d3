/*
 * Converts loose cell values to display text, doubles and booleans. FormatValue turns object
 * arrays into formula-style array text by recursing into each element. TryGetDouble parses strings
 * and rich strings in the current culture and passes other values to Convert.
 */
using System;
using System.Text;	//StringBuilder
using System.Security;
#pragma warning disable 1591

namespace Support
{
	internal static class ValueConverter
	{
		public static string ToString(object value) 
		{
			if (value == null) return String.Empty;
			return Convert.ToString(value);
		}

		internal static string FormatValue(object value)
		{
			object[] o = value as object[];
			if (o != null)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(FlexCel.Core.TFormulaMessages.TokenChar(FlexCel.Core.TFormulaToken.fmOpenArray));
				string comma = String.Empty;
				// Nested arrays recurse, so {1,{2,3}} is written with inner braces inside the
				// outer ones.
				foreach (object v in o)
				{
					sb.Append(comma);
					sb.Append(FormatValue(v));
					// The separator is assigned after the first element, so it only precedes later
					// elements.
					comma = FlexCel.Core.TFormulaMessages.TokenString(FlexCel.Core.TFormulaToken.fmArrayColSep);
				}
		
				sb.Append(FlexCel.Core.TFormulaMessages.TokenChar(FlexCel.Core.TFormulaToken.fmCloseArray));
				return sb.ToString();
				
			}
			return value.ToString();
		}

        public static bool TryGetDouble(object v, out double d)
        {
            d = 0.0;
            try
            {
				string s = null;
				// Rich strings are parsed through their plain text.
				if (v is FlexCel.Core.TRichString)
				{
					s = v.ToString();
				}
				else
				{
					s = v as string;
				}
				if (s != null) return RuntimeCompat.TryParseNumber(s, System.Globalization.CultureInfo.CurrentCulture, out d);
				
				// Two-dimensional arrays are rejected before reaching Convert.
				if (v is object[,]) return false;
				
				d = Convert.ToDouble(v, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (InvalidCastException)
            {
                return false;
            }
            return true;
        }

		internal static bool ParseBoolean(string aValue)
		{
			switch(aValue)
			{
				// Matching is exact and case-sensitive, so "True" goes to the default case.
				case "1":
				case "on":
				case "true":
					return true;
					
				case "0":
				case "off":
				case "false":
					return false;
				
				default:
					FlexCel.Core.FlxMessages.ThrowException(FlexCel.Core.FlxErr.ErrUnknownPlatform, aValue);
					return false;
			}
		}
	}

}
