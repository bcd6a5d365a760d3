/*
 * Wraps a raw record and, when applied to a workbook, passes itself to the workbook references
 * through AddXtiEntry.
 */
namespace XlsRecords
{
	internal class ExternSheetRecord : BiffRecord2
	{
		#region Constructors

		internal ExternSheetRecord(int id, byte[] data) :
			base(id, data)
		{
		}

		#endregion

		#region Hooks

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetReferences().AddXtiEntry(this);
		}

		#endregion
	}
}
