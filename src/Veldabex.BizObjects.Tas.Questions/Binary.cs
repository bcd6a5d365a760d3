/*
 * Holds one language's file, namely an id in the file store, a file name, a MIME type and optional
 * raw bytes, and reads and writes it as a Binary XML element. The metadata travels as attributes
 * and the bytes as base64 element text. Bytes are written only when options.StoreBinaryInXml is
 * set and Content is not null, but they are read whenever the element has text. Instances come
 * from New or NewFromXml because the constructors are protected, and Clone gives a copy with its
 * own byte array.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A file (image, document ...) of one language of a MultilingualBinary. Its content is stored in the file store
    /// under FileId, or in the XML itself (base64) when SerializeOptions.StoreBinaryInXml is set.
    /// </summary>
    [Serializable]
    public class Binary : ICloneable
    {
        private const string XML_TAG_ROOT = "Binary";
        private const string XML_ATT_FILEID = "file_id";
        private const string XML_ATT_FILENAME = "filename";
        private const string XML_ATT_MIMETYPE = "mimetype";

        /// <summary>
        /// Stays Guid.Empty until set or read from a non-empty file_id attribute.
        /// </summary>
        public Guid FileId { get; set; } = Guid.Empty;
        public string FileName { get; set; } = "";
        public string MimeType { get; set; } = "";
        public byte[] Content { get; set; }

        /// <summary>
        /// Images are shown in place, other files are offered as a link.
        /// </summary>
        public bool RenderInPlace
        {
            // Case-insensitive prefix test: "IMAGE/png" renders in place, "application/pdf" does
            // not, and a null or empty MimeType gives false.
            get { return MimeType != null && MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase); }
        }

        protected Binary()
        {
        }

        protected Binary(Binary that)
        {
            FileId = that.FileId;
            FileName = that.FileName;
            MimeType = that.MimeType;
            // Copies the array so a clone never shares bytes with its source.
            Content = that.Content == null ? null : (byte[])that.Content.Clone();
        }

        public static Binary New(string base64Content, string fileName, string mimeType)
        {
            Binary b = new Binary();
            // Convert.FromBase64String throws FormatException for text that is not valid base64
            // and ArgumentNullException for null.
            b.Content = Convert.FromBase64String(base64Content);
            b.FileName = fileName;
            b.MimeType = mimeType;
            return b;
        }

        public static Binary NewFromXml(XmlReader reader, SerializeOptions options)
        {
            Binary b = new Binary();
            b.FromXml(reader, options);
            return b;
        }

        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("Binary.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + "), read " + reader.Name);
            string att = reader.GetAttribute(XML_ATT_FILEID);
            // A missing or empty file_id leaves FileId as it is; a malformed one makes the Guid
            // constructor throw FormatException.
            if (!string.IsNullOrEmpty(att))
                FileId = new Guid(att);
            FileName = reader.GetAttribute(XML_ATT_FILENAME) ?? "";
            MimeType = reader.GetAttribute(XML_ATT_MIMETYPE) ?? "";
            // A self-closing element leaves Content as it was; an element with empty text sets it
            // to null.
            if (!reader.IsEmptyElement)
            {
                string content = reader.ReadString();
                Content = content.Length > 0 ? Convert.FromBase64String(content) : null;
            }
        }

        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_FILEID, FileId.ToString());
            writer.WriteAttributeString(XML_ATT_FILENAME, FileName);
            writer.WriteAttributeString(XML_ATT_MIMETYPE, MimeType);
            // Without StoreBinaryInXml only the attributes are written, so reading the result back
            // gives a Binary with no Content.
            if (options.StoreBinaryInXml && Content != null)
                writer.WriteString(Convert.ToBase64String(Content));
            writer.WriteEndElement();
        }

        public object Clone()
        {
            return new Binary(this);
        }
    }
}
