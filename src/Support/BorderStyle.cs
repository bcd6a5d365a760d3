namespace Support
{
	/// <summary>
	/// What an automatic color stands for, by the BIFF8 color index it is written with.
	/// </summary>
	internal enum BorderStyle
	{
		Foreground = 0x40,
		Border = 0x40,
		Background = 0x41,
		GridLine = 0x40,
		Font = 0x7FFF
	}
}
