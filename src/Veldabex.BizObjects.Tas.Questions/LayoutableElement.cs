/*
 * Base for question elements that hold an id and layout settings: the mode, size, CSS, and the
 * four absolute offsets. Subclasses write a Layout child right after their own start tag through
 * base.ToXml, and call base.FromXml after stepping inside their root so the reader stands on that
 * child. Reading is lenient: when the reader is not on a Layout element nothing changes, so the
 * defaults (a new random id, Inline, empty strings) remain. The copy constructor lets subclass
 * clones keep the same Id and layout.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Base of all elements of a question that can be placed on the page: inline in the flow or absolutely positioned.
    /// </summary>
    [Serializable]
    public abstract class LayoutableElement : IXmlSerializable, ICloneable, IRenderable
    {
        /// <summary>
        /// Written by name and read back with Enum.Parse, so the names are part of the stored XML.
        /// </summary>
        public enum LayoutMode { Inline, Absolute }

        public const string DEFAULT_SEPARATOR = " ";

        public const string XMLATTR_ID_NAME = "id";
        private const string XML_TAG_LAYOUT = "Layout";
        private const string XML_ATT_MODE = "mode";
        private const string XML_ATT_WIDTH = "width";
        private const string XML_ATT_HEIGHT = "height";
        private const string XML_ATT_CSS = "css";
        private const string XML_ATT_TOP = "top";
        private const string XML_ATT_LEFT = "left";
        private const string XML_ATT_RIGHT = "right";
        private const string XML_ATT_BOTTOM = "bottom";

        /// <summary>
        /// Every new element gets a fresh Guid; the copy constructor and reading a Layout id
        /// attribute replace it.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public LayoutMode Layout { get; set; } = LayoutMode.Inline;
        public string LayoutWidth { get; set; } = "";
        public string LayoutHeight { get; set; } = "";
        public string LayoutCss { get; set; } = "";
        public string LayoutAbsoluteTop { get; set; } = "";
        public string LayoutAbsoluteLeft { get; set; } = "";
        public string LayoutAbsoluteRight { get; set; } = "";
        public string LayoutAbsoluteBottom { get; set; } = "";

        protected LayoutableElement()
        {
        }

        protected LayoutableElement(LayoutableElement that)
        {
            // A clone keeps the source's Id, so copy and original are not told apart by id.
            Id = that.Id;
            Layout = that.Layout;
            LayoutWidth = that.LayoutWidth;
            LayoutHeight = that.LayoutHeight;
            LayoutCss = that.LayoutCss;
            LayoutAbsoluteTop = that.LayoutAbsoluteTop;
            LayoutAbsoluteLeft = that.LayoutAbsoluteLeft;
            LayoutAbsoluteRight = that.LayoutAbsoluteRight;
            LayoutAbsoluteBottom = that.LayoutAbsoluteBottom;
        }

        /// <summary>
        /// Reads the layout element the subclass finds right after its opening tag and moves behind it.
        /// </summary>
        public virtual void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            // Not a Layout element: returns without moving the reader or changing any property.
            if (reader.Name != XML_TAG_LAYOUT || reader.NodeType != XmlNodeType.Element)
                return;

            string att = reader.GetAttribute(XMLATTR_ID_NAME);
            if (att != null)
            {
                try
                {
                    // Any failure parsing the id is rethrown as ArgumentException carrying the bad
                    // text.
                    Id = new Guid(att);
                }
                catch
                {
                    throw new ArgumentException("LayoutableElement.FromXml: Invalid GUID (" + att + ")");
                }
            }
            att = reader.GetAttribute(XML_ATT_MODE);
            if (att != null)
                Layout = (LayoutMode)Enum.Parse(typeof(LayoutMode), att);
            // A missing attribute becomes an empty string, so these properties are never null
            // after reading.
            LayoutWidth = reader.GetAttribute(XML_ATT_WIDTH) ?? "";
            LayoutHeight = reader.GetAttribute(XML_ATT_HEIGHT) ?? "";
            LayoutCss = reader.GetAttribute(XML_ATT_CSS) ?? "";
            LayoutAbsoluteTop = reader.GetAttribute(XML_ATT_TOP) ?? "";
            LayoutAbsoluteLeft = reader.GetAttribute(XML_ATT_LEFT) ?? "";
            LayoutAbsoluteRight = reader.GetAttribute(XML_ATT_RIGHT) ?? "";
            LayoutAbsoluteBottom = reader.GetAttribute(XML_ATT_BOTTOM) ?? "";
            // ToXml writes Layout with no content, which XmlWriter emits as a self-closing
            // element, so one Read steps past it; MoveToContent then skips whitespace to the
            // subclass's next node.
            reader.Read();
            reader.MoveToContent();
        }

        /// <summary>
        /// Writes the layout element right after the opening tag of the subclass.
        /// </summary>
        public virtual void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // All attributes are written, even empty ones, so a round trip restores every
            // property.
            writer.WriteStartElement(XML_TAG_LAYOUT);
            writer.WriteAttributeString(XMLATTR_ID_NAME, Id.ToString());
            // Enum ToString gives "Inline" or "Absolute", exactly the names Enum.Parse expects on
            // reading.
            writer.WriteAttributeString(XML_ATT_MODE, Layout.ToString());
            writer.WriteAttributeString(XML_ATT_WIDTH, LayoutWidth);
            writer.WriteAttributeString(XML_ATT_HEIGHT, LayoutHeight);
            writer.WriteAttributeString(XML_ATT_CSS, LayoutCss);
            writer.WriteAttributeString(XML_ATT_TOP, LayoutAbsoluteTop);
            writer.WriteAttributeString(XML_ATT_LEFT, LayoutAbsoluteLeft);
            writer.WriteAttributeString(XML_ATT_RIGHT, LayoutAbsoluteRight);
            writer.WriteAttributeString(XML_ATT_BOTTOM, LayoutAbsoluteBottom);
            writer.WriteEndElement();
        }

        public abstract object Clone();
    }
}
