using System.Text;

namespace XlsRecords
{
	/// <summary>
	/// STYLE record: a cell style of the workbook and the cell format it names.
	/// </summary>
	internal class StyleRecord : BiffRecord2
	{
		private SharedStringTable2 xfMap;
		private Encoding defaultEncoding;

		internal StyleRecord(int aId, byte[] aData, SharedStringTable2 aXfMap, Encoding aDefaultEncoding) : base(aId, aData)
		{
			xfMap = aXfMap;
			defaultEncoding = aDefaultEncoding;
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// Only added to the workbook styles here. The xf map and encoding stay with the
			// record.
			workbook.GetStyles().Add(this);
		}
	}
}
