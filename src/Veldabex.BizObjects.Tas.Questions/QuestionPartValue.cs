/*
 * Holds one value-type question part and turns a submitted answer string into a typed answer
 * object whose kind depends on SubType. Its single AnswerElementValue is also one of the inherited
 * layoutable elements, and that element's QuestionPart must point back at the owning part, so the
 * constructors, the AnswerElement setter and FromXml all restore that link. FromXml and ToXml
 * mirror each other: the subtype travels as an integer attribute on the root element, and the base
 * class handles the nested content.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace Veldabex.BizObjects.Tas.Questions
{
	[Serializable]
	public class QuestionPartValue : QuestionPart, System.ICloneable
	{
		/// <summary>
		/// The order of these members matters, because the subtype is stored in XML as its integer
		/// value (Text = 0, Date = 1, Numeric = 2).
		/// </summary>
		[Serializable]
		public enum ValueSubType
		{
			Text,
			Date,
			Numeric
		}

        /// <summary>
        /// Cached reference to an entry of _layoutableElements, so it must stay in step with that
        /// list and keep its QuestionPart pointing at this part.
        /// </summary>
        private AnswerElementValue _answerElement;
        private ValueSubType _subType;

		private const string XML_TAG_ROOT                 = "QuestionPartValue";
		private const string XML_ATT_SUBTYPE              = "subType";
        private const string XML_TAG_ANSWERSPECIFICATIONS = "AnswerSpecifications";
        private const string XML_TAG_ANSWER               = "Answer";

		#region ---------- constructors -----------------------------------------------	
        private QuestionPartValue()
		{
		}

        public static QuestionPartValue New()
		{
			return new QuestionPartValue();
		}

        /// <summary>
        /// Scans the layoutable elements this instance holds after the base constructor and
        /// re-points each AnswerElementValue at the new part; if several are present, the last one
        /// becomes _answerElement.
        /// </summary>
        protected QuestionPartValue(QuestionPartValue that)
            : base(that)
		{
            for (int c=0; c<this.LayoutableElements.Count; c++)
            {
                if (this.LayoutableElements[c] is AnswerElementValue)
                {
                    _answerElement = this.LayoutableElements[c] as AnswerElementValue;
                    _answerElement.QuestionPart = this;
                }
            }
			_subType = that._subType;
		}

        public static QuestionPartValue NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartValue part = new QuestionPartValue();
            part.FromXml(reader, options);
            return part;
        }
		#endregion

		#region ---------- public properties ------------------------------------------
		/// <summary>
		/// Subtype of this question part
		/// </summary>
        public ValueSubType SubType
		{
			get { return _subType; }
			set 
            {
                _subType = value;
            }
		}

        public AnswerElementValue AnswerElement
        {
            get { return _answerElement; }
            // Replaces the old element at the same list position so layout order is kept, or
            // appends when there was none; value must not be null, because its QuestionPart is set
            // right away.
            set 
            {
                int index = -1;
                if (_answerElement != null)
                {
                    _answerElement.QuestionPart = null;
                    index = _layoutableElements.IndexOf(_answerElement);
                }
                _answerElement = value;
                _answerElement.QuestionPart = this;
                if (index > -1)
                {
                    _layoutableElements[index] = _answerElement;
                }
                else
                {
                    _layoutableElements.Add(_answerElement);
                }
            }
        }

        /// <summary>
        /// Reads the form field named by the part's Id plus "_answer", and uses the first entry of
        /// the language list for text answers; a missing or empty field leaves the existing answers
        /// untouched.
        /// </summary>
        public void SetAnswer(NameValueCollection values, System.Globalization.CultureInfo cultureInfo, LanguagePrefs languagePrefs)
        {
            string answer = values.Get(Id.ToString() + "_answer");
            int languageId = languagePrefs.getLanguageList()[0];
            if (answer != null && answer != "")
            {
                // Answers is cleared before parsing, so a numeric value that fails to parse leaves
                // the part with no answer at all.
                Answers.Clear();
                if (this.SubType == QuestionPartValue.ValueSubType.Text)
                {
                    AnswerValueText av = AnswerValueText.New(answer, languageId);
                    Answers.Add(av);
                }
                else if (this.SubType == QuestionPartValue.ValueSubType.Numeric)
                {
                    double nr = 0;
                    try
                    {
                        nr = Double.Parse(answer, cultureInfo);
                    }
                    catch (Exception)
                    {
                        // Unparsable numbers are ignored silently here, while bad dates throw
                        // below.
                        return;
                    }
                    AnswerValueNumber av = AnswerValueNumber.New(nr);
                    Answers.Add(av);
                }
                else if (this.SubType == QuestionPartValue.ValueSubType.Date)
                {
                    DateTime dt = new DateTime();
                    try
                    {
						// a date without year gets a placeholder year so it still parses
						string[] nanu = answer.Split('.');
                        // Example: "12.05" splits into 2 parts and becomes "12.05.0001"; "12.05."
                        // splits into 3 parts with an empty last part and also becomes
                        // "12.05.0001".
                        if(nanu.Length != 3)
                            answer = answer + ".0001";

                        if(nanu.Length == 3 && nanu[2].Length == 0)
                            answer = answer + "0001";
                        // Always parsed with the German culture regardless of cultureInfo, so the
                        // dot-separated day.month.year form is expected.
                        dt = DateTime.Parse(answer, System.Globalization.CultureInfo.GetCultureInfo("de"));
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(answer + " is an invalid answer to a value question of type date. This should have been avoided on the GUI level!" + ex);
                    }
                    AnswerValueDate av = AnswerValueDate.New(dt);
                    // The without-year flag is taken from the first answer specification, which
                    // must exist and hold an AnswerValueDate, or this line throws.
                    if ((AnswerSpecifications[0].Answer as AnswerValueDate).WhithoutYear)
                        av.WhithoutYear = true;
                    Answers.Add(av);
                }
            }
        }
		#endregion

		#region ---------- public methods ---------------------------------------------
        /// <summary>
        /// The reader must be positioned on (or before) the QuestionPartValue element; on return it
        /// sits on that element's end tag.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            Dictionary<string, bool> dictOpenTags = new Dictionary<string, bool>();
            dictOpenTags[QuestionPartValue.XML_TAG_ROOT] = false;
            dictOpenTags[QuestionPartValue.XML_ATT_SUBTYPE] = false;
			
            reader.MoveToContent();
            if (reader.Name != QuestionPartValue.XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartValue.FromXml: Couldn't find root tag (QuestionPartValue)");
            }

            // The subtype attribute is optional; when absent, SubType keeps its default of Text.
            string valueSubTypeString = reader.GetAttribute(QuestionPartValue.XML_ATT_SUBTYPE);
            if (valueSubTypeString != null)
            {
				try
				{
					this.SubType = (ValueSubType)Int32.Parse(valueSubTypeString, SerializeOptions.s_SerializeCulture);
				}
				catch
				{
					throw new ArgumentException("AnswerValueText.FromXml: Invalid SubType (" + valueSubTypeString + ")");
				}
				dictOpenTags[QuestionPartValue.XML_ATT_SUBTYPE] = true;
            }
	        // Moves past the root start tag so the base class reads the nested content.
	        reader.Read();
			
            base.FromXml(reader, options);

            // Skips anything the base class left unread until the closing root tag.
            while (!(reader.Name == QuestionPartValue.XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                reader.Read();
            }
            dictOpenTags[QuestionPartValue.XML_TAG_ROOT] = true;

            // With AnswerOnly the answer element is not looked up, so _answerElement stays as it
            // was.
            if (!options.AnswerOnly)
            {
                AnswerElementValue ae = null;
                foreach (LayoutableElement le in this._layoutableElements)
                {
                    // Compares exact runtime types, so subclasses of AnswerElementValue are not
                    // matched; if several match, the last one wins.
                    if (le.GetType() == AnswerElementValue.New().GetType())
                    {
                        ae = le as AnswerElementValue;
                    }
                }
                if (ae == null)
                {
                    throw new Exception("QuestionPartValue.FromXml: no AnswerElement found");
                }
                else
                {
                    _answerElement = ae;
                    _answerElement.QuestionPart = this;
                }
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(QuestionPartValue.XML_TAG_ROOT);
            // Written as the enum's integer value with the serialize culture so FromXml can parse
            // it back with Int32.Parse.
            writer.WriteAttributeString(QuestionPartValue.XML_ATT_SUBTYPE, ((Int32)this.SubType).ToString(SerializeOptions.s_SerializeCulture));

            base.ToXml(writer, options);

            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // Goes through the copy constructor so the cloned answer element points back at the
            // clone, not the source.
            return new QuestionPartValue(this);
        }

		#endregion
    }
}
