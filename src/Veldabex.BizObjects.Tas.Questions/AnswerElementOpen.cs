/*
 * Displays an open question's answer inside a layout and links it to a QuestionPartOpen. From that
 * link it reads the first answer the user gave and the first specified correct answer as localized
 * text. FromXml and ToXml wrap the base class's content in an AnswerElementOpen element. Clone
 * copies the base content but leaves the question part empty, so the owner must link it again
 * before either answer method is called.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Represents some text in the AnswerPart
    /// </summary>
    [Serializable]
    public class AnswerElementOpen : LayoutableElement, ICloneable
    {

        #region Properties
        private QuestionPartOpen _questionPart;
        public QuestionPartOpen QuestionPart
        {
            get { return _questionPart; }
            set { _questionPart = value; }
        }
        #endregion
        #region Construction
        private AnswerElementOpen() {  }
        /// <summary>
        /// The copy is deliberately unlinked so that it never points at the original's question
        /// part.
        /// </summary>
        protected AnswerElementOpen(AnswerElementOpen that) : base(that)
        {
            QuestionPart = null;
        }
        public static AnswerElementOpen New()
        {
            return new AnswerElementOpen();
        }

        public static AnswerElementOpen NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerElementOpen result = new AnswerElementOpen();

            result.FromXml(reader, options);

            return result;
        }
        #endregion

        #region Xml

        private const string XML_TAG_ROOT = "AnswerElementOpen";

        /// <summary>
        /// Expects the reader to be on the AnswerElementOpen start tag. It steps inside and lets
        /// the base class read the children. Any other node name or node type throws
        /// ArgumentException.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            //check if we're at the good position to start reading
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
                throw new System.ArgumentException("AnswerElementOpen.FromXml: Couldn't find opening root tag (AnswerElementOpen), NodeType: " + reader.NodeType.ToString());

            //read root-tag
            reader.Read();
            //let baseclass fill its attributes and read its children
            base.FromXml(reader, options);
        }


        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            base.ToXml(writer, options);

            writer.WriteEndElement();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Throws NullReferenceException while QuestionPart is unset. With no answers it returns an
        /// empty string. Otherwise the first answer is cast to AnswerValueText, so any other answer
        /// type throws InvalidCastException. The culture argument is not used.
        /// </summary>
        public String GetUserAnswer(LanguagePrefs langPrefs, System.Globalization.CultureInfo ci)
        {
            String valueText = "";
            if (QuestionPart.Answers.Count > 0)
                valueText = ((AnswerValueText)this.QuestionPart.Answers[0]).GetText().GetText(langPrefs); //il primo answer...

            return valueText;
        }

        /// <summary>
        /// Works like GetUserAnswer but reads the Answer of the first AnswerSpecification. With no
        /// specifications the result is empty.
        /// </summary>
        public String GetCorrectAnswer(LanguagePrefs langPrefs, System.Globalization.CultureInfo ci)
        {
            String valueText = "";
            if (QuestionPart.AnswerSpecifications.Count > 0)
                valueText = ((AnswerValueText)this.QuestionPart.AnswerSpecifications[0].Answer).GetText().GetText(langPrefs);

            return valueText;
        }       
        #endregion
        #region Clone
        public override object Clone()
        {
            return new AnswerElementOpen(this);
        }
        #endregion

    }

}
