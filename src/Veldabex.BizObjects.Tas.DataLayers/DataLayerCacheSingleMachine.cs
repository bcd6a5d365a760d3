/*
 * Keeps categories, questions, tests and test sessions in static dictionaries shared by the whole
 * process, so repeated loads on one machine can be served from memory. Get methods return a cached
 * object only when the options it was stored with fit the request; otherwise they return null so
 * the caller loads from its source. Update methods add entries, Remove methods drop current
 * entries, and ResetCache empties current entries and sessions. Each group of dictionaries is
 * guarded by locking one dictionary in it. An exception inside a lock is logged and treated as a
 * miss or a no-op.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;

using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// All fields are static, so any instance of this class reads and changes the same contents.
    /// </summary>
    public class DataLayerCacheSingleMachine : DataLayerCache
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (DataLayerCacheSingleMachine));

        /// <summary>
        /// Categories by id, guarded by locking this dictionary.
        /// </summary>
        private static Dictionary<Guid, QuestionCategory> _cachedCategories = new Dictionary<Guid, QuestionCategory>();
        /// <summary>
        /// Current version of each question by id. This dictionary is also the lock for the current
        /// options map and both question version maps, so all four change under one lock.
        /// </summary>
        private static Dictionary<Guid, Question> _cachedCurrentQuestions = new Dictionary<Guid, Question>();
        /// <summary>
        /// The options each current question was stored with. It is written and removed together
        /// with _cachedCurrentQuestions, so a key here has a matching question there.
        /// </summary>
        private static Dictionary<Guid, SerializeOptions> _cachedCurrentQuestionOptions =
            new Dictionary<Guid, SerializeOptions>();

        /// <summary>
        /// Non-current question versions by question id, then by version number. Only
        /// UpdateQuestion with currentVersion false fills it.
        /// </summary>
        private static Dictionary<Guid, Dictionary<int, Question>> _cachedQuestionVersions =
            new Dictionary<Guid, Dictionary<int, Question>>();
        /// <summary>
        /// Options for each entry in _cachedQuestionVersions, with the same two-level keys.
        /// </summary>
        private static Dictionary<Guid, Dictionary<int, SerializeOptions>> _cachedQuestionVersionOptions =
            new Dictionary<Guid, Dictionary<int, SerializeOptions>>();

        /// <summary>
        /// Protected so subclasses can reach it. It is also the lock for the test options map and
        /// both test version maps.
        /// </summary>
        protected static Dictionary<Guid, Test> _cachedCurrentTests = new Dictionary<Guid, Test>();
        protected static Dictionary<Guid, SerializeOptions> _cachedCurrentTestOptions =
            new Dictionary<Guid, SerializeOptions>();

        /// <summary>
        /// Non-current test versions by test id, then by version number, guarded by the
        /// _cachedCurrentTests lock.
        /// </summary>
        private static Dictionary<Guid, Dictionary<int, Test>> _cachedTestVersions =
            new Dictionary<Guid, Dictionary<int, Test>>();
        private static Dictionary<Guid, Dictionary<int, SerializeOptions>> _cachedTestVersionOptions =
            new Dictionary<Guid, Dictionary<int, SerializeOptions>>();

        /// <summary>
        /// Maps a user id to the single session id cached for that user. UpdateTestSession uses it
        /// to evict a user's previous session.
        /// </summary>
        private static Dictionary<int, Guid> _userTestSession = new Dictionary<int, Guid>();
        /// <summary>
        /// Sessions by id. This dictionary is the lock for the user map and the session options map
        /// too.
        /// </summary>
        private static Dictionary<Guid, TestSession> _cachedTestSessions = new Dictionary<Guid, TestSession>();
        private static Dictionary<Guid, SerializeOptions> _cachedTestSessionOptions =
            new Dictionary<Guid, SerializeOptions>();

        /// <summary>
        /// Empties categories, current questions and tests with their options, and all three
        /// session maps, each under its own lock. The per-version question and test maps keep their
        /// entries.
        /// </summary>
        public override void ResetCache()
        {
            if (_cachedCategories != null)
                lock (_cachedCategories)
                    _cachedCategories.Clear();
            if (_cachedCurrentQuestions != null)
                lock (_cachedCurrentQuestions)
                {
                    _cachedCurrentQuestions.Clear();
                    // Cleared in the same lock as the questions so no reader sees options without
                    // a question.
                    _cachedCurrentQuestionOptions.Clear();
                }
            if (_cachedCurrentTests != null)
                lock (_cachedCurrentTests)
                {
                    _cachedCurrentTests.Clear();
                    _cachedCurrentTestOptions.Clear();
                }
            if (_cachedTestSessions != null)
                lock (_cachedTestSessions)
                {
                    // The user map is cleared with the sessions so it never points at a session id
                    // that is gone.
                    _userTestSession.Clear();
                    _cachedTestSessions.Clear();
                    _cachedTestSessionOptions.Clear();
                }
        }

        /// <summary>
        /// Returns the cached category, or null on a miss or an error. Categories carry no options,
        /// so any hit is returned as is.
        /// </summary>
        public override QuestionCategory GetSingleCategory(Guid categoryId)
        {
            if (_cachedCategories != null)
                lock (_cachedCategories)
                    try
                    {
                        if (_cachedCategories != null && _cachedCategories.ContainsKey(categoryId))
                        {
                            return _cachedCategories[categoryId];
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("GetSingleCategory failed! categoryId={0}", categoryId), e);
                    }
            return null;
        }

        /// <summary>
        /// A missing id is ignored.
        /// </summary>
        public override void RemoveSingleCategory(Guid categoryId)
        {
            if (_cachedCategories != null)
                lock (_cachedCategories)
                    try
                    {
                        if (_cachedCategories != null && _cachedCategories.ContainsKey(categoryId))
                        {
                            _cachedCategories.Remove(categoryId);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("RemoveSingleCategory failed! categoryId={0}", categoryId), e);
                    }
        }

        /// <summary>
        /// Adds or replaces the entry under category.Id. A null category is skipped.
        /// </summary>
        public override void UpdateSingleCategory(QuestionCategory category, bool invalidate)
        {
            if (_cachedCategories != null && category != null)
                lock (_cachedCategories)
                    try
                    {
                        if (_cachedCategories != null)
                        {
                            _cachedCategories[category.Id] = category;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("UpdateSingleCategory failed! categoryId={0}", category.Id), e);
                    }
        }

        /// <summary>
        /// A version of -1 asks for the current version. A hit needs the stored options to equal
        /// the requested ones or to equal SerializeOptions.Default, which this method accepts for
        /// any request. For example, a question stored with Default is returned for any options,
        /// while one stored with options X is not returned for options Y.
        /// </summary>
        public override Question GetQuestion(Guid questionId, int version, SerializeOptions options)
        {
            // WithoutCache bypasses the lookup and gives null, forcing a load.
            if (_cachedCurrentQuestions != null && !options.WithoutCache)
                lock (_cachedCurrentQuestions)
                    try
                    {
                        if (version == -1)
                        {
                            if (_cachedCurrentQuestionOptions != null
                                && _cachedCurrentQuestionOptions.ContainsKey(questionId)
                                && (_cachedCurrentQuestionOptions[questionId].Equals(options)
                                    || _cachedCurrentQuestionOptions[questionId].Equals(SerializeOptions.Default)))
                            {
                                return _cachedCurrentQuestions[questionId];
                            }
                        }
                        else
                        {
                            // A specific version is looked up in the version maps first, using the
                            // same options rule.
                            if (_cachedQuestionVersionOptions != null
                                && _cachedQuestionVersionOptions.ContainsKey(questionId)
                                && _cachedQuestionVersionOptions[questionId].ContainsKey(version))
                            {
                                if (_cachedQuestionVersionOptions[questionId][version].Equals(options)
                                    || _cachedQuestionVersionOptions[questionId][version].Equals(SerializeOptions.Default))
                                {
                                    return _cachedQuestionVersions[questionId][version];
                                }
                            }

                            // If the version maps miss, the current entry still serves the request
                            // when its Version equals the one asked for. For example, the current
                            // question is version 3 and version 3 is requested.
                            if (_cachedCurrentQuestions.ContainsKey(questionId)
                                && _cachedCurrentQuestions[questionId].Version == version
                                && _cachedCurrentQuestionOptions != null
                                && _cachedCurrentQuestionOptions.ContainsKey(questionId))
                            {
                                if (_cachedCurrentQuestionOptions[questionId].Equals(options)
                                    || _cachedCurrentQuestionOptions[questionId].Equals(SerializeOptions.Default))
                                {
                                    return _cachedCurrentQuestions[questionId];
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A lookup error is logged and the method falls through to the null miss
                        // result.
                        log.Error(String.Format("GetQuestion failed! questionId={0}", questionId), e);
                    }
            return null;
        }

        /// <summary>
        /// Drops only the current entry and its options. Any entries for this id in the version
        /// maps stay.
        /// </summary>
        public override void RemoveQuestion(Guid questionId)
        {
            if (_cachedCurrentQuestions != null)
                lock (_cachedCurrentQuestions)
                    try
                    {
                        if (_cachedCurrentQuestions != null
                            && _cachedCurrentQuestions.ContainsKey(questionId))
                        {
                            _cachedCurrentQuestions.Remove(questionId);
                        }
                        if (_cachedCurrentQuestionOptions != null
                            && _cachedCurrentQuestionOptions.ContainsKey(questionId))
                        {
                            _cachedCurrentQuestionOptions.Remove(questionId);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("RemoveQuestion failed! questionId={0}", questionId), e);
                    }
        }

        /// <summary>
        /// With currentVersion true, the current entry and its options are replaced. With false,
        /// the question is stored under question.Version in the version maps, and the inner
        /// dictionary for the id is created on first use. The invalidate flag plays no part here.
        /// </summary>
        public override void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate)
        {
            // Objects loaded with WithoutCache are not stored, just as GetQuestion never reads for
            // such options.
            if (_cachedCurrentQuestions != null && question != null && !options.WithoutCache)
                lock (_cachedCurrentQuestions)
                    try
                    {
                        if (currentVersion)
                        {
                            if (_cachedCurrentQuestions != null)
                            {
                                _cachedCurrentQuestions[question.Id] = question;
                            }
                            if (_cachedCurrentQuestionOptions != null)
                            {
                                _cachedCurrentQuestionOptions[question.Id] = options;
                            }
                        }
                        else
                        {
                            if (_cachedQuestionVersions != null)
                            {
                                if (!_cachedQuestionVersions.ContainsKey(question.Id))
                                    _cachedQuestionVersions[question.Id] = new Dictionary<int, Question>();

                                _cachedQuestionVersions[question.Id][question.Version] = question;
                            }
                            if (_cachedQuestionVersionOptions != null)
                            {
                                if (!_cachedQuestionVersionOptions.ContainsKey(question.Id))
                                    _cachedQuestionVersionOptions[question.Id] = new Dictionary<int, SerializeOptions>();

                                _cachedQuestionVersionOptions[question.Id][question.Version] = options;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("UpdateQuestion failed! questionId={0}", question.Id), e);
                    }
        }



        /// <summary>
        /// Uses the same lookup order and options rule as GetQuestion: -1 means current; otherwise
        /// the version maps are checked first, then the current entry if its Version matches.
        /// </summary>
        public override Test GetTest(Guid testId, int version, SerializeOptions options)
        {
            // WithoutCache skips the cache and returns null.
            if (_cachedCurrentTests != null && !options.WithoutCache)
                lock (_cachedCurrentTests)
                    try
                    {
                        if (version == -1)
                        {
                            if (_cachedCurrentTestOptions != null
                                && _cachedCurrentTestOptions.ContainsKey(testId)
                                && (_cachedCurrentTestOptions[testId].Equals(options)
                                    || _cachedCurrentTestOptions[testId].Equals(SerializeOptions.Default)))
                            {
                                return _cachedCurrentTests[testId];
                            }
                        }
                        else
                        {
                            if (_cachedTestVersionOptions != null
                                && _cachedTestVersionOptions.ContainsKey(testId)
                                && _cachedTestVersionOptions[testId].ContainsKey(version))
                            {
                                if (_cachedTestVersionOptions[testId][version].Equals(options)
                                    || _cachedTestVersionOptions[testId][version].Equals(SerializeOptions.Default))
                                {
                                    return _cachedTestVersions[testId][version];
                                }
                            }

                            // This fallback serves a versioned request from the current test when
                            // the version numbers agree.
                            if (_cachedCurrentTests.ContainsKey(testId)
                                && _cachedCurrentTests[testId].Version == version
                                && _cachedCurrentTestOptions != null
                                && _cachedCurrentTestOptions.ContainsKey(testId))
                            {
                                if (_cachedCurrentTestOptions[testId].Equals(options)
                                    || _cachedCurrentTestOptions[testId].Equals(SerializeOptions.Default))
                                {
                                    return _cachedCurrentTests[testId];
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("GetTest failed! testId={0}", testId), e);
                    }
            return null;
        }

        /// <summary>
        /// Removes only the current test and its options; the version maps keep this id.
        /// </summary>
        public override void RemoveTest(Guid testId)
        {
            if (_cachedCurrentTests != null)
                lock (_cachedCurrentTests)
                    try
                    {
                        if (_cachedCurrentTests != null && _cachedCurrentTests.ContainsKey(testId))
                            _cachedCurrentTests.Remove(testId);

                        if (_cachedCurrentTestOptions != null && _cachedCurrentTestOptions.ContainsKey(testId))
                            _cachedCurrentTestOptions.Remove(testId);
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("RemoveTest failed! testId={0}", testId), e);
                    }
        }

        /// <summary>
        /// Stores a test only if its options are Recursive or have a non-zero Depth, and are not
        /// WithoutContent. As a result, GetTest only ever returns tests stored under such options;
        /// other calls leave the cache unchanged.
        /// </summary>
        public override void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate)
        {
            if (_cachedCurrentTests != null && test != null && options != null && !options.WithoutCache)
                if (options.Recursive || options.Depth != 0)
                    if (!options.WithoutContent)
                        lock (_cachedCurrentTests)
                            try
                            {
                                if (currentVersion)
                                {
                                    if (_cachedCurrentTests != null)
                                        _cachedCurrentTests[test.Id.Value] = test;

                                    if (_cachedCurrentTestOptions != null)
                                        _cachedCurrentTestOptions[test.Id.Value] = options;
                                }
                                else
                                {
                                    if (_cachedTestVersions != null)
                                    {
                                        if (!_cachedTestVersions.ContainsKey(test.Id.Value))
                                            _cachedTestVersions[test.Id.Value] = new Dictionary<int, Test>();

                                        // Keyed by the test's own Version, so a later update of
                                        // the same version replaces the earlier one.
                                        _cachedTestVersions[test.Id.Value][test.Version.Value] = test;
                                    }
                                    if (_cachedTestVersionOptions != null)
                                    {
                                        if (!_cachedTestVersionOptions.ContainsKey(test.Id.Value))
                                            _cachedTestVersionOptions[test.Id.Value] = new Dictionary<int, SerializeOptions>();

                                        _cachedTestVersionOptions[test.Id.Value][test.Version.Value] = options;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error(String.Format("UpdateTest failed! testId={0}", test.Id), e);
                            }
        }

        /// <summary>
        /// Needs exact options equality. SerializeOptions.Default gets no special treatment here,
        /// unlike for questions and tests.
        /// </summary>
        public override TestSession GetTestSession(Guid testSessionId, SerializeOptions options)
        {
            if (_cachedTestSessions != null)
                lock (_cachedTestSessions)
                    try
                    {
                        if (_cachedTestSessionOptions != null
                            && _cachedTestSessionOptions.ContainsKey(testSessionId)
                            && _cachedTestSessionOptions[testSessionId].Equals(options))
                        {
                            return _cachedTestSessions[testSessionId];
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("GetTestSession failed! testSessionId={0}", testSessionId), e);
                    }
            return null;
        }

        /// <summary>
        /// Also drops the owning user's entry in the user map, whatever session id that entry
        /// holds. The session's options are then removed separately.
        /// </summary>
        public override void RemoveTestSession(Guid testSessionId)
        {
            if (_cachedTestSessions != null)
                lock (_cachedTestSessions)
                    try
                    {
                        if (_cachedTestSessions != null
                            && _cachedTestSessions.ContainsKey(testSessionId))
                        {
                            TestSession oldTestSession = _cachedTestSessions[testSessionId];
                            if (oldTestSession != null)
                                if (oldTestSession.UserId.HasValue && _userTestSession != null)
                                    if (_userTestSession.ContainsKey(oldTestSession.UserId.Value))
                                        _userTestSession.Remove(oldTestSession.UserId.Value);

                            _cachedTestSessions.Remove(testSessionId);
                        }
                        if (_cachedTestSessionOptions != null
                            && _cachedTestSessionOptions.ContainsKey(testSessionId))
                        {
                            _cachedTestSessionOptions.Remove(testSessionId);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("RemoveTestSession failed! testSessionId={0}", testSessionId), e);
                    }
        }

        /// <summary>
        /// Sessions without a UserId are not cached. At most one session per user is kept. For
        /// example, if user 7 maps to session A and session B is updated, A and its options are
        /// removed, B is stored, and 7 is mapped to B. Updating A again only replaces A.
        /// </summary>
        public override void UpdateTestSession(TestSession testSession, SerializeOptions options)
        {
            if (_cachedTestSessions != null && testSession != null)
                if (testSession.UserId.HasValue)
                    lock (_cachedTestSessions)
                        try
                        {
                            if (_cachedTestSessions != null)
                            {
                                _cachedTestSessions[testSession.Id] = testSession;
                            }
                            if (_cachedTestSessionOptions != null)
                            {
                                _cachedTestSessionOptions[testSession.Id] = options;
                            }
                            if (_userTestSession != null)
                            {
                                if (_userTestSession.ContainsKey(testSession.UserId.Value))
                                {
                                    // The previous session is evicted only when it differs from
                                    // the one being stored, so the entry just written is not
                                    // removed.
                                    if (_userTestSession[testSession.UserId.Value] != testSession.Id)
                                    {
                                        Guid oldTestSessionId = _userTestSession[testSession.UserId.Value];
                                        if (_cachedTestSessions != null && _cachedTestSessions.ContainsKey(oldTestSessionId))
                                        {
                                            _cachedTestSessions.Remove(oldTestSessionId);
                                        }
                                        if (_cachedTestSessionOptions != null && _cachedTestSessionOptions.ContainsKey(oldTestSessionId))
                                        {
                                            _cachedTestSessionOptions.Remove(oldTestSessionId);
                                        }
                                    }
                                }
                            }
                            // Runs whether or not the user had an entry before, recording this
                            // session as the user's current one.
                            _userTestSession[testSession.UserId.Value] = testSession.Id;

                        }
                        catch (Exception e)
                        {
                            // On an error, the maps may hold only part of the update; the error is
                            // logged and not rethrown.
                            log.Error(String.Format("UpdateTestSession failed! testSessionId={0}", testSession.Id), e);
                        }
        }

    }
}
