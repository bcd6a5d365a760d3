/*
 * Record container that also carries a separate object list of entries.
 */
namespace XlsRecords
{
	#region Interface
	internal class EntryHolder : RecordContainerBase
	{
		#region Variables
		internal ObjectList Entries;
		#endregion
	}
	#endregion
}
