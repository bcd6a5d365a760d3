using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// Base of the elements of a test (e.g. TestPause). Keeps its id as attribute of the subclass' root tag.
    /// </summary>
    [Serializable]
    public abstract class TestElement : IXmlSerializable, ICloneable
    {
        private const string XML_ATT_ID = "id";

        public Guid Id { get; set; } = Guid.NewGuid();

        protected TestElement()
        {
        }

        protected TestElement(TestElement that)
        {
            Id = that.Id;
        }

        /// <summary>
        /// Reads the attributes of the root tag the reader stands on; doesn't move the reader.
        /// </summary>
        public virtual void FromXml(XmlReader reader, SerializeOptions options)
        {
            string att = reader.GetAttribute(XML_ATT_ID);
            if (att != null)
            {
                try
                {
                    Id = new Guid(att);
                }
                catch
                {
                    throw new ArgumentException("TestElement.FromXml: Invalid GUID (" + att + ")");
                }
            }
        }

        public virtual void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteAttributeString(XML_ATT_ID, Id.ToString());
        }

        public abstract object Clone();
    }
}
