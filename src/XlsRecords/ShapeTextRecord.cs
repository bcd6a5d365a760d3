/*
 * Record that keeps its raw data and, when applied, is appended to the workbook's table style
 * list.
 */
namespace XlsRecords
{
	#region Interface
	internal class ShapeTextRecord : BiffRecord2
	{
		internal ShapeTextRecord(int globalSheetIndex, byte[] data)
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
