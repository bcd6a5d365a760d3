/*
 * Wraps the learner-facing text of an answer specification in a Feedback XML element holding one
 * PlainMultilingualText. Reading checks the root tag, hands the nested element to
 * PlainMultilingualText, and then advances the reader for the caller. Clone copies the text
 * through its own Clone.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// The text shown to the learner for an answer specification.
    /// </summary>
    [Serializable]
    public class Feedback : IXmlSerializable, ICloneable
    {
        private const string XML_TAG_ROOT = "Feedback";

        /// <summary>
        /// Starts as empty text so ToXml and Clone work on a new instance.
        /// </summary>
        public PlainMultilingualText Text { get; set; } = new PlainMultilingualText();

        public static Feedback NewFromXml(XmlReader reader, SerializeOptions options)
        {
            Feedback f = new Feedback();
            f.FromXml(reader, options);
            return f;
        }

        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("Feedback.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + "), read " + reader.Name);
            // A self-closing Feedback element keeps the default empty text.
            if (reader.IsEmptyElement)
                return;
            // Steps from the Feedback start tag onto the nested text element.
            reader.Read();
            Text = PlainMultilingualText.NewFromXml(reader, options);
            // Read then MoveToContent advance from where the nested reader stops to the next
            // content node, skipping whitespace.
            reader.Read();
            reader.MoveToContent();
        }

        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            Text.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public object Clone()
        {
            Feedback f = new Feedback();
            // Clones the text rather than sharing it, so editing the copy leaves the source
            // unchanged.
            f.Text = Text.Clone() as PlainMultilingualText;
            return f;
        }
    }
}
