/*
 * Models an open question part that holds one AnswerElementOpen inside the inherited
 * _layoutableElements list, linked back to this part by the setter, the copy constructor and
 * FromXml. It turns the posted text into a single AnswerValueText tagged with the first preferred
 * language.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
	[Serializable]
	public class QuestionPartOpen : QuestionPart, ICloneable
	{
		// Tags for XML serialization
		private const string XML_TAG_ROOT = "QuestionPartOpen";
		// End of tags for XML serialization        


		public AnswerElementOpen AnswerElement
		{
			get { return _answerElement; }
			set
			{
				// The old element is detached by setting its QuestionPart to null, and the new one
				// is linked. The new element then goes into the old position, or is appended if
				// the old one was not in the list.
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
		private AnswerElementOpen _answerElement;

		private QuestionPartOpen()
		{
		}

		protected QuestionPartOpen(QuestionPartOpen that)
		  : base(that)
		{
			// If several open answer elements were copied, the last one becomes _answerElement.
			for (int i = 0; i < this.LayoutableElements.Count; i++)
			{
				if (this.LayoutableElements[i] is AnswerElementOpen)
				{
					this._answerElement = this.LayoutableElements[i] as AnswerElementOpen;
					this._answerElement.QuestionPart = this;
				}
			}

		}

		public static QuestionPartOpen New()
		{
			return new QuestionPartOpen();
		}

		/// <summary>
		/// Create a new QuestionPartOpen from the given XML-representation
		/// </summary>
		public static QuestionPartOpen NewFromXml(XmlReader reader, SerializeOptions options)
		{
			QuestionPartOpen qp = new QuestionPartOpen();
			qp.FromXml(reader, options);
			return qp;
		}

		/// <summary>
		/// Parse user input to add a new AnswerOpen
		/// </summary>
		public void SetAnswer(NameValueCollection values, CultureInfo cultureInfo, LanguagePrefs languagePrefs)
		{
			string answer = values.Get(Id.ToString() + "_answer");

			// The language is taken from the first entry of the preference list, and it is looked
			// up even when no answer was posted.
			int languageId = languagePrefs.getLanguageList()[0];
			// A missing or empty field keeps the previous Answers; otherwise they are replaced by
			// one text answer.
			if (answer != null && answer != "")
			{
				Answers.Clear();
				AnswerValueText avt = AnswerValueText.New(answer, languageId);
				Answers.Add(avt);
			}
		}

		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			// There is no loop to the closing tag, so the reader is left wherever base.FromXml
			// stops.
			reader.MoveToContent();
			if ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.Element)) throw new ArgumentException("QuestionPartOpen.FromXml: Couldn't find root tag (QuestionPartOpen)");
			reader.Read();

			base.FromXml(reader, options);

			// Outside answer-only mode an AnswerElementOpen is required, and when several exist
			// the last one wins.
			if (!options.AnswerOnly)
			{
				AnswerElementOpen ao = null;
				foreach (LayoutableElement le in _layoutableElements)
				{
					if (le.GetType() == AnswerElementOpen.New().GetType())
					{
						ao = le as AnswerElementOpen;
					}
				}
				if (ao == null) throw new Exception("QuestionPartOpen.FromXml: no AnswerElement found");
				_answerElement = ao;
				_answerElement.QuestionPart = this;
			}
		}

		public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);

			base.ToXml(writer, options);

			writer.WriteEndElement();
		}

		public override object Clone()
		{
			return new QuestionPartOpen(this);
		}
	}
}
