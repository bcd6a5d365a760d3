/*
 * Holds one file per language for a question element, keyed by language id and laid out like any
 * LayoutableElement. In XML the MultilingualBinary root holds the Layout child, then a
 * LanguageBinaries wrapper with one LanguageBinary element per language, each wrapping a Binary.
 * Reading scans node by node until the root's end tag and picks up every LanguageBinary it meets,
 * so the wrapper element is simply stepped over. Clone deep-copies every Binary and keeps the Id
 * and layout through the base copy constructor.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A file of a question, one Binary per language.
    /// </summary>
    [Serializable]
    public class MultilingualBinary : LayoutableElement, ICloneable
    {
        private const string XML_TAG_ROOT = "MultilingualBinary";
        private const string XML_TAG_BINARIES = "LanguageBinaries";
        private const string XML_TAG_BINARY = "LanguageBinary";
        private const string XML_ATT_LANGUAGEID = "language_id";

        /// <summary>
        /// One Binary per language id; adding a second Binary for the same id replaces the first.
        /// </summary>
        private Dictionary<int, Binary> _binaries = new Dictionary<int, Binary>();
        public Dictionary<int, Binary> Binaries
        {
            get { return _binaries; }
        }

        protected MultilingualBinary()
        {
        }

        protected MultilingualBinary(MultilingualBinary that) : base(that)
        {
            // Each Binary is cloned, so the copy owns its own bytes.
            foreach (KeyValuePair<int, Binary> pair in that.Binaries)
                _binaries[pair.Key] = pair.Value.Clone() as Binary;
        }

        public static MultilingualBinary New()
        {
            return new MultilingualBinary();
        }

        public static MultilingualBinary New(Binary binary, int language_id)
        {
            MultilingualBinary mb = new MultilingualBinary();
            mb.AddBinary(binary, language_id);
            return mb;
        }

        public static MultilingualBinary NewFromXml(XmlReader reader, SerializeOptions options)
        {
            MultilingualBinary mb = new MultilingualBinary();
            mb.FromXml(reader, options);
            return mb;
        }

        public void AddBinary(Binary binary, int language_id)
        {
            // Uses the indexer, so a repeated language id overwrites instead of throwing.
            _binaries[language_id] = binary;
        }

        public ICollection<int> GetLanguages()
        {
            // Returns the dictionary's live key collection, which reflects later additions.
            return _binaries.Keys;
        }

        public Binary GetBinary(int language_id)
        {
            Binary b;
            // Returns null for a language with no file.
            return _binaries.TryGetValue(language_id, out b) ? b : null;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("MultilingualBinary.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + "), read " + reader.Name);

            // Steps inside the root first, so base.FromXml finds Layout as the first child.
            reader.Read();
            base.FromXml(reader, options);

            // Every node up to the root's end tag is visited, and only LanguageBinary start tags
            // are acted on.
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.Name == XML_TAG_BINARY && reader.NodeType == XmlNodeType.Element)
                {
                    // A missing language_id attribute makes Int32.Parse throw
                    // ArgumentNullException; the culture matches the one used in ToXml.
                    int language_id = Int32.Parse(reader.GetAttribute(XML_ATT_LANGUAGEID), SerializeOptions.s_SerializeCulture);
                    // Moves onto the Binary element inside the wrapper: from language_id="2" and
                    // its Binary child, the file is stored under key 2.
                    reader.Read();
                    AddBinary(Binary.NewFromXml(reader, options), language_id);
                }
                reader.Read();
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            writer.WriteStartElement(XML_TAG_BINARIES);
            // Languages are written in the dictionary's enumeration order.
            foreach (KeyValuePair<int, Binary> pair in _binaries)
            {
                writer.WriteStartElement(XML_TAG_BINARY);
                // Formatted with the same culture Int32.Parse uses on reading, so the id survives
                // a round trip.
                writer.WriteAttributeString(XML_ATT_LANGUAGEID, pair.Key.ToString(SerializeOptions.s_SerializeCulture));
                pair.Value.ToXml(writer, options);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new MultilingualBinary(this);
        }
    }
}
