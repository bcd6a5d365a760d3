using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Describes a subquestion of a question.
    /// </summary>
    [Serializable]
    public abstract class QuestionPart : QuestionElement, ICloneable
    {
        #region Declarations

        /// <summary>
        /// Results of the last Evaluate() call. Evaluate() clears and refills all five lists, so
        /// they are only meaningful after it has run.
        /// </summary>
        private List<Answer> _answers = new List<Answer>();
        private List<AnswerSpecification> _answerSpecifications = new List<AnswerSpecification>();
        private List<AnswerSpecification> _correctSpec = new List<AnswerSpecification>();
        private List<AnswerSpecification> _correctSpecNotMade = new List<AnswerSpecification>();
        private List<AnswerSpecification> _incorrectSpec = new List<AnswerSpecification>();
        private List<Answer> _correct = new List<Answer>();
        private List<Answer> _incorrect = new List<Answer>();
        #region Tags

        private const String XML_TAG_ROOT = "QuestionPart";
        private const String XML_TAG_ANSWERS = "Answers";
        private const String XML_TAG_ANSWERSPECIFICATIONS = "AnswerSpecifications";
        private const String XML_TAG_QUESTION_PART_ID = "QuestionPartId";

        #endregion
        #endregion


        #region Abstract methods

        /// <summary>
        /// Clones this question part.
        /// </summary>
        /// <returns>The cloned question part.</returns>
        public abstract override object Clone();       
        

        #endregion

        #region Properties

        /// <summary>
        /// Specifies the answers to be evaluated.
        /// </summary>
        public List<Answer> Answers
        {
            get { return _answers; }
            set { _answers = value; }
        }

        /// <summary>
        /// Specifies the AnswerSpecifications within the question.
        /// </summary>
        public List<AnswerSpecification> AnswerSpecifications
        {
            get { return _answerSpecifications; }
            set { _answerSpecifications = value; }
        }

        /// <summary>
        /// The specification with which the specific answer is identified as correct
        /// </summary>
        public List<AnswerSpecification> CorrectSpec
        {
            get { return _correctSpec; }
        }

        /// <summary>
        /// The specifications which are correct, but where no corresponding answers were given
        /// </summary>
        public List<AnswerSpecification> CorrectSpecNotMade
        {
            get { return _correctSpecNotMade; }
        }

        /// <summary>
        /// The specifications which identified the incorrect answers
        /// </summary>
        public List<AnswerSpecification> IncorrectSpec
        {
            get { return _incorrectSpec; }
        }

        /// <summary>
        /// The corresponding correct answers
        /// </summary>
        public List<Answer> Correct
        {
            get { return _correct; }
        }

        /// <summary>
        /// The corresponding incorrect answers
        /// </summary>
        public List<Answer> Incorrect
        {
            get { return _incorrect; }
        }



        #endregion

        #region Methods

        protected QuestionPart()
            : base()
        {
        }

        /// <summary>
        /// Copies a question part by means of the copy constructor.
        /// </summary>
        /// <param name="that">The question to clone.</param>
        protected QuestionPart(QuestionPart that)
            : base(that)
        {
            // Only the specifications are deep-cloned. Answers and the evaluation lists of the
            // copy start empty.
            foreach (AnswerSpecification item in that.AnswerSpecifications)
            {
                AnswerSpecifications.Add(item.Clone() as AnswerSpecification);
            }
        }

        /// <summary>
        /// Returns the number of points for the question part.
        /// </summary>
        /// <returns>The points.</returns>
        public override int GetPoints()
        {
            // Evaluate the question part.
            Evaluate();

            // Calculate points.
            int points = 0;
            // Evaluate() runs first, so the total reflects the current Answers. Example: two
            // matched correct specs rated 2 each plus one incorrect spec rated -1 give 3. Answers
            // matched by no spec add nothing.
            foreach (AnswerSpecification answerSpecification in _correctSpec)
            {
                points += answerSpecification.RatingCorrect;
            }
            foreach (AnswerSpecification answerSpecification in _correctSpecNotMade)
            {
                points += answerSpecification.RatingCorrectNotMade;
            }
            foreach (AnswerSpecification answerSpecification in _incorrectSpec)
            {
                points += answerSpecification.RatingIncorrect;
            }

            // Return points.
            return points;
        }

        /// <summary>
        /// Gets the maximum points for the question part.
        /// </summary>
        /// <returns>The maximum points.</returns>
        public override int GetPointsMax()
        {
            // Only checked choice specs count towards the maximum. The test is on the exact type,
            // so subclasses of AnswerChoiceSpecification fall through to the last branch.
            int points = 0;
            foreach (AnswerSpecification answerSpecification in AnswerSpecifications)
            {
                if (answerSpecification.GetType() == typeof(Questions.AnswerChoiceSpecification))
                {
                    if (((AnswerChoiceSpecification)answerSpecification).Checked)
                    {
                        points += answerSpecification.RatingCorrect;
                    }
                }
                else if (answerSpecification.GetType().IsSubclassOf(typeof(AnswerValueSpecification)))
                {
                    // The first spec derived from AnswerValueSpecification replaces whatever was
                    // summed so far and ends the loop. The maximum is then that one spec's
                    // RatingCorrect.
                    points = answerSpecification.RatingCorrect;
                    break;
                }
                else
                {
                    points += answerSpecification.RatingCorrect;
                }
            }
            return points;
        }


        /// <summary>
        /// Returns the number of correct specifications.
        /// </summary>
        /// <returns></returns>
        public override int GetCorrectSpecCount()
        {
            return CorrectSpec.Count;
        }

        /// <summary>
        /// Returns number of correct unmade specifications.
        /// </summary>
        public override int GetCorrectSpecNotMadeCount()
        {
            return CorrectSpecNotMade.Count;
        }

        /// <summary>
        /// Returns the number of wrong answers for existing specifications.
        /// </summary>
        public override int GetIncorrectSpecCount()
        {
            return IncorrectSpec.Count;
        }

        /// <summary>
        /// Returns the number of wrong answers with no specifications.
        /// </summary>
        public override int GetIncorrectAnswerCount()
        {
            return Incorrect.Count;
        }


        /// <summary>
        /// Evaluates the question part and sets the member variabeles accordingly.
        /// </summary>
        public override void Evaluate()
        {
            // Initialize evaluation stuff.
            Correct.Clear();
            // Clearing first lets Evaluate() be called repeatedly, for example once per
            // GetPoints(), without results piling up.
            Incorrect.Clear();
            CorrectSpec.Clear();
            CorrectSpecNotMade.Clear();
            IncorrectSpec.Clear();

            // Create a table of checked answers, which will be compared against all the specifications.
            Dictionary<Answer, bool> checkedAnswers = new Dictionary<Answer, bool>();
            // Each answer and each spec may be matched at most once. These tables record which
            // ones are taken.
            Dictionary<AnswerSpecification, bool> checkedSpecifications = new Dictionary<AnswerSpecification, bool>();
            
            
            // since the correct match of answers to specifications isn't trivial, we need to examine each match explicitly
            // the idea is to iterate once through the specifications.
            // Every time a answerSpecification isn't checked yet, the answers are checked.               
            foreach (AnswerSpecification answerSpecification in AnswerSpecifications)
            {
                // check if the answerSpecification was already matched against an answer                  
                if (!checkedSpecifications.ContainsKey(answerSpecification))
                {
                    // Matching is greedy: a spec takes the first still-free answer it judges
                    // correct or incorrect. The order of AnswerSpecifications and Answers can
                    // therefore change the result.
                    foreach (Answer answer in Answers)
                    {
                        // check if the answer was already matched
                        if (!checkedAnswers.ContainsKey(answer) && !checkedSpecifications.ContainsKey(answerSpecification))
                        {
                            // The correct test runs before the incorrect test, so an answer
                            // satisfying both for one spec counts as correct.
                            if (answerSpecification.IsCorrectAnswer(answer))
                            {
                                // add the answerSpecification to the correct Specifications
                                CorrectSpec.Add(answerSpecification);
                                // add the answer to the correct answers
                                Correct.Add(answer);
                                // mark this answerSpecification as already matched
                                checkedSpecifications[answerSpecification] = true;
                                // mark this answer as already matched
                                checkedAnswers[answer] = true;
                            }
                            else if (answerSpecification.IsIncorrectAnswer(answer))
                            {
                                // add the answerSpecification to the incorrect Specifications
                                IncorrectSpec.Add(answerSpecification);
                                // add the answer to the incorrect answers
                                Incorrect.Add(answer);
                                // mark this answerSpecification as already matched
                                checkedSpecifications[answerSpecification] = true;
                                // mark this answer as already matched
                                checkedAnswers[answer] = true;
                            }
                        }
                    }
                }
            }
            // after all matches have been found, we iterate through the specifications.
            // All unmatched specifications together with all checkboxes, which are checked off, are marked as CorrectlyNotMade
            foreach (AnswerSpecification answerSpecification in AnswerSpecifications)
            {
                // if this answerSpecification was a choicespecification and wasn't checked by the user, we mark it as already matched               
                if (answerSpecification.GetType() == typeof(Questions.AnswerChoiceSpecification) && !((AnswerChoiceSpecification)answerSpecification).Checked)
                {
                    // An unchecked choice spec is treated as matched, so leaving it unchecked is
                    // neither rewarded nor counted as a correct answer not made.
                    checkedSpecifications[answerSpecification] = true;
                }
                // check if the answerSpecification was already matched against an answer                  
                if (!checkedSpecifications.ContainsKey(answerSpecification))
                {
                    // add the answerSpecification to the correctlyNotMade Specifications
                    CorrectSpecNotMade.Add(answerSpecification);
                }
            }
            // Copy the incorrect answers.
            foreach (Answer answer in Answers)
            {
                // Answers no spec claimed are appended after those matched by an incorrect spec.
                // Incorrect, and so GetIncorrectAnswerCount(), therefore holds both kinds.
                if (!checkedAnswers.ContainsKey(answer))
                {
                    Incorrect.Add(answer);
                }
            }
            // Evaluate special thing.
            if (GetType() == typeof(QuestionPartValue) && Correct.Count > 0)
            {
                // For a part of exactly type QuestionPartValue, one correct match suffices. The
                // other unmatched specs then earn no RatingCorrectNotMade.
                CorrectSpecNotMade.Clear();
            }
        }

        public override void SetAnswers(object answers)
        {
            // Anything other than a List<Answer>, including null, leaves the current answers
            // untouched. Items are copied into the existing list rather than adopting the caller's
            // list.
            if (answers is List<Answer>)
            {
                Answers.Clear();
                Answers.AddRange(answers as List<Answer>);
            }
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
            if(reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                // Precondition: the reader is positioned on the QuestionPart start element.
                throw new Exception("QuestionPart.FromXml: Couldn't find root tag (QuestionPart), read " + reader.Name);
            }
         


          
            // Move to child element
            reader.Read();
            
            // The base reads its own children first. ToXml writes them in the same order: base,
            // Answers, AnswerSpecifications.
            base.FromXml(reader,options);


            // Search base-elements
            while(!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                // An empty <Answers/> element is skipped, keeping the current Answers.
                if(reader.Name == XML_TAG_ANSWERS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    Dictionary<Guid, List<Answer>> answers = QuestionPart.AnswersFromXml(reader, options);
                    if(answers.Count > 0)
                    {
                        // Answers are taken when they carry this part's Id, or when they form a
                        // single group without a QuestionPartId (keyed Guid.Empty). Answers for
                        // another part are ignored.
                        if(answers.ContainsKey(this.Id) || (answers.Count==1 && answers.ContainsKey(Guid.Empty)))
                        {
                            Answers = answers.ContainsKey(this.Id) ? answers[this.Id] : answers[Guid.Empty];
                            toLoad[XML_TAG_ANSWERS] = true;
                        }
                    }
                }
                //Load AnswerSpecifications
                if(reader.Name == XML_TAG_ANSWERSPECIFICATIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    while(!(reader.Name == XML_TAG_ANSWERSPECIFICATIONS && reader.NodeType == XmlNodeType.EndElement))
                    {
                        if(reader.NodeType == XmlNodeType.Element)
                        {
                            string objectType = reader.Name;
                                              
                            // The element name must be a type in this namespace with a public
                            // static NewFromXml(XmlReader, SerializeOptions). A
                            // namespace-qualified name without an assembly is only looked up in
                            // the calling assembly and mscorlib.
                            Type type = Type.GetType(MethodBase.GetCurrentMethod().DeclaringType.Namespace+"."+objectType);    
                           
                            if(type==null)
                            {
                                throw new ArgumentException("the answer specification type "+objectType+" is not supported.");

                            }
                            
                            object x=new object();
                         
                            object[] paramsp=new object[2];
                            paramsp[0] = reader;
                            paramsp[1] = options;
                            AnswerSpecification aspec = null;
                            try
                            {                                
                                aspec = (AnswerSpecification)type.InvokeMember("NewFromXml", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod, Type.DefaultBinder, x, paramsp);

                            }
                            catch (Exception e)
                            {
                                // The wrapped text includes e.ToString(). InvokeMember wraps
                                // errors from NewFromXml in a TargetInvocationException, so the
                                // inner exception's text appears there too.
                                throw new Exception("Exception "+objectType+": "+e.ToString());
                            }
                        

                            // For elements, the loop advances only through NewFromXml. Each call
                            // must move the reader off its start element, or the loop never ends.
                            AnswerSpecifications.Add(aspec);
                        }
                        else
                        {
                            reader.Read();
                        }
                    }
                    toLoad[XML_TAG_ANSWERS] = true;
                }
              
                // Advances one node per pass. After a child block has been read, this steps past
                // its end tag.
                reader.Read();
            }
            toLoad[XML_TAG_ROOT] = true;
        }
          
        /// <summary>
        /// Writes the context object to an xml-tag.
        /// </summary>
        /// <param name="writer">The given xml-writer.</param>
        /// <param name="options">Ein Objekt für die Serialisierungsoptionen.</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // Root
            writer.WriteStartElement(XML_TAG_ROOT);

                                
            base.ToXml(writer,options);

            // Answers are written even when AnswerOnly is set. Only the specifications are omitted
            // then.
            AnswersToXml(writer, options);

            
            //Only if Options "AnswerOnly" is not set
            if(!options.AnswerOnly)
            {            
            
            #region Answer-Specifications
            writer.WriteStartElement(XML_TAG_ANSWERSPECIFICATIONS);
            foreach(AnswerSpecification a in AnswerSpecifications)
            {
                a.ToXml(writer, options);
            }
                writer.WriteEndElement();
            #endregion
            }
            writer.WriteEndElement();
     
        }
        /// <summary>
        /// Precondition: the reader is on an Answers start element. All answers go under one key,
        /// so the result has at most one entry, and none when the element has no child elements.
        /// </summary>
        public static Dictionary<Guid, List<Answer>> AnswersFromXml(XmlReader reader, SerializeOptions options)
        {
            string strGuid = reader.GetAttribute(XML_TAG_QUESTION_PART_ID);
            Guid guid = Guid.Empty;
            
            Dictionary<Guid, List<Answer>> result = new Dictionary<Guid,List<Answer>>();
            if (strGuid != null)
            {
                try
                {
                    // A missing QuestionPartId attribute leaves the key as Guid.Empty. A malformed
                    // value is rejected below.
                    guid = new Guid(strGuid);
                }
                catch
                {
                    throw new ArgumentException("AnswersFromXml: Invalid QUESTION_PART_ID value (no GUID): (" + strGuid + ")");
                }
            }

            reader.Read();
            // The EOF check stops the loop on truncated input that never closes Answers.
            while (!(reader.Name == XML_TAG_ANSWERS && reader.NodeType == XmlNodeType.EndElement) && !reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    string objectType = reader.Name;

                    Type type = Type.GetType(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + objectType);

                    if (type == null)
                    {
                        throw new ArgumentException("the answer type " + objectType + " is not supported.");

                    }

                    object x = new object();

                    object[] paramsp = new object[2];
                    paramsp[0] = reader;
                    paramsp[1] = options;
                    Answer answer = null;
                    try
                    {
                        answer = (Answer)type.InvokeMember("NewFromXml", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod, Type.DefaultBinder, x, paramsp);

                    }
                    catch (Exception e)
                    {
                        throw new Exception("Exception " + objectType + ": " + e.ToString());
                    }
                    if (!result.ContainsKey(guid))
                    {
                        result.Add(guid, new List<Answer>());
                    }
                    result[guid].Add(answer);
                }
                reader.Read();
            }
            return result;
        }
        public void AnswersToXml(XmlWriter writer, SerializeOptions options)
        {
            #region Answers
            writer.WriteStartElement(XML_TAG_ANSWERS);
            // The part Id is written so that FromXml can pick out the answers belonging to this
            // part.
            writer.WriteAttributeString(XML_TAG_QUESTION_PART_ID, Id.ToString());
            foreach (Answer a in Answers)
            {
                a.ToXml(writer, options);
            }
            writer.WriteEndElement();
            #endregion
        }
        #endregion

        #endregion


    }
}
