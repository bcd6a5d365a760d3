namespace XlsRecords
{
	/// <summary>
	/// SCENARIO record: a scenario of a sheet.
	/// </summary>
	internal class ScenarioRecord : BiffRecord2
	{
		/// <summary>
		/// Nothing is parsed here; the id and data go straight to the base.
		/// </summary>
		internal ScenarioRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
