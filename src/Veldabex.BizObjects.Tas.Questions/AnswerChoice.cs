using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Serialization.Configuration;
using System.Xml.Schema;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions
{
	/// <summary>
    /// Chooseable Answer defined by reference to AnswerPart of the Question it's used in
    /// </summary>
    
    [Serializable]
	public class AnswerChoice : Answer, ICloneable 
    {
        #region const for XML Serialization
  
        /// <summary>
        /// ToXml writes this element and FromXml requires the reader to be on its start element.
        /// FromXml does not read past it, so the reader stays on this element.
        /// </summary>
        private const string XML_TAG_ROOT = "AnswerChoice";
        private const string XML_ATT_ANSWERPARTID = "answerPartId";
        #endregion

        #region Properties

        /// <summary>
        /// Guid of the answerpart which is choosable
        /// </summary>
        public Guid AnswerPartId
        {
            get { return _answerPartId; }
            set { _answerPartId = value; }
        }

        #endregion

        #region fields for properties

        /// <summary>
        /// Guid.Empty stays only on objects built without New or FromXml. FromXml throws if the
        /// answerPartId attribute is missing, so it never leaves the default.
        /// </summary>
        private Guid _answerPartId = Guid.Empty;

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="that">Source.</param>
		protected AnswerChoice(AnswerChoice that) : base( that ) 
		{
		    // Guid is a value type, so this assignment is a full copy.
		    this.AnswerPartId = that.AnswerPartId;
		}


        /// <summary>
        /// Use this method to ensure a proper
        /// clone of the underlying answer data.
        /// </summary>
        /// <returns>
        /// New deep copy of this object.
        /// </returns>
		public override object Clone() 
		{
			// A subclass that does not override Clone gets a plain AnswerChoice back.
			return new AnswerChoice( this );
		}


        #endregion

        /// <summary>
        /// Protected Constructor to ensure Factory usage.
        /// </summary>
        protected AnswerChoice()
        {

        }

        /// <summary>
        /// Creates a new object with the properties provided.
        /// </summary>
        /// <param name="answerPartId">Guid of the referenced answerpart.</param>
		public static AnswerChoice New(Guid answerPartId)
		{
	        AnswerChoice ans = new AnswerChoice();
	        ans.AnswerPartId = answerPartId;
            return ans;
		}

        /// <summary>
        /// Static method for creating a new object from an XML stream.
        /// </summary>
        /// <param name="reader">The XmlReader from which to read the data to create the object.</param>
        /// <param name="options">Serialization options.</param>
        /// <returns>The initialized object.</returns>
        public static AnswerChoice NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerChoice ans = new AnswerChoice();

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
            Dictionary<string, bool> validTags = new Dictionary<string, bool>();
            validTags[XML_TAG_ROOT] = false;
            validTags[XML_ATT_ANSWERPARTID] = false;

            // skip whitespace 
            reader.MoveToContent();


            // MoveToContent skips whitespace and comments, but the reader must end up on the
            // AnswerChoice start element itself, not on a later node.
            if (reader.Name != XML_TAG_ROOT ||
                reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerChoice.FromXml: Couldn't find root tag (AnswerChoice)");
            }

            // Id read
            string s = reader.GetAttribute(XML_ATT_ANSWERPARTID);
            // A missing attribute is not rejected here. Its flag stays false and the check loop
            // below throws a plain Exception.
            if (s != null)
            {
                try
                {
                    // Any format error in the attribute is rethrown as ArgumentException carrying
                    // the raw text.
                    AnswerPartId = new Guid(s);
                }
                catch
                {
                    throw new ArgumentException("AnswerChoice.FromXml: Invalid GUID (" + s + ")");
                }

                validTags[XML_ATT_ANSWERPARTID] = true;
            }

            // The root check above has already thrown otherwise, so only the attribute flag can
            // fail the loop.
            validTags[XML_TAG_ROOT] = true;

            foreach (string key in validTags.Keys)
            {
                if (!(validTags[key]))
                {
                    throw new Exception("AnswerChoice.FromXml: no valid content for " + key + " found.");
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

            // Guid.ToString() uses the hyphenated format, which new Guid(string) reads back
            // unchanged.
            writer.WriteAttributeString(XML_ATT_ANSWERPARTID, AnswerPartId.ToString());
            
            writer.WriteEndElement();
        }


        #endregion
    }
}
