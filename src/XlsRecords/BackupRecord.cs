namespace XlsRecords
{
	/// <summary>
	/// BACKUP record: save a backup copy when the file is saved.
	/// </summary>
	internal class BackupRecord : WordValueRecord
	{
		internal BackupRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool value)
		{
			// Writes record 64 with value 1 when backups are on, 0 otherwise.
			WriteValue(writer, 64, value ? 1 : 0);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.Backup = GetFlag();
		}
	}
}
