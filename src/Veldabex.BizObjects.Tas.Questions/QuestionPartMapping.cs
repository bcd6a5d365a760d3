/*
 * Models a matching question part. Its AnswerPartMapping elements are split by their Target flag
 * into Sources and Targets, both kept in step with the inherited _layoutableElements list. Parts
 * enter through AddAnswerPart, through FromXml rebuilding both lists from parsed elements, or
 * through the copy constructor behind Clone. The copy constructor also rewrites each answer
 * specification's SourceId and TargetId to point at the copied parts. SetAnswer parses posted
 * source–target pairs into AnswerMapping entries that AnswerMadeByUser later searches, and
 * ShuffleAnswerParts permutes only the sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
	/// <summary>
	/// A part of the question, for matching questions
	/// </summary>
	[Serializable]
	public class QuestionPartMapping : QuestionPart, ICloneable
	{
		// Tags for XML serialization
		private const string XML_TAG_ROOT = "QuestionPartMapping";
		private const string XML_TAG_ANSWERSPECIFICATIONS = "AnswerSpecifications";
		private const string XML_TAG_ANSWERS = "Answers";
		// End of tags for XML serialization        

		/// <summary>
		/// The elements that represent sources
		/// </summary>
		public List<AnswerPartMapping> Sources
		{
			get { return _sources; }
		}

		/// <summary>
		/// The elements that represent targets
		/// </summary>
		public List<AnswerPartMapping> Targets
		{
			get { return _targets; }
		}

		private List<AnswerPartMapping> _sources = new List<AnswerPartMapping>();
		private List<AnswerPartMapping> _targets = new List<AnswerPartMapping>();

		private QuestionPartMapping()
		{
		}

		protected QuestionPartMapping(QuestionPartMapping that)
		  : base(that)
		{
			// Pairs each original part Id with the copy at the same index, which relies on the
			// base copy keeping element order.
			Dictionary<Guid, Guid> mapping = new Dictionary<Guid, Guid>();
			for (int i = 0; i < that.LayoutableElements.Count; i++)
			{
				if (that.LayoutableElements[i] is AnswerPartMapping)
				{
					mapping[that.LayoutableElements[i].Id] = this.LayoutableElements[i].Id;
					if ((this.LayoutableElements[i] as AnswerPartMapping).Target)
					{
						this._targets.Add(this.LayoutableElements[i] as AnswerPartMapping);
					}
					else
					{
						this._sources.Add(this.LayoutableElements[i] as AnswerPartMapping);
					}
					(this.LayoutableElements[i] as AnswerPartMapping).QuestionPart = this;
				}
			}

            // Every specification must be an AnswerMappingSpecification whose source and target
            // ids belong to copied parts; otherwise the cast or the dictionary indexer throws.
            foreach (var aspec in AnswerSpecifications)
            {
                AnswerMapping answerMapping = ((AnswerMappingSpecification)aspec).Answer as AnswerMapping;

                answerMapping.SourceId = mapping[answerMapping.SourceId];
                answerMapping.TargetId = mapping[answerMapping.TargetId];
            }
        }

		public static QuestionPartMapping New()
		{
			return new QuestionPartMapping();
		}

		public static QuestionPartMapping NewFromXml(XmlReader reader, SerializeOptions options)
		{
			QuestionPartMapping qpm = new QuestionPartMapping();
			qpm.FromXml(reader, options);
			return qpm;
		}

		/// <summary>
		/// Add an answer part to the question, keep in mind that all layout
		/// parameters should be set before calling this method.
		/// </summary>
		/// <param name="apm">The answer part to add to this questionpart</param>
		public void AddAnswerPart(AnswerPartMapping apm)
		{
			_layoutableElements.Add(apm);
			if (apm.Target)
			{
				_targets.Add(apm);
			}
			else
			{
				_sources.Add(apm);
			}

			apm.QuestionPart = this;
		}

		/// <summary>
		/// Shuffles the answer parts order. Stores their separate layouts in case they have them.
		/// </summary>
		public void ShuffleAnswerParts(int seed)
		{
			// Only sources move; targets keep their places and layouts. A zero seed leaves
			// everything unchanged.
			if (seed == 0)return;

			//Mapping between the new position of the source and it's old position
			Dictionary<int, int> new_to_old_mapping = new Dictionary<int, int>();
			int k = 0;

			// Records where each source sits in _layoutableElements; for example, [s1, t1, s2]
			// gives 0→0 and 1→2.
			for (int j = 0; j < LayoutableElements.Count; j++)
			{
				if (LayoutableElements[j].GetType() == typeof(AnswerPartMapping)
					&& !(LayoutableElements[j] as AnswerPartMapping).Target)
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
			for (int i = 0; i < Sources.Count; i++)
			{
				layouts[i] = Sources[i].Layout;
				top[i] = Sources[i].LayoutAbsoluteTop;
				left[i] = Sources[i].LayoutAbsoluteLeft;
				bottom[i] = Sources[i].LayoutAbsoluteBottom;
				right[i] = Sources[i].LayoutAbsoluteRight;
			}

			try
			{
				// Mixes in the first four bytes of CreationId; any exception, for instance from a
				// null Question, leaves the seed as passed.
				seed = (seed * BitConverter.ToInt32(Question.CreationId.ToByteArray(), 0)) % Int32.MaxValue;
			}
			catch { }

			Random rand = new Random(seed);

			{
				Dictionary<int, bool> used = new Dictionary<int, bool>();

				for (int i = 0; i < Sources.Count; i++)
				{
					int index = -1;
					while (index < 0)
					{
						// Draws until an unused index appears, which yields a permutation of
						// 0..Sources.Count-1.
						index = rand.Next() % Sources.Count;
						if (used.ContainsKey(index))
						{
							index = -1;
						}
					}

					// Source i takes the saved layout of index, while source slot i of
					// _layoutableElements receives Sources[index]; the Sources list itself keeps
					// its order.
					Sources[i].Layout = layouts[index];
					Sources[i].LayoutAbsoluteTop = top[index];
					Sources[i].LayoutAbsoluteLeft = left[index];
					Sources[i].LayoutAbsoluteBottom = bottom[index];
					Sources[i].LayoutAbsoluteRight = right[index];
					this._layoutableElements[new_to_old_mapping[i]] = Sources[index];
					used[index] = true;
				}
			}
		}

		/// <summary>
		/// Parse user input to add a new AnswerMapping
		/// </summary>
		public void SetAnswer(NameValueCollection values, CultureInfo cultureInfo)
		{
			// Reads the field '<Id>_answer'; when that field is absent, the previous answers are
			// kept.
			string answers = values.Get(Id.ToString() + "_answer");
			if (answers != null)
			{
				Answers.RemoveRange(0, Answers.Count);
				string[] answers_arr = answers.Split(',');
				foreach (string a in answers_arr)
				{
					if (a.Length > 1)
					{
						// Each comma-separated pair is split on ':', and from each side the second
						// '_'-separated segment is kept. Two trailing characters are then cut from
						// the left segment and one from the right before parsing each as a Guid. A
						// pair lacking ':' or '_', or holding an invalid Guid, throws.
						string[] ids = a.Split(':');
						ids[0] = ids[0].Split('_')[1];
						ids[1] = ids[1].Split('_')[1];
						Guid id1 = new Guid(ids[0].Substring(0, ids[0].Length - 2));
						Guid id2 = new Guid(ids[1].Substring(0, ids[1].Length - 1));

						AnswerMapping am = AnswerMapping.New(id1, id2);
						Answers.Add(am);
					}
				}
			}
		}

		public bool AnswerMadeByUser(AnswerMapping answer)
		{
			// Linear search in which a pair counts only when both SourceId and TargetId match.
			// Every item in Answers must be an AnswerMapping, or the foreach cast throws.
			foreach (AnswerMapping answerMade in this.Answers)
			{
				if (answerMade.SourceId == answer.SourceId && answerMade.TargetId == answer.TargetId) return true;
			}
			return false;
		}

		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			Dictionary<string, bool> oblig = new Dictionary<string, bool>();
			oblig[XML_TAG_ROOT] = false;

			reader.MoveToContent();
			if ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.Element)) throw new ArgumentException("QuestionPartMapping.FromXml: Couldn't find root tag (QuestionPartMapping)");
			reader.Read();

			// No loop to the closing tag follows here, so the reader is left wherever base.FromXml
			// stops.
			base.FromXml(reader, options);

			oblig[XML_TAG_ROOT] = true;
			foreach (string tag in oblig.Keys)
			{
				if (!oblig[tag]) throw new Exception("QuestionPartChoice.FromXml: no valid content for " + tag + " found.");
			}

			// Rebuilds Sources and Targets even in answer-only mode, appending without clearing;
			// NewFromXml calls this on a fresh instance.
			foreach (LayoutableElement le in _layoutableElements)
			{
				if (le.GetType() == AnswerPartMapping.New().GetType())
				{
					AnswerPartMapping apm = le as AnswerPartMapping;
					if (apm.Target)
					{
						_targets.Add(apm);
					}
					else
					{
						_sources.Add(apm);
					}
					apm.QuestionPart = this;
				}
			}
		}

		public override void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);

			base.ToXml(writer, options);

			// Only the base content is written inside the root element.
			writer.WriteEndElement();
		}

		public override object Clone()
		{
			return new QuestionPartMapping(this);
		}
	}
}
