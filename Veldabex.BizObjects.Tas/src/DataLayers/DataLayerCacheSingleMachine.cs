/*
 * Keeps cached objects in four dictionaries in this process, one per kind, all guarded by a single
 * lock. Each store replaces any earlier entry with the same id, and each remove drops it.
 * InvalidateObject uses the same remove methods, so invalidating here only empties this machine's
 * dictionaries, and test sessions cannot be invalidated through it.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// The cache in this machine's memory. Questions and tests are kept by id, each with whether
    /// it is the current version; a cached one serves a request for the current version (-1) only
    /// when it is current, and a request for a version only when it is that version; a request
    /// without cache (SerializeOptions.WithoutCache) is never served from it. A test
    /// session is served only for the options it was stored with.
    /// </summary>
    public class DataLayerCacheSingleMachine : DataLayerCache
    {
        /// <summary>
        /// Options are recorded for every kind but are compared only when a test session is read.
        /// </summary>
        private class Entry<T>
        {
            public T Value;
            public bool CurrentVersion;
            public SerializeOptions Options;
        }

        /// <summary>
        /// A single lock guards all four dictionaries, so every read and write is serialized,
        /// whichever kind of object it concerns.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<Guid, QuestionCategory> _categories = new Dictionary<Guid, QuestionCategory>();
        private readonly Dictionary<Guid, Entry<Question>> _questions = new Dictionary<Guid, Entry<Question>>();
        private readonly Dictionary<Guid, Entry<Test>> _tests = new Dictionary<Guid, Entry<Test>>();
        private readonly Dictionary<Guid, Entry<TestSession>> _testSessions = new Dictionary<Guid, Entry<TestSession>>();

        public override QuestionCategory GetSingleCategory(Guid categoryId)
        {
            lock (_lock)
            {
                QuestionCategory category;
                return _categories.TryGetValue(categoryId, out category) ? category : null;
            }
        }

        public override void UpdateSingleCategory(QuestionCategory category, bool invalidate)
        {
            if (category == null)
                return;
            lock (_lock)
            {
                // Keyed by Id, so the category stored last wins; a null category is ignored.
                _categories[category.Id] = category;
            }
        }

        public override void RemoveSingleCategory(Guid categoryId)
        {
            lock (_lock)
            {
                _categories.Remove(categoryId);
            }
        }

        public override Question GetQuestion(Guid questionId, int version, SerializeOptions options)
        {
            // Checked before taking the lock. Null options are allowed and let the cache serve the
            // request.
            if (options != null && options.WithoutCache)
                return null;
            lock (_lock)
            {
                Entry<Question> entry;
                if (!_questions.TryGetValue(questionId, out entry))
                    return null;
                // For example, take an entry for version 5 stored as current. A request for -1 or
                // for 5 returns it, and a request for 4 returns null. Stored as not current, the
                // same entry answers 5 but not -1.
                if (version == -1 ? entry.CurrentVersion : entry.Value.Version == version)
                    return entry.Value;
                return null;
            }
        }

        public override void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate)
        {
            if (question == null)
                return;
            lock (_lock)
            {
                // Only one entry per id is kept, so storing a non-current version replaces the
                // current one, and requests for -1 miss until a current version is stored again.
                _questions[question.Id] = new Entry<Question> { Value = question, CurrentVersion = currentVersion, Options = options };
            }
        }

        public override void RemoveQuestion(Guid questionId)
        {
            lock (_lock)
            {
                _questions.Remove(questionId);
            }
        }

        public override Test GetTest(Guid testId, int version, SerializeOptions options)
        {
            if (options != null && options.WithoutCache)
                return null;
            lock (_lock)
            {
                Entry<Test> entry;
                if (!_tests.TryGetValue(testId, out entry))
                    return null;
                if (version == -1 ? entry.CurrentVersion : entry.Value.Version == version)
                    return entry.Value;
                return null;
            }
        }

        public override void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate)
        {
            // A test without an id is not cached, since the key is its Id value.
            if (test == null || test.Id == null)
                return;
            lock (_lock)
            {
                _tests[test.Id.Value] = new Entry<Test> { Value = test, CurrentVersion = currentVersion, Options = options };
            }
        }

        public override void RemoveTest(Guid testId)
        {
            lock (_lock)
            {
                _tests.Remove(testId);
            }
        }

        public override TestSession GetTestSession(Guid testSessionId, SerializeOptions options)
        {
            lock (_lock)
            {
                Entry<TestSession> entry;
                // Served only when the entry was stored with non-null options that Equals the
                // requested ones; an entry stored with null options is never returned.
                // WithoutCache is not checked for sessions.
                if (_testSessions.TryGetValue(testSessionId, out entry) && entry.Options != null && entry.Options.Equals(options))
                    return entry.Value;
                return null;
            }
        }

        public override void UpdateTestSession(TestSession testSession, SerializeOptions options)
        {
            if (testSession == null)
                return;
            lock (_lock)
            {
                // CurrentVersion is left false; sessions have no versions to match.
                _testSessions[testSession.Id] = new Entry<TestSession> { Value = testSession, Options = options };
            }
        }

        public override void RemoveTestSession(Guid testSessionId)
        {
            lock (_lock)
            {
                _testSessions.Remove(testSessionId);
            }
        }

        /// <summary>
        /// Any value outside the three listed does nothing.
        /// </summary>
        public override void InvalidateObject(Guid objectId, ObjectType objectType)
        {
            switch (objectType)
            {
                case ObjectType.Category:
                    RemoveSingleCategory(objectId);
                    break;
                case ObjectType.Question:
                    RemoveQuestion(objectId);
                    break;
                case ObjectType.Test:
                    RemoveTest(objectId);
                    break;
            }
        }
    }
}
