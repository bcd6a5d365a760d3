using System;
using System.Collections.Generic;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	/// <summary>
	/// The FORMAT records of the workbook: the number formats it defines, by their index. The built-in
	/// formats Excel knows by index are not written.
	/// </summary>
	internal class FormatList : ItemList<BiffRecord2>
	{
		/// <summary>
		/// Indices below this belong to built-in formats. New custom formats take the lowest free
		/// index from here up.
		/// </summary>
		private const int FirstCustomFormat = 164;
		private Dictionary<int, string> formats = new Dictionary<int, string>();

		internal static FormatList Create()
		{
			return new FormatList();
		}

		internal override void OnItemAdded(BiffRecord2 o, int index)
		{
			BiffRecord2 rec = o;
			int pos = 2;
			// Word 0 is the format index and the text starts at byte 2. A second record with the
			// same index overwrites the text kept here.
			formats[o.GetWord(0)] = new XlsString(ScopeKind.String16Bit, ref rec, ref pos).Text;
		}

		internal override void OnItemRemoved(BiffRecord2 o, int index)
		{
			formats.Remove(o.GetWord(0));
		}

		internal string GetFormat(int formatIndex)
		{
			string result;
			// A FORMAT record for an index wins over the built-in format with that index.
			if (formats.TryGetValue(formatIndex, out result)) return result;
			if (formatIndex >= 0 && formatIndex < XlsFile.BuiltInNumFmts.Length && XlsFile.BuiltInNumFmts[formatIndex] != null) return XlsFile.BuiltInNumFmts[formatIndex];
			// An index that is neither defined nor built in yields an empty string, not null.
			return string.Empty;
		}

		internal string Format(int formatIndex)
		{
			return GetFormat(formatIndex);
		}

		/// <summary>Index of the format, or -1 when the workbook does not know it.</summary>
		internal int IndexOfFormat(string format)
		{
			// Null is looked up as the empty string.
			if (format == null) format = string.Empty;
			// Built-in formats are checked first, so a custom format with the same text as a
			// built-in one gets the built-in index.
			int builtIn = Array.IndexOf(XlsFile.BuiltInNumFmts, format);
			if (builtIn >= 0) return builtIn;
			foreach (KeyValuePair<int, string> f in formats)
			{
				if (f.Value == format) return f.Key;
			}
			return -1;
		}

		/// <summary>Index of the format, adding a FORMAT record for it when the workbook does not know it yet.</summary>
		internal int AddFormat(string format)
		{
			int result = IndexOfFormat(format);
			if (result >= 0) return result;

			// Example: with 164 and 165 taken, the new format gets 166.
			result = FirstCustomFormat;
			while (formats.ContainsKey(result)) result++;
			Add(new FormatRecord(format, result));
			return result;
		}

		internal long GetTotalSize()
		{
			return TotalRecordSize();
		}
	}
}
