namespace XlsRecords
{
	/// <summary>
	/// Blip type of an image in the drawing group (MS-ODRAW MSOBLIPTYPE).
	/// </summary>
	internal enum DateKind
	{
		imgEnhMetaFile = 2,
		imgWindowsMetaFile = 3,
		imgPICT = 4,
		imgJPEG = 5,
		imgPNG = 6,
		imgDIB = 7
	}
}
