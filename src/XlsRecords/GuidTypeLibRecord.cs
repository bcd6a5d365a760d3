namespace XlsRecords
{
	/// <summary>
	/// GUIDTYPELIB record: the id of the type library of the VBA project.
	/// </summary>
	internal class GuidTypeLibRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read; this class parses nothing.
		/// </summary>
		internal GuidTypeLibRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
