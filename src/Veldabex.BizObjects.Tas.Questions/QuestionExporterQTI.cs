/*
 * Writes a question as a standalone QTI 2.0 assessmentItem document. WriteXML fixes the document
 * frame and the order of its sections, and subclasses fill in only the response declaration and
 * the item body. The outcome declaration and response processing are the same for every question:
 * a single SCORE outcome and the match_correct template, which scores against the correctResponse
 * the subclass writes. CollectChildTexts gives subclasses the plain text of a rich element in one
 * language.
 */
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions {
    public abstract class QuestionExporterQTI : IQuestionExporterExternal
    {
        #region "Constants"

        // attribute values
        protected const string XMLATTR_XMLNS_VALUE = "http://www.imsglobal.org/xsd/imsqti_v2p0";
        protected const string XMLATTR_XMLNSXSI_VALUE = "http://www.w3.org/2001/XMLSchema-instance";

        // attribute names
        protected const string XMLATTR_SCHEMALOC_NAME = "schemaLocation";

        // prefixes
        protected const string XMLATTR_SCHEMALOC_PREFIX = "xsi";

        // attribute values
        protected const string XMLATTR_SCHEMALOC_VALUE = "http://www.imsglobal.org/xsd/imsqti_v2p0 imsqti_v2p0.xsd";

        // element names
        protected const string XMLELEM_DOCUMENT_ELEMENT = "assessmentItem";
        protected const string XMLELEM_VALUE_NAME = "value";

        // attribute names
        protected const string XMLATTR_IDENTIFIER_NAME = "identifier";
        protected const string XMLATTR_TITLE_NAME = "title";
        protected const string XMLATTR_ADAPTIVE_NAME = "adaptive";
        protected const string XMLATTR_TIMEDEPENDENT_NAME = "timeDependent";
        protected const string XMLATTR_CARDINALITY_NAME = "cardinality";

        // element names
        protected const string XMLELEM_RESPONSE_NAME = "responseDeclaration";

        // attribute values
        protected const string XMLATTR_RESPONSE_IDENTIFIER_VALUE = "RESPONSE";

        // element names
        protected const string XMLELEM_CORRECTRESPONSE_NAME = "correctResponse";

        // element names
        protected const string XMLELEM_OUTCOME_NAME = "outcomeDeclaration";

        // attribute values
        protected const string XMLATTR_OUTCOME_IDENTIFIER_VALUE = "SCORE";
        protected const string XMLATTR_OUTCOME_CARDINALITY_VALUE = "single";

        // element names
        protected const string XMLELEM_ITEMBODY_NAME = "itemBody";
        protected const string XMLELEM_PROMPT_NAME = "prompt";

        // element names
        protected const string XMLELEM_RESPONSEPROCESSING_NAME = "responseProcessing";

        // attribute names
        protected const string XMLATTR_RESPONSEPROCESSING_TEMPLATE_NAME = "template";

        // attribute values
        protected const string XMLATTR_RESPONSEPROCESSING_TEMPLATE_VALUE = "http://www.imsglobal.org/question/qti_v2p0/rptemplates/match_correct";

        #endregion

        #region "Attributes"
               
        /// <summary>
        /// The question being exported, set once by the constructor and read by every writer
        /// method.
        /// </summary>
        protected Question _question;

        #endregion

        #region "Constructors"

        protected QuestionExporterQTI(Question question)
        {
            _question = question;
        }

        #endregion

        #region "Protected Methods"

        protected abstract void WriteResponseXML(XmlWriter xmlWriter);
        protected abstract void WriteItemXML(XmlWriter xmlWriter, int languageID);

        #endregion

        #region "IQuestionExporterExternal Member"

        /// <summary>
        /// Writes the whole document and flushes the writer without closing it. The sections follow
        /// the order responseDeclaration, outcomeDeclaration, itemBody, responseProcessing that the
        /// assessmentItem schema expects.
        /// </summary>
        public void WriteXML(XmlWriter xmlWriter, int languageID)
        {
            xmlWriter.WriteStartDocument();
            // The root element is in the QTI namespace, so child elements written without a
            // namespace stay in it.
            xmlWriter.WriteStartElement(XMLELEM_DOCUMENT_ELEMENT, XMLATTR_XMLNS_VALUE);
            // Writes xsi:schemaLocation, which declares the xsi prefix for the XML Schema instance
            // namespace on the root.
            xmlWriter.WriteAttributeString(XMLATTR_SCHEMALOC_PREFIX, XMLATTR_SCHEMALOC_NAME, XMLATTR_XMLNSXSI_VALUE, XMLATTR_SCHEMALOC_VALUE);
            // The identifier is the question's Id, and the title is its name in the requested
            // language.
            xmlWriter.WriteAttributeString(XMLATTR_IDENTIFIER_NAME, _question.Id.ToString());
            xmlWriter.WriteAttributeString(XMLATTR_TITLE_NAME, _question.Name.GetText(languageID));
            xmlWriter.WriteAttributeString(XMLATTR_ADAPTIVE_NAME, "false");
            xmlWriter.WriteAttributeString(XMLATTR_TIMEDEPENDENT_NAME, "false");

            WriteResponseXML(xmlWriter);
            WriteOutcomeXML(xmlWriter);
            WriteItemXML(xmlWriter, languageID);
            WriteResponseProcessingXML(xmlWriter);
            
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
        }

        #endregion

        #region "Protected Methods"

        /// <summary>
        /// Declares the single-cardinality SCORE outcome that the response processing template
        /// sets.
        /// </summary>
        protected void WriteOutcomeXML(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(XMLELEM_OUTCOME_NAME);
            xmlWriter.WriteAttributeString(XMLATTR_IDENTIFIER_NAME, XMLATTR_OUTCOME_IDENTIFIER_VALUE);
            xmlWriter.WriteAttributeString(XMLATTR_CARDINALITY_NAME, XMLATTR_OUTCOME_CARDINALITY_VALUE);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// References the match_correct template by URL instead of writing the scoring rules
        /// inline.
        /// </summary>
        protected void WriteResponseProcessingXML(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(XMLELEM_RESPONSEPROCESSING_NAME);
            xmlWriter.WriteAttributeString(XMLATTR_RESPONSEPROCESSING_TEMPLATE_NAME, XMLATTR_RESPONSEPROCESSING_TEMPLATE_VALUE);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Joins, without separators, the texts in the given language of the element's direct
        /// children whose exact type is MultilingualText. Subclasses of that type and other layout
        /// elements are skipped, and a null element gives an empty string.
        /// </summary>
        protected string CollectChildTexts(RichElement richElement, int languageID)
        {
            string collectedText = "";

            if (richElement != null)
            {
                foreach (LayoutableElement layoutableElement in richElement.LayoutableElements)
                {
                    if (layoutableElement.GetType() == typeof(MultilingualText))
                    {
                        collectedText += ((MultilingualText)layoutableElement).GetText(languageID);
                    }
                }
            }

            return collectedText;
        }

        #endregion
    }
}
