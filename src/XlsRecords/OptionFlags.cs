namespace XlsRecords
{
	/// <summary>
	/// Flags of the workbook's BOOKBOOL record.
	/// </summary>
	internal enum OptionFlags
	{
		NoSaveSupportingData = 0x0001,
		RefMode3D = 0x0100
	}
}
