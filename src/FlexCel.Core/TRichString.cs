using System;
using System.Text;	//StringBuilder
using System.Drawing;		//Color
using System.Globalization;
using Support;
using FlexCel.Core;
using System.Collections.Generic;
using System.Security;

#if (MONOTOUCH || ANDROID) // || PORTABLE)
using ArgumentException = System.ArgumentException;
using Math = System.Math;
using ArgumentNullException = System.ArgumentNullException;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
#else
using Math = System.Math;

#endif
namespace FlexCel.Core
{	
	#region RichString
	/// <summary>
	/// TRichString combines a string with an array of formats (<see cref="TRTFRun"/>).
	/// You can use it in a set of rows obtained with <see cref="ExcelFile.ReadGridRows"/>. You may also
	/// use it with BIFF8 files, and full unicode and UTF-16 support is included, even on VStudio .Net 2.0, 
	/// that does not include unicode support for the framework. 
	/// </summary>
	/// <example>
	/// In C#:
	/// <code>
	///	using(ExcelFile xls = new XlsFile())
	///	{
	///		xls.Open(FileName);
	///
	///		SheetData sheetData = xls.ReadGridRows();
	///
	///		foreach (CellRecord rw in sheetData.Rows)	
	///		{
	///			TFlxFormat fmt = xls.GetDefaultFormat;	//In case of empty cells.
	///			if (rw.Format != null) fmt = xls.GetFormat(rw.Format.FormatIndex);
	///
	///			if (rw.CellType == TCellType.String)
	///			{
	///				TRichString str = (TRichString)rw.Value;
	///				if (str.RTFRunCount > 0)
	///				{
	///					Console.Write(rw.Row.ToString("000", CultureInfo.InvariantCulture) + ":" + rw.Column.ToString("000", CultureInfo.InvariantCulture) + ":" + xls.GetColLabel(rw.Column) + rw.Row+ "	  ");
	///
	///					int prevch = 0;
	///					int prevrnd=0;
	///					for (int i =0; i < str.RTFRunCount; i++)
	///					{
	///						TRTFRun run = str.RTFRun(i);
	///
	///						int fromch = prevch;
	///						int toch = Math.Min(run.FirstChar, str.Length);
	///
	///						if (fromch != toch)
	///						{
	///							Console.Write("[f:" + GetRealFontIndex(xls,rw.Format.FormatIndex, prevrnd) + "]" + str.ToString().Substring(fromch, toch - fromch));
	///						}
	///						prevch = Math.Min(run.FirstChar, str.Length);
	///						prevrnd = run.FontIndex;
	///					}
	///					if (prevch < str.Length)  Console.Write("[f:" + GetRealFontIndex(xls,rw.Format.FormatIndex, prevrnd) + "]" + str.ToString().Substring(prevch));	  
	///					Console.WriteLine();
	///				}
	///			}
	///		}
	///	}
	/// </code>
	/// </example>
	public partial class TRichString: System.ICloneable, IConvertible
	{
        #region working variables
        private string text;
		private TRTFRun[] runs;
		private TFlxFont[] fonts;

		internal TRichString(string aValue, byte[] aRTFRuns, IFlexCelFontList aWorkbook)
		{
			Value = aValue;
			runs = TRTFRun.ToRTFRunArray(aRTFRuns);
			LoadFonts(aWorkbook);
		}

		/// <summary>
		/// RichString Default Constructor
		/// </summary>
		public TRichString()
		{
			Value = String.Empty;
			runs = new TRTFRun[0];
			fonts = new TFlxFont[0];
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="aValue">Text of the string.</param>
		public TRichString(string aValue)
		{
			Value = aValue;
			runs = new TRTFRun[0];
			fonts = new TFlxFont[0];
		}

		/// <summary>
		/// String constructor
		/// </summary>
		/// <param name="aValue">Text of the string.</param>
		/// <param name="aRTFRuns">Formats in the string.</param>
		/// <param name="aWorkbook">The ExcelFile that will be used with this string.</param>
		public TRichString(string aValue, TRTFRun[] aRTFRuns, ExcelFile aWorkbook)
		{
			Value = aValue;
			runs = new TRTFRun[aRTFRuns.Length];
			Array.Copy(aRTFRuns, 0, runs, 0, aRTFRuns.Length);
			LoadFonts(aWorkbook);
		}

		internal TRichString(string aValue, TRTFRun[] aRTFRuns, TFlxFont[] aFonts)
		{
			Value = aValue;
			runs = new TRTFRun[aRTFRuns.Length];
			Array.Copy(aRTFRuns, 0, runs, 0, aRTFRuns.Length);
			fonts = new TFlxFont[aFonts.Length];
			for (int i = 0; i < aFonts.Length; i++)
			{
				if (aFonts[i] != null) fonts[i] = (TFlxFont)aFonts[i].Clone();
			}
		}

		internal TRichString(string aValue, TRTFRun[] aRTFRuns, IFlexCelFontList aWorkbook, bool dummy)
		{
			Value = aValue;
			runs = aRTFRuns;
			LoadFonts(aWorkbook);
		}

		/// <summary>
		/// Constructor for string with substrings of other string...
		/// This is for internal use only.
		/// </summary>
		/// <param name="aValue">String value.</param>
		/// <param name="aRichString">Rich String.</param>
		/// <param name="offset">Offset from the start. Starting from 0.</param>
		public TRichString(string aValue, TRichString aRichString, int offset)
		{
			Value = aValue;
			int realLength = 0;
			TRTFRun firstRun;
			firstRun.FirstChar = -1;
			firstRun.FontIndex = -1;
			foreach (TRTFRun rr in aRichString.runs)
			{
				if (rr.FirstChar >= offset && rr.FirstChar < offset + aValue.Length) realLength++;
				if (rr.FirstChar <= offset && rr.FirstChar > firstRun.FirstChar) firstRun = rr;
			}
			if (firstRun.FirstChar >= 0 && firstRun.FirstChar < offset) realLength++;
			runs = new TRTFRun[realLength];
			int j = 0;

			if (firstRun.FirstChar >= 0 && firstRun.FirstChar < offset)
			{
				runs[j] = firstRun;
				runs[j].FirstChar = 0;
				j++;
			}
			foreach (TRTFRun rr in aRichString.runs)
			{
				if (rr.FirstChar >= offset && rr.FirstChar < offset + aValue.Length)
				{
					runs[j] = rr;
					runs[j].FirstChar -= offset;
					j++;
				}
			}

			fonts = new TFlxFont[aRichString.fonts.Length];
			for (int i = 0; i < aRichString.fonts.Length; i++)
			{
				if (aRichString.fonts[i] != null) fonts[i] = (TFlxFont)aRichString.fonts[i].Clone();
			}
		}
		#endregion

		internal TRichString(string aValue, List<TRTFRun> aRTFRuns, IFlexCelFontList aWorkbook)
		{
			Value = aValue;
			runs = new TRTFRun[aRTFRuns.Count];
			for (int i = 0; i < runs.Length; i++)
			{
				runs[i].FirstChar = aRTFRuns[i].FirstChar;
				runs[i].FontIndex = aRTFRuns[i].FontIndex;
			}

			LoadFonts(aWorkbook);
		}


		/// <summary>
		/// Creates a rich string from an html formatted string
		/// </summary>
		/// <param name="HtmlString">String to parse.</param>
		/// <param name="aCellFormat">Format of the cell (excluding font).</param>
		/// <param name="aWorkbook">Excelfile this string will be used on.</param>
		/// <returns>The converted string</returns>
		public static TRichString FromHtml(string HtmlString, TFlxFormat aCellFormat, ExcelFile aWorkbook)
		{
			TRichString result = new TRichString();
			result.SetFromHtml(HtmlString,aCellFormat, aWorkbook);
			return result;
		}


		private void LoadFonts(IFlexCelFontList aWorkbook)
		{
			int maxFontIndex = 0;
			for (int i = 0; i < RTFRunCount; i++)
			{
				if (RTFRun(i).FontIndex > maxFontIndex) maxFontIndex = RTFRun(i).FontIndex;
			}


			fonts = new TFlxFont[maxFontIndex + 1];
			for (int i = 0; i < RTFRunCount; i++)
			{
				int rtfFont = RTFRun(i).FontIndex;
				if (fonts[rtfFont] == null)
				{
					fonts[rtfFont] = (TFlxFont)aWorkbook.GetFont(rtfFont).Clone();
				}
			}
		}

		/// <summary>
		/// The value in the string.
		/// </summary>
		public string Value
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
			}
		}

		/// <summary>
		/// Returns format of string 'index'.
		/// </summary>
		public TRTFRun RTFRun(int index)
		{
			return runs[index];
		}

		internal TRTFRun[] GetRuns()
		{
			return runs;
		}

		/// <summary>
		/// Amount of rtfrun in this string.
		/// </summary>
		public int RTFRunCount
		{
			get
			{
				return runs.Length;
			}
		}

		/// <summary>
		/// Font used by this string.
		/// </summary>
		/// <param name="i"></param> 
		public TFlxFont GetFont(int i)
		{
			return fonts[i];
		}

		/// <summary>
		/// Number of fonts in the string.
		/// </summary>
		public int MaxFontIndex
		{
			get
			{
				return fonts.Length;
			}
		}

		/// <summary>
		/// Value of the string.
		/// </summary>
		/// <returns></returns> 
		public override string ToString()
		{
			if (Value == null) return String.Empty;
			return Value;
		}

		/// <summary>
		/// Retrieves a substring from this rich string.
		/// The substring starts at a specified character position and has a specified length. 
		/// </summary>
		public TRichString Substring(int index, int count)
		{
			return new TRichString(Value.Substring(index, count), this, index);
		}

		/// <summary>
		/// Retrieves a substring from this rich string.
		/// The substring starts at a specified character position up to the end of the string.
		/// </summary>
		public TRichString Substring(int index)
		{
			return Substring(index, Length - index);
		}

		/// <summary>
		/// Character in position x.
		/// </summary>
		public char this[int index]
		{
			get
			{
				return Value[index];
			}
		}

		/// <summary>
		/// Length of the string.
		/// </summary>
		public int Length
		{
			get
			{
				if (Value == null) return 0;
				return Value.Length;
			}
		}

		/// <summary>
		/// Concatenates two strings, preserving its format.
		/// </summary>
		public static TRichString operator +(TRichString s1, TRichString s2)
		{
			if (s1 == null || s1.Value == null) return s2;
			if (s2 == null || s2.Value == null) return s1;

			int maxFontIndex = 0;

            TRTFRun[] RTFRuns = new TRTFRun[s1.RTFRunCount + s2.RTFRunCount];
			int i;
			for (i = 0; i < s1.RTFRunCount; i++)
			{
				RTFRuns[i] = s1.RTFRun(i);
				if (s1.RTFRun(i).FontIndex > maxFontIndex) maxFontIndex = s1.RTFRun(i).FontIndex;
			}
			int j;
			for (j = 0; j < s2.RTFRunCount; j++)
			{
				RTFRuns[j + s1.RTFRunCount] = s2.RTFRun(j);
				RTFRuns[j + s1.RTFRunCount].FirstChar += s1.Length;
				if (s2.RTFRun(j).FontIndex > maxFontIndex) maxFontIndex = s2.RTFRun(j).FontIndex;
			}

			TFlxFont[] Fonts = new TFlxFont[maxFontIndex + 1];
			for (int k = 0; k < RTFRuns.Length; k++)
			{
				int fontIndex = RTFRuns[k].FontIndex;
				TRichString source = (k < s1.RTFRunCount) ? s1 : s2;
				if (Fonts[fontIndex] == null)
				{
                    Fonts[fontIndex] = (TFlxFont)source.fonts[fontIndex].Clone();
                }
			}

			return new TRichString(s1.Value + s2.Value, RTFRuns, Fonts);
		}

		/// <summary>
		/// Concatenates two strings, preserving its formatp
		/// </summary>
		public TRichString Add(TRichString s1)
		{
			return this + s1;
		}

		/// <summary>
		/// Returns a copy of the string without leading or trailing spaces.
		/// </summary>
		/// <returns>A copy of the string without leading or trailing spaces.</returns>
		public TRichString Trim()
		{
			if (Value == null) return new TRichString();

			int i = 0;
			for (; i < Value.Length && Value[i] == ' '; i++);

			int j = Value.Length -1;
			for (; j >= 0 && Value[j] == ' '; j--);

			if (i <= j) return Substring(i, j - i + 1);

			return new TRichString();
		}

		/// <summary>
		/// Returns a copy of the string without trailing spaces.
		/// </summary>
		/// <returns>A copy of the string without trailing spaces.</returns>
		public TRichString RightTrim()
		{
			if (Value == null) return new TRichString();

			int i = 0;
			
			int j = Value.Length -1;
			for (; j >= 0 && Value[j] == ' '; j--);

			if (i <= j) return Substring(i, j - i + 1);

			return new TRichString();
		}

		/// <summary>
		/// Replaces all ocurrences of oldValue for newValue, preserving RTF Runs.
		/// </summary>
		/// <param name="oldValue">The substring to replace.</param>
		/// <param name="newValue">New substring, may be empty.</param>
		/// <returns></returns>
		public TRichString Replace(string oldValue, string newValue)
		{
			return Replace(oldValue, newValue, false);
		}


		/// <summary>
		/// Replaces all ocurrences of oldValue for newValue, preserving RTF Runs.
		/// </summary>
		/// <param name="oldValue">The substring to replace.</param>
		/// <param name="newValue">New substring, may be empty.</param>
		/// <param name="CaseInsensitive">Use case insensitive search.</param>
		/// <returns></returns>
		public TRichString Replace(string oldValue, string newValue, bool CaseInsensitive)
		{
			if (Value == null) return new TRichString();

			string value = this.Value;
			if (CaseInsensitive)
			{
				if (oldValue != null) oldValue = oldValue.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
				value = value.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
			}

			StringBuilder sb = new StringBuilder();
			TRTFRun[] rtfNewRuns = (TRTFRun[])this.runs.Clone();
			int start = 0;

			int index;
			int delta = newValue.Length - oldValue.Length;

			while ((index = value.IndexOf(oldValue, start)) >= 0)
			{
				sb.Append(Value.Substring(start, index - start));
				sb.Append(newValue);
				if (delta != 0)
				{
					for (int i = rtfNewRuns.Length - 1; i >= 0; i--)
					{
						if (runs[i].FirstChar >= index)
						{
							if (runs[i].FirstChar >= index + oldValue.Length)
								rtfNewRuns[i].FirstChar += delta;
							else if (runs[i].FirstChar >= index + newValue.Length)
								rtfNewRuns[i].FirstChar = sb.Length - 1;
						}
					}
				}

				start = index + oldValue.Length;
			}
			if (Value.Length - start > 0) sb.Append(Value.Substring(start, Value.Length - start));

			return new TRichString(sb.ToString(), rtfNewRuns, fonts);
		}

		private static string StripSpaces(string aTag)
		{
			for (int i = 0; i < aTag.Length; i++)
			{
				if (Char.IsWhiteSpace(aTag[i]))
				{
					return aTag.Substring(0, i); 
				}
			}
			return aTag;

		}

		private static bool IsElementChar (char c)
		{
			return Char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == ':' || c == '#' || c == '+';
		}


		 
		private static bool GetNameValuePair(string aTag, ref int aPos, out string aName, out string aValue)
		{
			aName = null;
			aValue = null;
			while (aPos < aTag.Length  && Char.IsWhiteSpace(aTag[aPos])) aPos++;
			int nameEnd = aPos;
			while (nameEnd < aTag.Length && (Char.IsLetterOrDigit(aTag[nameEnd]) ||  aTag[nameEnd] == '-' || aTag[nameEnd] == '_')) nameEnd++;
			int eqPos = nameEnd;
			while (eqPos < aTag.Length && Char.IsWhiteSpace(aTag[eqPos])) eqPos++;
			if (eqPos >= aTag.Length - 1 || aTag[eqPos] != '=') return false; //if not found pair.
			eqPos++;
			while (eqPos < aTag.Length && Char.IsWhiteSpace(aTag[eqPos])) eqPos++;
			int valueEnd = eqPos;

			if (aTag[eqPos] == '"')
			{
				valueEnd = valueEnd + 1;
				while (valueEnd < aTag.Length && aTag[valueEnd] != '\"') valueEnd++;
				if (valueEnd >= aTag.Length) return false; //if not value end.
				eqPos++;
			}
			else if  (aTag[eqPos] == '\'')
			{
				valueEnd = valueEnd + 1;
				while (valueEnd < aTag.Length && aTag[valueEnd] != '\'') valueEnd++;
				if (valueEnd >= aTag.Length) return false; //if not value end.
				eqPos++;
			}
			else
			{
				while (valueEnd < aTag.Length && IsElementChar(aTag[valueEnd])) valueEnd++;
			}

			aName = aTag.Substring(aPos, nameEnd - aPos);
			aValue = aTag.Substring(eqPos, valueEnd - eqPos);
			aPos = valueEnd + 1;
			return true;
		}

		private static void AllFontParams(ExcelFile aWorkbook, FontStateStack aTags, TFlxFont aFont, string aTag, string aStrippedTag, bool fromCommandLine)
		{
			int tempPos = aStrippedTag.Length;
			while (tempPos < aTag.Length)
			{
				string name, val;
				if (!GetNameValuePair(aTag, ref tempPos, out name, out val)) return;

				switch (name.ToLower(System.Globalization.CultureInfo.InvariantCulture))	
				{
					case "color":
						Color color = GetColorFromString(aWorkbook, val);
						if (ColorUtils.IsEmpty(color)) return;
						aFont.Color = color;
						break;

					case "face":
						int pos = val.IndexOf(",");
						if (pos >= 0) val = val.Substring(0, pos);
						aFont.Name = val;
						break;

					case "point-size":
						double size;
						if (RuntimeCompat.TryParseNumber(val, CultureInfo.InvariantCulture, out size))
						{
							aFont.Size20 = (int)Math.Round(size * 20);
						}
						break;

					case "size":
						if (fromCommandLine)
						{
							double size20;
							if (!RuntimeCompat.TryParseNumber(val, CultureInfo.InvariantCulture, out size20)) return;
							aFont.Size20 = (int)Math.Round(size20);
							break;
						}

						int[] sizes = new int[]{8, 9, 12, 14, 18, 24, 34};
						string strSize = val.Trim();
						if (strSize.Length < 1) return;
						int newSize = sizes.Length - 1;
						if (strSize[0] == '+' || strSize[0] == '-')
						{
                            double idx = aFont.Size20 / 20;
                            int j;
							for (j = 0; j < sizes.Length - 1; j++)
							{
								if ((sizes[j] + sizes[j + 1]) / 2 >= idx)
								{
									newSize = j; 
									break;
								}
							}

							double perct;
							if (!RuntimeCompat.TryParseNumber(strSize, CultureInfo.InvariantCulture, out perct)) return;
							newSize += (int)Math.Round(perct);
						}
						else
						{
							double ssize;
							if (!RuntimeCompat.TryParseNumber(strSize, CultureInfo.InvariantCulture, out ssize)) return;
							newSize = (int)Math.Round(ssize) - 1;
						}

						if (newSize < 0) newSize = 0;
						if (newSize >= sizes.Length) newSize = sizes.Length - 1;

						aFont.Size20 = sizes[newSize] * 20;
						break;
				}

			}
		}

		private static Color GetColorFromString(ExcelFile aWorkbook, string val)
		{
			int color;
			if (Int32.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out color))
			{
				if (color > 7) color -= 7;
				if (color < 64 - 8) 
				{
					return TExcelColor.FromIndex(color).ToColor(aWorkbook);
				}
				else
				{	//system colors. subract 56 from the original result.
					TSystemColor sys = ColorFactory.GetSystemColor(color - 56);
					if (sys == TSystemColor.NotSystem) return ColorFactory.Empty;
					return TDrawingColor.FromSystem(sys).ToColor(aWorkbook);

				}
			}

			return THtmlColors.GetColor(val);
		}

		private static int ApplyTags(FontStateStack aTags, TFlxFont aFont, ExcelFile aWorkbook, THtmlTag[] tags, int start, int end, bool fromCommandLine)
		{
			for (int i = start; i < end; i++)
			{
				string stag = tags[i].Text.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				string ntag = StripSpaces(stag);

				switch (ntag)
				{
					case "b":
					case "strong":
						aFont.Style |= TFlxFontStyles.Bold;
						break;
					case "/b":
					case "/strong":
						aFont.Style &= ~TFlxFontStyles.Bold;
						break;
					case "i":
					case "em":
						aFont.Style |= TFlxFontStyles.Italic;
						break;
					case "/i":
					case "/em":
						aFont.Style &= ~TFlxFontStyles.Italic;
						break;
					case "s":
					case "strike":
						aFont.Style |= TFlxFontStyles.StrikeOut;
						break;
					case "/s":
					case "/strike":
						aFont.Style &= ~TFlxFontStyles.StrikeOut;
						break;
					case "sub":
						aFont.Style |= TFlxFontStyles.Subscript;
						break;
					case "/sub":
						aFont.Style &= ~TFlxFontStyles.Subscript;
						break;
					case "sup":
						aFont.Style |= TFlxFontStyles.Superscript;
						break;
					case "/sup":
						aFont.Style &= ~TFlxFontStyles.Superscript;
						break;
					case "u":
						aFont.Underline = TFlxUnderline.Single;
						break;
					case "/u":
						aFont.Underline = TFlxUnderline.None;
						break;

					case "tt":
						aTags.fontStack.Push((TFlxFont)aFont.Clone());
						aFont.Name = "Courier New";
						break;
					case "/tt":
						aTags.RestoreFont(aFont);
						break;

					case "font":
						aTags.fontStack.Push((TFlxFont)aFont.Clone());
						AllFontParams(aWorkbook, aTags, aFont, stag, ntag, fromCommandLine);
						break;
					
					case "big":
						aTags.fontStack.Push((TFlxFont)aFont.Clone());
						AllFontParams(aWorkbook, aTags, aFont, "font size = \"+1\"", "font", fromCommandLine);
						break;
					
					case "small":
						aTags.fontStack.Push((TFlxFont)aFont.Clone());
						AllFontParams(aWorkbook, aTags, aFont, "font size = \"-1\"", "font", fromCommandLine);
						break;

					case "/h1":
					case "/h2":
					case "/h3":
					case "/h4":
					case "/h5":
					case "/h6":
					case "/font":
					case "/big":
					case "/small":
						aTags.RestoreFont(aFont);
						break;

					case "h6":
					case "h5":
					case "h4":
					case "h3":
					case "h2":
					case "h1":
						aTags.fontStack.Push((TFlxFont)aFont.Clone());
						int[] sizes = {480, 360, 270, 240, 200, 150};
						aFont.Size20 = sizes[ntag[1] - '1'];
						aFont.Style |= TFlxFontStyles.Bold;
						break;
				}
			}

			return aWorkbook.AddFont(aFont);
		}



		/// <summary>
		///  Converts an html string to a RichString and returns the result.
		/// </summary>
		/// <param name="HtmlString">String to parse.</param>
		/// <param name="aCellFormat">Format of the cell (excluding font).</param>
		/// <param name="aWorkbook">Excelfile this string will be used on.</param>
		public void SetFromHtml(string HtmlString, TFlxFormat aCellFormat, ExcelFile aWorkbook)
		{
			SetFromHtml(HtmlString, aCellFormat, aWorkbook, false);
		}		 
		
		internal void SetFromHtml(string HtmlString, TFlxFormat aCellFormat, ExcelFile aWorkbook, bool fromCommandLine)
		{
			THtmlParsedString ps = new THtmlParsedString(HtmlString);
			Value = ps.Text;
			FontStateStack tags = new FontStateStack();

			TFlxFormat aFormat = aCellFormat;
			TFlxFont font = aFormat.Font;
			int initialRTFRunIdx = aWorkbook.AddFont(font);

			THtmlTag[] tagsArray = ps.Tags;
			TRTFRun[] newRuns = new TRTFRun[tagsArray.Length];
			int newRunsLen = 0;

			for (int i = 0; i < tagsArray.Length; )
			{
				int j = i + 1;
				for (; j < tagsArray.Length && tagsArray[i].Position == tagsArray[j].Position; j++);

				int forIdx = ApplyTags(tags, font, aWorkbook, tagsArray, i, j, fromCommandLine);

				if (forIdx != initialRTFRunIdx && Value != null && tagsArray[i].Position < Value.Length)
				{
					newRuns[newRunsLen].FirstChar = tagsArray[i].Position;
					newRuns[newRunsLen].FontIndex = forIdx;

					initialRTFRunIdx = forIdx;
					newRunsLen++;
				}

				i = j;
			}
			runs = new TRTFRun[newRunsLen];
			Array.Copy(newRuns, 0, runs, 0, newRunsLen);

			LoadFonts(aWorkbook);
		}

		/// <summary>
		/// Returns an html version of this rich string.
		/// </summary>
		/// <param name="aWorkbook">Excelfile this rich string is in.</param>
		/// <param name="aCellFormat">Cell format for this string.</param>
		/// <param name="htmlVersion">Target Html version.</param>
		/// <param name="htmlStyle">Target Html styles.</param>
		/// <param name="aEncoding">Encoding to use for HTML entities.</param>
		/// <returns></returns>
		
		public String ToHtml(ExcelFile aWorkbook, TFlxFormat aCellFormat, THtmlVersion htmlVersion, THtmlStyle htmlStyle, Encoding aEncoding)
		{
			return ToHtml(aWorkbook, aCellFormat, htmlVersion, htmlStyle, aEncoding, null);
		}

		/// <summary>
		/// Returns an html version of this rich string.
		/// </summary>
		/// <param name="aWorkbook">Excelfile this rich string is in.</param>
		/// <param name="aCellFormat">Cell format for his string.</param>
		/// <param name="htmlVersion">Target Html version.</param>
		/// <param name="htmlStyle">Target Html styles.</param>
		/// <param name="aEncoding">Encoding to use for HTML entities.</param>
        /// <param name="OnHtmlFont">Delegate to use for controling how to write HTML fonts. May be null.</param>
        public String ToHtml(ExcelFile aWorkbook, TFlxFormat aCellFormat, THtmlVersion htmlVersion, THtmlStyle htmlStyle, Encoding aEncoding, IHtmlFontEvent OnHtmlFont)
		{
			return ToHtml(aWorkbook, aCellFormat, htmlVersion, htmlStyle, aEncoding, OnHtmlFont, false);
		}

		internal String ToHtml(ExcelFile aWorkbook, TFlxFormat aCellFormat, THtmlVersion htmlVersion, THtmlStyle htmlStyle, Encoding aEncoding, IHtmlFontEvent OnHtmlFont, bool fromCommandLine)
		{
			if (Value == null) return String.Empty;
			if (runs == null || runs.Length == 0) return THtmlEntities.EncodeAsHtml(Value, htmlVersion, aEncoding);
            StringBuilder sb = new StringBuilder();
			StringBuilder tagsToClose = new StringBuilder();

			int lastPos = 0;
			TFlxFont prevFont = aCellFormat.Font;
			
			if (htmlStyle == THtmlStyle.Css && runs.Length > 0 && runs[0].FirstChar != 0 && (aCellFormat.Font.Underline != TFlxUnderline.None || (aCellFormat.Font.Style & TFlxFontStyles.StrikeOut) != 0))
			{
				sb.Append("<span style = '");

				string val = String.Empty;
				if (aCellFormat.Font.Underline != TFlxUnderline.None) val = "underline";
				if ((aCellFormat.Font.Style & TFlxFontStyles.StrikeOut) != 0) val += " line-through";
				sb.Append("text-decoration: ");
				sb.Append(val);
				sb.Append(";'>");
				tagsToClose.Append("</span>");
			}


			for (int i = 0; i < runs.Length; i++)
			{
				if (runs[i].FirstChar - lastPos >= 0)
				{
					TFlxFont font = aWorkbook.GetFont(runs[i].FontIndex);
					sb.Append(THtmlEntities.EncodeAsHtml(Value.Substring(lastPos, runs[i].FirstChar- lastPos), htmlVersion, aEncoding));
                    sb.Append(THtmlTagCreator.BuildFontChangeTags(aWorkbook, aCellFormat.Font, prevFont, font, htmlVersion, htmlStyle, ref tagsToClose, OnHtmlFont, fromCommandLine));
					lastPos = runs[i].FirstChar;
					prevFont = font;
				}
			}
			sb.Append(THtmlEntities.EncodeAsHtml(Value.Substring(lastPos, Value.Length - lastPos), htmlVersion, aEncoding));
			sb.Append(THtmlTagCreator.StringBuilderText(tagsToClose));

			return sb.ToString();
		}
		#region ICloneable Members

		public object Clone()
		{
			return new TRichString(Value, runs, fonts);
		}
		#endregion

		#region true Timplicit Tstring

		#region IConvertible Members
		[CLSCompliant(false)]
		public UInt64 ToUInt64(IFormatProvider provider)
		{
			return Convert.ToUInt64(Value, provider);
		}

		[CLSCompliant(false)]
		public SByte ToSByte(IFormatProvider provider)
		{
			return Convert.ToSByte(Value, provider);
		}

		public double ToDouble(IFormatProvider provider)
		{
			return Convert.ToDouble(Value, provider);
		}

		public DateTime ToDateTime(IFormatProvider provider)
		{
			return Convert.ToDateTime(Value, provider);
		}

		public float ToSingle(IFormatProvider provider)
		{
			return Convert.ToSingle(Value, provider);
		}

		public bool ToBoolean(IFormatProvider provider)
		{
			return Convert.ToBoolean(Value, provider);
		}

		public Int32 ToInt32(IFormatProvider provider)
		{
			return Convert.ToInt32(Value, provider);
		}

		[CLSCompliant(false)]
		public UInt16 ToUInt16(IFormatProvider provider)
		{
			return Convert.ToUInt16(Value, provider);
		}

		public Int16 ToInt16(IFormatProvider provider)
		{
			return Convert.ToInt16(Value, provider);
		}

		public string ToString(IFormatProvider provider)
		{
			return ToString();
		}

		public byte ToByte(IFormatProvider provider)
		{
			return Convert.ToByte(Value, provider);
		}

		public char ToChar(IFormatProvider provider)
		{
			return Convert.ToChar(Value, provider);
		}

		public Int64 ToInt64(IFormatProvider provider)
		{
			return Convert.ToInt64(Value, provider);
		}

		public Decimal ToDecimal(IFormatProvider provider)
		{
			return Convert.ToDecimal(Value, provider);
		}

		public TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public Object ToType(Type conversionType, IFormatProvider provider)
		{
			return ((IConvertible)Value).ToType(conversionType, provider);
		}

		[CLSCompliant(false)]
		public UInt32 ToUInt32(IFormatProvider provider)
		{
			return Convert.ToUInt32(Value, provider);
		}
		#endregion

		/// <summary>
		/// Converts a string to a TRichString
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static implicit operator TRichString(string s)
		{
			return new TRichString(s);
		}

		/// <summary>
		/// Converts a TRichString to a string
		/// </summary>
		/// <param name="r"></param>
		/// <returns></returns>
		public static implicit operator string(TRichString r)
		{
			if (r != null) return r.Value;
			return null;
		}
		#endregion

		#region Comparisons

		/// <summary>
		/// Determines whether two TRichStrings are equal.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override Boolean Equals(object obj)
		{
			TRichString s = obj as TRichString;
			if (s == null) return false;

			if (this.text != s.text) return false;

			if (this.RTFRunCount != s.RTFRunCount) return false;

			TRTFRun[] sruns = s.runs;
			for (int i = RTFRunCount - 1; i >=0; i--)
			{
				if (runs[i] != sruns[i]) return false;
			}

			return true;			
			}

		/// <summary>
		/// Compares two strings. This will only return true if both are identical,
		/// including their name, size and color.
		/// </summary>
		/// <param name="s1"></param>
		/// <param name="s2"></param>
		/// <returns></returns>
		public static Boolean operator ==(TRichString s1, TRichString s2)
		{
			if ((object) s1 == null)
			{
				return ((object) s2 == null);
			}
			return s1.Equals(s2);
		}

		/// <summary>
		/// Compares two strings. This will return true if both are different
		/// in any way.
		/// </summary>
		/// <param name="s1"></param>
		/// <param name="s2"></param>
		/// <returns></returns>
		public static Boolean operator !=(TRichString s1, TRichString s2)
		{
			if ((object) s1 == null)
			{
				return ((object) s2 != null);
			}
			return !s1.Equals(s2);
		}

		/// <summary>
		/// Returns the hash code for this string.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			if (Value != null) return Value.GetHashCode();
			return 0;
		}
		#endregion
	}
	#endregion

}
