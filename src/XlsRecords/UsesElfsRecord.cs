namespace XlsRecords
{
	/// <summary>
	/// USESELFS record: the workbook uses natural language formulas.
	/// </summary>
	internal class UsesElfsRecord : WordValueRecord
	{
		internal UsesElfsRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			// 352 is the USESELFS id, and the flag is written as 1 or 0.
			WriteValue(writer, 352, value ? 1 : 0);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.UsesElfs = GetFlag();
		}
	}
}
