using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// AnswerChoice with an indicator of wether or not the choice was checked/chosen.
    /// </summary>
	
	[Serializable]
	public class AnswerChoiceSpecification : AnswerSpecification, ICloneable
	{
        #region const for XML Serialization

        private const string XML_TAG_ROOT = "AnswerChoiceSpecification";
        private const string XML_ATT_CHECKED = "checked";

        #endregion


        #region Properties

        /// <summary>
        /// Was this choice checked?
        /// </summary>
        public bool Checked
        {
            get 
            {
                return _checked;
            }
            set
            {
                _checked = value;
            }
        }

        #endregion

        #region fields for properties

        /// <summary>
        /// Defaults to true, so XML without a checked attribute reads as checked.
        /// </summary>
        private bool _checked = true;

        #endregion


        #region ICloneable Members

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="that">Source object.</param>
		protected AnswerChoiceSpecification( AnswerChoiceSpecification that ) : base( that ) 
		{
            // The source must have a non-null Answer, or this line throws. If the clone is not an
            // AnswerChoice, the "as" cast stores null.
            this.Answer = that.Answer.Clone() as AnswerChoice;
            this.Checked = that.Checked;
		}


        /// <summary>
        /// Use this method to ensure a proper clone of this object.
        /// </summary>
        /// <returns>
        /// A new deep copy of the source obejct.
        /// </returns>
		public override object Clone() 
		{
			return new AnswerChoiceSpecification( this );
		}


        #endregion

        private AnswerChoiceSpecification()
        {
            // Every instance made through New or NewFromXml starts with RatingCorrectNotMade at 0.
            RatingCorrectNotMade = 0;
        }


        /// <summary>
        /// Creates a new object with the properties provided.
        /// </summary>
        /// <param name="answer">The choice the user made.</param>
        /// <param name="checked_">TRUE if it was checked, otherwise FALSE.</param>
        /// <returns>The initialized object.</returns>
       
		public static AnswerChoiceSpecification New(AnswerChoice answer, bool checked_)
		{
		    AnswerChoiceSpecification newObj = new AnswerChoiceSpecification();

            // The answer is stored by reference, so later changes by the caller show up here.
            newObj.Answer = answer;
            newObj.Checked = checked_;

		    return newObj;
		}


        /// <summary>
        /// Static method for creating a new object from an XML stream.
        /// </summary>
        /// <param name="reader">The XmlReader from which to read the data to create the object.</param>
        /// <param name="options">Serialization options.</param>
        /// <returns>The initialized object.</returns>
        public static AnswerChoiceSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerChoiceSpecification spec = new AnswerChoiceSpecification();

            spec.FromXml(reader, options);

            return spec;
        }



        #region implementation of abstract methods

        #region IsCorrectAnswer

        /// <summary>
        /// Overridden method to check if the answer is correct (if the box should be checked)
        /// </summary>
        /// <param name="answerUnspecified"></param>
        /// <returns></returns>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            // Only the exact type AnswerChoice matches, so subclasses and null both count as not
            // correct.
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerChoice))
            {
                return false;
            }
            AnswerChoice answer = (AnswerChoice)answerUnspecified;

            // This requires this.Answer to be an AnswerChoice. Any other type throws
            // InvalidCastException here.
            AnswerChoice answerChoice = (AnswerChoice)this.Answer;
            // Check if Choice.AnswerPartId is equal to the answerId in AnswerElementChoice objObject and if the box is checked
            if (answerChoice.AnswerPartId == answer.AnswerPartId && Checked == true)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region IsIncorrectAnswer

        /// <summary>
        /// Overridden method to check if the answer is incorrect  (if the box should not be checked)
        /// </summary>
        /// <param name="answerUnspecified"></param>
        /// <returns></returns>
        public override bool IsIncorrectAnswer(Answer answerUnspecified)
        {
            // A choice with a different AnswerPartId returns false both here and in
            // IsCorrectAnswer, so it is neither correct nor incorrect.
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerChoice))
            {
                return false;
            }
            AnswerChoice answer = (AnswerChoice)answerUnspecified;

            AnswerChoice answerChoice = (AnswerChoice)this.Answer;
            // Check if Choice.AnswerPartId is equal to the answerId in AnswerElementChoice objObject and if not the box is checked
            if (answerChoice.AnswerPartId == answer.AnswerPartId && Checked == false)
            {
                return true;
            }
            return false;
        }

        #endregion

        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Initializes the Object from XML.
        /// </summary>
        /// <param name="reader">The Xml Reader. Must be AFTER the opening tag.  SHOULD NOT READ upto and INCLUDING closing tag.</param>
        /// <param name="options">Serialization options. Not used right now.</param>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            // XML TYPE
            // <AnswerChoiceSpecification checked="true">
            //  <constraints>

            //  </constraints>
            //  <answer>

            //  </answer>
            //</AnswerChoiceSpecification>

            Dictionary<string, bool> validTags = new Dictionary<string, bool>();
            validTags[XML_TAG_ROOT] = false;
            validTags[XML_ATT_CHECKED] = false; // checked is optional, default is true (backward compatibility)

            // There is no MoveToContent here. Leading whitespace makes this check fail, so the
            // caller must position the reader on the element.
            if (reader.Name != XML_TAG_ROOT ||
                reader.NodeType != XmlNodeType.Element)
            {

                throw new ArgumentException("AnswerChoiceSpecification.FromXml: Couldn't find opening root tag (AnswerChoiceSpecification), NodeType: " + reader.NodeType.ToString());
            }

            string s = reader.GetAttribute(XML_ATT_CHECKED);
            if (s != null)
            {
                try
                {
                    // Boolean.Parse accepts "True"/"False" in any case, with surrounding
                    // whitespace. Anything else becomes an ArgumentException.
                    Checked = Boolean.Parse(s);
                }
                catch
                {
                    throw new ArgumentException("AnswerChoiceSpecification.FromXml: Invalid value for checked, no bool (" + s + ")");
                }

                validTags[XML_ATT_CHECKED] = true;
            }

            
            // Moves from the start element to its first child, so the base class reads constraints
            // and answer.
            reader.Read();
            base.FromXml(reader, options);  // Read AnswerSpecification part

            // Advances one more node past wherever base.FromXml stopped.
            reader.Read();
        }



        /// <summary>
        /// Writes the content of the Object in Xml form to the Xml stream. (Doesn't include beginning/ending tag)
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        /// <param name="options">Serialization options, not used at the moment.</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // bool.ToString writes "True" or "False", which Boolean.Parse reads back.
            writer.WriteAttributeString(XML_ATT_CHECKED, Checked.ToString());

            base.ToXml(writer, options);    // Write AnswerSpecification (Base class)
            
            writer.WriteEndElement();
        }



        #endregion      
    }
}
