/*
 * Declares the operations every cache implementation must provide. Callers get, update and remove
 * categories, questions, tests and test sessions by id, can reset the whole cache, and can
 * invalidate one object by id and kind.
 */
using System;

using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public abstract partial class DataLayerCache
    {
        /// <summary>
        /// Does nothing by default; a subclass that tracks invalidation overrides it. Calling it on
        /// the base is a no-op, not an error.
        /// </summary>
        public virtual void InvalidateObject(Guid objectId, ObjectType objectType)
        {
        }

        public abstract void ResetCache();

        public abstract QuestionCategory GetSingleCategory(Guid categoryId);

        public abstract void RemoveSingleCategory(Guid categoryId);

        public abstract void UpdateSingleCategory(QuestionCategory category, bool invalidate);

        public abstract Question GetQuestion(Guid questionId, int version, SerializeOptions options);

        public abstract void RemoveQuestion(Guid questionId);

        public abstract void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate);

        public abstract Test GetTest(Guid testId, int version, SerializeOptions options);

        public abstract void RemoveTest(Guid testId);

        public abstract void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate);

        public abstract TestSession GetTestSession(Guid testSessionId, SerializeOptions options);

        public abstract void RemoveTestSession(Guid testSessionId);

        public abstract void UpdateTestSession(TestSession testSession, SerializeOptions options);


    }
}
