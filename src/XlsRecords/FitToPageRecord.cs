namespace XlsRecords
{
	/// <summary>
	/// WSBOOL record: the sheet options Excel writes by default (automatic page breaks, summary rows below and
	/// columns right, outline symbols shown), and whether the sheet prints fitted to the pages of the setup.
	/// </summary>
	internal class FitToPageRecord : BoolRecord
	{
		private const int RecordId = 0x0081;
		private const int DefaultOptions = 0x04C1;
		private const int FitToPageOption = 0x0100;

		internal FitToPageRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, bool fitToPage)
		{
			WriteValue(writer, RecordId, fitToPage ? DefaultOptions | FitToPageOption : DefaultOptions);
		}
	}
}
