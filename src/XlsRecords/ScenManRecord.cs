namespace XlsRecords
{
	/// <summary>
	/// SCENMAN record: the scenario manager settings of a sheet.
	/// </summary>
	internal class ScenManRecord : BiffRecord2
	{
		/// <summary>
		/// Nothing is parsed here; the id and data go straight to the base.
		/// </summary>
		internal ScenManRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
