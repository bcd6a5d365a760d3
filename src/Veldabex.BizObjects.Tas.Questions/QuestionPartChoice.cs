/*
 * Models a multiple-choice question part. It keeps its AnswerPartChoice elements both in the
 * inherited _layoutableElements list and in its own _answerParts list, and each part it adopts
 * gets this object as its QuestionPart. Parts come in through AddAnswerPart, through FromXml,
 * which rebuilds _answerParts from the layout elements the base class read, or through the copy
 * constructor behind Clone, which also repoints the answer specifications at the copied parts'
 * ids. SetAnswer turns posted form values into AnswerChoice entries. The shuffle methods reorder
 * parts from a seed mixed with the question's CreationId, so the same seed and starting order give
 * the same result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
	/// <summary>
	/// A part of the question, for multiple choice questions
	/// </summary>
	[Serializable]
	public class QuestionPartChoice : QuestionPart, ICloneable
	{
		/// <summary>
		/// Defaults to 0; the SelectableAnswers setter keeps it non-negative.
		/// </summary>
		private int _selectableAnswers = 0;

		// Tags for XML serialization
		private const string XML_TAG_ROOT = "QuestionPartChoice";
		private const string XML_TAG_SELECTABLEANSWERS = "SelectableAnswers";
		private const string XML_TAG_ANSWERSPECIFICATIONS = "AnswerSpecifications";
		private const string XML_TAG_ANSWERS = "Answers";
		// End of tags for XML serialization        

		/// <summary>
		/// The number of answers that the learner can select 
		/// </summary>
		public int SelectableAnswers
		{
			get { return _selectableAnswers; }
			set
			{
				// Negative values are ignored rather than rejected: setting -1 leaves the previous
				// value, and no exception is raised.
				if (value >= 0)
				{
					_selectableAnswers = value;
				}
			}
		}

        /// <summary>
        /// Get the answer parts of this Question part
        /// </summary>
        public List<AnswerPartChoice> AnswerParts { get => _answerParts; set => _answerParts = value; }
        /// <summary>
        /// Holds only the choice parts, in the order used for answers and shuffling; the property
        /// setter replaces this list without touching _layoutableElements.
        /// </summary>
        private List<AnswerPartChoice> _answerParts = new List<AnswerPartChoice>();

        // Default constructor
        private QuestionPartChoice()
		{
		}

		protected QuestionPartChoice(QuestionPartChoice that)
		  : base(that)
		{
			this.SelectableAnswers = that.SelectableAnswers;

			// Maps each source part's Id to the Id of the copied part at the same index, which
			// relies on the base copy keeping LayoutableElements in the same order as in that.
			Dictionary<Guid, Guid> mapping = new Dictionary<Guid, Guid>();

			for (int i = 0; i < that.LayoutableElements.Count; i++)
			{
				if (that.LayoutableElements[i] is AnswerPartChoice)
				{
					mapping[that.LayoutableElements[i].Id] = this.LayoutableElements[i].Id;
					this._answerParts.Add(this.LayoutableElements[i] as AnswerPartChoice);
                    (this.LayoutableElements[i] as AnswerPartChoice).QuestionPart = this;
				}
			}

            // After the base copy, answer specifications still refer to the source parts' ids.
            // Each AnswerChoice is repointed to the matching copied part so the clone's answers
            // match its own parts. Ids with no entry in the mapping are left unchanged.
            foreach (var aspec in AnswerSpecifications)
            {
                // Specifications whose Answer is not an AnswerChoice are skipped; the cast to
                // AnswerChoiceSpecification throws for any other specification type.
                if (!(((AnswerChoiceSpecification)aspec).Answer as AnswerChoice is AnswerChoice answerChoice))
                    continue;

                if (mapping.ContainsKey(answerChoice.AnswerPartId))
                {
                    answerChoice.AnswerPartId = mapping[answerChoice.AnswerPartId];
                }
            }
        }

		public static QuestionPartChoice New()
		{
			return new QuestionPartChoice();
		}

		/// <summary>
		/// Create a new QuestionPartChoice from the given XML-representation
		/// </summary>
		public static QuestionPartChoice NewFromXml(XmlReader reader, SerializeOptions options)
		{
			QuestionPartChoice qpc = new QuestionPartChoice();
			qpc.FromXml(reader, options);
			return qpc;
		}


		/// <summary>
		/// Add an answer part to the question, keep in mind that all layout
		/// parameters should be set before calling this method.
		/// </summary>
		/// <param name="apc">The answer part to add to this questionpart</param>
		public void AddAnswerPart(AnswerPartChoice apc)
		{
			//Question can be null in some unit tests
			if (Question != null && Question.Type == Question.QuestionType.ClozePulldown && _answerParts.Count != 0 && _answerParts.Count != _layoutableElements.Count)
			{
				//Get the last AnswerPartChoice in _layoutableElements
				int i = _layoutableElements.Count - 1;
				// Walks back from the end to the last AnswerPartChoice. The i > 0 bound means that
				// when none is found past index 0, the new part goes to index 1. Example: [text,
				// part, text] stops at i = 1 and inserts at 2, giving [text, part, new, text].
				while (i > 0 && !(_layoutableElements[i] is AnswerPartChoice))
				{
					i--;
				}
				//Insert the new AnswerPartChoice after the last one
				_layoutableElements.Insert(i + 1, apc);
			}
			else
			{
				// Other question types, a null Question, the first part, and a list made only of
				// answer parts all append at the end.
				_layoutableElements.Add(apc);
			}

			// Both lists and the back-reference are updated together, so _answerParts stays a
			// subset of _layoutableElements.
			_answerParts.Add(apc);
			apc.QuestionPart = this;
		}

		/// <summary>
		/// Remove an answer part from the question, keep in mind that all
		/// layout parameters should be set correctly before calling this method,
		/// because this method only works for the pulldown editor.
		/// </summary>
		/// <param name="apc">The answer part to remove</param>
		public void RemoveAnswerPart(AnswerPartChoice apc)
		{
			// A null part or a null Question returns without change, and for any type other than
			// ClozePulldown the method does nothing.
			if ((apc == null) || (Question == null)) return;

			if (Question.Type == Question.QuestionType.ClozePulldown)
			{
				// Matches by Id rather than by reference; the break right after Remove leaves the
				// foreach before its enumerator sees the changed list.
				foreach (LayoutableElement le in _layoutableElements)
				{
					if (le.Id == apc.Id)
					{
						_layoutableElements.Remove(le);
						break;
					}
				}
				if (_answerParts.Contains(apc))
				{
					_answerParts.Remove(apc);
				}
			}
		}

		/// <summary>
		/// Shuffles the answer parts order.
		/// </summary>
		public void ShuffleAnswerParts(int seed)
		{
            // A zero seed leaves the order unchanged.
            if (seed == 0) return;
            try
            {
                // Mixes in the first four bytes of the question's CreationId so that different
                // questions shuffle differently for the same seed. Any exception here, for
                // instance from a null Question, is swallowed and the seed is used as passed.
                seed = (seed * BitConverter.ToInt32(Question.CreationId.ToByteArray(), 0)) % Int32.MaxValue;
            }
            catch { }
			Random rand = new Random(seed);
            // original is the same list object as the old AnswerParts, so it is emptied as parts
            // move into the new list; _layoutableElements is not reordered here.
            var original = AnswerParts;
            AnswerParts = new List<AnswerPartChoice>();
            while(original.Count > 0)
            {
                // Next() is non-negative, so the remainder is a valid index into the parts still
                // left. Example: with 3 parts left and Next() = 7, 7 % 3 = 1 picks the middle one.
                var nextOne = rand.Next() % original.Count;
                AnswerParts.Add(original[nextOne]);
                original.RemoveAt(nextOne);
            }
		}

        /// <summary>
        /// Shuffles the answer parts order. Stores their separate layouts in case they have them.
        /// </summary>
        public void ShuffleAnswerParts_old(int seed)
        {
            if (seed == 0) return;

            // Records where each element of exact type AnswerPartChoice sits in
            // _layoutableElements. For [text, a, text, b] it holds 0→1 and 1→3. Subclasses are not
            // counted, because the type comparison is exact.
            Dictionary<int, int> new_to_old_mapping = new Dictionary<int, int>();
            int k = 0;

            for (int j = 0; j < LayoutableElements.Count; j++)
            {
                if (LayoutableElements[j].GetType() == typeof(AnswerPartChoice))
                {
                    new_to_old_mapping[k] = j;
                    k++;
                }
            }

            Dictionary<int, LayoutableElement.LayoutMode> layouts = new Dictionary<int, LayoutableElement.LayoutMode>();
            Dictionary<int, string> top = new Dictionary<int, string>();
            Dictionary<int, string> left = new Dictionary<int, string>();
            Dictionary<int, string> bottom = new Dictionary<int, string>();
            Dictionary<int, string> right = new Dictionary<int, string>();
            // Snapshots every part's layout before any is overwritten, since the loop below reads
            // entries for slots it may already have reassigned.
            for (int i = 0; i < AnswerParts.Count; i++)
            {
                layouts[i] = AnswerParts[i].Layout;
                top[i] = AnswerParts[i].LayoutAbsoluteTop;
                left[i] = AnswerParts[i].LayoutAbsoluteLeft;
                bottom[i] = AnswerParts[i].LayoutAbsoluteBottom;
                right[i] = AnswerParts[i].LayoutAbsoluteRight;
            }

            try
            {
                seed = (seed * BitConverter.ToInt32(Question.CreationId.ToByteArray(), 0)) % Int32.MaxValue;
            }
            catch { }

            Random rand = new Random(seed);

            {
                Dictionary<int, bool> used = new Dictionary<int, bool>();

                // Draws until an unused index comes up, so each index is taken once and the
                // indices form a permutation of the parts.
                for (int i = 0; i < AnswerParts.Count; i++)
                {
                    int index = -1;
                    while (index < 0)
                    {
                        index = rand.Next() % AnswerParts.Count;
                        if (used.ContainsKey(index))
                        {
                            index = -1;
                        }
                    }

                    // Part i takes the layout recorded for index, and the i-th answer slot of
                    // _layoutableElements receives AnswerParts[index]. new_to_old_mapping throws
                    // KeyNotFoundException if AnswerParts has more entries than there are exact
                    // AnswerPartChoice elements.
                    AnswerParts[i].Layout = layouts[index];
                    AnswerParts[i].LayoutAbsoluteTop = top[index];
                    AnswerParts[i].LayoutAbsoluteLeft = left[index];
                    AnswerParts[i].LayoutAbsoluteBottom = bottom[index];
                    AnswerParts[i].LayoutAbsoluteRight = right[index];
                    this._layoutableElements[new_to_old_mapping[i]] = AnswerParts[index];
                    used[index] = true;
                }
            }
        }

		/// <summary>
		/// Parse user input to add a new AnswerChoice
		/// </summary>
		public void SetAnswer(NameValueCollection values, CultureInfo cultureInfo)
		{
			// The posted field is named by this part's Id; when it is absent, the previous Answers
			// are kept.
			string answers = values.Get(Id.ToString());
			if (answers != null)
			{
                Answers.Clear();
				// Each comma-separated item is one chosen option. Items of one character or less
				// are skipped, and only the text after the last '_' goes to CommonHelper.GetGuid.
				string[] answers_arr = answers.Split(',');
				foreach (string a in answers_arr)
				{
					if (a.Length > 1)
					{
                        string[] numbers = a.Split('_');
                        if (numbers.Length != 0)
                        {
                            Guid answerOptionId = CommonHelper.GetGuid(numbers[numbers.Length - 1]);
                            // Items whose Guid comes back as Guid.Empty add nothing.
                            if (answerOptionId != Guid.Empty)
                            {
                                AnswerChoice answer = AnswerChoice.New(answerOptionId);
                                Answers.Add(answer);
                            }
                        }
                    }
				}
			}
		}

		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			Dictionary<string, bool> oblig = new Dictionary<string, bool>();
			oblig[XML_TAG_ROOT] = false;

			reader.MoveToContent();
			// The reader must sit on the QuestionPartChoice start element; Read steps inside it so
			// that base.FromXml starts on its own content.
			if ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.Element)) throw new ArgumentException("QuestionPartChoice.FromXml: Couldn't find root tag (QuestionPartChoice required, read " + reader.Name + ",  NodeType:" + reader.NodeType.ToString());
			reader.Read();

			base.FromXml(reader, options);

			// Scans until the closing QuestionPartChoice tag, picking up SelectableAnswers and
			// skipping any other node.
			while ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.EndElement))
			{
				if ((reader.Name == XML_TAG_SELECTABLEANSWERS) && (reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
				{
					string s = reader.ReadString();
					try
					{
						// Parse failures, including overflow, surface as an ArgumentException that
						// carries the offending text.
						this.SelectableAnswers = int.Parse(s, SerializeOptions.s_SerializeCulture);
					}
					catch
					{
						throw new ArgumentException("QuestionPartChoice.FromXml: Invalid value for SelectableAnswers (" + s + ")");
					}
					oblig[XML_TAG_SELECTABLEANSWERS] = true;
				}
				reader.Read();
			}

			oblig[XML_TAG_ROOT] = true;
			foreach (string tag in oblig.Keys)
			{
				if (!oblig[tag]) throw new Exception("QuestionPartChoice.FromXml: no valid content for " + tag + " found.");
			}

			// _answerParts is rebuilt from the parsed layout elements by exact-type matching and
			// is appended to without clearing; NewFromXml calls this on a fresh instance.
			if (!options.AnswerOnly)
			{
				foreach (LayoutableElement le in _layoutableElements)
				{
					if (le.GetType() == AnswerPartChoice.New().GetType())
					{
						AnswerPartChoice apc = le as AnswerPartChoice;
						apc.QuestionPart = this;
						_answerParts.Add(apc);
					}
				}
			}
		}

		public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);

			base.ToXml(writer, options);

			// SelectableAnswers is omitted from answer-only output, and FromXml accepts its
			// absence, leaving the default of 0.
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
			return new QuestionPartChoice(this);
		}
	}
}
