using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Represents an text answer
    /// </summary>
    [Serializable]
    public class AnswerValueText : AnswerValue, System.ICloneable {
        #region Constant Declaration
        private const string            XML_TAG_ROOT				= "AnswerValueText";
        private const string            XML_TAG_TEXT				= "Text";
        #endregion
        #region Member Variables
        /// <summary>
        /// This stays null until New, SetText, SetPlainMultilingualText or FromXml assigns it.
        /// </summary>
        private PlainMultilingualText   _text;
        #endregion

        #region Constructors
        /// <summary>
        /// Empty constructor
        /// </summary>
        protected AnswerValueText(){}

        /// <summary>
        /// The text is cloned so the copy does not share the multilingual text object with the
        /// source.
        /// </summary>
        protected AnswerValueText(AnswerValueText that):base(that)
        {
            SetPlainMultilingualText(that.GetText().Clone() as PlainMultilingualText);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new answer instance with the given text
        /// </summary>
        /// <param name="text">The answer text</param>
        /// <param name="language_id">Used language id</param>
        public static AnswerValueText New(string text, int language_id) {
            PlainMultilingualText mtext = PlainMultilingualText.New(text, language_id);
            AnswerValueText answerSpec = new AnswerValueText();
            answerSpec._text = mtext;
            return answerSpec;
        }
        #endregion
        #region Deserialization

        /// <summary>
        /// Returns a new <see cref="AnswerValueText" /> created from the given <see cref="XmlReader" />
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public static AnswerValueText NewFromXml(XmlReader reader, SerializeOptions options) {
            AnswerValueText obj = new AnswerValueText();
            obj.FromXml(reader, options);
            return obj;
        }

        /// <summary>
        /// Get the answer text of a given language
        /// </summary>
        /// <param name="language_id">Id of the language</param>
        /// <returns>Answer Text</returns>
        public String GetText(int language_id){
            // Throws NullReferenceException if no text has been set yet.
            return _text.GetText(language_id);
        }
        /// <summary>
        /// Get the PlainMultilingualText of the answer
        /// </summary>
        /// <returns>PlainMultilingualText</returns>
        public PlainMultilingualText GetText(){
            // Returns the held instance itself, so changes made through it affect this answer.
            return _text;
        }
        /// <summary>
        /// Sets the answer text of a specific language
        /// </summary>
        /// <param name="text">Answer text</param>
        /// <param name="language_id">Id of the used language</param>
        public void SetText(string text ,int language_id){
            // This adds the language to the existing text, or creates the text on first use.
            if(_text != null){
                _text.AddText(text,language_id);
            }else{
                _text = PlainMultilingualText.New(text,language_id);
            }	
        }
        /// <summary>
        /// Sets the answer text of a PMT object
        /// </summary>
        /// <param name="pmt">The PMT</param>
        public void SetPlainMultilingualText(PlainMultilingualText pmt){
            _text = pmt;
        }
        /// <summary>
        /// Reads a simple valued answer from the given <see cref="XmlReader"/>
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public override void FromXml(XmlReader reader, SerializeOptions options) {
            // Prepare validation list
            Dictionary<string, bool> needed = new Dictionary<string, bool>();
            // Both flags must be true at the end, or FromXml throws naming the missing key.
            needed[XML_TAG_ROOT] = false;
            needed[XML_TAG_TEXT] = false;

            // MoveToContent skips the declaration and whitespace so the root check sees the first
            // element.
            reader.MoveToContent();
            
            // Check validity of root node
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
                throw new ArgumentException("AnswerValueText.FromXml: Couldn't find root tag (AnswerValueText)");
            }
            
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement) {
                
                // Reading of multilingualtext element
                if (reader.Name == XML_TAG_TEXT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    // This Read steps from the Text start tag to its first child, where
                    // PlainMultilingualText's reader begins.
                    reader.Read();
                    PlainMultilingualText tmp = PlainMultilingualText.NewFromXml(reader, options);
                    this._text = tmp;
                    needed[XML_TAG_TEXT] = true;
                }

                // This Read runs after the nested read as well, advancing past wherever that read
                // stopped.
                reader.Read();
            }
            needed[XML_TAG_ROOT] = true;

            // Check for valid content
            foreach (string key in needed.Keys) {
                if (!needed[key]) {
                    throw new Exception("AnswerValueText.FromXml: no valid content for " + key + " found.");
                }
            }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the answer to the given <see cref="XmlWriter"/>
        /// </summary>
        /// <param name="writer"><see cref="System.Xml.XmlWriter">XmlWriter</see> to write to</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options) {
            writer.WriteStartElement(XML_TAG_ROOT);
   
            // Write multilingual text
            writer.WriteStartElement(XML_TAG_TEXT);
            // Throws NullReferenceException if no text has been set.
            _text.ToXml(writer, options);
            writer.WriteEndElement();
    
            writer.WriteEndElement();
        }
        #endregion

        public override object Clone()
        {
            return new AnswerValueText(this);
        }
    }
}
