/*
 * Common base that gives record holders a typed list of BIFF records.
 */
namespace XlsRecords
{
	#region Interface
	internal class RecordContainerBase : ItemList<BiffRecord>
	{
	}
	#endregion
}
