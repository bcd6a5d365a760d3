using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Writes the xml parts of an OPC package (xlsx, or the theme package of a THEME record), one part after the other.
	/// Elements without a prefix of their own get DefaultPrefix.
	/// </summary>
	internal class ZipPackageWriter : IDisposable
	{
		private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

		private Stream stream;
		private bool leaveOpen;
		private PackageWriter package;
		private XmlWriter xml;
		private int depth;

		internal string DefaultPrefix;

		internal ZipPackageWriter(Stream aStream, bool aLeaveOpen)
		{
			stream = aStream;
			leaveOpen = aLeaveOpen;
			package = new PackageWriter(aStream);
		}

		/// <summary>Writes to xml alone, with no package: a part kept in memory.</summary>
		internal ZipPackageWriter(XmlWriter aXml)
		{
			xml = aXml;
		}

		/// <summary>Starts the part partName; what is written next goes to it. The part before it is finished.</summary>
		internal void CreatePart(string partName, string contentType)
		{
			// Parts are written one after the other, so the open one is finished before the next
			// starts.
			ClosePart();
			XmlWriterSettings settings = new XmlWriterSettings();
			// UTF-8 with no byte order mark.
			settings.Encoding = new UTF8Encoding(false);
			// Closing the XmlWriter leaves the part's stream open, for the package to finish.
			settings.CloseOutput = false;
			xml = XmlWriter.Create(package.CreatePart(partName, contentType).GetStream(), settings);
			// depth counts per part, so that WriteEndRoot finds the root at 0.
			depth = 0;
		}

		/// <summary>A relationship of sourcePart ("/" for the package) to target, relative to it.</summary>
		internal void AddRelationship(string sourcePart, string target, string type, string id)
		{
			package.AddRelationship(sourcePart, target, SheetVisibility.Internal, type, id);
		}

		/// <summary>The package the parts go to, for parts written with an XmlWriter of their own.</summary>
		internal PackageWriter Package
		{
			get { return package; }
		}

		/// <summary>Finishes the part being written, so that another can be started in Package.</summary>
		internal void ClosePart()
		{
			// Does nothing when no part is open, so Dispose can call it after ClosePart. With the
			// XmlWriter constructor this closes that writer.
			if (xml == null) return;
			xml.Close();
			xml = null;
		}

		#region Elements
		/// <summary>Starts the root element of the part, with the xml declaration.</summary>
		internal void WriteStartRoot(string localName, string prefix, string ns)
		{
			WriteStartElement(localName, prefix, true, ns);
		}

		/// <summary>Starts an element of the main spreadsheet namespace; isRoot starts the part with it.</summary>
		internal void WriteStartMainElement(string localName, bool isRoot)
		{
			WriteStartElement(localName, string.Empty, isRoot, MainNamespace);
		}

		/// <summary>A null ns is the one prefix stands for.</summary>
		internal void WriteStartElement(string localName, string prefix, bool isRoot, string ns)
		{
			// Writes the declaration with standalone="yes".
			if (isRoot) xml.WriteStartDocument(true);
			xml.WriteStartElement(prefix, localName, ns);
			depth++;
		}

		internal void WriteStartElement(string localName)
		{
			WriteStartElement(localName, DefaultPrefix, false, null);
		}

		internal void StartElement(string localName)
		{
			WriteStartElement(localName);
		}

		internal void OpenElement(string localName)
		{
			WriteStartElement(localName);
		}

		internal void WriteEndElement()
		{
			xml.WriteEndElement();
			depth--;
		}

		internal void EndElement()
		{
			WriteEndElement();
		}

		internal void CloseElement()
		{
			WriteEndElement();
		}

		/// <summary>Ends the element; the root ends the part.</summary>
		internal void WriteEndRoot()
		{
			WriteEndElement();
			// depth is already lowered here. Only ending the root element ends the document.
			// Ending a nested element this way just ends the element.
			if (depth == 0) xml.WriteEndDocument();
		}

		internal void EndRoot()
		{
			WriteEndRoot();
		}

		/// <summary>An element with a val attribute, written only when value is not defaultValue.</summary>
		internal void WriteBoolElement(string localName, bool value, bool defaultValue)
		{
			// Nothing is written when value equals defaultValue.
			if (value == defaultValue) return;
			WriteStartElement(localName);
			WriteAttribute("val", value);
			WriteEndElement();
		}

		internal void WriteTextElement(string localName, string text, bool encode)
		{
			WriteStartElement(localName);
			WriteText(text, encode);
			WriteEndElement();
		}

		internal void WriteElementString(string localName, string text)
		{
			WriteTextElement(localName, text, true);
		}

		internal void WriteElementString(string localName, long value)
		{
			// Invariant culture, so the text never depends on the machine's locale.
			WriteTextElement(localName, Convert.ToString(value, CultureInfo.InvariantCulture), false);
		}

		internal void WriteElement(string localName, string text)
		{
			WriteElementString(localName, text);
		}

		internal void WriteElement(string localName, double value)
		{
			// "R" gives text that parses back to the same double.
			WriteTextElement(localName, value.ToString("R", CultureInfo.InvariantCulture), false);
		}

		internal void WriteElement(string localName, bool value)
		{
			WriteTextElement(localName, value ? "1" : "0", false);
		}

		/// <summary>encode writes the characters xml can't hold as _xHHHH_, as OpenXml strings do.</summary>
		internal void WriteText(string text, bool encode = true)
		{
			if (text == null) return;
			if (encode)
			{
				StringBuilder sb = new StringBuilder(text.Length);
				foreach (char c in text)
				{
					// Control characters other than tab, LF and CR become _xHHHH_: char 0x01 is
					// written as "_x0001_".
					if (c < 0x20 && c != '\t' && c != '\n' && c != '\r') sb.Append("_x").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append('_');
					else sb.Append(c);
				}
				text = sb.ToString();
			}
			xml.WriteString(text);
		}

		internal void WriteString(XlsString s, IFlexCelFontList fontList)
		{
			RichTextWriter.WriteCellText(this, fontList, s);
		}

		/// <summary>Elements kept as xml when read (FormatItems), written back as they were.</summary>
		internal void WriteObjectList(ObjectList items)
		{
			if (items == null) return;
			for (int i = 0; i < items.Count; i++) WriteRawXml(items[i].Data);
		}

		internal void WriteAttachments(ObjectList items)
		{
			WriteObjectList(items);
		}

		internal void WriteExtraElements(ObjectList items)
		{
			WriteObjectList(items);
		}

		internal void WriteRawXml(string data)
		{
			// Written as is: data must already be well-formed xml for the element it lands in.
			if (data != null) xml.WriteRaw(data);
		}

		internal void WriteRaw(string data)
		{
			WriteRawXml(data);
		}
		#endregion

		#region Attributes
		internal void WriteAttribute(string name, string value)
		{
			// A null value leaves the attribute out. The long, double and bool overloads always
			// pass text, so they always write.
			if (value != null) xml.WriteAttributeString(name, value);
		}

		internal void WriteAttribute(string prefix, string localName, string ns, string value)
		{
			xml.WriteAttributeString(prefix, localName, ns, value);
		}

		internal void WriteQualifiedAttribute(string localName, string ns, string prefix, string value)
		{
			WriteAttribute(prefix, localName, ns, value);
		}

		internal void WritePrefixedAttribute(string prefix, string ns, string localName, string value)
		{
			WriteAttribute(prefix, localName, ns, value);
		}

		internal void WriteAttributeString(string name, string value)
		{
			WriteAttribute(name, value);
		}

		internal void WriteAttribute(string name, long value)
		{
			WriteAttribute(name, Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		internal void WriteAttribute(string name, double value)
		{
			WriteAttribute(name, value.ToString("R", CultureInfo.InvariantCulture));
		}

		internal void WriteAttribute(string name, bool value)
		{
			WriteAttribute(name, value ? "1" : "0");
		}

		/// <summary>Written only when value is not defaultValue.</summary>
		internal void WriteAttribute(string name, long value, long defaultValue)
		{
			if (value != defaultValue) WriteAttribute(name, value);
		}

		internal void WriteAttribute(string name, bool value, bool defaultValue)
		{
			if (value != defaultValue) WriteAttribute(name, value);
		}

		internal void WriteAttr(string name, string value)
		{
			WriteAttribute(name, value);
		}

		internal void WriteAttr(string name, long value)
		{
			WriteAttribute(name, value);
		}

		internal void WriteAttr(string name, bool value)
		{
			WriteAttribute(name, value);
		}

		internal void WriteAttr(string name, long value, long defaultValue)
		{
			WriteAttribute(name, value, defaultValue);
		}

		/// <summary>A range attribute ("A1:C4", "A1"), from a 0-based range. A null range is left out when optional.</summary>
		internal void WriteRangeAttribute(string name, TXlsCellRange range, bool optional)
		{
			if (range == null)
			{
				// A null range throws unless it may be left out.
				if (!optional) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInternal);
				return;
			}
			// The range is 0-based and A1 text is 1-based: Left 0, Top 0 gives "A1", and Right 2,
			// Bottom 3 gives "C4".
			string first = TCellAddress.EncodeColumn(range.Left + 1) + (range.Top + 1).ToString(CultureInfo.InvariantCulture);
			string last = TCellAddress.EncodeColumn(range.Right + 1) + (range.Bottom + 1).ToString(CultureInfo.InvariantCulture);
			// A single cell is written without ":".
			WriteAttribute(name, first == last ? first : first + ":" + last);
		}
		#endregion

		public void Dispose()
		{
			ClosePart();
			// The package is disposed first, while stream is still open.
			if (package != null) package.Dispose();
			package = null;
			// With leaveOpen the caller keeps the stream, for example a MemoryStream read back
			// afterwards.
			if (!leaveOpen && stream != null) stream.Dispose();
			stream = null;
		}
	}
}
