using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// This specification holds the solution date as Answer. It scores any submitted date interval
    /// that overlaps it as correct.
    /// </summary>
    [Serializable]
    public class AnswerValueDateSpecification : AnswerValueSpecification, System.ICloneable {
        #region Constant Declaration
        private const string XML_TAG_ROOT = "AnswerValueDateSpecification";
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        private AnswerValueDateSpecification() {
            // Default ratings are 1 for correct, 0 for correct-not-made and 0 for incorrect. The
            // constructor is private, so instances come only from New or NewFromXml.
            RatingCorrect = 1;
            RatingCorrectNotMade = 0;
            RatingIncorrect = 0;
        }

        protected AnswerValueDateSpecification(AnswerValueDateSpecification that):base(that)
        {

        }
        #endregion

        #region Constructor Methods
        /// <summary>
        /// Returns a new <see cref="AnswerValueDateSpecification" /> created from the given <see cref="AnswerValueDate" />
        /// </summary>
        /// <param name="answer"><see cref="AnswerValueDate" /> to use</param>
        public static AnswerValueDateSpecification New(AnswerValueDate answer) {
            AnswerValueDateSpecification answerSpec = new AnswerValueDateSpecification();
			answerSpec.Answer = answer;
            return answerSpec;
        }

        /// <summary>
        /// Returns a new <see cref="AnswerValueDateSpecification" /> created from the given <see cref="XmlReader" />
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public static AnswerValueDateSpecification NewFromXml(XmlReader reader, SerializeOptions options) {
            AnswerValueDateSpecification obj = new AnswerValueDateSpecification();
            obj.FromXml(reader, options);
            return obj;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Checks whether the the patient provided date is equals the correct answer date
        /// </summary>
        /// <returns><c>True</c> if the patient provided date equals the correct date</returns>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            // The type check is exact, so a subclass of AnswerValueDate is treated as wrong, the
            // same as null.
            if ((answerUnspecified == null) || (answerUnspecified.GetType() != typeof(AnswerValueDate)))
                return false;

            AnswerValueDate patientDateTime = (AnswerValueDate)answerUnspecified;
            AnswerValueDate dtLower, dtUpper;
            // This cast throws InvalidCastException if Answer holds anything other than an
            // AnswerValueDate.
            AnswerValueDate solutionDate = (AnswerValueDate)Answer;

            // The two intervals are ordered by their start. They overlap when the earlier one ends
            // at or after the later one starts. With a solution of days 10–20, a patient answer of
            // 18–25 is correct and 21–25 is not.
            if (patientDateTime.LowerBound < solutionDate.LowerBound) {
                dtLower = patientDateTime;
                dtUpper = solutionDate;
            } else {
                dtLower = solutionDate;
                dtUpper = patientDateTime;
            }

            // Touching endpoints count as a match. The comparison uses the full DateTime values.
            if (dtLower.UpperBound >= dtUpper.LowerBound)
                return true;

            return false;
        }

        /// <summary>
        /// Always returns false. Answers here are only rated correct or not.
        /// </summary>
        public override bool IsIncorrectAnswer(Answer answer) {
            return false;
        }

        /// <summary>
        /// Reads a simple valued answer from the given <see cref="XmlReader"/>
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public override void FromXml(XmlReader reader, SerializeOptions options) {
            // Prepare validation list
            Dictionary<string, bool> needed = new Dictionary<string, bool>();
            needed[XML_TAG_ROOT] = false;

            // Check validity of root node
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
                throw new ArgumentException("AnswerValueDateSpecification.FromXml: Couldn't find opening root tag (AnswerValueDateSpecification), NodeType: "+reader.NodeType);
            }

            // This Read moves off the root start tag so the base reader begins at the first child.
            // The Read after it advances once past where the base read stops.
            reader.Read();
            base.FromXml(reader, options);
            reader.Read();
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the answer to the given <see cref="XmlWriter"/>
        /// </summary>
        /// <param name="writer"><see cref="System.Xml.XmlWriter">XmlWriter</see> to write to</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options) {
            // FromXml expects the base content wrapped in this root element.
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        #endregion

        #region part of ICloneable Interface
        public override object Clone(){
            return new AnswerValueDateSpecification(this);
        }
        #endregion
    }
}
