/*
 * Models a hotspot question part whose single AnswerElementHotspot lives inside the inherited
 * _layoutableElements list and points back to this part. The AnswerElement setter, the copy
 * constructor behind Clone and FromXml each keep that link. The setter swaps the element in place,
 * the copy constructor finds it among the copied elements, and FromXml requires one unless only
 * answers are read. SetAnswer turns posted coordinate pairs into AnswerHotspot entries, and
 * SelectableAnswers is written to and read from XML after the base content.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
	/// <summary>
	/// A part of the question, for questions related to the hotspot (aka rich picture) editor
	/// </summary>
	[Serializable]
	public class QuestionPartHotspot : QuestionPart, ICloneable
	{
		// Tags for XML serialization
		private const string XML_TAG_ROOT = "QuestionPartHotspot";
		private const string XML_TAG_ANSWERSPECIFICATIONS = "AnswerSpecifications";
		private const string XML_TAG_ANSWERS = "Answers";
		private const string XML_TAG_SELECTABLEANSWERS = "SelectableAnswers";
		// End of tags for XML serialization        



		/// <summary>
		/// The number of answers that the learner can select 
		/// </summary>
		public int SelectableAnswers
		{
			get { return _selectableAnswers; }
			set
			{
				if (value >= 0)
				{
					_selectableAnswers = value;
				}
			}
		}

		public AnswerElementHotspot AnswerElement
		{
			get { return _answerElement; }
			set
			{
				// The new element replaces the old one at its existing position, so layout order
				// is kept. If there was no old element, or it is no longer in the list, the new
				// one is appended.
				int index = -1;
				if (_answerElement != null)
				{
					index = _layoutableElements.IndexOf(_answerElement);
				}

				_answerElement = value;

				if (index > -1)
				{
					_layoutableElements[index] = _answerElement;
				}
				else
				{
					_layoutableElements.Add(_answerElement);
				}

				_answerElement.QuestionPart = this;
			}
		}
		private AnswerElementHotspot _answerElement;

		/// <summary>
		/// Defaults to 1; negative values are ignored by the setter.
		/// </summary>
		private int _selectableAnswers = 1;

		private QuestionPartHotspot()
		{
		}

		protected QuestionPartHotspot(QuestionPartHotspot that)
		  : base(that)
		{
			this.SelectableAnswers = that.SelectableAnswers;

			// If several hotspot elements were copied, the last one becomes _answerElement.
			for (int i = 0; i < this.LayoutableElements.Count; i++)
			{
				if (this.LayoutableElements[i] is AnswerElementHotspot)
				{
					this._answerElement = this.LayoutableElements[i] as AnswerElementHotspot;
					this._answerElement.QuestionPart = this;
				}
			}

		}

		public static QuestionPartHotspot New()
		{
			return new QuestionPartHotspot();
		}

		/// <summary>
		/// Create a new QuestionPartHotspot from the given XML-representation
		/// </summary>
		public static QuestionPartHotspot NewFromXml(XmlReader reader, SerializeOptions options)
		{
			QuestionPartHotspot qph = new QuestionPartHotspot();
			qph.FromXml(reader, options);
			return qph;
		}

		/// <summary>
		/// Parse user input to store the users answer in the qph.Answers list
		/// </summary>
		public void SetAnswer(NameValueCollection values, CultureInfo cultureInfo)
		{
			// Reads the field named '<Id>_answer'; when that field is missing, the previous
			// Answers are kept.
			string answers = values.Get(Id.ToString() + "_answer");
			if (answers != null)
			{
				Answers.RemoveRange(0, Answers.Count);
				string[] answers_arr = answers.Split(',');
				foreach (string a in answers_arr)
				{
					if (a.Length > 1)
					{
						// Each item is a bracketed pair such as '(12;34)'. Splitting on ';' gives
						// '(12' and '34)'; the first loses its leading character and the second
						// its trailing one, so x = 12 and y = 34. Malformed items throw from
						// int.Parse or from the array indexer.
						string[] xy = a.Split(';');
						int x = int.Parse(xy[0].Substring(1));
						int y = int.Parse(xy[1].Substring(0, xy[1].Length - 1));
						AnswerHotspot ah = AnswerHotspot.New(x, y, 1);
						Answers.Add(ah);
					}
				}
			}
		}

		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			Dictionary<string, bool> oblig = new Dictionary<string, bool>();
			oblig[XML_TAG_ROOT] = false;

			reader.MoveToContent();
			if ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.Element)) throw new ArgumentException("QuestionPartHotspot.FromXml: Couldn't find root tag (QuestionPartHotspot)");
			reader.Read();

			base.FromXml(reader, options);

			// Skips every node except SelectableAnswers until the closing root tag.
			while ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.EndElement))
			{
				if ((reader.Name == XML_TAG_SELECTABLEANSWERS) && (reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
				{
					string s = reader.ReadString();
					try
					{
						this.SelectableAnswers = int.Parse(s, SerializeOptions.s_SerializeCulture);
					}
					catch
					{
						throw new ArgumentException("QuestionPartHotspot.FromXml: Invalid value for SelectableAnswers (" + s + ")");
					}
					oblig[XML_TAG_SELECTABLEANSWERS] = true;
				}

				reader.Read();
			}

			oblig[XML_TAG_ROOT] = true;
			foreach (string tag in oblig.Keys)
			{
				if (!oblig[tag]) throw new Exception("QuestionPartHotspot.FromXml: no valid content for " + tag + " found.");
			}

			// Outside answer-only mode a hotspot element is required, and when several exist the
			// last one wins.
			if (!options.AnswerOnly)
			{
				AnswerElementHotspot ae = null;
				foreach (LayoutableElement le in _layoutableElements)
				{
					if (le.GetType() == typeof(AnswerElementHotspot))
					{
						ae = le as AnswerElementHotspot;
					}
				}
				if (ae == null) throw new Exception("QuestionPartHotspot.FromXml: no AnswerElement found");
				_answerElement = ae;
				_answerElement.QuestionPart = this;
			}
		}

		public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);

			base.ToXml(writer, options);

			if (!options.AnswerOnly)
			{
				writer.WriteStartElement(XML_TAG_SELECTABLEANSWERS);
				writer.WriteString(SelectableAnswers.ToString(SerializeOptions.s_SerializeCulture));
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		public override object Clone()
		{
			return new QuestionPartHotspot(this);
		}
	}
}
