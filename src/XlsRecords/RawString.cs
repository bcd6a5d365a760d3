/*
 * Holds the raw parts of a property set: strings as undecoded bytes plus a Unicode flag,
 * dictionary entries as an id and a raw name, and the map from id to value. PropertySetReader
 * fills these and decodes them once it knows the code page.
 */
using System.Collections.Generic;
using System.Text;
using Support;


namespace XlsRecords
{
	internal class PropertyItem
	{
		internal uint Id;
		internal RawString Value;

		internal NumberLabelPair ToPair(Encoding encoding)
		{
			return new NumberLabelPair(Id, Value.Decode(encoding));
		}
	}

	internal class RawString
	{
		internal byte[] Bytes;
		internal bool IsUnicode;

		internal RawString(byte[] bytes, bool isUnicode)
		{
			Bytes = bytes;
			IsUnicode = isUnicode;
		}

		internal string Decode(Encoding encoding)
		{
			int length = Bytes.Length;
			while (length > 0 && Bytes[length - 1] == 0)
			{
				length--;
			}
			// Trailing zeros are trimmed. For UTF-16, an odd length gets one zero back. Example:
			// "Budget" as 13 bytes ends in 't', 00, 00; trimming gives 11, and 12 bytes decode to
			// "Budget". Single-byte strings decode with the section's code page.
			if ((IsUnicode || encoding.CodePage == 1200) && length % 2 == 1 && length < Bytes.Length)
			{
				length++;
			}
			if (length == 0)
			{
				return string.Empty;
			}
			if (IsUnicode)
			{
				return Encoding.Unicode.GetString(Bytes, 0, length);
			}
			return encoding.GetString(Bytes, 0, length);
		}
	}

	internal sealed class PropertyDictionary : Dictionary<uint, object>
	{
	}

	internal class DocumentSummary
	{
		internal string Title;
		internal string Subject;
		internal string Keywords;

		internal void Clear()
		{
			Title = null;
			Subject = null;
			Keywords = null;
		}
	}
}
