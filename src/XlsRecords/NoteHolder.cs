/*
 * Record container that also carries a separate object list of notes.
 */
namespace XlsRecords
{
	#region Interface
	internal class NoteHolder : RecordContainerBase
	{
		#region Variables
		internal ObjectList Notes;
		#endregion
	}
	#endregion
}
