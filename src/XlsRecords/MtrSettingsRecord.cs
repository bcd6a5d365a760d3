/*
 * Holds the multithreaded recalculation settings as a word value read and written at offset 0, and
 * registers itself on the workbook model when applied.
 */
namespace XlsRecords
{
	/// <summary>
	/// MTRSETTINGS record (0x089A): the multithreaded recalculation settings.
	/// </summary>
	internal class MtrSettingsRecord : WordValueRecord
	{
		internal MtrSettingsRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal MtrSettingsRecord() : base(2202, 0)
		{
		}

		internal int GetSettings()
		{
			return GetWord(0);
		}

		internal void SetSettings(int value)
		{
			SetWord(0, value);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.MtrSettings = this;
		}
	}
}
