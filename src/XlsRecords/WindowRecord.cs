/*
 * Gives typed access to a workbook window record's 18 data bytes. Position words at offsets 0 and
 * 2 are signed, size words at 4 and 6 read as at least 1, and the options, active sheet, first
 * visible sheet and tab ratio are at offsets 8, 10, 12 and 16. The parameterless constructor fills
 * the data from a fixed 18-byte table. Both writers first store the width and height back through
 * the at-least-1 rule, so a stored 0 is written as 1. AddTo appends the window to the workbook's
 * window array.
 */
using FlexCel.Core;
namespace XlsRecords
{
	internal class WindowRecord : BiffRecord2
	{
		internal ObjectList Attachments;
		internal WindowRecord(int recordId, byte[] data) : base(recordId, data)
		{
		}
		internal WindowRecord() : base(61, new byte[]
		{
			0,
			0,
			0,
			0,
			249,
			81,
			71,
			49,
			56,
			0,
			0,
			0,
			0,
			0,
			1,
			0,
			88,
			2
		})
		{
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_WindowX()
		{
			// Cast to short so values above 32767 are read as negative offsets.
			return (short)this.GetWord(0);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_WindowX(int value)
		{
			this.SetWord(0, (ushort)value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_WindowY()
		{
			return (short)this.GetWord(2);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_WindowY(int value)
		{
			this.SetWord(2, (ushort)value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_WindowWidth()
		{
			return this.GetPositiveWord(4);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_WindowWidth(int value)
		{
			this.SetWord(4, value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_WindowHeight()
		{
			return this.GetPositiveWord(6);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_WindowHeight(int value)
		{
			this.SetWord(6, value);
		}
		/// <summary>
		/// Any value of 0 or less is reported as 1.
		/// </summary>
		private int GetPositiveWord(int offset)
		{
			int value = this.GetWord(offset);
			if (value <= 0)
			{
				return 1;
			}
			return value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_Options()
		{
			return this.GetWord(8);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Options(int value)
		{
			this.SetWord(8, value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_ActiveSheet()
		{
			return this.GetWord(10);
		}
		/// <summary>
		/// Changing the active sheet also resets offset 12 to 0 and offset 14 to 1.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_ActiveSheet(int value)
		{
			this.SetWord(10, value);
			this.SetWord(12, 0);
			this.SetWord(14, 1);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_FirstSheetVisible()
		{
			return this.GetWord(12);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_FirstSheetVisible(int value)
		{
			this.SetWord(12, value);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_TabRatio()
		{
			return this.GetWord(16);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_TabRatio(int value)
		{
			this.SetWord(16, value);
		}
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			// Nothing is written when the context excludes the sheet-selection records.
			if ((context.ExcludedRecords & TExcludedRecords.SheetSelected) != 0)
			{
				return;
			}
			this.set_WindowWidth(this.get_WindowWidth());
			this.set_WindowHeight(this.get_WindowHeight());
			base.WriteTo(writer, context, row);
		}
		internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper helper)
		{
			this.set_WindowWidth(this.get_WindowWidth());
			this.set_WindowHeight(this.get_WindowHeight());
			base.WriteBiff(writer, row, helper);
			// The short form holds only the 2 bytes at offset 10, after a zero word.
			writer.WriteByteValue(61);
			writer.WriteUInt16(0);
			writer.Write(this.Data, 10, 2);
		}
		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// AddWindow grows the array first, so the last slot is the new one.
			workbook.AddWindow();
			workbook.WindowRecords[workbook.WindowRecords.Length - 1] = this;
		}
		internal void AddAttachment(FormatItem attachment)
		{
			ObjectList.Add(ref this.Attachments, attachment);
		}
	}
}
