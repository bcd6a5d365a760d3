/*
 * Holds the answer area of a choice question: a list of layout elements of which one is the
 * AnswerElementChoice. That element and this part point to each other through AnswerPart.
 * SetAnswerElement, cloning and FromXml each keep the link in both directions. FromXml requires an
 * AnswerElementChoice among the children that were read. The link to the QuestionPartChoice can be
 * set but never cleared.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Contains everything of an "answer" of a QuestionPartChoice:
    /// A list of LayoutableElements, which may contain one AnswerElementChoice.
    /// </summary>
    [Serializable]
    public class AnswerPartChoice : RichElement, ICloneable
    {
        private AnswerPartChoice() { }

        /// <summary>
        /// The answer element is cloned and linked back to the new part. This requires the source
        /// to have an answer element, or NullReferenceException is thrown.
        /// </summary>
        protected AnswerPartChoice(AnswerPartChoice that) : base(that)
        {
            AnswerElementChoice ae = that.GetAnswerElement().Clone() as AnswerElementChoice;
            this._answerElement = ae;
            this._answerElement.AnswerPart = this;
        }


        private AnswerElementChoice _answerElement;
        private QuestionPartChoice _questionPart;
        public QuestionPartChoice QuestionPart
        {
            get { return _questionPart; }
            // Null is ignored, so once set, the question part stays set.
            set { if (value != null) _questionPart = value; }
        }



        #region Construction
        public static AnswerPartChoice New()
        {
            AnswerPartChoice result = new AnswerPartChoice();

            return result;
        }

        public static AnswerPartChoice NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerPartChoice result = new AnswerPartChoice();

            result.FromXml(reader, options);

            return result;
        }
        #endregion

        /// <summary>
        /// A previous element is unlinked and replaced at the same index, so its layout position is
        /// kept. Otherwise the new element is appended. A null argument throws
        /// NullReferenceException when its AnswerPart is set.
        /// </summary>
        public void SetAnswerElement(AnswerElementChoice ae)
        {
            int insertIndex = -1;
            if (_answerElement != null)
            {
                _answerElement.AnswerPart = null;
                insertIndex = _layoutableElements.IndexOf(_answerElement);
            }
            _answerElement = ae;
            _answerElement.AnswerPart = this;

            if (insertIndex > -1)
                _layoutableElements[insertIndex] = _answerElement;
            else
                _layoutableElements.Add(_answerElement);
        }
        public AnswerElementChoice GetAnswerElement()
        {
            return _answerElement;
        }

        #region Xml

        private const string XML_TAG_ROOT = "AnswerPartChoice";


        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            //check if we're at the good position to start reading
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
                throw new System.ArgumentException("AnswerPartChoice.FromXml: Couldn't find root tag (AnswerPartChoice)");



            //read root-tag
            reader.Read();
            //let baseclass fill its attributes and read its children
            base.FromXml(reader, options);
            //check whether an AnswerElementChoice is included, if so: the LayoutableElements are owned by this AnswerPart, too
            bool found = false;
            // The type must be exactly AnswerElementChoice. When several are present, the last one
            // becomes the answer element, but every match gets its AnswerPart set to this part.
            foreach (LayoutableElement le in this._layoutableElements)
            {
                if (le.GetType() == AnswerElementChoice.New().GetType())
                {
                    found = true;
                    _answerElement = (AnswerElementChoice)le;
                    _answerElement.AnswerPart = this;
                }
            }
            if (!found)
                throw new System.Exception("AnswerPartChoice.FromXml: Couldn't find AnswerElementChoice");
        }


        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            //call base's Xml-interface method
            base.ToXml(writer, options);

            writer.WriteEndElement();
        }
        #endregion
        #region Clone
        public override object Clone()
        {
            return new AnswerPartChoice(this);
        }
        #endregion
    }
}
