using System;
using System.Text;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// TXO record: the text of a text box or comment.
	/// </summary>
	internal class TxoRecord : BiffRecord2, ShapeProperties
	{
		internal TxoRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>The TXO of a new comment: text at the left and top, locked, and no text yet.</summary>
		internal TxoRecord() : base(438, new byte[18])
		{
			// 0x212 sets value 1 in bits 1-3 and in bits 4-6, plus bit 9 to lock the text.
			OptionFlags = 0x212;
		}

		/// <summary>Alignment (bits 1-3 and 4-6) and lock text (bit 9) of the text.</summary>
		internal int OptionFlags
		{
			get { return GetWord(0); }
			set { SetWord(0, value); }
		}

		/// <summary>0 normal, 1 vertical, 2 rotated 90 degrees, 3 rotated -90 degrees.</summary>
		internal int Rotation
		{
			get { return GetWord(2); }
			set { SetWord(2, value); }
		}

		/// <summary>
		/// The text, read from the CONTINUE records after the TXO (each one starts with its high byte flag).
		/// The font runs after the text refer to the workbook fonts, which this record does not know: the text comes plain.
		/// </summary>
		internal TRichString String()
		{
			int cch = GetWord(10);
			// The character count is at offset 10. A count of zero, or no following record, gives
			// empty text.
			if (cch == 0 || fNextRecord == null) return new TRichString();
			BiffRecord2 node = this;
			// Start past this record's own data so that reading begins in the first CONTINUE.
			int pos = DataLength();
			byte flags = 0;
			StringBuilder sb = new StringBuilder(cch);
			XlsStringCodec.ReadContinuedString(ref node, ref pos, sb, 0, ref flags, cch);
			return new TRichString(sb.ToString());
		}

		/// <summary>
		/// Writes the text in CONTINUE records of at most 8224 bytes, and the two font runs that close it (default font).
		/// </summary>
		internal void SetString(TRichString value)
		{
			string text = value == null ? string.Empty : value.Value;
			SetWord(10, text.Length);
			// Offset 12 holds the run bytes: 16 for two 8 byte runs, or 0 when there is no text.
			SetWord(12, text.Length == 0 ? 0 : 16);
			// Drop any earlier CONTINUE chain before the new one is built.
			fNextRecord = null;
			if (text.Length == 0) return;

			bool wide = false;
			// A single character above 0xFF makes the whole text two bytes per character.
			foreach (char c in text) if (c > 0xFF) wide = true;
			int charSize = wide ? 2 : 1;
			// Each CONTINUE holds a flag byte plus at most 8223 bytes: 8223 characters, or 4111
			// when wide.
			int maxChars = (8224 - 1) / charSize;

			BiffRecord2 last = this;
			for (int start = 0; start < text.Length; start += maxChars)
			{
				int count = Math.Min(maxChars, text.Length - start);
				byte[] data = new byte[1 + count * charSize];
				data[0] = (byte)(wide ? 1 : 0);
				for (int i = 0; i < count; i++)
				{
					char c = text[start + i];
					data[1 + i * charSize] = (byte)c;
					if (wide) data[2 + i * charSize] = (byte)(c >> 8);
				}
				last.fNextRecord = new BiffRecord2(60, data);
				last = last.fNextRecord;
			}

			byte[] runs = new byte[16];
			// The second run starts at the end of the text, and both font fields stay 0.
			ByteBufferHelper.WriteUInt16(runs, 8, text.Length);
			last.fNextRecord = new BiffRecord2(60, runs);
		}

		bool ShapeProperties.IsNotSaved()
		{
			return false;
		}

		void ShapeProperties.MoveFormulasToCopiedSheet(ObjectLinkInfo links)
		{
		}

		void ShapeProperties.UpdateFormulas(ChangeNotice notice)
		{
		}
	}
}
