using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// Where the test engine reads and stores its questions, categories, tests, test sessions and
    /// permissions. DataLayerDb keeps them in the database.
    /// </summary>
    public abstract class DataLayer
    {
        /// <summary>
        /// A user's permission on an object, and whether the user is permitted somewhere below it.
        /// </summary>
        [Serializable]
        public class PermissionInfo
        {
            public int UserId;
            public bool Allowed;
            public bool AllowedAtChildren;

            public PermissionInfo(int userId, bool allowed, bool allowedAtChildren)
            {
                UserId = userId;
                Allowed = allowed;
                AllowedAtChildren = allowedAtChildren;
            }
        }

        /// <summary>
        /// The database server's time, the one clock all session times are measured on; the
        /// local clock where no database is configured.
        /// </summary>
        public static DateTime DatabaseTime
        {
            get
            {
                if (string.IsNullOrEmpty(Database.SqlConnString))
                {
                    return DateTime.Now;
                }
                return Database.GetDatabaseTime();
            }
        }

        public abstract Question GetQuestion(Guid questionId, SerializeOptions options);
        public abstract void SaveQuestion(Question q, SerializeOptions options, int? currentUserId);
        public abstract void DeleteQuestion(Guid question_id);
        public abstract List<Guid> GetLockedQuestionIds(Guid mandator_id);
        public abstract void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers);
        public abstract QuestionCategory GetQuestionParentCategory(Guid question_id);

        public abstract Test GetTest(Guid test_id, SerializeOptions options);
        public abstract Test GetTest(TestSession testSession, SerializeOptions options);
        public abstract Test GetTestForPlayer(int user_id, Guid test_id, SerializeOptions options);
        public abstract Test GetTestByUser(Guid test_id, int version, SerializeOptions options, AppUser currentUser);
        public abstract void SaveTest(Test t, SerializeOptions options, int? currentUserId);
        public abstract void DeleteTest(Guid test_id, int currentUserId);
        public abstract DataTableTests GetTestsByLearner(int user_id);
        public abstract DataTableTests GetTestsByLearner(int user_id, bool ignoreMaximumTestExecutions);

        /// <summary>
        /// The test in its latest version with the default options.
        /// </summary>
        public Test GetTest(Guid test_id)
        {
            return GetTest(test_id, SerializeOptions.Default);
        }

        public abstract TestSession GetTestSession(Guid testsession_id, SerializeOptions options);
        public abstract void SaveTestSession(TestSession ts, SerializeOptions options);
        public abstract void DeleteTasTestSessionPhysical(Guid testsession_id);
        public abstract TestSessionQuestion GetTestSessionQuestion(Guid testsession_id, Guid question_id, SerializeOptions options);
        public abstract DataTable GetStatsTestSessions(Guid? testSession_id);
        public abstract Dictionary<Guid, List<String>> GetLearningRecommendations(Guid testSession_id, int? user_id);

        /// <summary>
        /// The session question with its question in full.
        /// </summary>
        public TestSessionQuestion GetTestSessionQuestion(Guid testsession_id, Guid question_id)
        {
            return GetTestSessionQuestion(testsession_id, question_id, SerializeOptions.Default);
        }

        public abstract QuestionCategory GetQuestionCategory(Guid categoryId, SerializeOptions options);
        public abstract QuestionCategory GetSingleQuestionCategory(Guid categoryId);
        public abstract void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int? userId);
        public abstract void DeleteTasQuestionCategoryPhysical(Guid category_id, int currentUserId);
        public abstract Guid GetSpecialQuestionCategoryId(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId);
        public abstract QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId);

        /// <summary>
        /// The category with its whole subtree, with the default options.
        /// </summary>
        public QuestionCategory GetQuestionCategory(Guid categoryId)
        {
            return GetQuestionCategory(categoryId, SerializeOptions.Default);
        }

        public abstract List<PermissionInfo> GetPermissions(Guid objectId);
        public abstract PermissionInfo GetPermission(Guid objectId, int userId);
        public abstract void SavePermission(Guid objectId, int userId, bool permitted, bool permittedAtChildren);
        public abstract bool DeleteTasPermissionPhysical(Guid objectId, int userId);
    }
}
