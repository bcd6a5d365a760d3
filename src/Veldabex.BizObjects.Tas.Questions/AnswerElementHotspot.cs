using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Serialization.Configuration;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// AnswerElement which includes a reference to an hotspot and a layout.
    /// </summary>
	
	[Serializable]
	public class AnswerElementHotspot : LayoutableElement, ICloneable
	{
        #region const for XML Serialization

        /// <summary>
        /// These names serve both as XML tag names and as keys of the validTags check, so renaming
        /// one changes both.
        /// </summary>
        private const string XML_TAG_ROOT = "AnswerElementHotspot";
        private const string XML_TAG_CURSORTYPE = "CursorType";
        private const string XML_TAG_IMAGE = "Image";
        #endregion


        #region Properties

        public QuestionPartHotspot QuestionPart
        {
            get { return _questionPart; }
            set { _questionPart = value; }
        }


        public CursorTypes CursorType
        {
            get { return _cursorType; }
            set { _cursorType = value; }
        }

        public MultilingualBinary Image
        {
            get { return _image; }
            set { _image = value; }
        }

        #endregion


        #region fields for properties

        private CursorTypes _cursorType;
        private MultilingualBinary _image;
        private QuestionPartHotspot _questionPart;
        #endregion

        #region ICloneable Members
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="that">Source object.</param>
		protected AnswerElementHotspot( AnswerElementHotspot that ) : base( that ) 
		{
            this.CursorType = that.CursorType;
            // A null Image stays null in the copy. Otherwise the image is deep-copied, and the
            // "as" cast yields null if Clone returns another type.
            if (that.Image != null)
            {
                this.Image = that.Image.Clone() as MultilingualBinary;
            }

			// QuestionPart is not copied, so the clone has to be attached to its part again.
			this.QuestionPart = null;
		}


        /// <summary>
        /// Use this method to make a proper clone of the undelying data.
        /// </summary>
        /// <returns>A new object, who's data is a deep copy of this object's.</returns>
		public override object Clone() 
		{
			return new AnswerElementHotspot( this );
		}


        #endregion

        /// <summary>
        /// Static method to create a new AnswerElementHotspot.  Use this method to create all instances.
        /// </summary>
        /// <param name="image">Image to display.</param>
        /// <returns>AnswerElementHotspot</returns>
		public static AnswerElementHotspot New(MultilingualBinary image)
		{
			AnswerElementHotspot obj = new AnswerElementHotspot();
            // The image is stored by reference, not copied.
            obj.Image = image;
			return obj;
		}

        /// <summary>
        /// Static method for creating a new object from an XML stream.
        /// </summary>
        /// <param name="reader">The XmlReader from which to read the data to create the object.</param>
        /// <param name="options">Serialization options.</param>
        /// <returns>The initialized object.</returns>
        public static AnswerElementHotspot NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerElementHotspot ans = new AnswerElementHotspot();

            ans.FromXml(reader, options);

            return ans;
        }


        private AnswerElementHotspot()
        {
        }



        #region IXmlSerializable Members

        /// <summary>
        /// Initializes the Object from XML.
        /// </summary>
        /// <param name="reader">The Xml Reader. Must be AFTER the opening tag.  SHOULD NOT READ upto and INCLUDING closing tag.</param>
        /// <param name="options">Serialization options. Not used right now.</param>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            // All three flags must be true by the end, so CursorType and Image are required
            // elements even though the fields have defaults.
            Dictionary<string, bool> validTags = new Dictionary<string, bool>();
            validTags[XML_TAG_ROOT] = false;
            validTags[XML_TAG_CURSORTYPE] = false;
            validTags[XML_TAG_IMAGE] = false;

            // skip whitespace 
            reader.MoveToContent();

            // Get Element tag
            if (reader.Name != XML_TAG_ROOT ||
                reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerElementHotspot.FromXml: Couldn't find root tag (AnswerElementHotspot)");
            }

            reader.Read();

            base.FromXml(reader, options);


            // Reads node by node until the end tag of this element. Nodes that match neither
            // branch are skipped one Read at a time.
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                // An empty <CursorType/> is ignored, which leaves its flag false and makes the
                // check loop throw.
                if (reader.Name == XML_TAG_CURSORTYPE
                    && reader.NodeType == XmlNodeType.Element &&
                        !reader.IsEmptyElement)
                {
                    // ReadString leaves the reader on the CursorType end tag. The Read at the
                    // bottom of the loop then moves past it.
                    string s = reader.ReadString();
                    try
                    {
                        // The cast does not check range: "2" gives Hand, while "7" gives an
                        // undefined CursorTypes value without error.
                        CursorType = (CursorTypes)int.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("AnswerElementHotspot.FromXml: Invalid value for CursorType (" + s + ")");
                    }

                    validTags[XML_TAG_CURSORTYPE] = true;
                }

                if (reader.Name == XML_TAG_IMAGE
                   && reader.NodeType == XmlNodeType.Element &&
                       !reader.IsEmptyElement)
                {
                    // Moves onto the nested element inside Image, so MultilingualBinary.NewFromXml
                    // starts on its own content.
                    reader.Read();
                    MultilingualBinary obj = MultilingualBinary.NewFromXml(reader, options);
                    Image = obj;
                    validTags[XML_TAG_IMAGE] = true;
                }

                reader.Read();
            }

            // Reaching the end tag is what sets the root flag.
            validTags[XML_TAG_ROOT] = true;

            foreach (string key in validTags.Keys)
            {
                if (!(validTags[key]))
                {
                    throw new Exception("AnswerElementHotspot.FromXml: no valid content for " + key + " found.");
                }
            }
        }



        /// <summary>
        /// Writes the content of the Object in Xml form to the Xml stream. (Doesn't include beginning/ending tag)
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        /// <param name="options">Serialization options, not used at the moment.</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            base.ToXml(writer, options);    // Base class

            writer.WriteStartElement(XML_TAG_CURSORTYPE);
            // Written as the enum's integer, e.g. Hand becomes "2", using the same culture FromXml
            // parses with.
            writer.WriteString(((int)CursorType).ToString( SerializeOptions.s_SerializeCulture ));
            writer.WriteEndElement();
            
            writer.WriteStartElement(XML_TAG_IMAGE);
            // Image must be non-null here. New(null) or a missing Image makes this line throw.
            Image.ToXml(writer, options);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }


        #endregion

        /// <summary>
        /// The serialized numbers are Default=0, Crosshair=1 and Hand=2. Reordering or inserting
        /// members changes the meaning of stored XML.
        /// </summary>
        public enum CursorTypes
        {
            Default,
            Crosshair,
            Hand
        }
    }
}
