/*
 * Exports single and multiple choice questions as a QTI choiceInteraction. The constructor picks
 * out the question's choice part, and the response declaration lists the ids of its correct
 * answers. The item body writes the part's text as the prompt, followed by one simpleChoice per
 * answer part in their stored order. Single choice is written with cardinality single and
 * maxChoices 1; every other type gets multiple and 0.
 */
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Questions {

    public class QuestionExporterQTIChoice : QuestionExporterQTI
    {
        #region "Constants"

        // element names
        protected const string XMLELEM_CHOICEINTERACTION_NAME = "choiceInteraction";

        // attribute names
        protected const string XMLATTR_CHOICEINTERACTION_RESPONSEIDENTIFIER_NAME = "responseIdentifier";
        protected const string XMLATTR_CHOICEINTERACTION_SHUFFLE_NAME = "shuffle";
        protected const string XMLATTR_CHOICEINTERACTION_MAXCHOICES_NAME = "maxChoices";

        // attribute values
        protected const string XMLATTR_CHOICEINTERACTION_SHUFFLE_VALUE = "false";

        // element names
        protected const string XMLELEM_SIMPLECHOICE_NAME = "simpleChoice";

        #endregion

        #region "Attributes"

        protected QuestionPartChoice _questionPartChoice;

        #endregion

        #region "Constructors"

        /// <summary>
        /// Uses the choice part only when the question has exactly one element and its exact type
        /// is QuestionPartChoice. Otherwise the field stays null, and the export has an empty
        /// correctResponse, an empty prompt and no choices.
        /// </summary>
        internal protected QuestionExporterQTIChoice(Question question)
            : base(question)
        {
            if (_question.QuestionElements.Count == 1 && _question.QuestionElements[0].GetType() == typeof(QuestionPartChoice))
            {
                _questionPartChoice = _question.QuestionElements[0] as QuestionPartChoice;
            }
        }

        #endregion

        #region "Protected methods"

        protected override void WriteResponseXML(System.Xml.XmlWriter xmlWriter)
        {
            // Reuses the outcome cardinality constant, whose value is single.
            string cardinality = _question.Type == Question.QuestionType.SingleChoice ? XMLATTR_OUTCOME_CARDINALITY_VALUE : "multiple";

            xmlWriter.WriteStartElement(XMLELEM_RESPONSE_NAME);
            xmlWriter.WriteAttributeString(XMLATTR_IDENTIFIER_NAME, XMLATTR_RESPONSE_IDENTIFIER_VALUE);
            xmlWriter.WriteAttributeString(XMLATTR_CARDINALITY_NAME, cardinality);
            
            xmlWriter.WriteStartElement(XMLELEM_CORRECTRESPONSE_NAME);
            if (_questionPartChoice != null)
            {
                foreach (AnswerSpecification answerSpecification in _questionPartChoice.AnswerSpecifications)
                {
                    // A specification counts as correct if it accepts its own stored answer; that
                    // answer's AnswerPartId is then written as a correct value.
                    if (answerSpecification.IsCorrectAnswer(answerSpecification.Answer))
                    {
                        xmlWriter.WriteStartElement(XMLELEM_VALUE_NAME);
                        xmlWriter.WriteString(((AnswerChoice)answerSpecification.Answer).AnswerPartId.ToString());
                        xmlWriter.WriteEndElement();
                    }
                }
            }
            // Closes correctResponse, then responseDeclaration.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        protected override void WriteItemXML(System.Xml.XmlWriter xmlWriter, int languageID)
        {
            // In QTI, a maxChoices of 0 puts no limit on how many choices may be selected.
            string maxChoices = _question.Type == Question.QuestionType.SingleChoice ? "1" : "0"; 
            
            xmlWriter.WriteStartElement(XMLELEM_ITEMBODY_NAME);
            xmlWriter.WriteStartElement(XMLELEM_CHOICEINTERACTION_NAME);
            xmlWriter.WriteAttributeString(XMLATTR_CHOICEINTERACTION_RESPONSEIDENTIFIER_NAME, XMLATTR_RESPONSE_IDENTIFIER_VALUE);
            // Shuffle is off, so choices keep the order of AnswerParts.
            xmlWriter.WriteAttributeString(XMLATTR_CHOICEINTERACTION_SHUFFLE_NAME, XMLATTR_CHOICEINTERACTION_SHUFFLE_VALUE);
            xmlWriter.WriteAttributeString(XMLATTR_CHOICEINTERACTION_MAXCHOICES_NAME, maxChoices);
            xmlWriter.WriteStartElement(XMLELEM_PROMPT_NAME);

            string collectedTextB = CollectChildTexts(_questionPartChoice, languageID);
            xmlWriter.WriteString(collectedTextB);
            
            // The prompt is closed before the choices, which are its siblings inside
            // choiceInteraction.
            xmlWriter.WriteEndElement();

            if (_questionPartChoice != null)
            foreach (AnswerPartChoice answerPartChoice in _questionPartChoice.AnswerParts)
            {
                System.Guid guid = answerPartChoice.Id;
                string collectedIdText = guid.ToString();

                string collectedText = CollectChildTexts(answerPartChoice, languageID);

                xmlWriter.WriteStartElement(XMLELEM_SIMPLECHOICE_NAME);
                xmlWriter.WriteAttributeString(XMLATTR_IDENTIFIER_NAME, collectedIdText);
                xmlWriter.WriteString(collectedText);
                xmlWriter.WriteEndElement();
            }

            // Closes choiceInteraction, then itemBody.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        #endregion
    }
}
