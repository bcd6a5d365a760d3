using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.Specialized;
using Veldabex.BizObjects.Tas.Questions;
using System.Globalization;

namespace Veldabex.BizObjects.Tas.Tests
{
	/// <summary>
	/// Informations about a question in a Test.
	/// </summary>
	[Serializable]
	public class TestSessionQuestion : IXmlSerializable, ICloneable
	{
		#region QuestionState

		/// <summary>
		/// usual question states on the client side.
		/// </summary>
		[Serializable]
		public enum QuestionState
		{
			/// <summary>
			/// The question wasn't displayed so far.
			/// </summary>
			NotSeen = 0,

			/// <summary>
			/// The question was displayed.
			/// </summary>
			Seen = 1,

			/// <summary>
			/// The question was answered.
			/// </summary>
			Answered = 2,
		}
		#endregion

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionQuestion));

		private Question _question;

		/// <summary>
		/// creates an empty question - primarily used for serialization
		/// accessing an empty question will usually throw an exception. Don't
		/// call it except from the deserializer.
		/// </summary>
		private TestSessionQuestion()
		{
		}

		/// <summary>
		/// Creates an object pointing to the given question.
		/// </summary>
		/// <param name="q">the question that this info object will refer to</param>
		/// <returns>the new object</returns>
		public static TestSessionQuestion New(Question q)
		{
			TestSessionQuestion result = new TestSessionQuestion();
			result.Question = q;
			return result;
		}

		/// <summary>
		/// Shallow copy: the clone refers to the same Question object as the source. TestPartId is
		/// not copied, so the clone starts with null.
		/// </summary>
		private TestSessionQuestion(TestSessionQuestion that)
		{
			this._attempts = that._attempts;
			this._indexWithinPart = that._indexWithinPart;
			this._unsortedQuestionIndexWithinPart = that._unsortedQuestionIndexWithinPart;
			this._isCorrectlyAnswered = that._isCorrectlyAnswered;
			this._marked = that._marked;
			this._notes = that._notes;
			this._question = that._question;
			this._score = that._score;
			this._state = that._state;
			this._subjectGroupId = that._subjectGroupId;
			this._topicId = that._topicId;
		}

		/// <summary>
		/// Creates a new TestSessionQuestion from an Xml input stream
		/// </summary>
		/// <param name="reader">The Xml input stream (positioned at the start of the element).</param>
		/// <param name="options">options that caller may use during deserialization</param>
		public static TestSessionQuestion NewFromXml(XmlReader reader, SerializeOptions options) {
			TestSessionQuestion newTargetReference = new TestSessionQuestion();
			newTargetReference.FromXml(reader, options);
			return newTargetReference;
		}

		/// <summary>
		/// Clones this session question -after part permutation an assignment of questions to parts *must* be performed
		/// on cloned objects, so that in a test session having been started, the master information won't 
		/// be changed, i.e. the master information is only used for creating sessions - which use the 
		/// permuted questions, but don't change the master information.
		/// </summary>
		/// <returns>A clone of this object.</returns>
		public object Clone()
		{
			return new TestSessionQuestion(this);
		}

		/// <summary>
		/// Unique ID of the question object
		/// </summary>
		/// <remarks>read-only</remarks>
		public Guid Id
		{
			// Guid.Empty only while no question is set. That happens only on an instance made by
			// the private constructor before FromXml assigns one.
			get
			{
				if (Question != null) {
					return Question.Id;
				}
				return Guid.Empty;
			}
		}

		/// <summary>
		/// a question for the test session
		/// </summary>
		public Question Question
		{
			get
			{
				return _question;
			}
			// Rejects null, so an instance made with New always has a question.
			set
			{
				if (value != null)
				{
					_question = value;
				}
				else
				{
					throw new System.ArgumentNullException("Question value musn't be null");
				}
			}
		}

		private string _notes = string.Empty;	// private notes set by the student

		/// <summary>
		/// private notes for the question - e.g. questions, observations, seen again etc.
		/// </summary>
		public string Notes
		{
			get							{ return _notes; }
			set							{ _notes = value; }
		}

		/// <summary>
		/// current state of the question - i.e. is it seen, answered etc. ?
		/// </summary>
		private QuestionState _state;
		public QuestionState State
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		/// <summary>
		/// Starts as false. Only an explicit null (for example, an empty XML attribute) makes the
		/// getter ask the question each time.
		/// </summary>
		private bool? _isCorrectlyAnswered = false;

		/// <summary>
		/// is the question answered correctly ??? (from student's point of view). 
		/// if a non-null value is set, that value is retrieved with later requests.
		/// </summary>
		public bool? IsCorrectlyAnswered
		{ 
			get
			{
				if (!_isCorrectlyAnswered.HasValue) {
					return this.Question.IsAnsweredCorrectly();
				}

				return _isCorrectlyAnswered;
			}
			set
			{
				_isCorrectlyAnswered = value;
			}
		}

		private Int32? _score;

		/// <summary>
		/// Score for the question. If no score has been explicitly set, the score is taken from the question
		/// or determined from other relevant values (e.g. used if question has scoring 0, but the value 
		/// is set on the test level).
		/// If a value is set on this level, it is retrieved with later accesses.
		/// </summary>
		public Int32? Score
		{
			// With no stored score: a correct answer with scoring 0 and a rating threshold above 0
			// gets the maximum, and an incorrect answer drops positive scoring to 0. Example:
			// scoring 0, threshold 1, max 5, correct gives 5; scoring 3, incorrect gives 0.
			// Negative scoring is returned unchanged.
			get
			{
				if (!_score.HasValue) {
					int pointsResult = this.Question.GetScoring();
					if (IsCorrectlyAnswered.Value && pointsResult == 0 && Question.RatingThreshold > 0)
					{
						pointsResult = Question.GetScoringMax();
					}
					if (!IsCorrectlyAnswered.Value && pointsResult > 0)
					{
						pointsResult = 0;
					}
					return pointsResult;
				}

				return _score;
			}
			set
			{
				_score = value;
			}
		}

		private Guid _topicId = Guid.Empty;
		/// <summary>
		/// The ID of the question's topic assignment. This may be redundant 
		/// with the question itself, but is useful for balanced distribution of topics
		/// w/o accessing attributes from the question.
		/// </summary>
		public Guid TopicId
		{
			get
			{
				return _topicId;
			}
			set
			{
				_topicId = value;
			}
		}

		private Guid? _testPartId;
		/// <summary>
		/// The ID of the question's part . This information is not serialized, because it is 
		/// set in the permutation algorithm, and may change for a single question object
		/// whilst the session is running ... 
		/// </summary>
		public Guid? TestPartId
		{
			get
			{
				return _testPartId;
			}
			set
			{
				_testPartId = value;
			}
		}

		private Guid _subjectGroupId = Guid.Empty;
		/// <summary>
		/// The ID of the question's subject group assignment. This may be redundant 
		/// with the question itself, but is useful for balanced distribution of subject groups
		/// w/o accessing attributes from the question.
		/// </summary>
		public Guid SubjectGroupId
		{
			get
			{
				return _subjectGroupId;
			}
			set
			{
				_subjectGroupId = value;
			}
		}

		private int? _attempts;
		/// <summary>
		/// the number of remaining attempts - the attempts during execution of the question may decrement this value
		/// in specially configured tests.
		/// </summary>
		public int? Attempts
		{
			get
			{
				return _attempts;
			}
			// Negative values are stored as 0, so the count never goes below zero.
			set
			{
				if (value.HasValue && (value.Value < 0))
				{
					value = 0;
				}
				_attempts = value;
			}
		}

		private bool _marked;

		/// <summary>
		/// question marked flag - the student can mark a question to make it easily accessible during
		/// test execution.
		/// </summary>
		public bool Marked
		{
			get
			{
				return _marked;
			}
			set
			{
				_marked = value;
			}
		}

		private int? _indexWithinPart;

		/// <summary>
		/// Log question access order within test part
		/// </summary>
		public Int32? IndexWithinPart
		{
			get
			{
				return _indexWithinPart;
			}
			set
			{
				_indexWithinPart = value;
			}
		}

		private int? _unsortedQuestionIndexWithinPart;

		/// <summary>
		/// Log question access order within test part in unsorted test part lists
		/// </summary>
		public Int32? UnsortedQuestionIndexWithinPart
		{
			get
			{
				return _unsortedQuestionIndexWithinPart;
			}
			set
			{
				_unsortedQuestionIndexWithinPart = value;
			}
		}

		/// <summary>
		/// Evaluate the question, update the IsCorrectlyAnswered member according to the 
		/// contained QuestionPart's.
		/// </summary>
		public void Evaluate()
		{
			if (this.Question != null)
			{
				this.Question.Evaluate();
				this.IsCorrectlyAnswered = Question.IsAnsweredCorrectly();
			}
		}

		/// <summary>
		/// set the answer for the current question
		/// </summary>
		/// <param name="values">the POST values from a form page or such</param>
		/// <param name="cultureInfo">use to format  numbers</param>
		public void SetAnswer(NameValueCollection values, CultureInfo cultureInfo, LanguagePrefs languagePrefs)
		{
            // Each call uses up one attempt, down to 0; null leaves attempts untouched.
            if (Attempts != null)
            {
                if (Attempts > 0)
                {
                    Attempts -= 1;
                }
                else
                {
                    Attempts = 0;
                }
            }

			// The state is set before the answer is stored, so it is Answered even when the answer
			// is not stored.
			if (State != QuestionState.Answered)
				State = QuestionState.Answered;
			Question.SetAnswer(values, cultureInfo, languagePrefs);
			// When no part in the question tree holds an answer, this logs the posted keys and
			// values and the element ids to help trace the lost input.
			if (!ContainsAnswer(Question))
			{
				string logMessage = string.Format("Question answer was not stored for TSQuestionId={0} - Request entries: ", this.Id);
				foreach (String key in values.AllKeys) logMessage += String.Format(" Key='{0}',Value='{1}' ,",key,values[key]);
				foreach (Veldabex.BizObjects.Tas.Questions.QuestionElement questionElement in Question.QuestionElements)
				{
					if (questionElement is Veldabex.BizObjects.Tas.Questions.QuestionPart)
					{
						logMessage += String.Format(" QuestionPartID='{0}' ,", questionElement.Id);
					}
					else if (questionElement is Veldabex.BizObjects.Tas.Questions.Question)
					{
						logMessage += String.Format(" SubQuestionID='{0}' ,", questionElement.Id);
					}
				}
				log.Info(logMessage);
			}
		}

		/// <summary>
		/// Recurses into sub-questions. Returns true at the first QuestionPart that holds any
		/// answer; a question with no elements gives false.
		/// </summary>
		private bool ContainsAnswer(Question q)
		{
			foreach (var questionElement in q.QuestionElements)
			{
				if (questionElement is QuestionPart )
				{

					if (((QuestionPart)questionElement).Answers.Count >0)
					{
						return true;
					}
				}
				else if (questionElement is Question )
				{
					if (ContainsAnswer((Question)questionElement) )
					{
						return true;
					}
				}
			}
			return false;
		}


		#region xmlserialization

		private const string XML_TAG_ROOT					= "TestSessionQuestion";				// The root tag of the test part
		private const string XML_ATT_NOTES					= "notes";								// the private notes
		private const string XML_ATT_STATE					= "state";								// Attribute for the state
		private const string XML_ATT_ISCORRECTLYANSWERED	= "isCorrectlyAnswered";				// IsCorrectlyAnswered attribute
		private const string XML_ATT_POINTS					= "points";								// points attribute
		private const string XML_ATT_TOPICID				= "topicId";							// topic ID attribute
		private const string XML_ATT_SUBJECTGROUPID			= "subjectGroupId";						// subject group ID attribute
		private const string XML_ATT_ATTEMPTS				= "attempts";							// the remaining number of attempts
		private const string XML_ATT_MARKED					= "marked";								// marked flag attribute
		private const string XML_TAG_QUESTION				= "SessionQuestion";						// question tag name


		/// <summary>
		/// Initialize the user variant data from Xml data.
		/// </summary>
		/// <param name="reader">The Xml input stream (positioned at the start of the element).</param>
		/// <param name="options">options that caller may use during deserialization</param>
		public void FromXml(XmlReader reader, SerializeOptions options) {
			Dictionary<string, bool> contents = new Dictionary<string, bool>();
			contents[XML_TAG_ROOT]						= false;

			// Root tag
			reader.MoveToContent();
			if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
			{
				throw new System.ArgumentException("TestSessionQuestion.FromXml: Couldn't find root tag (TestSessionQuestion required, read " + reader.Name + ",  NodeType:" + reader.NodeType.ToString()); 
			}
		
			// The attributes .
			string attribute	= reader.GetAttribute(XML_ATT_ATTEMPTS);
			if (attribute != null) {
				try {
					if (attribute == "") {
						Attempts = null;
					} else {
						// Parsed as Int16, so values outside that range are rejected as invalid.
						// An empty value stands for null, which is how ToXml writes a null count.
						Attempts	= Int16.Parse(attribute, SerializeOptions.s_SerializeCulture);
					}
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid attempts value (no int?): (" + attribute + ")");
				}
				contents[XML_ATT_ATTEMPTS] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_POINTS);
			if (attribute != null) {
				try {
					if (attribute == "") {
						Score = null;
					} else {
						Score = Int32.Parse(attribute, SerializeOptions.s_SerializeCulture);
					}
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid points value (no int?): (" + attribute + ")");
				}
				contents[XML_ATT_POINTS] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_ISCORRECTLYANSWERED);
			if (attribute != null) {
				try {
					if (attribute == "") {
						IsCorrectlyAnswered = null;
					} else {
						// An empty value means null, which makes the getter delegate to the
						// question.
						IsCorrectlyAnswered	= Boolean.Parse(attribute);				// Use standard parsing
					}
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid is correctly answered value (no bool): (" + attribute + ")");
				}
				contents[XML_ATT_ISCORRECTLYANSWERED] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_MARKED);
			if (attribute != null) {
				try {
					Marked	= Boolean.Parse(attribute);								// Use standard parsing
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid marked value (no bool): (" + attribute + ")");
				}
				contents[XML_ATT_MARKED] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_NOTES);
			if(attribute != null) {
				this.Notes	= attribute;
				contents[XML_ATT_NOTES] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_STATE);
			if (attribute != null) {
				try {
					// Casting an int to an enum does not check its range, so an unknown number
					// becomes an undefined QuestionState.
					State	= (QuestionState) Int32.Parse(attribute, SerializeOptions.s_SerializeCulture);
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid question state value: (" + attribute + ")");
				}
				contents[XML_ATT_STATE] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_SUBJECTGROUPID);
			if (attribute != null) {
				try {
					SubjectGroupId	= new Guid(attribute);
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid subject group id (no GUID) (" + attribute + ")");
				}
				contents[XML_ATT_SUBJECTGROUPID] = true;
			}

			attribute	= reader.GetAttribute(XML_ATT_TOPICID);
			if (attribute != null) {
				try {
					TopicId	= new Guid(attribute);
				} catch {
					throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid topic id (no GUID) (" + attribute + ")");
				}
				contents[XML_ATT_TOPICID] = true;
			}

			// The sub elements and children.
			while (! (reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement)) {
				// Matches ToXml: the question is wrapped in a SessionQuestion element. The Read
				// steps into that element to the inner node Question.NewFromXml expects.
				if (reader.Name == XML_TAG_QUESTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {									// Question
					reader.Read();
					try {
						Question	= Question.NewFromXml(reader, options);			
					} catch {
						throw new System.ArgumentException("TestSessionQuestion.FromXml: Invalid question value ");			
					}
					contents[XML_TAG_QUESTION] = true;
					reader.Read();
				}
				reader.Read();
			}
			contents[XML_TAG_ROOT] = true;
			
			foreach (string key in contents.Keys) {
				if (! contents[key]) {
					throw new Exception("TestPart.FromXml: no valid content for " + key + " found.");
				}
			}
		}

		/// <summary>
		/// Store the attributes of the object into an xml writer stream.
		/// </summary>
		/// <param name="writer">The Xml output stream (the start of the element is written).</param>
		/// <param name="options">options that caller may use during serialization</param>
		public void ToXml(XmlWriter writer, SerializeOptions options) {
			writer.WriteStartElement(XML_TAG_ROOT);									// Root tag

			// Write attributes
			writer.WriteAttributeString(XML_ATT_ATTEMPTS, this.Attempts.ToString());
			// Writes only an explicitly set score, never the derived one, so a derived score is
			// computed again after reading.
			writer.WriteAttributeString(XML_ATT_POINTS, this._score.HasValue ? this._score.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
			// Writes the getter's value, so a null stored flag is saved as the question's own
			// result at that moment.
			writer.WriteAttributeString(XML_ATT_ISCORRECTLYANSWERED, this.IsCorrectlyAnswered.ToString());
			writer.WriteAttributeString(XML_ATT_MARKED, this.Marked.ToString());
			writer.WriteAttributeString(XML_ATT_NOTES, this.Notes);
			writer.WriteAttributeString(XML_ATT_STATE, ((int)this.State).ToString(SerializeOptions.s_SerializeCulture) );
			writer.WriteAttributeString(XML_ATT_SUBJECTGROUPID, SubjectGroupId.ToString());
			writer.WriteAttributeString(XML_ATT_TOPICID, TopicId.ToString());
			
			// The question....
			writer.WriteStartElement(XML_TAG_QUESTION);
			// Requires Question to be set; an instance without one cannot be written.
			Question.ToXml(writer, options);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
		#endregion
	}
}
