/*
 * Models a pause step in a test sequence that carries one flag, whether the pause may be skipped,
 * which defaults to true. Instances come only from New, NewFromXml or Clone, because the
 * constructors are not public. ToXml writes the root element and its skipable attribute, then lets
 * the base class write inside it, and FromXml reads that same shape back.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Tests
{
	[Serializable]
	public class TestPause : TestElement, ICloneable
	{
		private const string XML_TAG_ROOT = "TestPause";

		private const string XML_ATT_SKIPABLE = "skipable";

		public Boolean Skipable
		{
			get { return _skipable; }
			set { _skipable = value; }
		}
		private bool _skipable = true;

		// Disable constructors
		private TestPause() : base() { }
		/// <summary>
		/// Lets the base class copy its own state first, then copies the flag; Clone relies on
		/// this.
		/// </summary>
		protected TestPause(TestPause that) : base(that)
		{
			Skipable = that.Skipable;
		}
		public static TestPause New()
		{
			return new TestPause();
		}
		public static TestPause NewFromXml(XmlReader reader, SerializeOptions options)
		{
			TestPause element = new TestPause();
			element.FromXml(reader, options);
			return element;
		}
		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			// Make sure we have valid content
			Dictionary<string, bool> contentCheck = new Dictionary<string, bool>();
			contentCheck[XML_TAG_ROOT] = false;
			reader.MoveToContent();
			// MoveToContent skips whitespace and declarations, so the reader must then sit on a
			// TestPause start element.
			if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
				throw new ArgumentException("TestPause.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + " required, read " + reader.Name + ",  NodeType:" + reader.NodeType.ToString());
			string value;
			value = reader.GetAttribute(XML_ATT_SKIPABLE);
			// A missing attribute leaves the current value in place, which is true for a new
			// instance.
			if (value != null)
			{
				try { Skipable = Boolean.Parse(value); }
				catch { throw new ArgumentException("TestPause.FromXml: Invalid Skipable value (" + value + ")"); }
				contentCheck[XML_ATT_SKIPABLE] = true;
			}
			base.FromXml(reader, options);
			reader.Read();
			contentCheck[XML_TAG_ROOT] = true;
			foreach (string key in contentCheck.Keys)
			{
				if (contentCheck[key] == false)
				{
					throw new System.Exception("TestPause.FromXml: no valid content for " + key + " found.");
				}
			}
		}
		public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);
			// Writes "True" or "False", which Boolean.Parse in FromXml accepts in any letter case.
			writer.WriteAttributeString(XML_ATT_SKIPABLE, Skipable.ToString());
			base.ToXml(writer, options);
			writer.WriteEndElement();
		}

		public override object Clone()
		{
			return new TestPause(this);
		}
	}
}
