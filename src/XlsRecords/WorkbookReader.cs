using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Reads the xml parts of an OPC package (xlsx, or the theme package in a THEME record) tag by tag.
	/// A part opened with Open (or by relationship id) is read until Close, then the part that opened it goes on.
	/// </summary>
	internal class WorkbookReader : IDisposable
	{
		private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

		private class OpenPart
		{
			internal string Name;
			internal string MainNamespace;
			internal Stream Data;
			internal XmlReader Xml;
		}

		private Stream stream;
		private bool closeStream;
		private PackageReader package;
		private bool missingPartsAreEmpty;
		private Stack<OpenPart> parts = new Stack<OpenPart>();
		private OpenPart part;

		internal readonly ExcelFile Workbook;
		internal readonly TExcelFileErrorActions ErrorActions;

		internal WorkbookReader(Stream aStream, bool aCloseStream, ExcelFile aWorkbook, string aFileName, TExcelFileErrorActions aErrorActions, bool aMissingPartsAreEmpty)
		{
			stream = aStream;
			closeStream = aCloseStream;
			Workbook = aWorkbook;
			ErrorActions = aErrorActions;
			missingPartsAreEmpty = aMissingPartsAreEmpty;
			package = new PackageReader(aStream);
		}

		#region Parts
		/// <summary>Opens the part partName (a path in the package) and reads it from its start. optional: a missing part reads as empty.</summary>
		internal void Open(string partName, string mainNamespace, bool optional)
		{
			// Part names are stored without a leading slash. The slash is added back when the
			// package is queried.
			string name = partName.TrimStart('/');
			bool exists = package.PartExists(name);
			// A missing part is accepted when it is optional or when the reader treats missing
			// parts as empty. Otherwise the file is rejected.
			if (!exists && !optional && !missingPartsAreEmpty) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);

			// The current part is saved on the stack. Close pops it back, so a nested part can be
			// read in the middle of its parent.
			if (part != null) parts.Push(part);
			part = new OpenPart();
			part.Name = name;
			part.MainNamespace = mainNamespace;
			// A missing part gets an empty stream and a null reader. Eof is then true, and every
			// read returns false, null or the given default.
			part.Data = exists ? package.GetPart("/" + name).GetStream() : new MemoryStream();
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			// Closing the XmlReader in Close also closes part.Data.
			settings.CloseInput = true;
			part.Xml = exists ? XmlReader.Create(part.Data, settings) : null;
		}

		/// <summary>Opens the part that the relationship relationId of the current part points to.</summary>
		internal void OpenRelatedPart(string relationId, string mainNamespace, bool optional)
		{
			Open(GetRelationshipTarget(part.Name, relationId), mainNamespace, optional);
		}

		internal void Close()
		{
			if (part == null) return;
			if (part.Xml != null) part.Xml.Close();
			part.Data.Dispose();
			// Reading continues in the enclosing part from where it stopped, or there is no
			// current part if this was the outermost one.
			part = parts.Count > 0 ? parts.Pop() : null;
		}

		internal void ClosePart()
		{
			Close();
		}

		/// <summary>Target part of a relationship with id relationId (or with type relationType when relationId is null) of sourcePart, "" for the package.</summary>
		internal string GetRelationshipTarget(string sourcePart, string relationId, string relationType = null)
		{
			string source = "/" + sourcePart;
			// The target is resolved against the source part's path and then turned into a zip
			// path.
			if (relationId != null) return PackageUris.GetZipPath(PackageUris.Combine(source, package.GetRelationship(source, relationId).FontName));
			// With no id, the first relationship of relationType is used. If there is none, an
			// error is raised.
			foreach (TextRun r in package.GetRelationshipsOfType(source, relationType)) return PackageUris.GetZipPath(PackageUris.Combine(source, r.FontName));

			ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			return null;
		}
		#endregion

		#region Moving
		private XmlReader Xml
		{
			get
			{
				// Any read while no part is open raises an internal error rather than returning a
				// default.
				if (part == null) ErrorHandler.ThrowException(XlsErr.ErrInternal);
				return part.Xml;
			}
		}

		private bool Eof
		{
			get { return Xml == null || Xml.EOF; }
		}

		private bool SkipToTag()
		{
			XmlReader xml = Xml;
			if (xml == null) return false;
			while (!xml.EOF && xml.NodeType != XmlNodeType.Element && xml.NodeType != XmlNodeType.EndElement) xml.Read();
			if (xml.EOF) return false;
			// Only the root element's namespace is checked, to reject a part of the wrong kind. A
			// null MainNamespace turns the check off.
			if (xml.NodeType == XmlNodeType.Element && xml.Depth == 0 && part.MainNamespace != null && xml.NamespaceURI != part.MainNamespace)
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			return true;
		}

		/// <summary>Moves to the next start or end tag. False at the end of the part.</summary>
		internal bool NextTag()
		{
			if (Xml == null) return false;
			Xml.Read();
			return SkipToTag();
		}

		internal bool Read()
		{
			return NextTag();
		}

		internal bool MoveToNextTag()
		{
			return NextTag();
		}

		/// <summary>Moves past the start tag, keeping the text before the next tag (null if none). False at the end of the part.</summary>
		internal bool ReadWithText(out string text)
		{
			text = null;
			if (Xml == null) return false;
			XmlReader xml = Xml;
			xml.Read();
			// Text, CDATA and significant whitespace are concatenated. Other whitespace, comments
			// and processing instructions are ignored.
			while (!xml.EOF && xml.NodeType != XmlNodeType.Element && xml.NodeType != XmlNodeType.EndElement)
			{
				if (xml.NodeType == XmlNodeType.Text || xml.NodeType == XmlNodeType.CDATA || xml.NodeType == XmlNodeType.SignificantWhitespace)
					text += xml.Value;
				xml.Read();
			}
			return SkipToTag();
		}

		/// <summary>Skips the current element with all its children.</summary>
		internal void FinishTag()
		{
			if (Eof) return;
			// XmlReader.Skip moves past the whole element, including its end tag.
			Xml.Skip();
			SkipToTag();
		}

		internal void SkipElement()
		{
			FinishTag();
		}

		internal void SkipTag()
		{
			FinishTag();
		}

		internal void SkipCurrentElement()
		{
			FinishTag();
		}

		/// <summary>True (and moves past it) when the reader is at the end tag of the element named startTag, or at the end of the part.</summary>
		internal bool IsEndTag(string startTag)
		{
			if (Eof) return true;
			// Matches the qualified name, prefix included. Use AtEndElement to match on the local
			// name only.
			if (Xml.NodeType != XmlNodeType.EndElement || Xml.Name != startTag) return false;
			// The end tag is consumed, so the caller is already positioned on the next tag.
			NextTag();
			return true;
		}

		internal bool AtEndTag(string startTag)
		{
			return IsEndTag(startTag);
		}

		internal bool ReachedEndTag(string startTag)
		{
			return IsEndTag(startTag);
		}

		/// <summary>As IsEndTag, with the local name of the element.</summary>
		internal bool AtEndElement(string localName)
		{
			if (Eof) return true;
			if (Xml.NodeType != XmlNodeType.EndElement || Xml.LocalName != localName) return false;
			NextTag();
			return true;
		}
		#endregion

		#region Element
		internal bool IsEmptyElement()
		{
			return !Eof && Xml.IsEmptyElement;
		}

		internal bool IsEmptyTag()
		{
			return IsEmptyElement();
		}

		/// <summary>Qualified name of the current element, to find its end tag with IsEndTag.</summary>
		internal string GetStartTag()
		{
			return Eof ? null : Xml.Name;
		}

		internal string GetName()
		{
			return GetStartTag();
		}

		internal string GetQualifiedName()
		{
			return GetStartTag();
		}

		internal string GetLocalName()
		{
			return Eof ? null : Xml.LocalName;
		}

		internal string GetElementName()
		{
			return GetLocalName();
		}

		internal string GetElementLocalName()
		{
			return GetLocalName();
		}

		internal string GetNamespaceUri()
		{
			return Eof ? null : Xml.NamespaceURI;
		}

		internal string GetPrefixedName()
		{
			return Eof ? null : Xml.Prefix;
		}

		/// <summary>The whole current element as xml; moves past it.</summary>
		internal string GetXml()
		{
			if (Eof) return null;
			// ReadOuterXml already moves past the element. SkipToTag then moves to the next tag.
			string result = Xml.ReadOuterXml();
			SkipToTag();
			return result;
		}

		internal string ReadOuterXml()
		{
			return GetXml();
		}

		internal string ReadElementXml()
		{
			return GetXml();
		}

		/// <summary>The text of the current element; moves past it.</summary>
		internal string ReadText()
		{
			if (Eof) return null;
			// XmlReader throws if the element has child elements.
			string result = Xml.ReadElementContentAsString();
			SkipToTag();
			return result;
		}

		internal string ReadValue()
		{
			return ReadText();
		}

		internal string ReadElementText()
		{
			return ReadText();
		}
		#endregion

		#region Attributes
		internal string GetAttribute(string name)
		{
			return Eof ? null : Xml.GetAttribute(name);
		}

		internal string GetAttributeValue(string name)
		{
			return GetAttribute(name);
		}

		/// <summary>An attribute in the relationships namespace (r:id).</summary>
		internal string GetRelationshipAttribute(string name)
		{
			return Eof ? null : Xml.GetAttribute(name, RelationshipsNamespace);
		}

		internal bool GetAttributeBool(string name, bool defaultValue)
		{
			string v = GetAttribute(name);
			if (string.IsNullOrEmpty(v)) return defaultValue;
			// Accepts only the XmlConvert forms "true", "false", "1" and "0". Any other value
			// throws instead of falling back to defaultValue.
			return XmlConvert.ToBoolean(v);
		}

		internal bool GetAttributeAsBool(string name, bool defaultValue)
		{
			return GetAttributeBool(name, defaultValue);
		}

		internal bool GetBoolAttribute(string name, bool defaultValue)
		{
			return GetAttributeBool(name, defaultValue);
		}

		internal int GetAttributeInt(string name, int defaultValue)
		{
			string v = GetAttribute(name);
			if (string.IsNullOrEmpty(v)) return defaultValue;
			// Parsed with the invariant culture. A non-integer value throws FormatException, and a
			// value out of range throws OverflowException.
			return Convert.ToInt32(v, CultureInfo.InvariantCulture);
		}

		internal int GetAttributeAsInt(string name, int defaultValue)
		{
			return GetAttributeInt(name, defaultValue);
		}

		internal int GetIntAttribute(string name, int defaultValue)
		{
			return GetAttributeInt(name, defaultValue);
		}

		internal long GetAttributeLong(string name, long defaultValue)
		{
			string v = GetAttribute(name);
			if (string.IsNullOrEmpty(v)) return defaultValue;
			return Convert.ToInt64(v, CultureInfo.InvariantCulture);
		}

		internal double GetAttributeAsDouble(string name, double defaultValue)
		{
			string v = GetAttribute(name);
			if (string.IsNullOrEmpty(v)) return defaultValue;
			return Convert.ToDouble(v, CultureInfo.InvariantCulture);
		}

		/// <summary>A range attribute ("A1:C4" or "A1"), 0-based. A missing one is null when optional.</summary>
		internal TXlsCellRange GetAttributeRange(string name, bool optional)
		{
			string v = GetAttribute(name);
			if (string.IsNullOrEmpty(v))
			{
				if (!optional) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
				return null;
			}
			string[] cells = v.Split(':');
			// TCellAddress rows and columns are 1-based here, hence the -1. A single cell such as
			// "A1" gives a range whose first and last are both (0, 0).
			TCellAddress first = new TCellAddress(cells[0]);
			TCellAddress last = cells.Length > 1 ? new TCellAddress(cells[1]) : first;
			return new TXlsCellRange(first.Row - 1, first.Col - 1, last.Row - 1, last.Col - 1);
		}

		internal XmlAttributeData[] GetAttributes()
		{
			List<XmlAttributeData> result = new List<XmlAttributeData>();
			if (Eof) return result.ToArray();
			XmlReader xml = Xml;
			if (xml.MoveToFirstAttribute())
			{
				do
				{
					result.Add(new XmlAttributeData(xml.NamespaceURI, xml.LocalName, xml.Value, xml.Prefix));
				}
				while (xml.MoveToNextAttribute());
				// Returns the reader to the element, so tag navigation continues from the element
				// rather than from its last attribute.
				xml.MoveToElement();
			}
			return result.ToArray();
		}

		internal XmlAttributeData[] GetAllAttributes()
		{
			return GetAttributes();
		}
		#endregion

		public void Dispose()
		{
			while (part != null) Close();
			if (package != null) package.Dispose();
			package = null;
			if (closeStream && stream != null) stream.Dispose();
			stream = null;
		}
	}
}
