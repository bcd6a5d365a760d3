namespace XlsRecords
{
	/// <summary>
	/// The shape records of a sheet's drawing that point at a picture of the blip store.
	/// </summary>
	internal class TitleObjectList : GenericObjectList<BlipRecord>
	{
	}
}
