/*
 * Reads and writes TAS question, category and test data through stored procedures, and keeps a
 * shared question cache in step with the database. Each database method creates its own DbAccess,
 * builds SqlParameter values, runs one procedure and closes the connection in a finally block, so
 * the connection is released even when the query throws. Loading a question checks DataLayerCache
 * first, then the database, then the file store for binary content, and stores the assembled
 * object back in the cache. Saving and locking write to the database first and then patch or
 * invalidate the cached entry. Tests are built as model objects and initialised for a given user.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        /// <summary>
        /// Backing field for the protected TestAllCount property; it is zero for each new instance.
        /// </summary>
        private int _testAllCount = 0;
        /// <summary>
        /// Backing field for the public TestSavedCount property; it is zero for each new instance.
        /// </summary>
        private int _testSavedCount = 0;
        private bool? _compressTestSession = null;

        /// <summary>
        /// Progress counters. _progressCount starts at zero explicitly, and _maxProgressCount takes
        /// the int default, which is also zero.
        /// </summary>
        private int _maxProgressCount;
        private int _progressCount = 0;

        /// <summary>
        /// Does no setup itself, because each method creates its own DbAccess when it runs.
        /// </summary>
        public DataLayerDb() {}

        public DataLayerDb(string connString)
        {
            // The connection string goes to a static setter on Database, so this constructor
            // changes state outside the instance instead of keeping it in a field.
            Database.SetSqlConnectionStringForTesting(connString);
        }

        /// <summary>
        /// Returns the ids from the first result table in row order. Each id value is converted to
        /// a string and parsed back into a Guid, so the column may hold either a uniqueidentifier
        /// or its text form. An empty table gives an empty list, never null.
        /// </summary>
        public override List<Guid> GetLockedQuestionIds(Guid mandator_id)
        {
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            List<Guid> result = new List<Guid>();

            try
            {
                DataTable dt = db.GetDataSetRows("sp_GetTasLockedQuestionIds", param).Tables[0];

                foreach(DataRow dr in dt.Rows)
                {
                    result.Add(new Guid(dr["id"].ToString()));
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return result;
        }

        /// <summary>
        /// Returns the first result table unchanged for the caller to read. If the query throws,
        /// the connection is still closed and the exception propagates.
        /// </summary>
        public DataTable GetQuestionsByMandator(Guid mandator_id)
        {
            DbAccess db = new DbAccess();
            DataTable dt = null;

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));

            try
            {
                dt = db.GetDataSetRows("sp_GetTasQuestionsByMandator", param).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }

            return dt;
        }

        /// <summary>
        /// Same pattern as GetQuestionsByMandator, keyed by category id.
        /// </summary>
        public DataTable GetQuestionsByCategory(Guid category_id)
        {
            DbAccess db = new DbAccess();
            DataTable dt = null;

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@category_id", category_id));

            try
            {
                dt = db.GetDataSetRows("sp_GetTasQuestionCategoryQuestions", param).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }

            return dt;
        }

        /// <summary>
        /// Uses the learning-target category type by default.
        /// </summary>
        public Guid GetQuestionParentCategoryId(Guid question_id)
        {
            return this.GetQuestionParentCategoryId(question_id, QuestionCategoryTypes.LearningTarget);
        }

        /// <summary>
        /// Fetches every parent category row of the question and returns the id of the first row
        /// whose categoryType text parses to the requested enum value. Returning from inside try
        /// still runs the finally, so the connection closes on that early exit too. Guid.Empty
        /// means no parent of that type, for example a question filed only under a different
        /// category type.
        /// </summary>
        public Guid GetQuestionParentCategoryId(Guid question_id, QuestionCategoryTypes questionCategoryType)
        {
            DbAccess db = new DbAccess();
            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", question_id));
            try
            {
                DataTable dt = db.GetDataSetRows("sp_GetTasQuestionParentQuestionCategory", param).Tables[0];

                foreach (DataRow dr in dt.Rows)
                {
                    // Enum.Parse accepts either the member name or its numeric text. A value that
                    // matches neither throws instead of skipping the row.
                    QuestionCategoryTypes currentCatTypeInDb = (QuestionCategoryTypes)Enum.Parse(typeof(QuestionCategoryTypes), dr["categoryType"].ToString());

                    if(currentCatTypeInDb == questionCategoryType)
                    {
                        return (Guid)dr["id"];
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return Guid.Empty;
        }

        public override QuestionCategory GetQuestionParentCategory(Guid question_id)
        {
            return this.GetQuestionParentCategory(question_id, QuestionCategoryTypes.LearningTarget);
        }

        /// <summary>
        /// Returns null when the question has no parent of the given type. Otherwise the category
        /// is loaded by id in a second call, which makes two database round trips.
        /// </summary>
        public QuestionCategory GetQuestionParentCategory(Guid question_id, QuestionCategoryTypes questionCategoryType)
        {
            Guid cat_id = this.GetQuestionParentCategoryId(question_id, questionCategoryType);
            if (cat_id != Guid.Empty)
            {
                return this.GetSingleQuestionCategory(cat_id);
            }
            else
            {
                return null;
            }
        }

        public List<Guid> SearchQuestions(Guid mandatorId, int languageId, string name, int? number, bool? locked,
                Question.QuestionDifficulty? difficulty, Question.QuestionType? questionType, int? lastModifierId, DateTime? lastModificationBegin, 
                DateTime? lastModificationEnd, bool? pollOnly)
        {
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandatorId", mandatorId));
            if (number.HasValue)
            {
                param.Add(new SqlParameter("@number", number));
            }
            else
            {
                param.Add(new SqlParameter("@number", DBNull.Value));
            }
            if (locked.HasValue)
            {
                param.Add(new SqlParameter("@locked", locked));
            }
            else
            {
                param.Add(new SqlParameter("@locked", DBNull.Value));
            }
            if (difficulty.HasValue)
            {
                // Enum filters are sent as their underlying int values, so a difficulty whose
                // value is 2 is sent as 2.
                param.Add(new SqlParameter("@difficulty", Convert.ToInt32(difficulty)));
            }
            else
            {
                param.Add(new SqlParameter("@difficulty", DBNull.Value));
            }
            if (questionType.HasValue)
            {
                param.Add(new SqlParameter("@questionType", Convert.ToInt32(questionType)));
            }
            else
            {
                param.Add(new SqlParameter("@questionType", DBNull.Value));
            }
            if (lastModifierId.HasValue)
            {
                param.Add(new SqlParameter("@modifierId", lastModifierId));
            }
            else
            {
                param.Add(new SqlParameter("@modifierId", DBNull.Value));
            }
            if (lastModificationBegin.HasValue)
            {
                param.Add(new SqlParameter("@lastModificationBegin", lastModificationBegin));
            }
            else
            {
                param.Add(new SqlParameter("@lastModificationBegin", DBNull.Value));
            }
            if (lastModificationEnd.HasValue)
            {
                param.Add(new SqlParameter("@lastModificationEnd", lastModificationEnd));
            }
            else
            {
                param.Add(new SqlParameter("@lastModificationEnd", DBNull.Value));
            }
            if (pollOnly.HasValue)
            {
                param.Add(new SqlParameter("@pollOnly", pollOnly));
            }
            else
            {
                param.Add(new SqlParameter("@pollOnly", DBNull.Value));
            }

            param.Add(new SqlParameter("@languageId", languageId));

            // name is a reference type, so it is checked against null instead of HasValue. An
            // empty string is still sent as a real value.
            if (name != null)
            {
                param.Add(new SqlParameter("@name", name));
            }
            else
            {
                param.Add(new SqlParameter("@name", DBNull.Value));
            }

            List<Guid> result = new List<Guid>();

            try
            {
                DataTable dt = db.GetDataSetRows("sp_SearchTasQuestions", param).Tables[0];
                foreach (DataRow dr in dt.Rows)
                {
                    result.Add(new Guid(dr["id"].ToString()));
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return result;
        }

        /// <summary>
        /// The number is matched only against the suffix part, and several questions can share the
        /// same suffix, so a list of ids is returned.
        /// </summary>
        public List<Guid> GetQuestionIdByNumber(Guid mandator_id, int number)
        {
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            param.Add(new SqlParameter("@numberSuffix", number));

            List<Guid> result = new List<Guid>();

            try
            {
                DataTable dt = db.GetDataSetRows("sp_GetTasQuestionIdsByNumber", param).Tables[0];
                foreach (DataRow dr in dt.Rows)
                {
                    result.Add(new Guid(dr["id"].ToString()));
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return result;
        }

        /// <summary>
        /// Takes the number returned by the procedure and moves it past any reserved range it falls
        /// into. Example: with reserved range 100..199, a returned 150 becomes 200. Ranges are
        /// checked once each, in the order the mandator lists them, so a later range can move the
        /// value again. The mandator is loaded while the connection is still open, and the finally
        /// closes it either way.
        /// </summary>
        public int GetNextFreeQuestionNumber(Guid mandator_id)
        {
            DbAccess db = new DbAccess();

            int result = 0;
            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            try
            {
                result = db.Execute("sp_GetTasNextFreeQuestionNumber", param);
                foreach (var intrange in BOMandator.GetMandator(mandator_id).ReservedRanges)
                {
                    if (result >= intrange.Left && result <= intrange.Right)
                    {
                        result = intrange.Right + 1;
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return result;
        }

        public override Question GetQuestion(Guid questionId, SerializeOptions options)
        {
            // Version -1 requests the latest stored version.
            return GetQuestion(questionId, -1, options);
        }

        /// <summary>
        /// Checks DataLayerCache first and uses a hit when the latest version was requested or the
        /// cached version matches. Otherwise it loads the question from the database, fills in file
        /// content, clears answers and caches the result. A null return means there was no cache
        /// hit and either no row or a non-zero procedure result.
        /// </summary>
        private Question GetQuestion(Guid questionId, int version, SerializeOptions options)
        {
            Question result = DataLayerCache.Instance.GetQuestion(questionId, version, options);
            if (result != null)
            {
                if (version == -1 || version == result.Version)
                    return result;
            }

            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", questionId));
            param.Add(new SqlParameter("@version", version));

            try
            {
                DataSet ds;
                int retVal = db.GetDataSetRows(out ds, "sp_GetTasQuestion", param);

                // When the procedure returns non-zero or no row, result keeps whatever the cache
                // lookup produced, which can be a question of a different version.
                if (retVal == 0)
                {
                    DataRowCollection rows = ds.Tables[0].Rows;

                    if (rows.Count > 0)
                    {
                        DataRow dr = rows[0];
                        // The stored XML supplies most fields. The columns read below then
                        // overwrite the creator, lock, number suffix, deletion and version details
                        // with the row's values.
                        result = Question.NewFromXml(new XmlTextReader(new StringReader(dr["questionXml"] as string)), options);

                        // A creator id read from the XML is dropped when the row has no creator.
                        if (result.CreatedByUserId != null && dr["createdBy_user_id"] == DBNull.Value)
                            result.CreatedByUserId = null;
                        result.LockedByUser = (dr["lockedBy_user_id"] != DBNull.Value) ? (int?)dr["lockedBy_user_id"] : null;
                        result.NumberSuffix = CommonHelper.GetInt(dr["numberSuffix"], result.NumberSuffix);

                        // DBNull.ToString() gives an empty string, so this test skips a null
                        // deletion date as well as a missing one.
                        if (dr["deleted"] != null && !String.IsNullOrEmpty(dr["deleted"].ToString()))
                        {
                            result.Deleted = (DateTime)dr["deleted"];
                        }

                        if (dr["version"] != null && dr["version"] != DBNull.Value)
                        {
                            result.Version = (int)dr["version"];
                        }
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }

            // SaveQuestion writes the XML with StoreBinaryInXml off, so file bytes are not in the
            // stored XML. Here every language's binary that has a file id gets its name, MIME type
            // and bytes fetched from the file store. Binaries without a file id are left
            // untouched.
            if (result != null)
            {
                List<MultilingualBinary> mBinaries = new List<MultilingualBinary>();
                result.FillListOfMultilingualBinaries(mBinaries);

                foreach (MultilingualBinary mBin in mBinaries)
                {
                    foreach (int lang in mBin.Binaries.Keys)
                    {
                        Binary binary = mBin.Binaries[lang];
                        if (binary.FileId != Guid.Empty)
                        {
                            string fileName = "";
                            string mimeType = "";
                            byte[] content = null;
                            int fileSize = 0;

                            BOFiles.SelectFile(binary.FileId, ref fileName, ref mimeType, ref content, ref fileSize);
                            binary.FileName = fileName;
                            binary.MimeType = mimeType;
                            binary.Content = content;
                        }
                    }
                }
            }

            // Clear answers in question parts
            if (result != null)
            {
                // Answers are removed from every QuestionPart on load, as they are on save, so
                // neither the returned nor the cached question carries them.
                foreach (QuestionElement element in result.QuestionElements)
                {
                    if (element is QuestionPart)
                    {
                        ((QuestionPart)element).Answers.Clear();
                    }
                }
            }

            // Loads made with WithoutContent are not cached. Other loads are cached, with the
            // third argument true only when the latest version (-1) was requested.
            if (!options.WithoutContent)
            {
                DataLayerCache.Instance.UpdateQuestion(result, options, (version == -1), false);
            }

            return result;
        }

        /// <summary>
        /// Writes the lock to the database first, then updates the cache. A cached latest copy gets
        /// the new lock time and user and is stored back; when no copy is cached, any entry for the
        /// id is invalidated. If the procedure throws, the cache is not touched.
        /// </summary>
        public void LockQuestion(Guid question_id, DateTime lockedTime, int lockedByUser)
        {
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", question_id));
            param.Add(new SqlParameter("@lockedTime", lockedTime));
            param.Add(new SqlParameter("@lockedByUser", lockedByUser));
            try
            {
                db.Execute("sp_LockQuestionByUser", param);
            }
            finally
            {
                db.CloseConnection();
            }

            Question q = DataLayerCache.Instance.GetQuestion(question_id, -1, SerializeOptions.Default);
            if (q != null)
            {
                q.LockedTime = lockedTime;
                q.LockedByUser = lockedByUser;
                DataLayerCache.Instance.UpdateQuestion(q, SerializeOptions.Default, true, true);
            }
            else
            {
                DataLayerCache.Instance.InvalidateObject(question_id, DataLayerCache.ObjectType.Question);
            }
        }

        /// <summary>
        /// Saves in stages: new name and description resources, answer clearing, syncing binaries
        /// with the file store, XML serialisation, then one procedure call. Fresh resource ids are
        /// created on every save. The resources are written before the procedure runs, so they
        /// exist even when the save itself fails.
        /// </summary>
        public override void SaveQuestion(Question q, SerializeOptions options, int? currentUserId)
        {
            DbAccess db = new DbAccess();

            Guid name_resourceId = Guid.NewGuid();
            Guid desc_resourceId = Guid.NewGuid();

            CreateResources(name_resourceId, q.Name);
            CreateResources(desc_resourceId, q.Description);

            // clear answers in question parts
            foreach (QuestionElement element in q.QuestionElements)
            {
                if (element is QuestionPart)
                {
                    ((QuestionPart)element).Answers.Clear();
                }
            }

            // treat all binaries in the question
            List<MultilingualBinary> mBinaries = new List<MultilingualBinary>();
            q.FillListOfMultilingualBinaries(mBinaries);

            // If a binary has content, its file is written, and a new file id is assigned first
            // when it has none. If it has no content but has a file id, it is removed from the
            // question and its file deleted. A binary with neither is left as it is.
            foreach (MultilingualBinary mBin in mBinaries)
            {
                foreach (int lang in mBin.Binaries.Keys)
                {
                    Binary binary = mBin.Binaries[lang];
                    if (binary.Content != null && binary.Content.Length > 0)
                    {
                        if (binary.FileId == Guid.Empty)
                        {
                            binary.FileId = Guid.NewGuid();
                        }

                        BOFiles.UpdateExistingFile(q.MandatorId, binary.FileId, binary.FileName, binary.FileName, "",
                                       binary.MimeType, BOFiles.FileClasses.QuestionImage, binary.Content, "",
                                       currentUserId.HasValue ? currentUserId.Value : 0);
                    }
                    else if (binary.FileId != Guid.Empty)
                    {
                        q.RemoveBinary(binary);
                        BOFiles.DeleteFilePhysical(binary.FileId);
                    }
                }
            }

            StringWriter content = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(content);

            // Turning off StoreBinaryInXml keeps file bytes out of the stored XML, since they live
            // in the file store. The flag is set on the caller's options object and stays set
            // after the call returns.
            options.StoreBinaryInXml = false;
            q.ToXml(writer, options);
            writer.Flush();
            content.Flush();

            var param = new List<SqlParameter>();
            param = new List<SqlParameter>();
            param.Add(new SqlParameter("@type", (int)q.Type));
            param.Add(new SqlParameter("@question_id", q.Id));
            param.Add(new SqlParameter("@creation_id", q.CreationId));
            param.Add(new SqlParameter("@numberPrefix", q.NumberPrefix));
            param.Add(new SqlParameter("@numberSuffix", q.NumberSuffix));
            param.Add(new SqlParameter("@name_resource_id", name_resourceId));
            param.Add(new SqlParameter("@desc_resource_id", desc_resourceId));
            param.Add(new SqlParameter("@mandator_id", q.MandatorId));
            param.Add(new SqlParameter("@lockedBy_user_id", q.LockedByUser));
            param.Add(new SqlParameter("@lockedTime", q.LockedTime));
            param.Add(new SqlParameter("@locked", q.Locked));
            param.Add(new SqlParameter("@pollOnly", q.PollOnly));
            param.Add(new SqlParameter("@difficulty", (int)q.Difficulty));
            param.Add(new SqlParameter("@lockedForPrinting", q.LockedForPrinting));
            param.Add(new SqlParameter("@questionXml", content.ToString()));
            param.Add(new SqlParameter("@current_user_id", currentUserId));
            // The procedure returns the new version number through this output parameter.
            var versionParam = new SqlParameter("@version", SqlDbType.Int);
            versionParam.Direction = ParameterDirection.Output;
            param.Add(versionParam);

            // The writers can be closed here because the XML text has already been copied into the
            // @questionXml parameter.
            writer.Close();
            content.Close();

            try
            {
                int retVal = db.Execute("sp_SaveTasQuestion", param);
                // On a non-zero return the method logs and returns without changing q.Version or
                // the cache. The finally still closes the connection.
                if (retVal != 0)
                {
                    log.ErrorFormat("Question was not saved id='{0}', retVal='{1}'!", q.Id, retVal);
                    return;
                }
                else
                {
                    // update version
                    int realVersion = 0;
                    // If the output value is missing or not an int, q keeps its old version and
                    // only a warning is logged.
                    if (int.TryParse(versionParam.Value.ToString(), out realVersion))
                    {
                        q.Version = realVersion;
                    }
                    else
                    {
                        log.WarnFormat("Question version was not retrieved from database for question id='{0}'!", q.Id);
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }

            // The saved object, now carrying its new version, becomes the cached copy.
            DataLayerCache.Instance.UpdateQuestion(q, options, true, true);
        }

        public override void DeleteQuestion(Guid question_id)
        {
            // deletePermanently is always 0 here. The cache entry is removed in the finally, so it
            // is dropped even when the procedure throws.
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", question_id));
            int deletePermanently = 0;
            param.Add(new SqlParameter("@deletePermanently", deletePermanently));
            try
            {
                db.Execute("sp_DeleteTasQuestion", param);
            }
            finally
            {
                db.CloseConnection();
                DataLayerCache.Instance.RemoveQuestion(question_id);
            }
        }

        /// <summary>
        /// Clears the user's locks in the database only; this method does not touch the cache.
        /// </summary>
        public void UnlockQuestionsByUser(int userId)
        {
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@userId", userId));
            try
            {
                db.Execute("sp_UnlockQuestionsByUser", param);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Runs the mandator-wide procedure for deleted questions and ignores its return value.
        /// </summary>
        public void RemoveDeletedQuestions(Guid mandator_id)
        {
            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            try
            {
                db.Execute("sp_RemoveDeletedQuestions", param);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Calls the four-output overload and discards the question name.
        /// </summary>
        public override void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers)
        {
            PlainMultilingualText questionName;
            this.GetQuestionStatistics(questionId, out correctAnswers, out wrongAnswers, out questionName);
        }

        /// <summary>
        /// The outputs stay at -1, -1 and null unless the procedure returns 0. In that case the
        /// counts come from the first row, and the name is loaded through GetResources when a name
        /// resource id is set.
        /// </summary>
        public void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers, out PlainMultilingualText questionName)
        {
            correctAnswers = -1;
            wrongAnswers = -1;
            questionName = null;

            DbAccess db = new DbAccess();

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", questionId));
            try
            {
                DataSet ds;
                int retVal = db.GetDataSetRows(out ds, "sp_GetTasQuestionStatistics", param);

                if (retVal == 0)
                {
                    correctAnswers = Convert.ToInt32(ds.Tables[0].Rows[0]["correct"]);
                    wrongAnswers = Convert.ToInt32(ds.Tables[0].Rows[0]["incorrect"]);

                    if (ds.Tables[0].Rows[0]["name_resource_id"] != DBNull.Value)
                    {
                        Guid resourceId = new Guid(ds.Tables[0].Rows[0]["name_resource_id"].ToString());
                        questionName = GetResources(resourceId);
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns true only when the procedure returns 0. An exception propagates instead of
        /// producing false.
        /// </summary>
        public bool ResetQuestionStatistics(Guid questionId)
        {
            DbAccess db = new DbAccess();

            var result = 0;
            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", questionId));
            try
            {
                result = db.Execute("sp_RemoveTasQuestionStatistics", param);
            }
            finally
            {
                db.CloseConnection();
            }

            return result == 0;
        }

        /// <summary>
        /// Returns the deleted-question table for the mandator unchanged.
        /// </summary>
        public DataTable GetDeletedQuestions(Guid mandatorId)
        {
            DbAccess db = new DbAccess();
            DataTable dt = null;

            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandatorId));

            try
            {
                dt = db.GetDataSetRows("sp_GetDeletedQuestions", param).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }

            return dt;
        }

        ////////////////////////////////////////////////////////////////////
        // Tests

        protected int TestAllCount
        {
            get { return _testAllCount; }
            set { _testAllCount = value; }
        }

        public int TestSavedCount
        {
            get { return _testSavedCount; }
            set { _testSavedCount = value; }
        }

        public override Test GetTestForPlayer(int user_id, Guid test_id, SerializeOptions options)
        {
            // Looks up the player's AppUser and loads the latest version of the test for that user
            // with SerializeOptions.NoCache.
            AppUser user = AppUser.Get(user_id, false);

            return this.GetTestByUser(test_id, SerializeOptions.NoCache, user);
        }

        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public override Test GetTest(Guid test_id, SerializeOptions options)
        {
            return this.GetTest(test_id, -1, options);
        }

        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public override Test GetTest(TestSession testSession, SerializeOptions options)
        {
            return this.GetTest(testSession.TestId, testSession.TestVersion, options);
        }

        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public Test GetTest(Guid test_id, int version, SerializeOptions options)
        {
            // This method is used for retrieving tests without an interaction with a user and therefore it cannot
            // play with the rules especially the security layer.
            // For that the user will be set to the script user of the owner mandator caused that all security layer rules
            // applies because of needed access rights of processing the test in all information levels.
            Guid? mandatorId = BOItems.GetItemMandatorId(test_id, null);
            // If the item has no mandator id, the default mandator's script user is used.
            Mandator mandator = mandatorId.HasValue ? BOMandator.GetMandator((Guid)mandatorId) : BOMandator.DefaultMandator;

            return this.GetTestByUser(test_id, version, options, mandator.ScriptUser);
        }

        public Test GetTestByUser(Guid test_id, SerializeOptions options, AppUser currentUser)
        {
            return this.GetTestByUser(test_id, -1, options, currentUser);
        }

        /// <summary>
        /// Creates a new Test model, sets its id, version and serialise options, then lets
        /// InitPageData load it for currentUser. Id and InitPageData are reached through
        /// AbstractModelBase&lt;Guid&gt;, so the Test model must derive from that type.
        /// </summary>
        public override Test GetTestByUser(Guid test_id, int version, SerializeOptions options, AppUser currentUser)
        {
            // the new way: nativ model loading.
            Test result = Test.New();
            ((AbstractModelBase<Guid>)result).Id = test_id;
            // A negative version becomes null. For example, -1 from the shorter overload requests
            // the latest version.
            result.Version = (version < 0) ? null : (int?)version;
            result.XmlSerializeOptions = options;

            ((AbstractModelBase<Guid>)result).InitPageData(currentUser, true);

            return result;
        }
    }
}
