namespace XlsRecords
{
	/// <summary>
	/// Record ids of a Pocket Excel (.pxl) stream (one byte each, the low byte of the BIFF id).
	/// </summary>
	internal enum KeyCode
	{
		Blank = 0x01,
		Number = 0x03,
		Label = 0x04,
		BoolErr = 0x05,
		Formula = 0x06,
		String = 0x07,
		Row = 0x08,
		Bof = 0x09,
		Eof = 0x0A,
		Name = 0x18,
		Selection = 0x1D,
		Format = 0x1E,
		DefaultRowHeight = 0x25,
		FilePass = 0x2F,
		Font = 0x31,
		Window1 = 0x3D,
		Window2 = 0x3E,
		Pane = 0x41,
		CodePage = 0x42,
		DefColWidth = 0x55,
		ColInfo = 0x7D,
		BoundSheet = 0x85,
		Country = 0x8C,
		Xf = 0xE0
	}
}
