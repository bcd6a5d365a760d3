using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Answer specification for textual answers
    /// </summary>
    [Serializable]
    public class AnswerValueTextSpecification : AnswerValueSpecification, System.ICloneable {
        #region Constant Declaration
        /// <summary>
        /// The root element name must match in ToXml and FromXml, because FromXml rejects any other
        /// tag.
        /// </summary>
        private const string XML_TAG_ROOT = "AnswerValueTextSpecification";
        private const string XML_ATT_IGNORECASE = "ignoreCase";
        private const string XML_ATT_FUZZYVALUE = "fuzzyValue";
        #endregion
        #region Member Variables
        private bool _ignoreCase;
        private int _fuzzyValue;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the fuzzvalue
        /// </summary>
        public int FuzzyValue {
            get { return _fuzzyValue; }
            set { _fuzzyValue = value; }
        }

        /// <summary>
        /// Gets or sets the ignoreCase value
        /// </summary>
        public bool IgnoreCase {
            get { return _ignoreCase; }
            set { _ignoreCase = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Empty constructor
        /// </summary>
        protected AnswerValueTextSpecification() {
            // A new specification scores 1 for a correct answer and 0 otherwise. IgnoreCase and
            // FuzzyValue stay at false and 0, so by default only exact, case-sensitive matches
            // count.
            RatingCorrect = 1;
            RatingIncorrect = 0;
            RatingCorrectNotMade = 0;
        }

        protected AnswerValueTextSpecification(AnswerValueTextSpecification that):base(that)
        {
            // Any new matching option must also be copied here, or clones lose it.
            FuzzyValue = that.FuzzyValue;
            IgnoreCase = that.IgnoreCase;
        }
        #endregion

        #region Constructor Methods
        /// <summary>
        /// Returns a new <see cref="AnswerValueTextSpecification" /> created from the given <see cref="AnswerValueText" />
        /// </summary>
        /// <param name="answer"><see cref="AnswerValueText" /> to use</param>
        public static AnswerValueTextSpecification New(AnswerValueText answer) {
            AnswerValueTextSpecification answerSpec = new AnswerValueTextSpecification();
			// Answer must be an AnswerValueText, because IsCorrectAnswer casts it to that type.
			answerSpec.Answer = answer;
            return answerSpec;
        }

        /// <summary>
        /// Returns a new <see cref="AnswerValueTextSpecification" /> created from the given <see cref="XmlReader" />
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public static AnswerValueTextSpecification NewFromXml(XmlReader reader, SerializeOptions options) {
            AnswerValueTextSpecification obj = new AnswerValueTextSpecification();
            obj.FromXml(reader, options);
            return obj;
        }
        #endregion
        /// <summary>
        /// Text answers are judged only as correct or not, so no answer is ever flagged as
        /// incorrect.
        /// </summary>
        public override bool IsIncorrectAnswer(Answer answer) {
            return false;
        }


        #region Public Methods
        /// <summary>
        /// Checks whether the the patient provided text is equals the correct answer text
        /// </summary>
        /// <returns><c>True</c> if the patient provided text equals the correct text</returns>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            // The exact type test rejects null and also any subclass of AnswerValueText.
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerValueText))
                return false;

            AnswerValueText patientText = (AnswerValueText)answerUnspecified;
            AnswerValueText solutionText = (AnswerValueText)Answer;

            PlainMultilingualText tmp = patientText.GetText();

            ICollection<int> langlist = tmp.GetLanguages();
            if (langlist == null || langlist.Count < 1) return false;

            int lang_id = -1;
            // After the loop, lang_id holds the last language the collection yields. Only that one
            // language is compared.
            foreach (int i in langlist) lang_id = i;
            {
                string pText = tmp.GetText(lang_id); // Last language in the collection will be taken

                string sText = solutionText.GetText(lang_id);
                
                // If there is no solution text for that language, the answer counts as wrong.
                if (sText == null) return false;
                if (IgnoreCase) {
                    // ToLower uses the current culture, so case folding depends on the running
                    // thread.
                    pText = pText.ToLower();
                    sText = sText.ToLower();
                }
                // FuzzyValue is the largest edit distance still accepted. 0 demands an exact
                // match, 1 accepts "colour" for "color", and a negative value never matches.
                if (GetDistance(pText, sText) <= FuzzyValue){
                    return true;
                }else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Determines the "Levenshtein-Distance" of two strings.
        /// 
        /// This means the number of changes (deletion, insertion, substitution),
        /// a transformation of one string in another takes.
        /// </summary>
        /// <param name="s">First string</param>
        /// <param name="t">Second string</param>
        /// <returns>Numeric distance between s and t</returns>
        protected int GetDistance(string s, string t) {
            int n = s.Length;
            int m = t.Length;
            // d[i,j] is the distance between the first i characters of s and the first j of t. The
            // table takes (n+1)*(m+1) ints.
            int[,] d = new int[n + 1, m + 1];    

            // If s is empty, t can only be produced by inserting all of its m characters.
            if (n == 0) { return m; }    

            // If t is empty, it can only be produced by deleting all n characters of s.
            if (m == 0) { return n; }

            // Row and column zero: reducing i characters to nothing takes i deletions, and
            // building j characters from nothing takes j insertions.
            for (int i = 0; i <= n; d[i, 0] = i++);    
            for (int j = 0; j <= m; d[0, j] = j++);    

            // Check all letters
            for (int i = 1; i <= n; i++) {    
                for (int j = 1; j <= m; j++) {    
                    // Characters are compared ordinally. For example, "kitten" to "sitting" gives
                    // 3: two substitutions and one insertion.
                    int cost = (t.Substring(j - 1, 1) == s.Substring(i-1, 1)) ? 0 : 1;    
                    d[i, j] = Math.Min(Math.Min(d[i-1, j] + 1, d[i, j-1] + 1), d[i-1, j-1] + cost);    
                }    
            }    

            return d[n, m];
        }
        #endregion

        #region Deserialization

        /// <summary>
        /// Reads a simple valued answer from the given <see cref="XmlReader"/>
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public override void FromXml(XmlReader reader, SerializeOptions options) {
            // Prepare validation list
            System.Collections.Generic.Dictionary<string, bool> needed = new System.Collections.Generic.Dictionary<string, bool>();
            needed[XML_TAG_ROOT] = false;
            needed[XML_ATT_IGNORECASE] = false;
            needed[XML_ATT_FUZZYVALUE] = false;

            // Check validity of root node
            if(reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
                throw new ArgumentException("AnswerValueTextSpecification.FromXml: Couldn't find opening root tag (AnswerValueTextSpecification), NodeType: "+reader.NodeType);
            }

            // Get attribute value for ignore case option
            string attribute = reader.GetAttribute(XML_ATT_IGNORECASE); 
            // A missing attribute leaves the current value, so documents without it keep the
            // defaults.
            if(attribute != null) {
                try {
                    IgnoreCase = bool.Parse(attribute);
                }
                catch{
                    throw new ArgumentException("AnswerValueTextSpecification.FromXml: Invalid value for "+XML_ATT_IGNORECASE+", no bool ("+attribute+")");
                }
                needed[XML_ATT_IGNORECASE] = true;
            }

            attribute = reader.GetAttribute(XML_ATT_FUZZYVALUE); 
            if(attribute != null) {
                try {
                    // This uses the same culture that ToXml writes with, so the value round-trips.
                    FuzzyValue = int.Parse(attribute, SerializeOptions.s_SerializeCulture);
                }
                catch{
                    throw new ArgumentException("AnswerValueTextSpecification.FromXml: Invalid value for "+XML_ATT_FUZZYVALUE+", no int ("+attribute+")");
                }
                needed[XML_ATT_FUZZYVALUE] = true;
            }
			// This steps past the root start tag so the base class reads its own content. The
			// final Read then moves past this element's end tag.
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
            writer.WriteStartElement(XML_TAG_ROOT);
            // bool.ToString writes "True" or "False", which bool.Parse in FromXml accepts.
            writer.WriteAttributeString(XML_ATT_IGNORECASE, IgnoreCase.ToString());
            writer.WriteAttributeString(XML_ATT_FUZZYVALUE, FuzzyValue.ToString(SerializeOptions.s_SerializeCulture));
            base.ToXml(writer , options);
            writer.WriteEndElement();
        }
        #endregion

        #region part of ICloneable Interface
        public override object Clone()
        {
            return new AnswerValueTextSpecification(this);
        }
        #endregion
    }
}
