/*
 * Holds an expected Answer, a list of Feedback objects and three integer ratings for answer
 * specifications, and reads and writes them as XML. FromXml must start on the AnswerSpecification
 * start element. It reads the rating attributes, then walks the child nodes until the matching end
 * element. It finds the Answer's concrete type by reflection from the child element name and reads
 * each Feedback through Feedback.NewFromXml. ToXml writes the same layout, and subclasses supply
 * the correctness checks and Clone.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Represents an answer specification
    /// </summary>
    [Serializable]
    public abstract class AnswerSpecification: IXmlSerializable, ICloneable {
        #region Constant Declaration
        /// <summary>
        /// These names are shared by FromXml and ToXml, so changing one changes both the format
        /// that is written and the format that is accepted.
        /// </summary>
        private const string XML_TAG_ROOT 				    = "AnswerSpecification";
        private const string XML_ATT_RATINGCORRECT			= "ratingCorrect";
        private const string XML_ATT_RATINGCORRECTNOTMADE   = "ratingCorrectNotMade";
        private const string XML_ATT_RATINGINCORRECT		= "ratingIncorrect";
        private const string XML_TAG_ANSWER 			    = "Answer";
        private const string XML_TAG_FEEDBACKS 			    = "Feedbacks";
        #endregion

        #region Member Variables
        /// <summary>
        /// Stays null until it is set or read from XML; ToXml and the copy constructor both call
        /// members on it, so it must be set before either runs.
        /// </summary>
        private Answer					_answer     = null;
        private List<Feedback>			_feedbacks  = new List<Feedback>();
        /// <summary>
        /// These defaults survive deserialization when an attribute is absent, because FromXml only
        /// assigns a rating whose attribute is present.
        /// </summary>
        private int						_ratingCorrect           = 1;
        private int						_ratingCorrectNotMade    = -1;
        private int						_ratingIncorrect         = -1;
        #endregion

        #region Properties
        /// <summary>
        /// Specified answer
        /// </summary>
        public Answer Answer {
			get { return _answer; }
			set { _answer = value; }
		}
        /// <summary>
        /// Gets or sets value of correctness rating (defaults to 1)
        /// </summary>
        public int RatingCorrect {
			get {return _ratingCorrect; }
			set {_ratingCorrect = value; }
		}
        /// <summary>
        /// Gets or sets value of correctness rating for not made question (defaults to -1)
        /// </summary>
        public int RatingCorrectNotMade {
            get { return _ratingCorrectNotMade;  }
            set { _ratingCorrectNotMade = value; }
        }
        /// <summary>
        /// Gets or sets value of incorrectness rating (defaults to -1)
        /// </summary>
        public int RatingIncorrect {
            get  { return _ratingIncorrect; }
			set  { _ratingIncorrect = value; }
		}
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        protected AnswerSpecification() {}
        #endregion

        #region Copy Constructor
        /// <summary>
        /// Copy-Constructor
        /// </summary>
        protected AnswerSpecification(AnswerSpecification that) {
                // The answer is copied through its own Clone, so the copy does not share it; the
                // feedback list below is a new list that holds the same Feedback instances.
                this.Answer = that.Answer.Clone() as Answer;
                RatingCorrect = that.RatingCorrect;
                RatingCorrectNotMade = that.RatingCorrectNotMade;
                RatingIncorrect = that.RatingIncorrect;
                _feedbacks = new List<Feedback>(that._feedbacks);
           
        }
        #endregion

        #region Deserialization

        /// <summary>
        /// From Xml
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public virtual void FromXml(XmlReader reader, SerializeOptions options) {
            // Prepare validation list
            System.Collections.Generic.Dictionary<string, bool> needed = new System.Collections.Generic.Dictionary<string, bool>();
            needed[XML_TAG_ROOT] = false;
            needed[XML_ATT_RATINGCORRECT] = false;
            needed[XML_ATT_RATINGCORRECTNOTMADE] = false;
            needed[XML_ATT_RATINGINCORRECT] = false;

			// Check validity of root node
			if(reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
				// Unlike the answer readers, this method does not call MoveToContent, so the
				// reader must already sit on the start element and not on whitespace or a
				// declaration.
				throw new ArgumentException("AnswerSpecification.FromXml: Couldn't find opening root tag (AnswerSpecification), NodeType: "+reader.NodeType);
			}

            // Get attribute value for correctness rating
            string rating = reader.GetAttribute(XML_ATT_RATINGCORRECT); 
			if(rating != null) {
				try {
                    // Parsing uses the same culture that ToXml uses when it formats the value, so
                    // a written "-1" reads back as -1. Any format or overflow failure is rethrown
                    // as ArgumentException naming the attribute.
                    RatingCorrect = int.Parse(rating, SerializeOptions.s_SerializeCulture);
				}
				catch{
					throw new ArgumentException("AnswerSpecification.FromXml: Invalid value for "+XML_ATT_RATINGCORRECT+", no int ("+rating+")");
				}
				needed[XML_ATT_RATINGCORRECT] = true;
			}

            // Get attribute value for incorrectness rating
            rating = reader.GetAttribute(XML_ATT_RATINGINCORRECT); 
            if (rating != null)
            {
                try
                {
                    RatingIncorrect = int.Parse(rating, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("AnswerSpecification.FromXml: Invalid value for " + XML_ATT_RATINGINCORRECT + ", no int (" + rating + ")");
                }
                needed[XML_ATT_RATINGINCORRECT] = true;
            }

            // Get attribute value for correctness rating of not made question
            rating = reader.GetAttribute(XML_ATT_RATINGCORRECTNOTMADE);
            if (rating != null)
            {
                try
                {
                    RatingCorrectNotMade = int.Parse(rating, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("AnswerSpecification.FromXml: Invalid value for " + XML_ATT_RATINGCORRECTNOTMADE + ", no int (" + rating + ")");
                }
                needed[XML_ATT_RATINGCORRECTNOTMADE] = true;
            }

            // Each pass looks at one node and then advances. Child handlers therefore have to
            // leave the reader on a node from which the next Read continues inside this element.
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement) {
                // Reading of Answer specification
                if (reader.Name == XML_TAG_ANSWER && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    // Moves from the Answer start element to its first child; only an element
                    // there is treated as the typed answer.
                    reader.Read();
                    if(reader.NodeType == XmlNodeType.Element){
                        string currentAnswerTag = reader.Name;
                        // The child element name is appended to this class's namespace, so
                        // <AnswerValueNumber> resolves to
                        // Veldabex.BizObjects.Tas.Questions.AnswerValueNumber. An unknown name
                        // gives null and then an ArgumentException.
                        System.Type currentAnswerType = System.Type.GetType(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Namespace+"."+currentAnswerTag);
                        if(currentAnswerType == null) throw new System.ArgumentException("the answer type "+currentAnswerTag+" is not supported.");

                        //call NewFromXml() from currentAnswerType...
                        object dummy = new object();
                        object[] parametersArray = new object[] { reader, options };
                        Answer tmpAnswerObj = null;
                        try {
                            // Invokes the type's public static NewFromXml(XmlReader,
                            // SerializeOptions) while the reader sits on that child element; the
                            // dummy target is not used for a static call. Any failure, including a
                            // wrapped exception from inside the parser, becomes a plain Exception
                            // that carries the full inner text.
                            tmpAnswerObj = (Answer)currentAnswerType.InvokeMember("NewFromXml", System.Reflection.BindingFlags.Static |
                                                                                    System.Reflection.BindingFlags.Public |
                                                                                    System.Reflection.BindingFlags.FlattenHierarchy|
                                                                                    System.Reflection.BindingFlags.InvokeMethod,
                                                                                   Type.DefaultBinder,
                                                                                   dummy,
                                                                                   parametersArray);
                            
                            
                        } catch(Exception e){
                            throw new Exception("Exception "+currentAnswerTag+": "+e.ToString());
                        }
                    
                        Answer = tmpAnswerObj;
                    
                    }
                    needed[XML_TAG_ANSWER] = true;
                }
                // Reading of feedback objects
                if (reader.Name == XML_TAG_FEEDBACKS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();
                    // Each Feedback.NewFromXml call starts at the current node, and the following
                    // Read moves on; the loop ends at the closing Feedbacks tag. An empty
                    // Feedbacks element is skipped by the IsEmptyElement check.
                    while (reader.Name != XML_TAG_FEEDBACKS || reader.NodeType != XmlNodeType.EndElement) {
                        Feedback feedback = Feedback.NewFromXml(reader, options);
                        _feedbacks.Add(feedback);
                        reader.Read();
                    }
                    needed[XML_TAG_FEEDBACKS] = true;
                }
                reader.Read();
            }
            // Steps past the closing AnswerSpecification tag so that the caller resumes on the
            // next node.
            reader.Read();
	
		}
        #endregion

        #region Serialization

        /// <summary>
        /// To Xml
        /// </summary>
        /// <param name="writer"><see cref="System.Xml.XmlWriter">XmlWriter</see> to write to</param>
        public virtual void ToXml(XmlWriter writer, SerializeOptions options) {
			// All three ratings are always written, so reading this output back sets every rating
			// explicitly instead of relying on the defaults.
			writer.WriteStartElement(XML_TAG_ROOT);
			writer.WriteAttributeString(XML_ATT_RATINGCORRECT,RatingCorrect.ToString(SerializeOptions.s_SerializeCulture));
			writer.WriteAttributeString(XML_ATT_RATINGCORRECTNOTMADE, RatingCorrectNotMade.ToString(SerializeOptions.s_SerializeCulture));
			writer.WriteAttributeString(XML_ATT_RATINGINCORRECT,RatingIncorrect.ToString(SerializeOptions.s_SerializeCulture));
			
			writer.WriteStartElement(XML_TAG_ANSWER);
			// The answer writes its own typed element inside Answer; FromXml later maps that
			// element name back to a type, so the two must stay in the same namespace.
			Answer.ToXml(writer,options);
			writer.WriteEndElement();
		
            // The Feedbacks element is written even when the list is empty; FromXml skips it in
            // that case.
            writer.WriteStartElement(XML_TAG_FEEDBACKS);
            foreach (Feedback f in _feedbacks)
            {
                f.ToXml(writer, options);
            }
            writer.WriteEndElement();
		
			writer.WriteEndElement();
		}
        #endregion

        /// <summary>
        /// Each concrete specification decides here whether a given answer counts as correct or
        /// incorrect.
        /// </summary>
        public abstract bool IsCorrectAnswer(Answer answer);
        public abstract bool IsIncorrectAnswer(Answer answer);

        /// <summary>
        /// The concrete specifications shown build their copy through their protected copy
        /// constructors, which chain back to the one above.
        /// </summary>
        public abstract object Clone();
    }
}
