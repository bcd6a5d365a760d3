namespace XlsRecords
{
	/// <summary>
	/// The EXTERNNAME records of an external workbook.
	/// </summary>
	internal class DefinedNameCollection : ItemList<DefinedNameRecord>
	{
		internal void __n174fdedc8a8f32dfc69b4a9d(DefinedNameCollection source, ObjectLinkInfo info)
		{
			CopyFrom(source, info);
		}
	}
}
