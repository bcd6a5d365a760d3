/*
 * Keeps the precision-as-displayed flag inverted: Write stores 0 for true, and AddTo reads a
 * stored 0 back as true.
 */
namespace XlsRecords
{
	/// <summary>
	/// PRECISION record: precision as displayed (stored inverted).
	/// </summary>
	internal class PrecisionRecord : WordValueRecord
	{
		internal PrecisionRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			// Record id 14 carries the inverted flag.
			WriteValue(writer, 14, value ? 0 : 1);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.PrecisionAsDisplayed = GetWord(0) == 0;
		}
	}
}
