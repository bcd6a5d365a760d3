using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Abstract base class for question elements.
    /// </summary>
    [Serializable]
    public abstract class QuestionElement : RichElement, ICloneable
    {
        #region Declarations

        #region Members

        // Bewertungskoeffizient der Frage
        private int _ratingCoefficient = 1;

        // Bewertungsschwelle der Frage
        private int _ratingThreshold = 1;

        // Bewertungsatomarität ja/nein
        private bool _ratingAtomic;

        // Obergrenze für die Frage
        private int? _ratingLimit;

        // Referenz auf übergeordnete Frage
        private Question _question;
	
        #endregion
        #region Tags
        private const string XML_TAG_ROOT 		= "QuestionElement";
        // RatingCoefficient
        private const string XML_ATT_RATINGCOEFFICIENT = "ratingCoefficient";
        // RatingThreshold
        private const string XML_ATT_RATINGTHRESHOLD = "ratingThreshold";
        // RatingAtomic
        private const string XML_ATT_RATINGATOMIC = 	"ratingAtomic";
        // RatingLimit
        private const string XML_ATT_RATINGLIMIT = 	"ratingLimit";


        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Specifies the rating coefficient.
        /// <br />Default: 1
        /// </summary>
        public int  RatingCoefficient
        {
            get { return _ratingCoefficient; }
            set { _ratingCoefficient = value; }
        }

        /// <summary>
        /// Specifies the maximum score.
        /// <br />Default: Maximum score not limited.
        /// </summary>
        public int? RatingLimit
        {
            get { return _ratingLimit; }
            set { _ratingLimit = value; }
        }


        /// <summary>
		/// Specifies the rating threshold.
		/// <br />Default: 1
		/// </summary>
		public int RatingThreshold
		{
			get { return _ratingThreshold; }
			set { _ratingThreshold = value; }
		}


        /// <summary>
        /// Specifies if the rating is atomic.
        /// <br />Default: False
        /// </summary>
        public bool RatingAtomic
        {
            get { return _ratingAtomic; }
            set { _ratingAtomic = value; }
        }

        /// <summary>
        /// The main question.
        /// </summary>
        public Question Question
        {
            get { return _question; }
            set { _question = value; }
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// Returns the points.
        /// </summary>
        public abstract int GetPoints();
        /// <summary>
        /// Returns the maximum points.
        /// </summary>
        public abstract int GetPointsMax();

        /// <summary>
        /// Evaluates the question element.
        /// </summary>
        public abstract void Evaluate();

        /// <summary>
        /// Returns the number of correct specifications.
        /// </summary>
        public abstract int GetCorrectSpecCount();

        /// <summary>
        /// Returns the number of correct unmade specifications.
        /// </summary>
        public abstract int GetCorrectSpecNotMadeCount();

        /// <summary>
        /// Returns the number of wrong answers for existing specifications.
        /// </summary>
        public abstract int GetIncorrectSpecCount();

        /// <summary>
        /// Returns the number of wrong answers with no specifications.
        /// </summary>
        public abstract int GetIncorrectAnswerCount();

        /// <summary>
        /// Sets the answers of a question
        /// </summary>
        /// <param name="answers"></param>
        public abstract void SetAnswers(object answers);

        /// <summary>
        /// Clones this question element.
        /// </summary>
        /// <returns>The cloned question element.</returns>
        public abstract override object Clone();

        #endregion

        #region Methods

        protected QuestionElement()
            : base()
        {
        }

        /// <summary>
        /// Copies another question by means of the copy constructor.
        /// </summary>
        /// <param name="that">The question to clone.</param>
        protected QuestionElement(QuestionElement that)
            : base(that)
        {
            // Only the rating settings are copied here; this constructor leaves Question unset on
            // the copy.
            RatingAtomic = that.RatingAtomic;
            RatingCoefficient = that.RatingCoefficient;
            RatingLimit = that.RatingLimit;
            RatingThreshold = that.RatingThreshold;
        }
     
        /// <summary>
        /// Returns the actual score without checking the question's bonus.
        /// </summary>
        public int GetScoring()
        {
            // Atomic rating scores 1 when the points reach RatingThreshold, else 0. Otherwise the
            // raw points are used.
            int points = 0;
            if(RatingAtomic)
            {
                if(GetPoints() >= RatingThreshold)
                {
                    points = 1;
                }
                else
                {
                    points = 0;
                }
            }
            else
            {
                points = GetPoints();
            }
            if(RatingLimit != null)
            {
                // The division is integer and truncates before the cast. Example: 3 of 4 points
                // with limit 2 gives 6 / 4 = 1. A non-atomic element whose GetPointsMax is 0
                // throws DivideByZeroException here.
                points = (int)Math.Floor((double)(points * (int)RatingLimit / (RatingAtomic ? 1 : GetPointsMax())));
            }
            // Example: 1 point with coefficient 3 scores 3.
            return points * RatingCoefficient;
        }

 
        /// <summary>
        /// Returns the max scoring.
        /// </summary>
        /// <returns></returns>
        public int GetScoringMax()
        {
            // Counterpart of GetScoring: atomic elements reach at most 1, and a limit replaces the
            // maximum, e.g. limit 5 with coefficient 2 gives 10.
            int points = 0;
            if(RatingAtomic)
			{
				points = 1;
			}
            else
			{
				points = GetPointsMax();
			}
			if(RatingLimit != null)
			{
                points = (int)RatingLimit;
			}
			return points * RatingCoefficient;
        }


        #region XML

        /// <summary>
        /// Reads the object from an xml-reader.
        /// </summary>
        /// <param name="reader">The given xml-reader.</param>
        public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			Dictionary<string, bool> toLoad = new Dictionary<string, bool>();
			toLoad[XML_TAG_ROOT] = false;

			// Open root tag
            reader.MoveToContent();
			// After MoveToContent the reader must be on the QuestionElement start tag, not its end
			// tag or text.
			if( reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
			{
				throw new ArgumentException("QuestionElement: Couldn't find root tag (QuestionElement)");
			}
            
            // RatingCoefficient
            string att = reader.GetAttribute(XML_ATT_RATINGCOEFFICIENT);
            // A missing attribute keeps the current value, so answer-only XML leaves the defaults
            // or prior settings in place.
            if(att != null)
            {
                // Parsed with the same culture ToXml uses, so written values read back unchanged.
                try { RatingCoefficient = int.Parse(att, SerializeOptions.s_SerializeCulture); }
                catch { throw new ArgumentException("QuestionElement.FromXml: Invalid RatingCoefficient-value (" + att + ")"); }
                toLoad[XML_ATT_RATINGCOEFFICIENT] = true;
            }

            // RatingAtomic
            att = reader.GetAttribute(XML_ATT_RATINGATOMIC);
            if(att != null)
            {
                // bool.Parse accepts the "True"/"False" text that ToXml writes.
                try { RatingAtomic = bool.Parse(att); }
                catch { throw new ArgumentException("QuestionElement.FromXml: Invalid RatingAtomic-value (" + att + ")"); }
                toLoad[XML_ATT_RATINGATOMIC] = true;
            }

            // RatingThreshold
            att = reader.GetAttribute(XML_ATT_RATINGTHRESHOLD);
            if(att != null)
            {
                try { RatingThreshold = int.Parse(att, SerializeOptions.s_SerializeCulture); }
                catch { throw new ArgumentException("QuestionElement.FromXml: Invalid RatingThreshold-value (" + att + ")"); }
                toLoad[XML_ATT_RATINGTHRESHOLD] = true;
            }

            // RatingLimit
            att = reader.GetAttribute(XML_ATT_RATINGLIMIT);
            if(att != null)
            {
                // An empty value means no limit, matching what ToXml writes for a null
                // RatingLimit.
                try { if(att == "") { RatingLimit = null; } else { RatingLimit = int.Parse(att, SerializeOptions.s_SerializeCulture); } }
                catch { throw new ArgumentException("QuestionElement.FromXml: Invalid RatingLimit-value (" + att + ")"); }
                toLoad[XML_ATT_RATINGLIMIT] = true;
            }

            // Move to child element
			reader.Read();
            
            // Attributes must be read before this point; the preceding Read has moved the reader
            // onto the child content for the base class.
            base.FromXml(reader,options);

            // Move to root end tag
			reader.Read();
		}
        
        /// <summary>
        /// Writes the object to an xml-writer.
        /// </summary>
        /// <param name="writer">The given xml-writer.</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			// Root
			writer.WriteStartElement(XML_TAG_ROOT);            
            #region Attributes
            //Only if Options "AnswerOnly" is not set
            if(!options.AnswerOnly)
            {
                // Rating attributes are left out in answer-only output; FromXml then keeps
                // existing values.
                writer.WriteAttributeString(XML_ATT_RATINGCOEFFICIENT, 		RatingCoefficient.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteAttributeString(XML_ATT_RATINGTHRESHOLD, 		RatingThreshold.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteAttributeString(XML_ATT_RATINGATOMIC, 		    RatingAtomic.ToString(SerializeOptions.s_SerializeCulture));
                // A null RatingLimit is written as an empty string.
                writer.WriteAttributeString(XML_ATT_RATINGLIMIT, 		    RatingLimit.ToString());
            }
            #endregion
            
            // Base content goes inside the root element, matching the two Read calls around
            // base.FromXml.
            base.ToXml(writer,options);

          
            // Root end
			writer.WriteEndElement();            
        }

        #endregion

        #endregion



    }
}
