using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Answer specification for numeric answers
    /// </summary>
    [Serializable]
    public class AnswerValueNumberSpecification : AnswerValueSpecification, System.ICloneable {
        #region Constant Declaration
        /// <summary>
        /// This specification holds the solution number as Answer. It scores any submitted interval
        /// that overlaps it as correct.
        /// </summary>
        private const string XML_TAG_ROOT = "AnswerValueNumberSpecification";
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        private AnswerValueNumberSpecification() {
            // Default ratings are 1 for correct, 0 for correct-not-made and 0 for incorrect. The
            // constructor is private, so instances come only from New or NewFromXml.
            RatingCorrect = 1;
            RatingCorrectNotMade = 0;
            RatingIncorrect = 0;
        }

        protected AnswerValueNumberSpecification(AnswerValueNumberSpecification that):base(that)
        {

        }
        #endregion

        #region Constructor Methods
        /// <summary>
        /// Returns a new <see cref="AnswerValueNumberSpecification" /> created from the given <see cref="AnswerValueNumber" />
        /// </summary>
        /// <param name="answer"><see cref="AnswerValueNumber" /> to use</param>
        public static AnswerValueNumberSpecification New(AnswerValueNumber answer) {
            AnswerValueNumberSpecification answerSpec = new AnswerValueNumberSpecification();
			answerSpec.Answer = answer;
            return answerSpec;
        }

        /// <summary>
        /// Returns a new <see cref="AnswerValueNumberSpecification" /> created from the given <see cref="XmlReader" />
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public static AnswerValueNumberSpecification NewFromXml(XmlReader reader, SerializeOptions options) {
            AnswerValueNumberSpecification obj = new AnswerValueNumberSpecification();
            obj.FromXml(reader, options);
            return obj;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Checks whether the the patient provided number is equals the correct answer number
        /// </summary>
        /// <returns><c>True</c> if the patient provided number equals the correct number</returns>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            // The type check is exact, so subclasses of AnswerValueNumber and null are both
            // rejected.
            if ((answerUnspecified == null) || (answerUnspecified.GetType() != typeof(AnswerValueNumber)))
                return false;

            AnswerValueNumber patientNumber = (AnswerValueNumber)answerUnspecified;
            AnswerValueNumber numLower, numUpper;
            // This cast throws InvalidCastException if Answer holds anything other than an
            // AnswerValueNumber.
            AnswerValueNumber solutionNumber = (AnswerValueNumber)Answer;

            // The intervals are ordered by start, then tested for overlap. The bounds come through
            // the getters, so IntOnly truncation applies here. A solution of [10, 20] matches a
            // patient answer of [20, 30] but not [21, 30].
            if (patientNumber.LowerBound < solutionNumber.LowerBound) {
                numLower = patientNumber;
                numUpper = solutionNumber;
            }
            else {
                numLower = solutionNumber;
                numUpper = patientNumber;
            }

            if (numLower.UpperBound >= numUpper.LowerBound)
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
                throw new ArgumentException("AnswerValueNumberSpecification.FromXml: Couldn't find opening root tag (AnswerValueNumberSpecification), NodeType: "+reader.NodeType);
            }

            // This Read moves the reader into the content for the base reader. The Read after it
            // advances once past where the base read stops.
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
            base.ToXml(writer , options);
            writer.WriteEndElement();
        }
        #endregion
    
        #region part of ICloneable Interface
        public override object Clone()
        {
            return new AnswerValueNumberSpecification(this);
        }
        #endregion
    }
}
