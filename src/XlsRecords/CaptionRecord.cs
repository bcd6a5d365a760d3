namespace XlsRecords
{
	/// <summary>
	/// The caption record a caption block starts with.
	/// </summary>
	internal class CaptionRecord : BiffRecord2
	{
		internal CaptionRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
