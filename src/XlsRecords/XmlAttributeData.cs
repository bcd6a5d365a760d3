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

		internal XmlAttributeData(string namespaceUri, string name, string value, string prefix)
		{
			NamespaceUri = namespaceUri;
			Name = name;
			Value = value;
			Prefix = prefix;
		}
	}
}
