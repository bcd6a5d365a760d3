namespace XlsRecords
{
	/// <summary>
	/// GUIDTYPELIB record: the id of the type library of the VBA project.
	/// </summary>
	internal class alx : BiffRecord2
	{
		internal alx(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
