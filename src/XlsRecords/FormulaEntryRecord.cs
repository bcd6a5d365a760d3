/*
 * Record that keeps its raw data and, when applied, joins the workbook's differential format list.
 */
namespace XlsRecords
{
	#region Interface
	internal class FormulaEntryRecord : BiffRecord2
	{
		internal FormulaEntryRecord(int globalSheetIndex, byte[] data)
			:base(globalSheetIndex, data)
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetDifferentialFormats().Add(this);
		}

	}
	#endregion
}
