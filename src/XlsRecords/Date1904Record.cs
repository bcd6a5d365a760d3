/*
 * Reads this record's flag into the workbook's Date1904 setting and writes that setting back as a
 * word record.
 */
namespace XlsRecords
{
	/// <summary>
	/// DATE1904 record: dates count from 1904.
	/// </summary>
	internal class Date1904Record : WordValueRecord
	{
		internal Date1904Record(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			// 34 is the record id; true is stored as 1, false as 0.
			WriteValue(writer, 34, value ? 1 : 0);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.Date1904 = GetFlag();
		}
	}
}
