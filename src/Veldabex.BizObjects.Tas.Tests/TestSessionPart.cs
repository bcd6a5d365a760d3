/*
 * Holds one timed part of a test session: its question list, a current-question pointer, time and
 * pause limits with their dates, and counts that are either stored or computed from the questions.
 * Instances come from New, NewFromXml or Clone, which deep-copies the questions and assigns a
 * fresh Id. Timing getters measure elapsed seconds against DataLayer.DatabaseTime. Count getters
 * return a value stored through their Set methods when it is zero or more, and otherwise count the
 * questions; replacing SessionQuestions resets them to -1. ToXml writes the part as attributes
 * plus optional question children, and FromXml reads that shape back.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Xml.Schema;

using Veldabex.Core;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.Tests
{
    [Serializable]
    public class TestSessionPart : IXmlSerializable, ICloneable
    {
        /// <summary>
        /// Only ToXml reads this flag: when true the question list is written as a
        /// TestSessionQuestions child, otherwise only attributes are written. The copy constructor
        /// does not copy it, so a clone starts with false.
        /// </summary>
        public bool SerializeXMLWithTestSessionQuestions;

        #region Constants

        private const string XML_TAG_ROOT = "TestSessionPart";
        private const string XML_ATT_ID = "id";
        private const string XML_ATT_TIMELIMIT = "timeLimit";
        private const string XML_ATT_STARTDATE = "startDate";
        private const string XML_ATT_ENDDATE = "endDate";
        private const string XML_ATT_HASPAUSE = "hasPause";
        private const string XML_ATT_PAUSETIMELIMIT = "pauseTimeLimit";
        private const string XML_ATT_PAUSESTARTDATE = "pauseStartDate";
        private const string XML_ATT_PAUSEENDDATE = "pausEndDate";
        private const string XML_ATT_PAUSEISSKIPABLE = "pauseIsSkipable";
        private const string XML_TAG_SESSIONQUESTIONS = "TestSessionQuestions";
        private const string XML_ATT_SORTQUESTIONSBYSTATE = "sortQuestionsByState";

        #endregion  

        #region Member Variables

        /// <summary>
        /// Every new instance gets its own Id; FromXml replaces it when an id attribute is present,
        /// and Clone assigns another fresh one.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        private List<TestSessionQuestion> _sessionQuestions = new List<TestSessionQuestion>();
        /// <summary>
        /// This and the three counts below use -1 to mean no stored value, so the matching Get
        /// method counts the questions instead; any value of zero or more set through a Set method
        /// is returned as is, even if the list disagrees.
        /// </summary>
        private int _sessionQuestionsCount = -1;
        /// <summary>
        /// True by default; FromXml sets it only when a non-empty TestSessionQuestions element was
        /// read and content was not excluded, and assigning SessionQuestions sets it to whether the
        /// new list is non-null.
        /// </summary>
        private bool _sessionQuestionsComplete = true;
        private int _currentQuestionIndex = 0;
        /// <summary>
        /// This id and the question below are fallbacks used when the index points past the list;
        /// changing CurrentQuestionIndex clears both.
        /// </summary>
        private Guid _currentQuestionId = Guid.Empty;
        private TestSessionQuestion _currentQuestion = null;
        private int _answeredQuestionsCount = -1;
        private int _correctQuestionsCount = -1;
        private int _incorrectQuestionsCount = -1;
        private double? _timeLimit = null;
        private DateTime? _startDate = null;
        private DateTime? _endDate = null;
        private bool _hasPause = false;
        private double? _pauseTimeLimit = null;
        private DateTime? _pauseStartDate = null;
        private DateTime? _pauseEndDate = null;
        private bool _pauseIsSkipable = true;
        private bool _sortQuestionsByState;

        #endregion

        #region Construction & Clone

        /// <summary>
        /// Private, so instances are made only through New, NewFromXml or Clone.
        /// </summary>
        private TestSessionPart() { }

        /// <summary>
        /// Deep copy: each question is cloned and the current question is resolved from the cloned
        /// list. When the source index lies outside the list, the index resets to 0 and the current
        /// id and question stay empty, e.g. index 3 with two questions becomes 0.
        /// </summary>
        private TestSessionPart(TestSessionPart that)
        {
            _answeredQuestionsCount = that._answeredQuestionsCount;
            _correctQuestionsCount = that._correctQuestionsCount;
            foreach (TestSessionQuestion q in that._sessionQuestions)
                this._sessionQuestions.Add(q.Clone() as TestSessionQuestion);
            _currentQuestionIndex = that._currentQuestionIndex;
            if (_sessionQuestions.Count > _currentQuestionIndex && _currentQuestionIndex >= 0)
            {
                _currentQuestionId = _sessionQuestions[_currentQuestionIndex].Id;
                _currentQuestion = _sessionQuestions[_currentQuestionIndex];
            }
            else
                _currentQuestionIndex = 0;
            _endDate = that._endDate;
            _hasPause = that._hasPause;
            // A copy never shares its Id with the source.
            _id = Guid.NewGuid();
            _incorrectQuestionsCount = that._incorrectQuestionsCount;
            _pauseEndDate = that._pauseEndDate;
            _pauseIsSkipable = that._pauseIsSkipable;
            _pauseStartDate = that._pauseStartDate;
            _pauseTimeLimit = that._pauseTimeLimit;
            _sessionQuestionsComplete = that._sessionQuestionsComplete;
            _sessionQuestionsCount = that._sessionQuestionsCount;
            _startDate = that._startDate;
            _timeLimit = that._timeLimit;
            _sortQuestionsByState = that._sortQuestionsByState;
        }

        public static TestSessionPart New() { return new TestSessionPart(); }
        public static TestSessionPart NewFromXml(XmlReader reader, SerializeOptions options)
        {
            TestSessionPart p = new TestSessionPart();
            p.FromXml(reader, options);
            return p;
        }

        #endregion

        public object Clone() { return new TestSessionPart(this); }

        #region Properties

        public double? TimeLimit
        {
            get { return _timeLimit; }
            set { _timeLimit = value; }
        }

        /// <summary>
        /// Seconds left since StartDate measured against DataLayer.DatabaseTime, floored at 0; null
        /// when there is no limit or no start date. Example: limit 600 and a start 250 s ago gives
        /// 350; a start 700 s ago gives 0.
        /// </summary>
        public double? TimeRemaining
        {
            get
            {
                if (TimeLimit == null)
                    return null;
                if (StartDate == null)
                    return null;
                TimeSpan passedTime = DataLayer.DatabaseTime.Subtract((DateTime)StartDate);
                if (passedTime.TotalSeconds > TimeLimit)
                    return 0.0;
                return TimeLimit - passedTime.TotalSeconds;
            }
        }
        /// <summary>
        /// Same calculation for the pause, from PauseStartDate against PauseTimeLimit.
        /// </summary>
        public double? PauseTimeRemaining
        {
            get
            {
                if (PauseTimeLimit == null)
                    return null;
                if (PauseStartDate == null)
                    return null;
                TimeSpan passedTime = DataLayer.DatabaseTime.Subtract((DateTime)PauseStartDate);
                if (passedTime.TotalSeconds > (double)PauseTimeLimit)
                    return 0.0;
                return (double)PauseTimeLimit - passedTime.TotalSeconds;
            }
        }

        public DateTime? StartDate
        {
            get { return _startDate; }
            set { _startDate = value; }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set { _endDate = value; }
        }

        public DateTime? PauseStartDate
        {
            get { return _pauseStartDate; }
            set { _pauseStartDate = value; }
        }

        public DateTime? PauseEndDate
        {
            get { return _pauseEndDate; }
            set { _pauseEndDate = value; }
        }

        /// <summary>
        /// A non-null list drops all stored counts back to -1 so they are recomputed from it; a
        /// null list leaves the counts as they were but marks the questions incomplete.
        /// </summary>
        public List<TestSessionQuestion> SessionQuestions
        {
            get { return _sessionQuestions; }
            set
            {
                _sessionQuestions = value;
                if (value != null)
                {
                    _sessionQuestionsCount = -1;
                    _answeredQuestionsCount = -1;
                    _correctQuestionsCount = -1;
                    _incorrectQuestionsCount = -1;
                }
                _sessionQuestionsComplete = value != null;
            }
        }

        public bool SessionQuestionsComplete
        {
            get { return _sessionQuestionsComplete; }
            set { _sessionQuestionsComplete = value; }
        }

        /// <summary>
        /// Moving to a different index clears the fallback id and question so they cannot describe
        /// a question other than the one now indexed; setting the same index keeps them.
        /// </summary>
        public int CurrentQuestionIndex
        {
            get { return _currentQuestionIndex; }
            set
            {
                if (_currentQuestionIndex != value)
                {
                    _currentQuestionId = Guid.Empty;
                    _currentQuestion = null;
                }
                _currentQuestionIndex = value;
            }
        }

        /// <summary>
        /// For an index inside the list the id comes from the list; past the end it falls back to
        /// the stored id, then the stored question's id, then Guid.Empty.
        /// </summary>
        public Guid CurrentQuestionId
        {
            get
            {
                if (CurrentQuestionIndex >= SessionQuestions.Count)
                {
                    if (_currentQuestionId != Guid.Empty)
                        return _currentQuestionId;
                    if (_currentQuestion != null)
                        return _currentQuestion.Id;
                    return Guid.Empty;
                }
                return SessionQuestions[CurrentQuestionIndex].Id;
            }
            set { _currentQuestionId = value; }
        }

        /// <summary>
        /// The getter can move the index: past the end of a non-empty list it moves to the last
        /// question, e.g. index 5 with three questions becomes 2, which also clears the fallbacks.
        /// With an empty list it returns the stored question or null. The setter stores a fallback
        /// question and its id without touching the index.
        /// </summary>
        public TestSessionQuestion CurrentQuestion
        {
            get
            {
                if (CurrentQuestionIndex >= SessionQuestions.Count)
                {
                    if (SessionQuestions.Count > 0)
                        CurrentQuestionIndex = SessionQuestions.Count - 1;
                    else
                    {
                        if (_currentQuestion != null)
                            return _currentQuestion;
                        return null;
                    }
                }
                return SessionQuestions[CurrentQuestionIndex];
            }
            set
            {
                _currentQuestion = value;
                if (value != null)
                    _currentQuestionId = value.Id;
            }
        }

        /// <summary>
        /// Unlike CurrentQuestion, a stored fallback question wins over the list here, and the
        /// index is never changed.
        /// </summary>
        public TestSessionQuestion CurrentCompleteQuestion
        {
            get
            {
                if (_currentQuestion != null)
                    return _currentQuestion;
                if (CurrentQuestionIndex < SessionQuestions.Count)
                    return SessionQuestions[CurrentQuestionIndex];
                return null;
            }
        }

        public bool HasPause
        {
            get { return _hasPause; }
            set { _hasPause = value; }
        }

        /// <summary>
        /// Negative values are clamped to 0, e.g. -5 becomes 0; null is kept and means no limit.
        /// </summary>
        public double? PauseTimeLimit
        {
            get { return _pauseTimeLimit; }
            set { 
                if (value != null) 
                    if ((double)value < 0.0) 
                        value = 0.0;
                _pauseTimeLimit = value; 
            }
        }

        public bool PauseIsSkipable
        {
            get { return _pauseIsSkipable; }
            set { _pauseIsSkipable = value; }
        }

        public bool SortQuestionsByState
        {
            get { return _sortQuestionsByState; }
            set { _sortQuestionsByState = value; }
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }
        #endregion

        #region Functions

        /// <summary>
        /// A stored count of zero or more wins over the list length, which lets a caller report a
        /// total while the list holds fewer questions or none.
        /// </summary>
        public int GetSessionQuestionsCount()
        {
            if (_sessionQuestionsCount >= 0)
                return _sessionQuestionsCount;
            return _sessionQuestions.Count;
        }

        public void SetSessionQuestionsCount(int n)
        {
            _sessionQuestionsCount = n;
        }

        public bool IsCurrentQuestionFirst()
        {
            return CurrentQuestionIndex == 0;
        }
        /// <summary>
        /// Goes through GetSessionQuestionsCount, so a stored count decides which index is last,
        /// e.g. a stored 10 makes index 9 last even if fewer questions are loaded.
        /// </summary>
        public bool IsCurrentQuestionLast()
        {
            return CurrentQuestionIndex == GetSessionQuestionsCount() - 1;
        }

        /// <summary>
        /// Linear search by session-question Id; returns null when nothing matches.
        /// </summary>
        public TestSessionQuestion GetSessionQuestion(Guid id)
        {
            foreach (TestSessionQuestion sq in this.SessionQuestions)
                if (sq.Id == id)
                    return sq;
            return null;
        }

        /// <summary>
        /// Maps each TopicId to the number of its questions; topics without questions are absent
        /// from the result.
        /// </summary>
        public Dictionary<Guid, int> GetQuestionCountByTopic()
        {
            Dictionary<Guid, int> result = new Dictionary<Guid, int>();
            foreach (TestSessionQuestion testSessionQuestion in this.SessionQuestions)
            {
                Guid topicId = testSessionQuestion.TopicId;
                if (!result.ContainsKey(topicId))
                    result.Add(topicId, 0);
                result[topicId]++;
            }
            return result;
        }

        /// <summary>
        /// Collects the Question's Id, not the session question's Id, for each question whose flag
        /// is false; a null flag is not treated as incorrect.
        /// </summary>
        public List<Guid> GetIncorrectQuestionIds()
        {
            List<Guid> incorrectQuestionIds = new List<Guid>();
            foreach (TestSessionQuestion testSessionQuestion in this.SessionQuestions)
            {
                if (testSessionQuestion.IsCorrectlyAnswered == false)
                    incorrectQuestionIds.Add(testSessionQuestion.Question.Id);
            }
            return incorrectQuestionIds;
        }

        /// <summary>
        /// Only the first contiguous run of questions with the topic is considered, and at most its
        /// length is removed. Example: topics A,B,B,B,C with topic B and a request for 5 give start
        /// 1, end 3, a run of 3, so 3 random questions from positions 1..3 are removed. A count of
        /// zero or less, or an absent topic, removes nothing.
        /// </summary>
        public void RemoveQuestionsByTopic(Guid topicId, int questionCount)
        {
            if (questionCount <= 0)
                return;

            int indexStart = -1;
            int indexEnd = -1;
            int count = 0;
            foreach (TestSessionQuestion testSessionQuestion in this.SessionQuestions)
            {
                if (indexStart < 0 && testSessionQuestion.TopicId == topicId)
                    indexStart = count;

                // The first question after the run with another topic closes the run at the
                // previous position.
                if (indexStart >= 0 && testSessionQuestion.TopicId != topicId)
                    indexEnd = count - 1;

                if (indexStart >= 0 && indexEnd >= 0)
                    break;

                count++;
            }
            // A run reaching the end of the list ends at the last index, taken from
            // GetSessionQuestionsCount, so a stored count affects this bound.
            if (indexEnd < 0)
                indexEnd = this.GetSessionQuestionsCount() - 1;

            if (indexStart >= 0 && indexEnd >= 0)
            {
                int num = (indexEnd - indexStart) + 1;
                if (questionCount > num)
                    questionCount = num;

                this.RemoveQuestions(indexStart, indexEnd, questionCount);
            }
        }

        /// <summary>
        /// Each pass removes one random position within a shrinking range; the end drops by one
        /// after every removal because later items shift down. Example: range 1..3 first picks
        /// among 1..3, then 1..2, then 1.
        /// </summary>
        private void RemoveQuestions(int indexStart, int indexEnd, int questionCount)
        {
            Random rand = new Random();
            for (int count = 0; count < questionCount; count++)
            {
                int indexRemove = rand.Next(indexStart, indexEnd + 1);
                this.SessionQuestions.RemoveAt(indexRemove);
                indexEnd--;
            }
        }

        /// <summary>
        /// Sums the scoring of correctly answered questions. A correct question scoring 0 whose
        /// RatingThreshold is above 0 is credited its maximum instead, and negative scoring adds
        /// nothing. Every IsCorrectlyAnswered must have a value, since reading Value of a null
        /// nullable throws InvalidOperationException; Evaluate assigns these flags.
        /// </summary>
        public int GetScoring()
        {
            int result = 0;
            foreach (TestSessionQuestion testSessionQuestion in SessionQuestions)
            {
                int scoring = testSessionQuestion.Question.GetScoring();
                if (testSessionQuestion.IsCorrectlyAnswered.Value && scoring == 0 && testSessionQuestion.Question.RatingThreshold > 0)
                    scoring = testSessionQuestion.Question.GetScoringMax();

                if (scoring >= 0)
                {
                    if (testSessionQuestion.IsCorrectlyAnswered.Value)
                        result += scoring;
                }
            }
            return result;
        }

        /// <summary>
        /// Sums each question's maximum regardless of whether or how it was answered.
        /// </summary>
        public int GetScoringMax()
        {
            int result = 0;
            foreach (TestSessionQuestion testSessionQuestion in SessionQuestions)
                result += testSessionQuestion.Question.GetScoringMax();
            return result;
        }

        /// <summary>
        /// Counts questions in the Answered state unless a stored count of zero or more is set.
        /// </summary>
        public int GetAnsweredQuestionCount()
        {
            if (_answeredQuestionsCount >= 0)
                return _answeredQuestionsCount;

            int result = 0;
            foreach (TestSessionQuestion sq in this.SessionQuestions)
                if (sq.State == TestSessionQuestion.QuestionState.Answered)
                    result++;
            return result;
        }

        public void SetAnsweredQuestionCount(int n)
        {
            _answeredQuestionsCount = n;
        }

        /// <summary>
        /// Counts every question whose flag is true, whatever its state, so each flag must be
        /// non-null unless a stored count is set.
        /// </summary>
        public int GetCorrectQuestionCount()
        {
            if (_correctQuestionsCount >= 0)
                return _correctQuestionsCount;

            int result = 0;
            foreach (TestSessionQuestion sq in this.SessionQuestions)
                if (sq.IsCorrectlyAnswered.Value)
                    result++;
            return result;
        }

        public void SetCorrectQuestionCount(int n)
        {
            _correctQuestionsCount = n;
        }

        /// <summary>
        /// Only answered questions are tested, and &amp;&amp; skips reading the flag of unanswered
        /// ones, so their flags may be null here.
        /// </summary>
        public int GetIncorrectQuestionCount()
        {
            if (_incorrectQuestionsCount >= 0)
                return _incorrectQuestionsCount;

            int result = 0;
            foreach (TestSessionQuestion sq in this.SessionQuestions)
                if ((sq.State == TestSessionQuestion.QuestionState.Answered) && (!sq.IsCorrectlyAnswered.Value))
                    result++;
            return result;
        }

        public void SetIncorrectQuestionCount(int n)
        {
            _incorrectQuestionsCount = n;
        }

        /// <summary>
        /// Re-evaluates each question and copies its correctness into IsCorrectlyAnswered, the flag
        /// read by GetScoring, GetIncorrectQuestionIds and the correct and incorrect counts; stored
        /// counts are left untouched.
        /// </summary>
        public void Evaluate()
        {
            foreach (TestSessionQuestion sq in SessionQuestions)
            {
                sq.Question.Evaluate();
                sq.IsCorrectlyAnswered = sq.Question.IsAnsweredCorrectly();
            }
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Reads the shape ToXml writes. The reader must be on a TestSessionPart start element, or
        /// before one with only non-content nodes between, otherwise ArgumentException is thrown.
        /// Values pass through the property setters, so PauseTimeLimit is clamped, and questions
        /// are appended to the existing list.
        /// </summary>
        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            // Records which entries were found; its TestSessionQuestions entry also decides
            // SessionQuestionsComplete below.
            Dictionary<string, bool> keys = new Dictionary<string, bool>();
            keys[XML_TAG_ROOT] = false;

            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new System.ArgumentException("TestElement.FromXml: Couldn't find root tag (TestSessionPart required, read " + reader.Name + ",  NodeType:" + reader.NodeType.ToString());

            string temp = null;
            // Without an id attribute the instance keeps its generated Id.
            temp = reader.GetAttribute(XML_ATT_ID);
            if (temp != null)
            {
                try { this.Id = new Guid(temp); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid GUID (" + temp + ")"); }
                keys[XML_ATT_ID] = true;
            }

            temp = reader.GetAttribute(XML_ATT_TIMELIMIT);
            // A missing or empty attribute resets the limit to null, matching ToXml, which omits
            // it when null.
            if (temp != null && temp != "")
            {
                try { this.TimeLimit = double.Parse(temp, SerializeOptions.s_SerializeCulture); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid time limit value (" + temp + ")"); }
                keys[XML_ATT_TIMELIMIT] = true;
            }
            else this.TimeLimit = null;

            temp = reader.GetAttribute(XML_ATT_PAUSETIMELIMIT);
            if (temp != null && temp != "")
            {
                try { this.PauseTimeLimit = double.Parse(temp, SerializeOptions.s_SerializeCulture); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause time limit value (" + temp + ")"); }
                keys[XML_ATT_PAUSETIMELIMIT] = true;
            }
            else this.PauseTimeLimit = null;

            temp = reader.GetAttribute(XML_ATT_STARTDATE);
            if (temp != null && temp != "")
            {
                // ToXml writes the start date as a file-time number, so that form is tried first,
                // with plain date text accepted as a fallback.
                try { this.StartDate = DateTime.FromFileTime(long.Parse(temp, SerializeOptions.s_SerializeCulture)); }
                catch
                {
                    try { this.StartDate = DateTime.Parse(temp, SerializeOptions.s_SerializeCulture); }
                    catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid start date (" + temp + ")"); }
                }
                keys[XML_ATT_STARTDATE] = true;
            }
            else this.StartDate = null;

            temp = reader.GetAttribute(XML_ATT_ENDDATE);
            if (temp != null && temp != "")
            {
                // The other dates are written as culture-formatted text; an empty value, which
                // ToXml writes for null, reads back as null.
                try { this.EndDate = DateTime.Parse(temp, SerializeOptions.s_SerializeCulture); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid end date (" + temp + ")"); }
                keys[XML_ATT_ENDDATE] = true;
            }
            else this.EndDate = null;

            temp = reader.GetAttribute(XML_ATT_PAUSESTARTDATE);
            if (temp != null && temp != "")
            {
                try { this.PauseStartDate = DateTime.Parse(temp, SerializeOptions.s_SerializeCulture); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause start date (" + temp + ")"); }
                keys[XML_ATT_PAUSESTARTDATE] = true;
            }
            else this.PauseStartDate = null;

            temp = reader.GetAttribute(XML_ATT_PAUSEENDDATE);
            if (temp != null && temp != "")
            {
                try { this.PauseEndDate = DateTime.Parse(temp, SerializeOptions.s_SerializeCulture); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause end date (" + temp + ")"); }
                keys[XML_ATT_PAUSEENDDATE] = true;
            }
            else this.PauseEndDate = null;

            temp = reader.GetAttribute(XML_ATT_HASPAUSE);
            // This flag and the two below keep their current values when absent; bool.Parse
            // accepts the True/False text that bool.ToString writes, ignoring case.
            if (temp != null && temp != "")
            {
                try { this.HasPause = bool.Parse(temp); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid has pause value (" + temp + ")"); }
                keys[XML_ATT_HASPAUSE] = true;
            }
            temp = reader.GetAttribute(XML_ATT_PAUSEISSKIPABLE);
            if (temp != null && temp != "")
            {
                try { this.PauseIsSkipable = bool.Parse(temp); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause skipable value (" + temp + ")"); }
                keys[XML_ATT_PAUSEISSKIPABLE] = true;
            }
            temp = reader.GetAttribute(XML_ATT_SORTQUESTIONSBYSTATE);
            if (temp != null && temp != "")
            {
                try { this.SortQuestionsByState = bool.Parse(temp); }
                catch { throw new System.ArgumentException("TestSessionPart.FromXml: Invalid SortQuestionsByState value (" + temp + ")"); }
            }

            // Scans forward until the root's end tag, stepping over other nodes one Read at a
            // time.
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement)
            {
                // An empty TestSessionQuestions element is skipped here, so it is not recorded and
                // the questions are not treated as complete.
                if (reader.Name == XML_TAG_SESSIONQUESTIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    while (!(reader.Name == XML_TAG_SESSIONQUESTIONS && reader.NodeType == XmlNodeType.EndElement))
                    {
                        // With WithoutQuestions set the child nodes are still walked but not
                        // parsed, and nothing is added to the list.
                        if (!options.WithoutQuestions)
                        {
                            TestSessionQuestion o = TestSessionQuestion.NewFromXml(reader, options);
                            // Each question records its position in this part as it is loaded,
                            // e.g. the third one read gets 2 when the list started empty.
                            o.IndexWithinPart = this.SessionQuestions.Count;
                            this.SessionQuestions.Add(o);
                        }
                        reader.Read();
                    }
                    keys[XML_TAG_SESSIONQUESTIONS] = true;
                }
                reader.Read();
            }

            // Complete only when a non-empty questions element was read and the options do not
            // exclude content.
            this.SessionQuestionsComplete = keys.ContainsKey(XML_TAG_SESSIONQUESTIONS) && !options.WithoutContent;

            keys[XML_TAG_ROOT] = true;
            foreach (string key in keys.Keys)
                if (!keys[key])
                    throw new Exception("TestElement.FromXml: no valid content for " + key + " found.");
        }


        /// <summary>
        /// Writes one TestSessionPart element with attributes and, when
        /// SerializeXMLWithTestSessionQuestions is set, a TestSessionQuestions child holding each
        /// question's own XML.
        /// </summary>
        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_ID, this.Id.ToString());
            if (TimeLimit != null)
            {
                writer.WriteAttributeString(XML_ATT_TIMELIMIT, ((double)TimeLimit).ToString(SerializeOptions.s_SerializeCulture));
            }
            // Null dates are written as empty strings, which FromXml turns back into null; only
            // the start date uses ToFileTime.
            writer.WriteAttributeString(XML_ATT_STARTDATE, this.StartDate != null ? this.StartDate.Value.ToFileTime().ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_ENDDATE, this.EndDate != null ? this.EndDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_PAUSESTARTDATE, this.PauseStartDate != null ? this.PauseStartDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_PAUSEENDDATE, this.PauseEndDate != null ? this.PauseEndDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_HASPAUSE, this.HasPause.ToString());
            if (PauseTimeLimit != null)
            {
                writer.WriteAttributeString(XML_ATT_PAUSETIMELIMIT, ((double)PauseTimeLimit).ToString(SerializeOptions.s_SerializeCulture));
            }
            writer.WriteAttributeString(XML_ATT_PAUSEISSKIPABLE, PauseIsSkipable.ToString());
            writer.WriteAttributeString(XML_ATT_SORTQUESTIONSBYSTATE, SortQuestionsByState.ToString());
            if (this.SerializeXMLWithTestSessionQuestions)
            {
                // With no questions WriteEndElement self-closes this element, and FromXml then
                // skips it as empty.
                writer.WriteStartElement(XML_TAG_SESSIONQUESTIONS);
                foreach (TestSessionQuestion f in this.SessionQuestions)
                    f.ToXml(writer, options);
                writer.WriteEndElement();
            }
            // WriteFullEndElement writes an explicit closing TestSessionPart tag even without
            // children; FromXml's loop stops only on an EndElement node for the root, which a
            // self-closed tag does not produce.
            writer.WriteFullEndElement();
        }

        #endregion
    }
}
