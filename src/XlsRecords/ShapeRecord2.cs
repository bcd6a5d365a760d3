/*
 * Record that keeps its raw data and, when applied, is appended to the workbook's table style
 * list.
 */
namespace XlsRecords
{
	#region Interface
	internal class ShapeRecord2 : BiffRecord2
	{
		internal ShapeRecord2(int globalSheetIndex, byte[] data)
			:base(globalSheetIndex, data)
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetTableStyles().Add(this);
		}

	}
	#endregion
}
