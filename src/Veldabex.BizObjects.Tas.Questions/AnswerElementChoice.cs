using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Serialization.Configuration;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Description of class AnswerElement.
    /// 
    /// 
    /// The QuestionPart is added by the Question containing the Answer.
    /// 
    /// 
    /// </summary>
    
    [Serializable]
	public class AnswerElementChoice : LayoutableElement, ICloneable
	{
        #region const for XML Serialization

        private const string XML_TAG_ROOT = "AnswerElementChoice";
        #endregion


        #region fields for properties

        /// <summary>
        /// The XML methods of this class never read or write this field.
        /// </summary>
        private AnswerPartChoice _answerPart;


        #endregion


        #region ICloneable Members

        /// <summary>
        /// Copy Constructor.
        /// </summary>
        /// <param name="that">Source object.</param>
		protected AnswerElementChoice( AnswerElementChoice that ) : base( that ) 
		{            
			// The copy starts without an AnswerPart, so it does not share the source's part. It
			// has to be assigned again.
			this.AnswerPart = null;
		}


        /// <summary>
        /// Use this method to ensure a proper clone of underlying data.
        /// </summary>
        /// <returns>A clone of this object.</returns>
		public override object Clone() 
		{
			return new AnswerElementChoice( this );
		}


        #endregion

        /// <summary>
        /// Private Constructor to ensure Factory usage.
        /// </summary>

        private AnswerElementChoice()
        {
        }


        /// <summary>
        /// Creates a new object with the properties provided.  Use this method only!
        /// </summary>
        /// <returns>AnswerElementChoice</returns>
        public static AnswerElementChoice New()
        {
            AnswerElementChoice tmp = new AnswerElementChoice();
            return tmp;
        }


        /// <summary>
        /// Static method for creating a new object from an XML stream.
        /// </summary>
        /// <param name="reader">The XmlReader from which to read the data to create the object.</param>
        /// <param name="options">Serialization options.</param>
        /// <returns>The initialized object.</returns>
        public static AnswerElementChoice NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerElementChoice ans = new AnswerElementChoice();

            ans.FromXml(reader, options);

            return ans;
        }



        #region IXmlSerializable Members


        /// <summary>
        /// Initializes the Object from XML.
        /// </summary>
        /// <param name="reader">The Xml Reader. Must be AFTER the opening tag.  SHOULD NOT READ upto and INCLUDING closing tag.</param>
        /// <param name="options">Serialization options. Not used right now.</param>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {

            // The reader must already be on the start element. Leading whitespace is not skipped
            // and fails this check.
            if (reader.Name != XML_TAG_ROOT ||
                reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerElementChoice.FromXml: Couldn't find opening root tag (AnswerElementChoice), NodeType: " + reader.NodeType.ToString());
            }

            // Steps inside the element before the base class reads its content.
            reader.Read();

            // No end tag is consumed here. The reader stays wherever base.FromXml stops.
            base.FromXml(reader, options);
        }



        /// <summary>
        /// Writes the content of the Object in Xml form to the Xml stream. (Doesn't include beginning/ending tag)
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        /// <param name="options">Serialization options, not used at the moment.</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            base.ToXml(writer, options);    // Write baseclass (LayoutableElement (which can contain an AnswerPart)...
            
            writer.WriteEndElement();
        }

#endregion

        #region Properties

        public AnswerPartChoice AnswerPart
        {
            get { return _answerPart; }
            set { _answerPart = value; }
        }

        #endregion
    }

    
}
