/*
 * Displays the answer of a value question inside a layout and links it to a QuestionPartValue. It
 * formats the user's answer and the expected answer according to the part's SubType: Text, Date or
 * Numeric. The XML methods only wrap the base content in an AnswerElementValue element. Cloning
 * leaves the question part link empty, so it must be set again before either answer method runs.
 * Any other SubType yields an empty string.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Represents some text in the AnswerPart
    /// </summary>
    [Serializable]
    public class AnswerElementValue : LayoutableElement, ICloneable
    {

        #region Properties
        private QuestionPartValue _questionPart;
        public QuestionPartValue QuestionPart
        {
            get { return _questionPart; }
            set { _questionPart = value; }
        }
        #endregion
        #region Construction
        private AnswerElementValue() {  }
        /// <summary>
        /// The copy starts unlinked, and the answer methods throw until QuestionPart is assigned.
        /// </summary>
        protected AnswerElementValue(AnswerElementValue that) : base(that)
        {
            QuestionPart = null;
        }
        public static AnswerElementValue New()
        {
            return new AnswerElementValue();
        }

        public static AnswerElementValue NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerElementValue result = new AnswerElementValue();

            result.FromXml(reader, options);

            return result;
        }
        #endregion

        #region Xml

        private const string XML_TAG_ROOT = "AnswerElementValue";

        /// <summary>
        /// The reader must be on the AnswerElementValue start tag, or ArgumentException is thrown.
        /// After stepping inside, the base class reads the children.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            //check if we're at the good position to start reading
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
                throw new System.ArgumentException("AnswerElementValue.FromXml: Couldn't find opening root tag (AnswerElementValue), NodeType: " + reader.NodeType.ToString());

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
        /// Only the first answer is used, and it is cast to the type that matches SubType; a
        /// mismatching answer object throws InvalidCastException. Dates use the culture's short
        /// date pattern "d", and numbers use the culture's default number format.
        /// </summary>
        public String GetUserAnswer(LanguagePrefs langPrefs, System.Globalization.CultureInfo ci)
        {
            String valueText = "";
            if (QuestionPart.SubType == QuestionPartValue.ValueSubType.Text)
            {
                if (QuestionPart.Answers.Count > 0)
                    valueText = ((AnswerValueText)this.QuestionPart.Answers[0]).GetText().GetText(langPrefs); //il primo answer...
            }
            else if (QuestionPart.SubType == QuestionPartValue.ValueSubType.Date)
            {
                if (QuestionPart.Answers.Count > 0)
                    valueText = ((AnswerValueDate)this.QuestionPart.Answers[0]).LowerBound.ToString("d", ci);
                // An empty valueText (no answers) fails the length test first, so Answers[0] is
                // never touched on an empty list. When WhithoutYear is set, the last four
                // characters are cut. This removes the year only for cultures whose short date
                // ends in a four-digit year.
                if (valueText.Length > 4 && ((AnswerValueDate)this.QuestionPart.Answers[0]).WhithoutYear == true)
                    valueText = valueText.Remove(valueText.Length - 4);

            }
            else if (QuestionPart.SubType == QuestionPartValue.ValueSubType.Numeric)
            {
                if (QuestionPart.Answers.Count > 0)
                    valueText = ((AnswerValueNumber)this.QuestionPart.Answers[0]).LowerBound.ToString(ci);
            }
            return valueText;
        }

        /// <summary>
        /// Formats the first specification's Answer. For dates and numbers, a single value is shown
        /// when both bounds are equal, and otherwise "lower - upper". For example, numeric bounds 3
        /// and 7 give "3 - 7" with the invariant culture.
        /// </summary>
        public String GetCorrectAnswer(LanguagePrefs langPrefs, System.Globalization.CultureInfo ci)
        {
            String valueText = "";
            if (QuestionPart.SubType == QuestionPartValue.ValueSubType.Text)
            {
                if (QuestionPart.AnswerSpecifications.Count > 0)
                    valueText = ((AnswerValueText)this.QuestionPart.AnswerSpecifications[0].Answer).GetText().GetText(langPrefs);
            }
            else if (QuestionPart.SubType == QuestionPartValue.ValueSubType.Date)
            {
                if (QuestionPart.AnswerSpecifications.Count > 0)
                {
                    AnswerValueDate d = (AnswerValueDate)this.QuestionPart.AnswerSpecifications[0].Answer;
                    // The year is cut only in the single-date case. A date range is always printed
                    // with full dates.
                    if (d.LowerBound == d.UpperBound)
                    {
                        valueText = d.LowerBound.ToString("d", ci);
                        if (valueText.Length > 4 && ((AnswerValueDate)this.QuestionPart.AnswerSpecifications[0].Answer).WhithoutYear == true)
                            valueText = valueText.Remove(valueText.Length - 4);
                    }
                    else
                        valueText = d.LowerBound.ToString("d", ci) + " - " + d.UpperBound.ToString("d", ci);
                }
            }
            else if (QuestionPart.SubType == QuestionPartValue.ValueSubType.Numeric)
            {
                if (QuestionPart.AnswerSpecifications.Count > 0)
                {
                    AnswerValueNumber n = (AnswerValueNumber)this.QuestionPart.AnswerSpecifications[0].Answer;
                    if (n.LowerBound == n.UpperBound)
                        valueText = n.LowerBound.ToString(ci);
                    else
                        valueText = n.LowerBound.ToString(ci) + " - " + n.UpperBound.ToString(ci);
                }
            }
            return valueText;
        }       
        #endregion
        #region Clone
        public override object Clone()
        {
            return new AnswerElementValue(this);
        }
        #endregion
    }

}
