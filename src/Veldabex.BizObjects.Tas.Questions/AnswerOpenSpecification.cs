/*
 * Checks a free-text answer by two tests: a minimum number of word parts and a set of
 * comma-separated keywords. Each keyword must closely match at least one word of the answer.
 * Keywords are held per language, and one language is taken from the answer's text. The expected
 * text of the base spec is only required to exist in that language; it is never compared with the
 * answer. In XML the minWordCount attribute and an optional keyWords element come before the base
 * content, and FromXml reads them in the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Questions;


namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerOpenSpecification : AnswerValueTextSpecification, ICloneable
    {
        #region Separator for KeyWords
        /// <summary>
        /// Public and static, so changing it changes how keywords are split for every instance.
        /// </summary>
        public static char KeyWordsSeparator = ',';
        private static char[] WordsSeparators = new Char[] { ' ', '.' };
        #endregion

        #region Properties

        /// <summary>
        /// Minimal count of words that must be in answer
        /// </summary>
        private int _minWordCount = 0;
        public int MinWordCount
        {
            get { return _minWordCount; }
            set { _minWordCount = value; }
        }

		/// <summary>
		/// All Keywords, separated by KeyWordsSeparator
		/// </summary>
		private PlainMultilingualText _keyWords;

		public PlainMultilingualText KeyWords
		{
			get { return _keyWords; }
			set { _keyWords = value; }
		}

        #endregion

        #region Construction

        #region default
        protected AnswerOpenSpecification()
            : base()
        {  }
        #endregion

        #region For cloning
        /// <summary>
        /// Keywords are cloned, so editing the copy's keywords does not affect the original.
        /// </summary>
        protected AnswerOpenSpecification(AnswerOpenSpecification that)
            : base(that)
        {
            MinWordCount = that.MinWordCount;
			KeyWords = that.KeyWords != null ? (PlainMultilingualText)(that.KeyWords.Clone()) : null;
        }
        #endregion

        public static new AnswerOpenSpecification New(AnswerValueText answer)
        {
            AnswerOpenSpecification result = new AnswerOpenSpecification();
            result.Answer = answer;
            return result;
        }

        /// <summary>
        /// Construct an AnswerOpenSpecification from XML
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public new static AnswerOpenSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerOpenSpecification result = new AnswerOpenSpecification();
            result.FromXml(reader, options);
            return result;
        }
        #endregion

        #region IsCorrectAnswer / IsIncorrectAnswer
        public override bool IsIncorrectAnswer(Answer answer)
        {
            return false;
        }

		#region enhanced version working on all languages

		/// <summary>
		/// Passing null throws NullReferenceException at GetType. Answers whose type is not exactly
		/// AnswerValueText return false.
		/// </summary>
		public override bool IsCorrectAnswer(Answer answerUnspecified)
		{
			//check if answer is valid answer in type
			if (answerUnspecified.GetType() != typeof(AnswerValueText))
				return false;

			AnswerValueText answer = (answerUnspecified as AnswerValueText);
			AnswerValueText spec = (this.Answer as AnswerValueText); 


			PlainMultilingualText pmltAnswerText =  answer.GetText();
			ICollection<int> lCollectionIDs = pmltAnswerText.GetLanguages(); 

			if ((lCollectionIDs == null) || (lCollectionIDs.Count < 1))
			{
				// no text found at all ...
				return false;
			}

			// The loop keeps the last id in enumeration order. With several languages, that last
			// one decides which keywords and spec text are used.
			int lLangID = -1;
			foreach ( int lCurrentLanguage in lCollectionIDs)
			{
				lLangID = lCurrentLanguage;
			}

			// Missing keywords for that language become an empty string, so only the word count is
			// checked.
			String strKeyWords = (KeyWords != null ? KeyWords.GetText(lLangID) : null) ?? String.Empty;
			String strAnswerText = pmltAnswerText.GetText(lLangID);
			String strSpecText   = spec.GetText(lLangID);

			if (strSpecText == null)
			{
				// still no answer ... FAILED!
				return false;
			}

			// Lowercasing uses the current culture and applies to the keywords, the answer and the
			// spec text alike.
			if(IgnoreCase)
			{
				strKeyWords  = strKeyWords.ToLower();
				strAnswerText= strAnswerText.ToLower();
				strSpecText  = strSpecText.ToLower();
			}

			// Empty entries are kept, so "Hello world." splits into "Hello", "world" and "". These
			// three parts count toward MinWordCount.
			String[] answerParts = strAnswerText.Split(WordsSeparators);
        
			if (answerParts.Length < MinWordCount)
				return false;

			// Empty keywords from doubled or trailing commas are dropped. Spaces around a keyword
			// are kept and become part of the comparison.
			String[] keyWordsList = strKeyWords.Split(new char[] { KeyWordsSeparator }, StringSplitOptions.RemoveEmptyEntries);
			foreach (String keyWord in keyWordsList)
			{
				bool isIncluded = false;
				foreach (String answerPart in answerParts)
				{
					// A keyword is accepted once any answer part is within FuzzyValue of it, as
					// measured by GetDistance. One missing keyword rejects the whole answer.
					Int32 distance = GetDistance(keyWord, answerPart);
					if(distance <= FuzzyValue)
					{
						isIncluded = true;
						break;
					}
				}

				if (!isIncluded)
					return false;
			}

			return true;
		}
		#endregion

		#endregion

		#region Xml

		private const string XML_TAG_ROOT = "AnswerOpenSpecification";
		private const string XML_ATT_MINWORDCOUNT = "minWordCount";
		private const string XML_ATT_KEYWORDS = "keyWords";

		/// <summary>
		/// minWordCount is optional and keeps 0 when absent; non-integer text throws
		/// ArgumentException. A non-empty keyWords element directly after the root tag is read as
		/// keyword text. An empty or absent one leaves KeyWords null on a new instance.
		/// </summary>
		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			//check if we're at the good position to start reading
			if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
				throw new System.ArgumentException("AnswerOpenSpecification.FromXml: Couldn't find opening root tag (AnswerOpenSpecification), NodeType: " + reader.NodeType.ToString());

			//read values of attributes
			string str = reader.GetAttribute(XML_ATT_MINWORDCOUNT);
			if (str != null)
			{
				try
				{
					this.MinWordCount = Int32.Parse(str);
				}
				catch
				{
					throw new System.ArgumentException("AnswerOpenSpecification.FromXml: Invalid value for minWordCount, no int (" + str + ")");
				}
			}

			//read root-tag
			reader.Read();
			//read keywords
			if (reader.Name == XML_ATT_KEYWORDS && reader.NodeType == System.Xml.XmlNodeType.Element && !reader.IsEmptyElement)
			{
				//read it
				reader.Read();
				//instantiate new plainmultilingualtext from it
				PlainMultilingualText pmt = PlainMultilingualText.NewFromXml(reader, options);
				//attach the PMT
				_keyWords = pmt;
				// These two reads move the reader from where PlainMultilingualText.NewFromXml
				// stops to the content the base class reads next.
				reader.Read();
				reader.Read();
			}
			
			//read answervalue
			base.FromXml(reader, options);

			// Steps past what the base class leaves at the end of this element.
			reader.Read();

		}


		public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);

			writer.WriteAttributeString(XML_ATT_MINWORDCOUNT, this.MinWordCount.ToString(SerializeOptions.s_SerializeCulture));
			// keyWords must be written before the base content, because FromXml looks for it
			// directly after the root tag.
			if (_keyWords != null)
			{
				writer.WriteStartElement(XML_ATT_KEYWORDS);

				_keyWords.ToXml(writer, options);
				writer.WriteEndElement();
			}

			base.ToXml(writer, options);

			writer.WriteEndElement();
		}

		#endregion

		#region Clone
		public override object Clone()
		{
			return new AnswerOpenSpecification(this);
		}
		#endregion

	}
}
