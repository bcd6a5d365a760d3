/*
 * Record that keeps its raw data and, when applied, is appended to the workbook's table style
 * list.
 */
namespace XlsRecords
{
	#region Interface
	internal class ShapeDataRecord : BiffRecord2
	{
		internal ShapeDataRecord(int globalSheetIndex, byte[] data)
			: base(globalSheetIndex, data)
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetTableStyles().Add(this);
		}

	}
	#endregion
}
