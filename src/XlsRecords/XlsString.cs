using System;
using System.Text;
using System.Collections.Generic;

using FlexCel.XlsAdapter;


namespace XlsRecords
{
	#region TXlsStringGetter
	/// <summary>
	/// A raw XLUnicodeString using the newer BIFF8 format.
	/// </summary>
	internal class XlsString
	{
		#region Variables
		private ScopeKind lengthType;

		internal byte Flags;
		internal string Text;
		internal byte[] RichTextRuns; //formatting runs. Includes count as expected by Excel.
		internal byte[] ExtendedData; //extended string

		/// <summary>
		/// Built from Text only; Equals also compares Flags, runs and extended data, so equal
		/// strings always share a hash.
		/// </summary>
		internal int HashCode;	//faster hash (avoids string hashing)

		#endregion

		#region Properties
		private string GetText()
		{
			return Text;
		}
		#endregion

		#region Constructors


		/// <summary>
		/// Reads a XLUnicodeString using the newer BIFF8 format.
		/// </summary>
		internal XlsString(ScopeKind strLenType, ref BiffRecord2 xls, ref int position)
		{
			// The enum value is the byte width of the length field, as GetByteCount also assumes.
			this.lengthType = strLenType;
			byte[] data = new byte[(byte)this.lengthType];

			int stringLength = 0;
			ByteBufferHelper.CopyRecordChain(ref xls, ref position, data);
			if (this.lengthType == ScopeKind.String8Bit)
				stringLength = data[0];
			else
				stringLength = BitConverter.ToUInt16(data, 0);

			byte[] buf1 = new byte[1];
			ByteBufferHelper.CopyRecordChain(ref xls, ref position, buf1);
			Flags = buf1[0];

			byte[] buf2;
			// Header fields must be read in stream order: length, flags, run count, extended size,
			// then characters, runs, extended bytes.
			if (HasRichText())
			{
				buf2 = new byte[2];
				ByteBufferHelper.CopyRecordChain(ref xls, ref position, buf2);

				// Each run takes 4 bytes, so 3 runs need 12.
				RichTextRuns = new byte[4 * System.BitConverter.ToUInt16(buf2, 0)];
			}
			else RichTextRuns = null;


			byte[] n4;

			if (HasExtendedData())
			{
				n4 = new byte[4];

				ByteBufferHelper.CopyRecordChain(ref xls, ref position, n4);

				ExtendedData = new byte[ByteBufferHelper.ReadUInt32(n4, 0)];
			}
			else ExtendedData = null;

			StringBuilder sb = new StringBuilder(stringLength);
			// Flags goes by ref so the codec can change it while reading the characters.
			XlsStringCodec.ReadContinuedString(ref xls, ref position, sb, this.Flags, ref this.Flags, stringLength);
			Text = sb.ToString();

			if (RichTextRuns != null)
			{
				ByteBufferHelper.CopyRecordChain(ref xls, ref position, RichTextRuns);
			}
			if (ExtendedData != null)
			{
				ByteBufferHelper.CopyRecordChain(ref xls, ref position, ExtendedData);
			}
			HashCode = GetText().GetHashCode();
		}


		/// <summary>
		/// Writes a XLUnicodeString using either up to the newer BIFF8 format.
		/// </summary>
		/// <param name="value">String to write</param>
		/// <param name="strLenType">To write a XLUnicodeRichExtendedString with the count of rich text values and the count of font-change values, use String16Bit.</param>
		/// <param name="style">Formatting runs (rich text)</param>
		/// <param name="forceUnicode">If true, forces using 16 bit representation of the string, even if it would fit in 8 bit.</param>
		internal XlsString(ScopeKind strLenType, string value, FlexCel.Core.TRTFRun[] style, bool forceUnicode)
		{
			lengthType = strLenType;
			if (lengthType == ScopeKind.String8Bit)
			{
				// An 8-bit length field cannot hold more than 255 characters.
				if (value.Length > 255) ErrorHandler.ThrowException(XlsErr.ErrInvalidStringRecord); 
			}

			Flags = 0;
			// Bit 1 selects 2-byte characters.
			if (forceUnicode || XlsStringCodec.HasWideChars(value)) Flags = 1;

			if (style != null && style.Length > 0)
			{
				Flags |= 8; //it has formatting runs.

				RichTextRuns = FlexCel.Core.TRTFRun.ToByteArray(style);
			}
			else RichTextRuns = null;

			// Strings built here never carry extended data, so bit 4 stays clear.
			ExtendedData = null;

			Text = value;
			HashCode = GetText().GetHashCode();
		}

		#endregion

		#region Methods

		public override int GetHashCode()
		{
			return HashCode;
		}

		public override bool Equals(object obj)
		{
			XlsString aux = obj as XlsString;
			if (aux == null) return false;
			return aux.Flags == this.Flags &&
					aux.Text == this.Text &&
					ByteBufferHelper.BytesEqual(aux.RichTextRuns, this.RichTextRuns) &&
					ByteBufferHelper.BytesEqual(aux.ExtendedData, this.ExtendedData);
		}
		#endregion

		#region Properties

		internal bool HasExtendedData()
		{
			return (this.Flags & 0x4) == 0x4;
		}

		internal bool HasRichText()
		{
			return (this.Flags & 0x8) == 0x8;
		}

		internal int GetCharSize()
		{
			if ((this.Flags & 0x1) == 0)
				return 1;
			return 2;
		}

		internal int GetByteCount()
		{
			// E.g. a 2-byte length field, "abc" in 1-byte chars, no runs: 2+1+3 = 6.
			int result = (int)lengthType + 1 + Text.Length * GetCharSize();
			if (HasRichText()) result += 2 + RichTextRuns.Length;
			if (HasExtendedData()) result += 4 + ExtendedData.Length;
			return result;
		}
		

		#endregion

		#region Write


		internal void WriteTo(byte[] arr, int offset)
		{
			WriteTo(arr, offset, true);
		}


		/// <param name="writeLengthField">Use false when writing an xlstring inside a biff record that has its own length field. (i.e. names, workspaces, etc)</param>
		internal void WriteTo(byte[] arr, int offset, bool writeLengthField)
		{
			if (writeLengthField)
			{
				switch (this.lengthType)
				{
					case ScopeKind.String8Bit:
						arr[offset] = (byte)Text.Length;
						++offset;
						break;
					case ScopeKind.String16Bit:
						ByteBufferHelper.WriteUInt16(arr, offset, (ushort)Text.Length);
						offset += 2;
						break;
					default:
						break;
				}
			}

			arr[offset] = this.Flags;
			++offset;
			if (HasRichText())
			{
				// The count is stored in runs, not bytes.
				ByteBufferHelper.WriteUInt16(arr, offset, (ushort)(RichTextRuns.Length / 4));
				offset += 2;
			}
			if (HasExtendedData())
			{
				ByteBufferHelper.WriteUInt32(arr, offset, (uint)ExtendedData.Length);
				offset += 4;
			}

			if (Text.Length > 0)
			{
				if (GetCharSize() == 1)
				{
					// Characters that do not fit in one byte throw instead of being truncated.
					if (!XlsStringCodec.TryWriteLatin1(Text, arr, offset)) ErrorHandler.ThrowException(XlsErr.ErrInvalidStringRecord);
					offset += Text.Length;
				}
				else
				{
					Encoding.Unicode.GetBytes(Text, 0, Text.Length, arr, offset);
					offset += Text.Length * GetCharSize();
				}
			}
			// Runs and extended bytes follow the characters, mirroring the reading order.
			if (HasRichText())
			{
				RichTextRuns.CopyTo(arr, offset);
				offset += RichTextRuns.Length;
			}
			if (HasExtendedData())
			{
				ExtendedData.CopyTo(arr, offset);
				offset += ExtendedData.Length;
			}
			
		}

		#endregion
	}
	#endregion
}
