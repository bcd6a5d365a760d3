namespace XlsRecords
{
	/// <summary>
	/// SETUP record: paper size, scale, first page number, fit to pages, orientation and copies of a sheet.
	/// </summary>
	internal class PageSetupRecord : BiffRecord2
	{
		private const int SetupRecordId = 0x00A1;

		internal PageSetupRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// The setup of a new sheet: 100% scale, page 1 first, fit on 1x1 pages, no printer data, 0.5" header and footer, 1 copy.
		/// </summary>
		internal PageSetupRecord() : base(SetupRecordId, new byte[34])
		{
			SetWord(2, 100);
			SetWord(4, 1);
			SetWord(6, 1);
			SetWord(8, 1);
			SetWord(10, 0x44);
			System.BitConverter.GetBytes(0.5).CopyTo(Data, 16);
			System.BitConverter.GetBytes(0.5).CopyTo(Data, 24);
			SetWord(32, 1);
		}
	}
}
