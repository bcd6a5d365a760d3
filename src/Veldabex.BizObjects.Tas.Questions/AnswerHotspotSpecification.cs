/*
 * Defines the expected hotspot for a question and judges a given hotspot answer against it. An
 * answer counts as correct when its circle touches or overlaps the expected circle.
 * IsIncorrectAnswer never flags anything. New specifications start with RatingCorrectNotMade and
 * RatingIncorrect set to 0. XML reading and writing wrap the base AnswerSpecification content in
 * an AnswerHotspotSpecification element.
 */
using System;
using System.Xml;
using System.Collections.Generic;


namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerHotspotSpecification : AnswerSpecification, ICloneable
    {
        #region Construction

        #region default

        private AnswerHotspotSpecification()
            : base()
        {
            RatingCorrectNotMade = 0;
            RatingIncorrect = 0;
        }
        #endregion

        public static new AnswerHotspotSpecification New(AnswerHotspot answer)
        {
            AnswerHotspotSpecification result = new AnswerHotspotSpecification();
            result.Answer = answer;
            return result;
        }

        #region for cloning
        protected AnswerHotspotSpecification(AnswerHotspotSpecification that)
            : base(that) { }
        #endregion

        /// <summary>
        /// Construct an AnswerHotspotSpecification from XML
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public new static AnswerHotspotSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerHotspotSpecification result = new AnswerHotspotSpecification();
            result.FromXml(reader, options);
            return result;
        }
        #endregion

        /// <summary>
        /// The exact type must be AnswerHotspot, so subclasses and null return false. The spec's
        /// own Answer is cast without a check, so a non-hotspot spec throws InvalidCastException.
        /// Example: spec (10,10) radius 5 and answer (13,14) radius 0 are at distance √(9+16)=5.
        /// Since 5 ≤ 5+0, the answer is correct.
        /// </summary>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerHotspot))
                return false;

            AnswerHotspot answer = (AnswerHotspot)answerUnspecified;
            AnswerHotspot spec = (AnswerHotspot)this.Answer;

            double dsqx = Math.Pow(Math.Abs(spec.X - answer.X), 2);
            double dsqy = Math.Pow(Math.Abs(spec.Y - answer.Y), 2);

            if (Math.Sqrt(dsqx + dsqy) <= spec.Radius + answer.Radius)
                return true;
            else
                return false;
        }

        public override bool IsIncorrectAnswer(Answer answer)
        {
            return false;
        }




        #region Xml
        /// <summary>
        /// Expects the reader on the start tag. It steps inside, lets the base class read the
        /// specification content, and then reads once more to move past what the base leaves
        /// behind.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            Dictionary<string, bool> requiredAttributes = new Dictionary<string, bool>();
            requiredAttributes.Add(XML_TAG_ROOT, false);
            //check if we're at the good position to start reading
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
                throw new System.ArgumentException("AnswerHotspotSpecification.FromXml: Couldn't find opening root tag (AnswerHotspotSpecification), NodeType: " + reader.NodeType.ToString());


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

        private const string XML_TAG_ROOT = "AnswerHotspotSpecification";
        #endregion

        #region Clone
        public override object Clone()
        {
            return new AnswerHotspotSpecification(this);
        }
        #endregion

    }
}
