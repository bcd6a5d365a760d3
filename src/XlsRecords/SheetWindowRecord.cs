/*
 * Holds a sheet's window settings: a 16-bit option mask, top-left visible cell, gridline colour
 * and, in the 18-byte form, three zoom values. Most boolean properties are single bits read
 * through get_OptionBits, which on chart sheets reports only bit 16 plus the stored bit 512.
 * Accept records whether the sheet is a chart sheet. WriteTo emits the 10- or 18-byte layout that
 * matches DataLength, and WriteBiff emits a shorter form with only the position, frozen-panes and
 * selected bits.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
namespace XlsRecords
{
	internal class SheetWindowRecord : BiffRecord
	{
		internal int RecordId;
		private int optionBits;
		internal int TopRow;
		internal int LeftColumn;
		private TExcelColor gridColor;
		internal int ZoomNormal;
		internal int ZoomPreview;
		internal int ZoomPageBreak;
		/// <summary>
		/// Always 10 or 18. WriteTo uses it both as the declared size and to decide whether to
		/// write the zoom words.
		/// </summary>
		internal int DataLength;
		private bool isChartSheet;
		internal SheetWindowRecord(bool shortRecord)
		{
			this.RecordId = 574;
			// Starts from a fixed option mask; the gridline colour starts at palette index 64.
			this.SetOptionBits(1718);
			this.gridColor = TExcelColor.FromIndex(64L);
			if (shortRecord)
			{
				this.DataLength = 10;
				return;
			}
			this.DataLength = 18;
		}
		internal SheetWindowRecord(int recordId, byte[] data)
		{
			this.RecordId = recordId;
			this.SetOptionBits(ByteBufferHelper.ReadUInt16(data, 0));
			this.TopRow = ByteBufferHelper.ReadUInt16(data, 2);
			this.LeftColumn = ByteBufferHelper.ReadUInt16(data, 4);
			this.gridColor = TExcelColor.FromIndex(ByteBufferHelper.ReadUInt16(data, 6));
			// The zoom words exist only in the 18-byte form; offset 8 is not read.
			if (data.Length > 10)
			{
				this.ZoomNormal = ByteBufferHelper.ReadUInt16(data, 10);
				this.ZoomPreview = ByteBufferHelper.ReadUInt16(data, 12);
				this.ZoomPageBreak = ByteBufferHelper.ReadUInt16(data, 14);
			}
			this.DataLength = data.Length;
			// Any other length throws, even though the fields above have already been read.
			if (this.DataLength != 10 && this.DataLength != 18)
			{
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal override int GetRecordId()
		{
			return this.RecordId;
		}
		protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			// A shallow copy with bits 512 and 1024 cleared on the copy only.
			SheetWindowRecord result = this.MemberwiseClone() as SheetWindowRecord;
			result.SetViewBits(false);
			return result;
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			context.CurrentSheet.Window = this;
			this.isChartSheet = (context is ChartContextState);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_OptionBits()
		{
			// On chart sheets every stored bit except 512 is hidden and bit 16 is forced on.
			// Setters built on this getter therefore store only those bits plus their own change.
			if (this.isChartSheet)
			{
				return 16 | (this.optionBits & 512);
			}
			return this.optionBits;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetOptionBits(int value)
		{
			this.optionBits = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal TSheetOptions get_Options()
		{
			// Exposes only the bits in mask 2295; set_Options replaces those bits and keeps all
			// the others (-2296 is the complement of 2295).
			return (TSheetOptions)(this.get_OptionBits() & 2295);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Options(TSheetOptions value)
		{
			TSheetOptions newOptions = value & (TSheetOptions.ShowFormulaText | TSheetOptions.ShowGridLines | TSheetOptions.ShowRowAndColumnHeaders | TSheetOptions.ZeroValues | TSheetOptions.AutomaticGridLineColors | TSheetOptions.RightToLeft | TSheetOptions.OutlineSymbols | TSheetOptions.PageBreakView);
			TSheetOptions otherOptions = (TSheetOptions)(this.get_OptionBits() & -2296);
			this.SetOptionBits((int)(otherOptions | newOptions));
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_OptionBits(int value)
		{
			this.SetOptionBits(value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_Selected()
		{
			return (this.get_OptionBits() & 256) != 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Selected(bool value)
		{
			if (value)
			{
				this.SetOptionBits(this.get_OptionBits() | 256);
				return;
			}
			this.SetOptionBits(this.get_OptionBits() & -257);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_FrozenPanes()
		{
			return (this.get_OptionBits() & 8) != 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_FrozenPanes(bool value)
		{
			if (value)
			{
				this.SetOptionBits(this.get_OptionBits() | 8);
				return;
			}
			this.SetOptionBits(this.get_OptionBits() & -9);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_PageBreakView()
		{
			return (this.get_OptionBits() & 512) != 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetViewBits(bool value)
		{
			if (value)
			{
				this.optionBits |= 1536;
				return;
			}
			this.optionBits &= -1537;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_ShowGridLines()
		{
			return (this.get_OptionBits() & 2) != 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_ShowGridLines(bool value)
		{
			if (value)
			{
				this.SetOptionBits(this.get_OptionBits() | 2);
				return;
			}
			this.SetOptionBits(this.get_OptionBits() & -3);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_ShowGridHeadings()
		{
			return (this.get_OptionBits() & 4) != 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_ShowGridHeadings(bool value)
		{
			if (value)
			{
				this.SetOptionBits(this.get_OptionBits() | 4);
				return;
			}
			this.SetOptionBits(this.get_OptionBits() & -5);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_ShowFormulaText()
		{
			return (this.get_OptionBits() & 1) != 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_ShowFormulaText(bool value)
		{
			if (value)
			{
				this.SetOptionBits(this.get_OptionBits() | 1);
				return;
			}
			this.SetOptionBits(this.get_OptionBits() & -2);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal bool get_HideZeroValues()
		{
			// Inverted: bit 16 set means zero values are shown.
			return (this.get_OptionBits() & 16) == 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_HideZeroValues(bool value)
		{
			if (!value)
			{
				this.SetOptionBits(this.get_OptionBits() | 16);
				return;
			}
			this.SetOptionBits(this.get_OptionBits() & -17);
		}
		internal TExcelColor GetGridColor(ExcelFile xls)
		{
			TExcelColor color = this.gridColor;
			return color;
		}
		internal void SetGridColor(TExcelColor color)
		{
			this.gridColor = color;
			// Setting an explicit colour also clears bit 32 in the option mask.
			this.SetOptionBits(this.get_OptionBits() & -33);
		}
		internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper helper)
		{
			base.WriteBiff(writer, row, helper);
			writer.WriteByteValue(62);
			writer.WriteUInt16((ushort)this.TopRow);
			// Only the low byte of LeftColumn is written, so columns above 255 are truncated.
			writer.WriteByteValue((byte)this.LeftColumn);
			ushort flags = 0;
			if (this.get_FrozenPanes())
			{
				flags |= 8;
			}
			if (this.get_Selected())
			{
				flags |= 256;
			}
			writer.WriteUInt16(flags);
		}
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			writer.WriteKeyedPair((ushort)this.RecordId, (ushort)this.DataLength);
			writer.WriteUInt16((ushort)this.get_OptionBits());
			writer.WriteUInt16((ushort)this.TopRow);
			writer.WriteUInt16((ushort)this.LeftColumn);
			// The colour is converted to a palette index at write time and is not cached.
			writer.WriteUInt16((ushort)this.gridColor.GetBiff8ColorIndexNoCache(context.Palette, Support.BorderStyle.GridLine));
			writer.WriteUInt16(0);
			// 5 words make the 10-byte form; the 4 further words make 18, which matches
			// DataLength.
			if (this.DataLength == 18)
			{
				writer.WriteUInt16((ushort)this.ZoomNormal);
				writer.WriteUInt16((ushort)this.ZoomPreview);
				writer.WriteUInt16((ushort)this.ZoomPageBreak);
				writer.WriteUInt16(0);
			}
		}
		internal override int GetRecordSize()
		{
			// Data plus the 4-byte record header.
			return this.GetDataSize() + 4;
		}
		internal override int GetDataSize()
		{
			return this.DataLength;
		}
	}
}
