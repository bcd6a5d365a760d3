namespace XlsRecords
{
	/// <summary>
	/// TABID record: the ids of the sheets of the workbook, in tab order.
	/// </summary>
	internal class TabIdRecord : BiffRecord2
	{
		internal TabIdRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// One 16 bit id per two bytes, and an odd last byte is skipped. For example, 6 bytes
			// give 3 ids.
			for (int i = 0; i + 1 < DataLength(); i += 2) workbook.GetSheetStore().AddTabId((uint)GetWord(i));
		}
	}
}
