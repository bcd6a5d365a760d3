namespace XlsRecords
{
	/// <summary>
	/// Type of an extended property of a cell format in an XFEXT record (MS-XLS ExtProp).
	/// </summary>
	internal enum RecordKind
	{
		ForegroundColor = 0x04,
		BackgroundColor = 0x05,
		GradientFill = 0x06,
		TopBorderColor = 0x07,
		BottomBorderColor = 0x08,
		LeftBorderColor = 0x09,
		RightBorderColor = 0x0A,
		DiagonalBorderColor = 0x0B,
		TextColor = 0x0D,
		FontScheme = 0x0E,
		Indent = 0x0F
	}
}
