namespace XlsRecords
{
	/// <summary>
	/// An attribute of an xml element read from an xlsx part, kept to be written back as it was.
	/// </summary>
	internal class XmlAttributeData
	{
		internal string Name;
		internal string NamespaceUri;
		internal string Prefix;
		internal string Value;
	}
}
