namespace XlsRecords
{
	/// <summary>
	/// recInstance of a blip record: the signature of its image type (0x3D4 EMF, 0x216 WMF, 0x46A JPEG, 0x6E0 PNG, 0x7A8 DIB).
	/// </summary>
	internal enum RecordLength
	{
	}
}
