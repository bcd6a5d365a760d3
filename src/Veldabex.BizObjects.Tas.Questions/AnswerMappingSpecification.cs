/*
 * Defines one expected source-to-target connection and judges a mapping answer against it. An
 * answer is correct only when both ids match exactly. New instances rate a correct connection 1,
 * an incorrect one 0, and a missed correct one 0. IsIncorrectAnswer never flags anything. XML
 * reading and writing wrap the base specification content in an AnswerMappingSpecification
 * element.
 */
using System;
using System.Xml;
using System.Collections.Generic;


namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerMappingSpecification : AnswerSpecification, ICloneable
    {
        #region Construction

        #region default

        private AnswerMappingSpecification() : base()
        {
            RatingCorrect = 1;
            RatingIncorrect = 0;
            RatingCorrectNotMade = 0;
        }
        #endregion

        #region for cloning
        protected AnswerMappingSpecification(AnswerMappingSpecification that) : base(that) { }
        #endregion

        public static new AnswerMappingSpecification New(AnswerMapping answer)
        {
            AnswerMappingSpecification result = new AnswerMappingSpecification();
            result.Answer = answer;
            return result;
        }

        /// <summary>
        /// Construct an AnswerMappingSpecification from XML
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public new static AnswerMappingSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerMappingSpecification result = new AnswerMappingSpecification();
            result.FromXml(reader, options);
            return result;
        }
        #endregion

        /// <summary>
        /// Returns false for null or for any type other than exactly AnswerMapping. Both TargetId
        /// and SourceId must be equal, so a reversed connection does not match.
        /// </summary>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerMapping))
                return false;

            AnswerMapping answer = (AnswerMapping)answerUnspecified;
            AnswerMapping spec = (AnswerMapping)this.Answer;

            if (answer.TargetId == spec.TargetId && answer.SourceId == spec.SourceId)
                return true;

            return false;
        }

        public override bool IsIncorrectAnswer(Answer answer)
        {
            return false;
        }




        #region Xml
        /// <summary>
        /// The reader must start on the AnswerMappingSpecification start tag. The base class reads
        /// the content, and the final Read moves past what the base leaves.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            Dictionary<string, bool> requiredAttributes = new Dictionary<string, bool>();
            requiredAttributes.Add(XML_TAG_ROOT, false);
            //check if we're at the good position to start reading
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
                throw new System.ArgumentException("AnswerMappingSpecification.FromXml: Couldn't find opening root tag (AnswerMappingSpecification), NodeType: " + reader.NodeType.ToString());


            //read root-tag
            reader.Read();
            //read AnswerSpecification Xml
            base.FromXml(reader, options);

            reader.Read();
        }


        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            base.ToXml(writer, options);

            writer.WriteEndElement();
        }

        private const string XML_TAG_ROOT = "AnswerMappingSpecification";
        #endregion

        #region Clone
        public override object Clone()
        {
            return new AnswerMappingSpecification(this);
        }
        #endregion

    }
}
