namespace XlsRecords
{
	/// <summary>
	/// The page margins of a sheet in inches, as its LEFTMARGIN, RIGHTMARGIN, TOPMARGIN and BOTTOMMARGIN records keep them.
	/// </summary>
	internal struct MarginsRecord
	{
		internal double Left;
		internal double Right;
		internal double Top;
		internal double Bottom;

		/// <summary>
		/// The margins Excel gives a new sheet.
		/// </summary>
		internal void Initialize()
		{
			Left = 0.75;
			Right = 0.75;
			Top = 1;
			Bottom = 1;
		}
	}
}
