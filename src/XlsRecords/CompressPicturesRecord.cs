namespace XlsRecords
{
	/// <summary>
	/// COMPRESSPICTURES record (0x089B): pictures are compressed when the file is saved.
	/// </summary>
	internal class CompressPicturesRecord : WordValueRecord
	{
		internal CompressPicturesRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// Record id 2203 is 0x089B, the COMPRESSPICTURES id; a new record starts with the flag
		/// value 0.
		/// </summary>
		internal CompressPicturesRecord() : base(2203, 0)
		{
		}

		internal bool GetCompressPictures()
		{
			return GetFlag();
		}

		internal void SetCompressPictures(bool value)
		{
			SetFlag(value);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.CompressPictures = this;
		}
	}
}
