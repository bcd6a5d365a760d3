/*
 * Gives typed get/set access to the fields of one cell-format record, stored as fixed-offset 16-
 * and 32-bit values in a caller-supplied byte array. The constructor keeps a reference to the
 * array, so setters write into the caller's buffer, which must hold at least 20 bytes for every
 * accessor to be usable. Derived getters pick bit fields out of those words with shifts and masks.
 */
using FlexCel.Core;

namespace XlsRecords
{
#pragma warning disable 1591

	/// <summary>
	/// A format record.
	/// </summary>
	internal class CellFormatRecord
	{
		private byte[] data;

		internal CellFormatRecord(byte[] buffer)
		{
			data = buffer;
		}

		/// <summary>
		/// Layout: font at 0, format at 2, attributes at 4, alignment at 6, border bits at 8, fill
		/// at 10, diagonal at 12, packed borders as 32 bits at 14, and protection at 18.
		/// </summary>
		internal int get_Font()
		{
			return ByteBufferHelper.ReadUInt16(data, 0);
		}

		internal void set_Font(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 0, value);
		}

		internal int get_Format()
		{
			return ByteBufferHelper.ReadUInt16(data, 2);
		}

		internal void set_Format(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 2, value);
		}

		internal int get_Attributes()
		{
			return ByteBufferHelper.ReadUInt16(data, 4);
		}

		internal void set_Attributes(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 4, value);
		}

		internal int get_AlignmentBits()
		{
			return ByteBufferHelper.ReadUInt16(data, 6);
		}

		internal void set_AlignmentBits(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 6, value);
		}

		internal int get_BorderBits()
		{
			return ByteBufferHelper.ReadUInt16(data, 8);
		}

		internal void set_BorderBits(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 8, value);
		}

		internal int get_FillBits()
		{
			return ByteBufferHelper.ReadUInt16(data, 10);
		}

		internal void set_FillBits(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 10, value);
		}

		/// <summary>
		/// Only writes 16 bits at offset 12; get_DiagonalStyle reads 32 bits starting at the same
		/// offset.
		/// </summary>
		internal void set_DiagonalBits(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 12, value);
		}

		internal long get_PackedBorders()
		{
			return ByteBufferHelper.ReadUInt32(data, 14);
		}
		internal void set_PackedBorders(long value)
		{
			ByteBufferHelper.WriteUInt32(data, 14, value);
		}

		internal int get_Protection()
		{
			return ByteBufferHelper.ReadUInt16(data, 18);
		}

		internal void set_Protection(int value)
		{
			ByteBufferHelper.WriteUInt16(data, 18, value);
		}


		/// <summary>
		/// Example: attributes 0x0154 has bit 0x4 set, so IsStyle is true, and ParentStyleIndex is
		/// (0x0154 &gt;&gt; 4) &amp; 0xFFF = 0x15 = 21.
		/// </summary>
		internal bool get_IsStyle()
		{
			return (get_Attributes() & 0x4) != 0;
		}
	
		internal int get_ParentStyleIndex()
		{
			return (get_Attributes() >> 4) & 0xFFF;
		}



		/// <summary>
		/// Takes the top six bits (26 to 31) of the 32-bit packed-border value.
		/// </summary>
		internal int get_PatternIndex()
		{
			return (int)((get_PackedBorders() & 0x3F << 26) >> 26);
		}

		internal int get_ProtectionStyle()
		{
			return get_Protection() & 0x7F;
		}

		
		internal int get_ProtectionMode()
		{
			return (get_Protection() & 0x7F << 7) >> 7;
		}

		internal int get_FillPattern()
		{
			return get_FillBits() & 0x3F;
		}

		internal int get_BorderTopIndex()
		{
			return get_BorderBits() & 0x7F;
		}

		internal int get_BorderBottomIndex()
		{
			return (get_BorderBits() & 0x7F << 7) >> 7;
		}


		/// <summary>
		/// The byte variant masks 4 bits and the 16-bit variant masks 3 bits; the Long variants
		/// read 32 bits, masking 4 bits for a style and 7 bits for a field.
		/// </summary>
		internal TFlxBorderStyle ReadBorderStyleByte(int index, byte shiftNeeded)
		{
			return (TFlxBorderStyle)((data[index] >> shiftNeeded) & 0xF);
		}


		internal TFlxBorderStyle ReadBorderStyle(int index, byte shiftNeeded)
		{
			return (TFlxBorderStyle)((ByteBufferHelper.ReadUInt16(data, index) >> shiftNeeded) & 0x7);
		}

		
		internal int ReadBitField(int index, byte shiftNeeded)
		{
			int ret = ((ByteBufferHelper.ReadUInt16(data, index) >> shiftNeeded) & 0x7F);
			return ret;
		}

		internal TFlxBorderStyle ReadBorderStyleLong(int index, byte shiftNeeded)
		{
			return (TFlxBorderStyle)((int)((ByteBufferHelper.ReadUInt32(data, index) >> shiftNeeded) & 0xF));
		}

		
		internal int ReadBitFieldLong(int index, byte shiftNeeded)
		{
			int ret = (int)((ByteBufferHelper.ReadUInt32(data, index) >> shiftNeeded) & 0x7F);
			return ret;
		}

		internal TFlxDiagonalBorder get_DiagonalStyle()
		{
			// Bits 14 and 15 of the 32-bit value at offset 12.
			return (TFlxDiagonalBorder)((int)((ByteBufferHelper.ReadUInt32(data, 12) >> 14) & 0x3));
		}
	
		internal TVFlxAlignment get_VAlign()
		{
			// Example: alignment 0x23 gives a VAlign of 2 from bits 4 to 6 and an HAlign of 3 from
			// bits 0 to 2.
			return (TVFlxAlignment)((get_AlignmentBits() & 0x70) >> 4);
		}

		internal THFlxAlignment get_HAlign()
		{
			return (THFlxAlignment)(get_AlignmentBits() & 0x7);
		}

	}
}
