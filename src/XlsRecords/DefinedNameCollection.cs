namespace XlsRecords
{
	/// <summary>
	/// The EXTERNNAME records of an external workbook.
	/// </summary>
	internal class DefinedNameCollection : ItemList<DefinedNameRecord>
	{
		internal void CopyNamesFrom(DefinedNameCollection source, ObjectLinkInfo info)
		{
			// The records of source are copied through the shared ItemList copy, with info passed
			// along for the links.
			CopyFrom(source, info);
		}
	}
}
