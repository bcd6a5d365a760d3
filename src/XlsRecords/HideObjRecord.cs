namespace XlsRecords
{
	/// <summary>
	/// HIDEOBJ record: how the objects of the workbook are shown.
	/// </summary>
	internal class HideObjRecord : WordValueRecord
	{
		/// <summary>
		/// The data is kept as read; AddTo uses only the first word.
		/// </summary>
		internal HideObjRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, int value)
		{
			WriteValue(writer, 141, value);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.HideObj = GetWord(0);
		}
	}
}
