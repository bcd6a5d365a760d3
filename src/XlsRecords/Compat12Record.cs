namespace XlsRecords
{
	/// <summary>
	/// COMPAT12 record (0x088C): the compatibility checker runs when the file is saved as xls.
	/// </summary>
	internal class Compat12Record : WordValueRecord
	{
		internal Compat12Record(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// 2188 is 0x088C, the COMPAT12 id from the summary; a new record starts with value 0.
		/// </summary>
		internal Compat12Record() : base(2188, 0)
		{
		}

		internal bool GetCheckCompatibility()
		{
			return GetFlag();
		}

		internal void SetCheckCompatibility(bool value)
		{
			SetFlag(value);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// Assigning replaces any COMPAT12 applied earlier, so the last one read wins.
			workbook.Compat12 = this;
		}
	}
}
