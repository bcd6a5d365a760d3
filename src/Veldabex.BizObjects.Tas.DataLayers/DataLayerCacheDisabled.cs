/*
 * Implements the cache contract as a pass-through that stores nothing. Every Get returns null, so
 * callers always take the miss path and load from their source. Every Update, Remove and
 * ResetCache call returns without doing anything. The factory selects it for the Disabled setting
 * and for any numeric setting that matches no named cache type.
 */
using System;
using System.Data.SqlClient;
using log4net;

using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public class DataLayerCacheDisabled : DataLayerCache
    {
        public override QuestionCategory GetSingleCategory(Guid categoryId)
        {
            // Null is the normal miss result that callers already handle for the other caches.
            return null;
        }

        public override void RemoveSingleCategory(Guid categoryId)
        {
        }

        public override void UpdateSingleCategory(QuestionCategory category, bool invalidate)
        {
        }
        public override Question GetQuestion(Guid questionId, int version, SerializeOptions options)
        {
            return null;
        }

        public override void RemoveQuestion(Guid questionId)
        {
        }

        public override void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate)
        {
        }



        public override Test GetTest(Guid testId, int version, SerializeOptions options)
        {
            return null;
        }

        public override void RemoveTest(Guid testId)
        {
        }

        public override void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate)
        {
        }

        public override TestSession GetTestSession(Guid testSessionId, SerializeOptions options)
        {
            return null;
        }

		public override void RemoveTestSession(Guid testSessionId)
		{
		}

		public override void UpdateTestSession(TestSession testSession, SerializeOptions options)
        {
        }

        /// <summary>
        /// Nothing is held, so there is nothing to clear.
        /// </summary>
        public override void ResetCache()
        {
        }
    }
}
