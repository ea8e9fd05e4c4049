/*
 * Reads and writes training agenda data through stored procedures: learning targets paired with
 * skills, subject-to-content mappings and content-to-learning-target mappings. Each read opens a
 * DbAccess, runs one procedure and turns its first result table into tuples, dictionaries or
 * ObjectModel instances, with ExtractDataRows deciding whether the call failed. The multi-step
 * saves and deletes run inside a TransactionScope, so a thrown DatabaseException or an uncompleted
 * scope rolls back the enlisted earlier steps. Two shared comparers let callers treat ObjectModel
 * instances as equal by description or by title.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using WELRODOR.Utils;
using Veldabex.BizObjects.Comparers.ObjectComparer;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// All members are static; the only shared state is the logger and the two comparer instances,
    /// which are readonly and created once.
    /// </summary>
    public class BOTrainingAgendaPlanning
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BOTrainingAgendaPlanning));
        /// <summary>
        /// One instance of each comparer is built at type initialization and returned by the
        /// properties at the end of the class, so every caller shares the same comparer.
        /// </summary>
        private static readonly IEqualityComparer<ObjectModel> LearningTargetAndSkillViewComparerInstance = new TrainingAgendaLearningTargetAndSkillViewComparer();
        private static readonly IEqualityComparer<ObjectModel> SubjectViewComparerInstance = new TrainingAgendaSubjectViewComparer();

        /// <summary>
        /// Column names read from the first result table of the procedures below. The learning
        /// target queries read the mandator from BOObjects.Columns.MandatorId instead, while the
        /// mapping queries use MandatorId here.
        /// </summary>
        public static class Columns
        {
            public static readonly string LearningTargetId = "learningTarget_id";
            public static readonly string LearningTargetTitle = "learningTargetTitle";
            public static readonly string SkillId = "skill_id";
            public static readonly string SkillTitle = "skillTitle";
            public static readonly string SubjectId = "subject_id";
            public static readonly string ContentId = "content_id";
            public static readonly string MandatorId = "mandator_id";
        }

        /// <summary>
        /// Two ObjectModel instances are equal only when they have the same runtime type and the
        /// description comparer reports them equal; two nulls are equal, a null on one side only
        /// never is.
        /// </summary>
        private sealed class TrainingAgendaLearningTargetAndSkillViewComparer : IEqualityComparer<ObjectModel>
        {
            public bool Equals(ObjectModel x, ObjectModel y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null) return false;
                if (y == null) return false;
                if (x.GetType() != y.GetType()) return false;
                return ObjectModelDescriptionViewComparer.Equals(x, y);
            }

            /// <summary>
            /// The hash comes from the description comparer alone and ignores the runtime type,
            /// which stays consistent with Equals as long as that comparer's hash agrees with its
            /// own equality. CombineHashCodes is given a single value here.
            /// </summary>
            public int GetHashCode(ObjectModel obj)
            {
                return HashUtilities.CombineHashCodes(ObjectModelDescriptionViewComparer.GetHashCode(obj));
            }
        }

        /// <summary>
        /// Same shape as the comparer above, but equality and hashing delegate to the title
        /// comparer instead of the description comparer.
        /// </summary>
        private sealed class TrainingAgendaSubjectViewComparer : IEqualityComparer<ObjectModel>
        {
            public bool Equals(ObjectModel x, ObjectModel y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null) return false;
                if (y == null) return false;
                if (x.GetType() != y.GetType()) return false;
                return ObjectModelTitleViewComparer.Equals(x, y);
            }

            public int GetHashCode(ObjectModel obj)
            {
                return HashUtilities.CombineHashCodes(ObjectModelTitleViewComparer.GetHashCode(obj));
            }
        }

        // Retrieve a list of all learning targets matching the title filter, for the given mandator. The learning targets are returned as a list of pairs,
        // each holding a learning target and the skill that relates to it.
        public static List<System.Tuple<ObjectModel, ObjectModel>> GetLearningTargetsWithSkillsForAssignment(System.Guid? mandatorId, string titleFilter)
        {
            const string spName = "sp_SelectTrainingAgendaLearningTargetsAndSkillsForAssignment";
            DataSet data;
            int returnCode;

            var learningTargetsAndSkills = new List<Tuple<ObjectModel, ObjectModel>>();
            // The title filter is not sent as typed; DbUtil.WildcardSearch reshapes it first, so
            // the procedure receives the pattern built there.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
                new SqlParameter("@titleFilter", SqlDbType.NVarChar) { Value = DbUtil.WildcardSearch(titleFilter, true, true, true) }
            };

            // get the data
            using (var dba = new DbAccess())
            {
                // The DbAccess is disposed right after the call; only the out DataSet and the
                // return code are used afterwards.
                returnCode = dba.GetDataSetRows(out data, spName, parameters);
            }

            // validate and return
            var rows = ExtractDataRows(returnCode, data);
            // Null means the call failed; a result with no rows gives an empty list, so an empty
            // match returns an empty list rather than throwing.
            if (rows == null)
            {
                var ex = new DatabaseException("No row returned", spName, returnCode);
                Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                throw ex;
            }

            // Each row yields one pair, learning target first and skill second, both with the
            // mandator id of that row. Nothing here merges rows, so a learning target that appears
            // in several rows appears in several pairs.
            foreach (var row in rows)
            {
                var learningTargetModel = new ObjectModel
                {
                    Id = DbUtil.GetColumnValue<System.Guid>(row, Columns.LearningTargetId),
                    Title = DbUtil.GetColumnValue<string>(row, Columns.LearningTargetTitle),
                    Type = BOObjects.ObjectType.TrainingAgendaLearningTarget,
                    MandatorId = DbUtil.GetColumnValue<System.Guid>(row, BOObjects.Columns.MandatorId)
                };
                var skillModel = new ObjectModel
                {
                    Id = DbUtil.GetColumnValue<System.Guid>(row, Columns.SkillId),
                    Title = DbUtil.GetColumnValue<string>(row, Columns.SkillTitle),
                    Type = BOObjects.ObjectType.TrainingAgendaSkill,
                    MandatorId = DbUtil.GetColumnValue<System.Guid>(row, BOObjects.Columns.MandatorId)
                };

                learningTargetsAndSkills.Add(new Tuple<ObjectModel, ObjectModel>(learningTargetModel, skillModel));
            }

            return learningTargetsAndSkills;
        }

        //Retrieve a dictionary of mappings between content ids and the learningtarget title and skill title.

        public static Dictionary<System.Guid, Tuple<string, string>>
            GetContentMappedToLearningTargetsWithSkillsForTrainingTitle(System.Guid trainingTitleId)
        {
            const string spName = "sp_SelectTrainingAgendaLearningTargetsAndSkillsForTrainingTitle";
            DataSet data;
            int returnCode;

            // Keys are content ids; each value pairs the learning target title (Item1) with the
            // skill title (Item2).
            var contentMappings = new Dictionary<System.Guid, Tuple<string, string>>();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId },
            };

            // get the data
            using (var dba = new DbAccess())
            {
                returnCode = dba.GetDataSetRows(out data, spName, parameters);
            }

            // validate and return
            var rows = ExtractDataRows(returnCode, data);
            if (rows == null)
            {
                var ex = new DatabaseException("No row returned", spName, returnCode);
                Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                throw ex;
            }

            foreach (var row in rows)
            {
                var contentId = DbUtil.GetColumnValue<System.Guid>(row, Columns.ContentId);
                // Dictionary.Add throws ArgumentException if the procedure returns the same
                // content id twice, so each content must map to one learning target and skill for
                // the training title.
                contentMappings.Add(contentId, new Tuple<string, string>
                (
                    DbUtil.GetColumnValue<string>(row, Columns.LearningTargetTitle),
                    DbUtil.GetColumnValue<string>(row, Columns.SkillTitle)
                ));
            }

            return contentMappings;
        }

        /// <summary>
        /// Returns the row mapped by BOObjects.MapRowToObject only when exactly one row comes back;
        /// zero rows, or two or more, give null, while a failed call throws a DatabaseException.
        /// </summary>
        public static ObjectModel GetSkillForLearningTarget(System.Guid learningTargetId)
        {
            const string spName = "sp_SelectTrainingAgendaSkillForLearningTarget";
            DataSet data;
            int returnCode;

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@learningTargetId", SqlDbType.UniqueIdentifier) { Value = learningTargetId },
            };

            // get the data
            using (var dba = new DbAccess())
            {
                returnCode = dba.GetDataSetRows(out data, spName, parameters);
            }

            // validate and return
            var rows = ExtractDataRows(returnCode, data);
            if (rows == null)
            {
                var ex = new DatabaseException("Error retrieving skill for learning target", spName, returnCode);
                Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                throw ex;
            }

            if (rows.Count == 1)
            {
                return BOObjects.MapRowToObject(rows[0]);
            }

            return null;
        }

        /// <summary>
        /// Groups the rows by subject: each subject id becomes one
        /// TrainingAgendaSubjectContentMapping whose content ids map to the mandator id of their
        /// own row. For example rows (S1, C1, M), (S1, C2, M) and (S2, C3, N) give two entries: S1
        /// holding C1 and C2 with M, and S2 holding C3 with N.
        /// </summary>
        public static Dictionary<Guid, TrainingAgendaSubjectContentMapping> GetSubjectContentMappingsForMandator(System.Guid? mandatorId)
        {
            const string spName = "sp_SelectTrainingAgendaSubjectContentMappingByMandator";
            DataSet data;
            int returnCode;

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
            };

            // get the data
            using (var dba = new DbAccess())
            {
                returnCode = dba.GetDataSetRows(out data, spName, parameters);
            }

            // validate and return
            var rows = ExtractDataRows(returnCode, data);
            if (rows == null)
            {
                var ex = new DatabaseException(spName, returnCode);
                Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                throw ex;
            }

            var mappings = new Dictionary<Guid, TrainingAgendaSubjectContentMapping>();

            foreach (var row in rows)
            {
                var subjectId = DbUtil.GetColumnValue<System.Guid>(row, Columns.SubjectId);
                var contentId = DbUtil.GetColumnValue<System.Guid>(row, Columns.ContentId);
                var mId = DbUtil.GetColumnValue<System.Guid>(row, Columns.MandatorId);

                // The first row for a subject creates its mapping with a fresh dictionary seeded
                // from that row; later rows for the same subject add into ContentAndMandatorIds.
                if (!mappings.ContainsKey(subjectId))
                {
                    mappings.Add(subjectId, new TrainingAgendaSubjectContentMapping(subjectId,
                        new Dictionary<Guid, Guid>
                        {
                            { contentId , mId}
                        }));
                }
                else
                {
                    mappings[subjectId].ContentAndMandatorIds.Add(contentId, mId);
                }
            }

            return mappings;
        }

        // Retrieve a mapping of subjects and their contents for the given training program
        public static DataTable GetSubjectContentMappingsForTrainingTitle(System.Guid trainingTitle_id)
        {
            // Unlike the other reads, this one hands back the raw first table and reports failure
            // as null: a nonzero return code, a null DataSet or any table count other than one all
            // return null without logging or throwing.
            const string spName = "sp_SelectTrainingAgendaSubjectContentMappingByTrainingTitle";
            DataSet data;
            int returnCode;

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@trainingTitle_id", SqlDbType.UniqueIdentifier) { Value = trainingTitle_id }
            };

            // get the data
            using (var dba = new DbAccess())
                if ((returnCode = dba.GetDataSetRows(out data, spName, parameters)) == 0 && data != null && data.Tables.Count == 1)
                {
                    // The return leaves the using block, so the DbAccess is disposed before the
                    // caller reads the table.
                    return data.Tables[0];
                }

            return null;
        }

        // Retrieve a mapping of contents to their learning targets and mandators for the given mandator
        public static Dictionary<System.Guid, Tuple<System.Guid, System.Guid>>
            GetContentLearningTargetMappingsForMandator(System.Guid? mandatorId)
        {
            const string spName = "sp_SelectTrainingAgendaContentLearningTargetMappingByMandator";
            DataSet data;
            int returnCode;

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
            };

            // get the data
            using (var dba = new DbAccess())
            {
                returnCode = dba.GetDataSetRows(out data, spName, parameters);
            }

            // validate and return
            var rows = ExtractDataRows(returnCode, data);
            if (rows == null)
            {
                var ex = new DatabaseException(spName, returnCode);
                Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                throw ex;
            }

            // ToDictionary keys by content id and throws ArgumentException on a repeated content
            // id; each value pairs the learning target id (Item1) with the row's mandator id
            // (Item2), the shape SaveContentLearningTargetMappings takes back.
            return rows.ToDictionary
            (
                row => DbUtil.GetColumnValue<System.Guid>(row, Columns.ContentId),
                row => new Tuple<System.Guid, System.Guid>
                (
                    DbUtil.GetColumnValue<System.Guid>(row, Columns.LearningTargetId),
                    DbUtil.GetColumnValue<System.Guid>(row, Columns.MandatorId)
                )
            );
        }

        /// <summary>
        /// Null arguments throw before any scope is opened. After that, both objects are saved and
        /// then related inside one scope, so a throw at any step leaves the scope uncompleted and
        /// work enlisted in it is rolled back.
        /// </summary>
        public static void SaveLearningTargetAndSkill(ObjectModel learningTargetModel, ObjectModel skillModel, AppUser currentUser)
        {
            if (learningTargetModel == null) throw new System.ArgumentNullException("learningTargetModel");
            if (skillModel == null) throw new System.ArgumentNullException("skillModel");
            if (currentUser == null) throw new System.ArgumentNullException("currentUser");

            const string spName = "sp_CreateTrainingAgendaLearningTargetAndSkillRelationship";

            using (var scope = new TransactionScope())
            {
                // dummy only receives ChangeObject's out value, which is not used here.
                int returnCode, dummy;

                // save the two object (if they are new, Save will insert else Update will do,
                // assigning novel IDs in this case, which are then later used to relate them.
                // Update will overwrite the content and update the timestamp, which should not occur)
                if (!learningTargetModel.Id.HasValue)
                {
                    learningTargetModel.Save(currentUser);
                }
                else
                {
                    // Because a property cannot be passed by ref, the id is copied into a local;
                    // whatever ChangeObject writes back into it is not copied onto the model.
                    var id = learningTargetModel.Id; // Constraint: out parameter cannot be used in underlying member
                    BOObjects.ChangeObject(learningTargetModel.Type, ref id, learningTargetModel.MandatorId,
                        string.Empty, null, learningTargetModel.Description, currentUser, out dummy);
                }

                if (!skillModel.Id.HasValue)
                {
                    skillModel.Save(currentUser);
                }
                else
                {
                    var id = skillModel.Id; // Constraint: out parameter cannot be used in underlying member
                    BOObjects.ChangeObject(skillModel.Type, ref id, skillModel.MandatorId,
                        string.Empty, null, skillModel.Description, currentUser, out dummy);
                }

                // some sanity check as both id's must be present at this point
                if (!learningTargetModel.Id.HasValue || !skillModel.Id.HasValue)
                {
                    // Save is relied on to set Id on a new object. If either id is still missing,
                    // this throws inside the scope, so nothing enlisted by the saves above is
                    // kept.
                    throw new System.ArgumentOutOfRangeException(string.Empty, "The Id for both the learningtarget and skill must be present when calling SaveLearningTargetAndSkill()");
                }

                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@learningTargetId", SqlDbType.UniqueIdentifier) { Value = learningTargetModel.Id.Value },
                    new SqlParameter("@skillId", SqlDbType.UniqueIdentifier) { Value = skillModel.Id.Value },
                };

                using (var dba = new DbAccess())
                {
                    returnCode = dba.Execute(spName, parameters);
                }

                // A nonzero code throws before Complete, so every save above is rolled back.
                if (returnCode != 0)
                {
                    var ex = new DatabaseException(spName, returnCode);
                    Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                    throw ex;
                }

                scope.Complete();
            }
        }

        public static void SaveSubjectContentMappings(
            Dictionary<System.Guid, TrainingAgendaSubjectContentMapping> subjectContentMapping, System.Guid mandatorId)
        {
            const string spName = "sp_UpdateTrainingAgendaSubjectContentMapping";

            // Runs one procedure call per subject, each on its own DbAccess, all inside one scope.
            // A nonzero code for any subject throws before Complete, so subjects already written
            // are rolled back too. An empty dictionary makes no calls and still completes the
            // scope.
            using (var scope = new TransactionScope())
            {
                foreach (var id in subjectContentMapping.Keys)
                {
                    // create the SQL parameters
                    var parameters = new List<SqlParameter>
                    {
                        new SqlParameter("@subjectId", SqlDbType.UniqueIdentifier) {Value = id},
                        DbUtil.Param("@relatedContents", subjectContentMapping[id].AllContentsForMandator(mandatorId)),
                        new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
                    };

                    using (var dba = new DbAccess())
                    {
                        // do the save
                        var returnCode = dba.Execute(spName, parameters);

                        // check the result code
                        if (returnCode != 0)
                        {
                            var ex = new DatabaseException(spName, returnCode);
                            Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                            throw ex;
                        }
                    }
                }

                scope.Complete();
            }
        }

        public static void SaveContentLearningTargetMappings(
            Dictionary<System.Guid, Tuple<System.Guid, System.Guid>> contentLearningTargetMapping, System.Guid mandatorId)
        {
            const string spName = "sp_UpdateTrainingAgendaContentLearningTargetMapping";
            // Keeps only entries whose mandator (Item2) equals mandatorId and reduces each to
            // content id → learning target id. For example {C1: (LT1, M), C2: (LT2, N)} with
            // mandatorId M sends {C1: LT1}.
            var learningTargetMappings = contentLearningTargetMapping
                .Where(kvp => kvp.Value.Item2 == mandatorId)
                .ToDictionary(mapKey => mapKey.Key, mapVal => mapVal.Value.Item1);

            var parameters = new List<SqlParameter>
            {
                DbUtil.Param("@contentLearningTargets", learningTargetMappings),
                new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId }
            };

            // The whole filtered dictionary goes in one procedure call, so no TransactionScope is
            // opened here; an empty filter result still makes the call.
            using (var dba = new DbAccess())
            {
                // do the save
                var returnCode = dba.Execute(spName, parameters);

                // check the result code
                if (returnCode != 0)
                {
                    var ex = new DatabaseException(spName, returnCode);
                    Log.Error(string.Format("Call to '{0}' failed.", spName), ex);
                    throw ex;
                }
            }
        }

        public static void DeleteSubjectRelationships(System.Guid subjectId)
        {
            const string spName = "sp_DeleteTrainingAgendaSubjectRelationships";

            var parameters = new List<SqlParameter>
                    {
                        new SqlParameter("@subjectId", SqlDbType.UniqueIdentifier) {Value = subjectId},
                    };

            using (var dba = new DbAccess())
            {
                // do the delete
                var returnCode = dba.Execute(spName, parameters);

                // check the result code
                if (returnCode != 0)
                {
                    // A nonzero code throws a DatabaseException carrying the procedure name and
                    // code; inside DeleteSubject this leaves its scope uncompleted.
                    throw new DatabaseException(spName, returnCode);
                }
            }
        }

        public static bool DeleteSubject(System.Guid subjectId, AppUser deletingUser)
        {
            // Relationships are removed before the object. The scope completes whenever nothing
            // throws, so if DeleteObject returns false, the relationship delete is still kept and
            // false is returned.
            using (var scope = new TransactionScope())
            {
                // delete the relationships
                DeleteSubjectRelationships(subjectId);

                // delete the object
                var result = BOObjects.DeleteObject(subjectId, deletingUser);

                scope.Complete();
                return result;
            }
        }

        /// <summary>
        /// Mirrors DeleteSubjectRelationships, keyed by learning target id instead of subject id.
        /// </summary>
        public static void DeleteLearningTargetRelationships(System.Guid learningTargetId)
        {
            const string spName = "sp_DeleteTrainingAgendaLearningTargetRelationships";

            var parameters = new List<SqlParameter>
                    {
                        new SqlParameter("@learningTargetId", SqlDbType.UniqueIdentifier) {Value = learningTargetId},
                    };

            using (var dba = new DbAccess())
            {
                // do the delete
                var returnCode = dba.Execute(spName, parameters);

                // check the result code
                if (returnCode != 0)
                {
                    throw new DatabaseException(spName, returnCode);
                }
            }
        }

        public static bool DeleteLearningTargetAndSkill(System.Guid learningTargetId, AppUser deletingUser)
        {
            // Unlike DeleteSubject, the scope completes only when both deletes succeed; on any
            // false result, the relationship delete below is rolled back with everything else.
            using (var scope = new TransactionScope())
            {
                // get the skill and delete it first since this operation only obsoletes the skill, and only when it is not used by
                // any assignments in the Training Agenda
                var relatedSkill = GetSkillForLearningTarget(learningTargetId);

                // delete the relationships
                DeleteLearningTargetRelationships(learningTargetId);

                // The && chain short-circuits: with no related skill, or a skill without an id,
                // result is false and no object is deleted. If deleting the skill returns false,
                // deleting the learning target is not attempted.
                var result = (relatedSkill != null && relatedSkill.Id.HasValue && BOObjects.DeleteObject(relatedSkill.Id.Value, deletingUser)
                        && BOObjects.DeleteObject(learningTargetId, deletingUser));

                if (result)
                {
                    scope.Complete();
                }

                return result;
            }
        }

        /// <summary>
        /// Convenience method to extract and check DataRows from a call to a DbAccess.
        /// </summary>
        /// <param name="returnCode">DbAccess return code.</param>
        /// <param name="data">Call data</param>
        /// <returns>Extracted DataRows.</returns>
        static List<DataRow> ExtractDataRows(int returnCode, DataSet data)
        {
            // Only a nonzero return code, a null DataSet or a DataSet without tables produce null;
            // an empty first table gives an empty list. Any tables after the first are ignored.
            return (returnCode == 0 && data != null && data.Tables.Count != 0)
                ? data.Tables[0].AsEnumerable().ToList() : null;
        }

        /// <summary>
        /// A predefined equality comparer comparing ObjectModel instances by their "description" semantics.
        /// </summary>
        public static IEqualityComparer<ObjectModel> LearningTargetAndSkillViewComparer
        {
            // Returns the same shared description-based instance on every call.
            get { return LearningTargetAndSkillViewComparerInstance; }
        }

        /// <summary>
        /// A predefined equality comparer comparing ObjectModel instances by their "title" semantics.
        /// </summary>
        public static IEqualityComparer<ObjectModel> SubjectViewComparer
        {
            // Returns the same shared title-based instance on every call; it equates objects of
            // the same runtime type whose titles the title comparer deems equal.
            get { return SubjectViewComparerInstance; }
        }
    }
}
