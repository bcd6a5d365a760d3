namespace XlsRecords
{
	/// <summary>
	/// Writes the page margins of a sheet as its LEFTMARGIN, RIGHTMARGIN, TOPMARGIN and BOTTOMMARGIN records.
	/// </summary>
	internal static class MarginsWriter
	{
		internal static void Write(IBinaryWriter writer, MarginsRecord margins)
		{
			LeftMarginRecord.Write(writer, margins.Left);
			RightMarginRecord.Write(writer, margins.Right);
			TopMarginRecord.Write(writer, margins.Top);
			BottomMarginRecord.Write(writer, margins.Bottom);
		}

		internal static long GetSize()
		{
			return 4 * (4 + 8);
		}
	}
}
