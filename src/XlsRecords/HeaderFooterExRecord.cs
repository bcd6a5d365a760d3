/*
 * Writes a HEADERFOOTER record holding the even-page and first-page headers and footers and their
 * flags, and works out its size. Write and GetSize both build the four texts with GetTexts and
 * measure them with GetDataSize. Because of that, the size in the record header and the size
 * GetSize reports are computed the same way.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// HEADERFOOTER record: the even page and first page headers and footers of a sheet view and their options;
	/// each text that is not empty follows as a string with its own length.
	/// </summary>
	internal class HeaderFooterExRecord : BiffRecord2
	{
		private const int RecordId = 0x089C;
		/// <summary>
		/// 12 bytes for the repeated id and ten zero bytes, 16 for the sheet GUID, 2 for the flags
		/// and 2 for each of the four text lengths: 38 in all.
		/// </summary>
		private const int FixedSize = 12 + 16 + 2 + 4 * 2;

		internal HeaderFooterExRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, Guid sheetId, THeaderAndFooter headerFooter)
		{
			string[] texts = GetTexts(headerFooter);
			// The length in the keyed pair excludes the pair's own 4 bytes; GetSize adds them
			// back.
			writer.WriteKeyedPair(RecordId, (ushort)GetDataSize(texts));
			writer.WriteUInt16(RecordId);
			writer.Write(new byte[10], 10);
			writer.Write(sheetId.ToByteArray(), 16);
			int flags = 0;
			if (headerFooter.DiffEvenPages) flags |= 0x01;
			if (headerFooter.DiffFirstPage) flags |= 0x02;
			if (headerFooter.ScaleWithDoc) flags |= 0x04;
			if (headerFooter.AlignMargins) flags |= 0x08;
			writer.WriteUInt16((ushort)flags);
			// All four lengths are written, 0 for an empty text, in the order GetTexts returns
			// them. Only the non-empty texts follow.
			foreach (string text in texts)
			{
				writer.WriteUInt16((ushort)text.Length);
			}
			foreach (string text in texts)
			{
				if (text.Length == 0) continue;
				XlsString xlsString = new XlsString(ScopeKind.TwoByte, text, null, false);
				byte[] data = new byte[xlsString.GetByteCount()];
				xlsString.WriteTo(data, 0, true);
				writer.Write(data, data.Length);
			}
		}

		internal static int GetSize(THeaderAndFooter headerFooter)
		{
			return 4 + GetDataSize(GetTexts(headerFooter));
		}

		private static string[] GetTexts(THeaderAndFooter headerFooter)
		{
			// Null texts become empty strings, so they get length 0 and no string data.
			return new string[] { headerFooter.EvenHeader ?? String.Empty, headerFooter.EvenFooter ?? String.Empty, headerFooter.FirstHeader ?? String.Empty, headerFooter.FirstFooter ?? String.Empty };
		}

		private static int GetDataSize(string[] texts)
		{
			int result = FixedSize;
			foreach (string text in texts)
			{
				if (text.Length > 0) result += new XlsString(ScopeKind.TwoByte, text, null, false).GetByteCount();
			}
			return result;
		}
	}
}
