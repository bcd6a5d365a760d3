using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// BOF record: starts the records of the globals or of a sheet, and says which.
	/// </summary>
	internal class BofRecord : BiffRecord2
	{
		internal BofRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>A BOF record is never encrypted.</summary>
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			writer.WriteKeyedPair((ushort)Id, (ushort)DataLength());
			writer.WriteRaw(fData, DataLength());
		}

		/// <summary>A BIFF8 BOF for a section: 4 the workbook globals, else a TSheetType (worksheet or chart).</summary>
		internal static BofRecord CreateBiff8(int kind)
		{
			// 16 bytes; fields not set below stay zero.
			byte[] data = new byte[16];
			ByteBufferHelper.WriteUInt16(data, 0, 0x0600);
			// BIFF8 version, then the section type: 0x0005 globals, 0x0020 chart, 0x0010 any other
			// sheet.
			ByteBufferHelper.WriteUInt16(data, 2, kind == 4 ? 0x0005 : kind == (int)TSheetType.Chart ? 0x0020 : 0x0010);
			ByteBufferHelper.WriteUInt16(data, 4, 0x0DBB);
			ByteBufferHelper.WriteUInt16(data, 6, 0x07CC);
			return new BofRecord((int)TokenKind.Bof, data);
		}
	}
}
