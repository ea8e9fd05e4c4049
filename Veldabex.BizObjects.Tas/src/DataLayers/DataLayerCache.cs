using System;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// The cache DataLayerDb keeps questions, categories, tests and test sessions in. Instance is
    /// the cache in use: one machine's memory unless the host sets a load-balanced one.
    /// </summary>
    public abstract class DataLayerCache
    {
        /// <summary>
        /// Stored as small ints in the invalidation table: do not renumber.
        /// </summary>
        public enum ObjectType
        {
            Category = 0,
            Question = 1,
            Test = 2
        }

        private static DataLayerCache _instance = new DataLayerCacheSingleMachine();

        public static DataLayerCache Instance
        {
            get { return _instance; }
            set { _instance = value ?? new DataLayerCacheSingleMachine(); }
        }

        public abstract QuestionCategory GetSingleCategory(Guid categoryId);
        public abstract void UpdateSingleCategory(QuestionCategory category, bool invalidate);
        public abstract void RemoveSingleCategory(Guid categoryId);

        public abstract Question GetQuestion(Guid questionId, int version, SerializeOptions options);
        public abstract void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate);
        public abstract void RemoveQuestion(Guid questionId);

        public abstract Test GetTest(Guid testId, int version, SerializeOptions options);
        public abstract void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate);
        public abstract void RemoveTest(Guid testId);

        public abstract TestSession GetTestSession(Guid testSessionId, SerializeOptions options);
        public abstract void UpdateTestSession(TestSession testSession, SerializeOptions options);
        public abstract void RemoveTestSession(Guid testSessionId);

        /// <summary>
        /// Drops the object from the cache of every machine; a single machine drops it from its
        /// own.
        /// </summary>
        public abstract void InvalidateObject(Guid objectId, ObjectType objectType);
    }
}
