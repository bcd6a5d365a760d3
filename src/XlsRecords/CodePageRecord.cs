namespace XlsRecords
{
	/// <summary>
	/// CODEPAGE record: the code page of the strings of the file.
	/// </summary>
	internal class CodePageRecord : BiffRecord2
	{
		internal CodePageRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
