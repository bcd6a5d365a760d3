/*
 * Describes one grade of a test as two integer thresholds and a multilingual name, stored as a
 * TestGrade XML element with the thresholds as attributes and the name as an optional child.
 * Instances are created through New or NewFromXml, since the parameterless constructor is private.
 * Equality covers both thresholds and the name, while the hash uses only the thresholds, so equal
 * grades always hash alike; TestGradeComparer relies on this pair.
 */
using System;
using System.Xml;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A grade of a test: the name given to a scoring percentage between LowerThreshold and UpperThreshold (both included).
    /// </summary>
    [Serializable]
    public class TestGrade : IXmlSerializable, ICloneable
    {
        private const string XML_TAG_ROOT = "TestGrade";
        private const string XML_ATT_LOWERTHRESHOLD = "lowerThreshold";
        private const string XML_ATT_UPPERTHRESHOLD = "upperThreshold";

        public int LowerThreshold { get; set; }
        public int UpperThreshold { get; set; }
        public PlainMultilingualText Name { get; set; } = new PlainMultilingualText();

        /// <summary>
        /// Private, so callers must go through New or NewFromXml.
        /// </summary>
        private TestGrade()
        {
        }

        protected TestGrade(TestGrade that)
        {
            LowerThreshold = that.LowerThreshold;
            UpperThreshold = that.UpperThreshold;
            // Clones the name so the copy does not share it; a null name stays null.
            Name = that.Name == null ? null : that.Name.Clone() as PlainMultilingualText;
        }

        public static TestGrade New(int lowerThreshold, int upperThreshold, PlainMultilingualText name)
        {
            TestGrade g = new TestGrade();
            g.LowerThreshold = lowerThreshold;
            g.UpperThreshold = upperThreshold;
            // Stores the given name itself, not a copy, so later edits to it change this grade.
            g.Name = name;
            return g;
        }

        public static TestGrade NewFromXml(XmlReader reader, SerializeOptions options)
        {
            TestGrade g = new TestGrade();
            g.FromXml(reader, options);
            return g;
        }

        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("TestGrade.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + " required, read " + reader.Name + ")");
            try
            {
                // Both thresholds are required; a missing or non-integer attribute is reported as
                // ArgumentException "Invalid thresholds".
                LowerThreshold = Int32.Parse(reader.GetAttribute(XML_ATT_LOWERTHRESHOLD), SerializeOptions.s_SerializeCulture);
                UpperThreshold = Int32.Parse(reader.GetAttribute(XML_ATT_UPPERTHRESHOLD), SerializeOptions.s_SerializeCulture);
            }
            catch
            {
                throw new ArgumentException("TestGrade.FromXml: Invalid thresholds");
            }
            // A self-closing element keeps the default empty name.
            if (reader.IsEmptyElement)
                return;
            reader.Read();
            Name = PlainMultilingualText.NewFromXml(reader, options);
            reader.Read();
            reader.MoveToContent();
        }

        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_LOWERTHRESHOLD, LowerThreshold.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_UPPERTHRESHOLD, UpperThreshold.ToString(SerializeOptions.s_SerializeCulture));
            // A null name writes no child, and reading that back gives an empty name, not null.
            if (Name != null)
                Name.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public object Clone()
        {
            return new TestGrade(this);
        }

        public override bool Equals(object obj)
        {
            TestGrade o = obj as TestGrade;
            // The static object.Equals treats two null names as equal and otherwise calls
            // Name.Equals.
            return o != null && LowerThreshold == o.LowerThreshold && UpperThreshold == o.UpperThreshold && Equals(Name, o.Name);
        }

        public override int GetHashCode()
        {
            // Thresholds 50 and 100 give 50 ^ (100 << 8) = 50 ^ 25600 = 25650; the name is left
            // out, which keeps equal grades on the same hash.
            return LowerThreshold ^ (UpperThreshold << 8);
        }

        public override string ToString()
        {
            // Thresholds 50 and 100 give "50-100%".
            return LowerThreshold + "-" + UpperThreshold + "%";
        }
    }
}
