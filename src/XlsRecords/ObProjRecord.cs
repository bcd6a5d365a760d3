namespace XlsRecords
{
	/// <summary>
	/// OBPROJ record: the workbook has a VBA project.
	/// </summary>
	internal class ObProjRecord : BiffRecord2
	{
		internal ObProjRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// On load this record is stored on the workbook. A later one replaces an earlier one.
		/// </summary>
		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.ObProj = this;
		}
	}
}
