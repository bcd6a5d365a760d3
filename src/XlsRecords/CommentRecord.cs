namespace XlsRecords
{
	/// <summary>
	/// The comment record a tag block starts with; the tags follow it.
	/// </summary>
	internal class CommentRecord : BiffRecord2
	{
		internal CommentRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
