using System;

namespace XlsRecords
{
	/// <summary>
	/// A NAMECMT record: the comment of a defined name. Its data: future record header (12), name length (2),
	/// comment length (2), the name and the comment as strings without length.
	/// </summary>
	internal class TextPairRecord : BiffRecord2
	{
		internal TextPairRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>The defined name the comment belongs to.</summary>
		internal string Name
		{
			get
			{
				string result = String.Empty;
				long bytesRead = 0;
				// The name starts at 16, after the 12 byte header and both lengths. The word at 12
				// is its length.
				XlsStringCodec.ReadXlsString(false, fData, 16, true, GetWord(12), ref result, ref bytesRead);
				return result;
			}
		}

		/// <summary>The comment.</summary>
		internal string Text
		{
			get
			{
				string name = String.Empty;
				long nameLen = 0;
				XlsStringCodec.ReadXlsString(false, fData, 16, true, GetWord(12), ref name, ref nameLen);
				string result = String.Empty;
				long bytesRead = 0;
				// The comment starts where the name ends, so the name is read first to learn its
				// byte size.
				XlsStringCodec.ReadXlsString(false, fData, 16 + (int)nameLen, true, GetWord(14), ref result, ref bytesRead);
				return result;
			}
		}
	}
}
