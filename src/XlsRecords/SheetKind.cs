namespace XlsRecords
{
	/// <summary>
	/// Version of a Pocket Excel stream, as its BOF record tells it.
	/// </summary>
	internal enum SheetKind
	{
		None,
		Pxl1,
		Pxl2
	}
}
