/*
 * Database access for tests, test assignments and test sessions. Each method makes its own
 * DbAccess, builds a named SqlParameter list, runs one stored procedure or function, and closes
 * the connection in a finally block. Reads give DataTables, rows, counts or flags, and writes
 * return nothing. Test sessions are read through DataLayerCache.Instance first, and loaded from
 * the database only on a miss; the loaded session is then written back to the cache.
 * CompressOldTestsessions, the private GetTestSession, CompressField and CompressTestSession work
 * together to move session XML into a deflated byte column, which the public GetTestSession reads
 * back through DecompressField.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;
using Veldabex.DataAccess;
using WELRODOR.Utils;

using Veldabex.BizObjects;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core.Enums;
using System.Xml;
using System.IO;
using log4net;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        public DataTable GetTasTestsByModule(Guid module_id, List<Test.TestMode> modes, bool sortAscending, bool fillUserCount)
        {
            // One DbAccess serves every mode. Its connection is closed after each mode's call and
            // the same object is used for the next mode.
            DbAccess dba = new DbAccess();
            // Stays null when modes is empty, so an empty list returns null rather than an empty
            // table.
            DataTable table = null;

            // The procedure is run once per mode. For modes [A, B], A's rows become the result and
            // B's rows are merged into it.
            foreach (Test.TestMode mode in modes)
            {
                List<SqlParameter> @params = new List<SqlParameter>
                    {
                        new SqlParameter("@module_id", module_id),
                        new SqlParameter("@testMode", (int)mode),
                        new SqlParameter("@sortAscending", sortAscending),
                        new SqlParameter("@fillUserCount", fillUserCount)
                    };
                try
                {
                    // Tables[0] throws if the procedure returns no result set. The exception
                    // leaves the method after the finally block closes the connection.
                    DataTable moduleTestTable = dba.GetDataSetRows("sp_GetTasTestsByModule", @params).Tables[0];
                    if (table == null)
                    {
                        table = moduleTestTable;
                    }
                    else
                    {
                        // DataTable.Merge matches rows by primary key when the table has one.
                        // Otherwise it appends them, so a test returned for two modes can then
                        // appear twice.
                        table.Merge(moduleTestTable);
                    }
                }
                finally
                {
                    dba.CloseConnection();
                }
            }

            return table;
        }

        public DataTable GetExercisesExamsBySeminarAndUser(Guid module_id, int user_id, int language_id)
        {
            DbAccess dba = new DbAccess();
            DataTable table = null;
            List<SqlParameter> @params = new List<SqlParameter>
                    {
                        new SqlParameter("@module_id", module_id),
                        new SqlParameter("@user_id", user_id),
						new SqlParameter("@language_id", language_id)
                    };
            try
            {
                // Gives the first result set as it stands. Any exception propagates after the
                // finally block runs.
                table = dba.GetDataSetRows("sp_GetExercisesExamsBySeminarAndUser", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }

            return table;
        }

        public DataRow GetTestInfo(Guid test_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
                {
                    new SqlParameter("@test_id", test_id)
                };
            try
            {
                // Only the first row is used. Further rows from the procedure are ignored.
                DataTable testTable = dba.GetDataSetRows("sp_GetTasTestInfo", @params).Tables[0];
                if (testTable.Rows.Count > 0)
                {
                    // Returning from inside try still runs the finally block, so the connection is
                    // closed on this path too.
                    return testTable.Rows[0];
                }
            }
            finally
            {
                dba.CloseConnection();
            }

            // Reached when the procedure returns an empty first table. Callers must handle null.
            return null;
        }

        public DataRow GetTestInfoEx(Guid test_id, int current_user_id, bool showFrozen)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
                {
                    new SqlParameter("@test_id", test_id),
                    new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id },
                    new SqlParameter("@frozen_test_session", showFrozen)
                };
            try
            {
                DataTable testTable = dba.GetDataSetRows("sp_GetTasTest", @params).Tables[0];
                if (testTable.Rows.Count > 0)
                {
                    return testTable.Rows[0];
                }
            }
            finally
            {
                dba.CloseConnection();
            }

            return null;
        }

        public DataTable GetTestGradesInfo(Guid test_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
                {
                    new SqlParameter("@test_id", test_id)
                };
            try
            {
                // The table is returned straight from inside try. The finally block still closes
                // the connection before the caller gets it.
                return dba.GetDataSetRows("sp_GetTasTestGrades", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }
        }


        /// <summary>
        /// tests for a target group
        /// </summary>
        public DataTable GetTestsByTargetGroup( int targetGroupId )
        {
            DbAccess dba = new DbAccess();
            DataTable table = null;
            List<SqlParameter> @params = new List<SqlParameter>
                {
                    new SqlParameter("@targetGroupId", targetGroupId)
                };
            try
            {
                // Any exception propagates. The null initialiser is only returned if
                // GetDataSetRows returns without a table, and Tables[0] would throw in that case
                // anyway.
                table = dba.GetDataSetRows("sp_GetTasTestsByTargetGroup", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }

            return table;
        }

        public override DataTableTests GetTestsByLearner(int user_id)
        {
            // Delegates with ignoreMaximumTestExecutions false, so the extra parameter is not
            // sent.
            return GetTestsByLearner(user_id, false);
        }

        public override DataTableTests GetTestsByLearner(int user_id, bool ignoreMaximumTestExecutions)
        {
            DbAccess dba = new DbAccess();
            DataTable table = null;
            List<SqlParameter> @params = new List<SqlParameter>
                {
                    new SqlParameter("@user_id", user_id)
                };
            // The parameter is added only when true, and then always with the value 1. When false,
            // the procedure runs without it at all.
            if (ignoreMaximumTestExecutions)
                @params.Add(new SqlParameter("@ignoreMaximumTestExecutions", 1));


            try
            {
                table = dba.GetDataSetRows("sp_GetTestsByLearner", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }

            // Wraps the raw table in DataTableTests for the override's return type.
            return new DataTableTests(table);
        }

        private DataTable GetTestTableByQuestionCategory(Guid questionCategory_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@questionCategory_id", questionCategory_id)
				};
            try
            {
                // Unlike the Tables[0] methods, an empty DataSet gives a new empty DataTable here
                // rather than an exception.
                DataSet ds = dba.GetDataSetRows("sp_GetTasTestsByQuestionCategory", @params);
                if (ds.Tables.Count > 0)
                    return ds.Tables[0];
                else
                    return new DataTable();
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public DataTable GetTestTableByQuestion(Guid question_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@question_id", question_id)
				};
            try
            {
                // Same empty-result rule as the question-category lookup: no result set gives an
                // empty table.
                DataSet ds = dba.GetDataSetRows("sp_GetTasTestsByQuestion", @params);
                if (ds.Tables.Count > 0)
                    return ds.Tables[0];
                else
                    return new DataTable();
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public DataTable GetTestTableByMandator(Guid mandator_id, bool deleted, bool sortAscending, int languageId, AppUser currentUser)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@mandator_id", mandator_id),
					new SqlParameter("@deleted", deleted),
					new SqlParameter("@sortAscending", sortAscending),
					new SqlParameter("@language_id", languageId)
				};

            // Without a current user, neither user parameter is sent.
            if (currentUser != null)
            {
                @params.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId });
                // The hash code of the function check is sent as an Int flag. For a bool this is 1
                // for true and 0 for false.
                @params.Add(new SqlParameter("@hasFullItemRight", SqlDbType.Int) { Value = currentUser.HasFunction(Function.SHOW_ITEMS_FULL).GetHashCode() });
            }


            try
            {
                return dba.GetDataSetRows("sp_GetTasTestsByMandator", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public DataTable GetTasTestToModuleAssignment(Guid test_id, Guid module_id, int user_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            // Guid.Empty stands for no module. In that case @module_id is left out instead of
            // being sent as an all-zero Guid.
            if (module_id != Guid.Empty)
            {
                @params.Add(new SqlParameter("@module_id", module_id));
            }
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@user_id", user_id));

            try
            {
                return dba.GetDataSetRows("sp_GetTasTestToModuleAssignment", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public bool IsTestGroupTest(Guid test_id, Guid module_id, int user_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();

            @params.Add(new SqlParameter("@test_id", test_id));
            // As in the assignment lookup, an empty module id leaves @module_id out.
            if (module_id != Guid.Empty)
            {
                @params.Add(new SqlParameter("@module_id", module_id));
            }

            @params.Add(new SqlParameter("@user_id", user_id));

            try
            {
                int? result = dba.ExecuteNullableResult("fn_IsTestGroupTest", @params);
                // Only an exact result of 1 counts as true. A null result or any other number
                // gives false.
                return result.HasValue && result.Value == 1;
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public DataTable GetTasAssignedTestModules(Guid test_id, bool load_test_table)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@test_id", test_id),
                    new SqlParameter("@test_table", load_test_table)
				};
            try
            {
                return dba.GetDataSetRows("sp_GetTasAssignedTestModules", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public DataTable GetTasAssignedModuleEduOffers(Guid module_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
                {
                    new SqlParameter("@module_id", module_id)
                };
            try
            {
                return dba.GetDataSetRows("sp_GetTasAssignedModuleEduOffers", @params).Tables[0];
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        /// <summary>
        /// Assign a test from inventory to a seminar 
        /// </summary>
        public void ApplyTestToSeminar(Guid test_id, Guid module_id, DateTime? availableFrom, DateTime? availableTo, bool manualStart, int sortOrder, bool hidden, bool? showInAppointments)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@module_id", module_id));
            @params.Add(new SqlParameter("@availableFrom", availableFrom));
            @params.Add(new SqlParameter("@availableTo", availableTo));
            // A null showInAppointments is sent as false. A given value is sent unchanged.
            @params.Add(new SqlParameter("@showInAppointments", showInAppointments.HasValue?showInAppointments:false));


            // The bool flags are turned into 0 or 1 before they are added as parameters.
            int tmpManualStart = 0;
            if (manualStart)
            {
                tmpManualStart = 1;
            }

            @params.Add(new SqlParameter("@manualStart", tmpManualStart));
            @params.Add(new SqlParameter("@sortOrder", sortOrder));

            int tmpHidden = 0;
            if (hidden)
            {
                tmpHidden = 1;
            }
            @params.Add(new SqlParameter("@hidden", tmpHidden));
            try
            {
                // Any exception from the procedure propagates to the caller after the connection
                // is closed.
                dba.Execute("sp_ApplyTestToSeminar", @params);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        /// <summary>
        /// Assign a test from inventory to a seminar 
        /// </summary>
        public void ApplyTestToSeminar(Guid test_id, Guid module_id, DateTime? availableFrom, DateTime? availableTo, bool manualStart, int sortOrder, bool hidden)
        {
            // Same as the overload above, but @showInAppointments is not sent at all. A false
            // value sent by the other overload is not the same as this omission.
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@module_id", module_id));
            @params.Add(new SqlParameter("@availableFrom", availableFrom));
            @params.Add(new SqlParameter("@availableTo", availableTo));
    
            int tmpManualStart = 0;
            if (manualStart)
            {
                tmpManualStart = 1;
            }

            @params.Add(new SqlParameter("@manualStart", tmpManualStart));
            @params.Add(new SqlParameter("@sortOrder", sortOrder));

            int tmpHidden = 0;
            if (hidden)
            {
                tmpHidden = 1;
            }
            @params.Add(new SqlParameter("@hidden", tmpHidden));
            try
            {
                dba.Execute("sp_ApplyTestToSeminar", @params);
            }
            finally
            {
                dba.CloseConnection();
            }
        }



        public void RemoveAllTestsFromEduOffer(int eduOffer_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@eduOffer_id", eduOffer_id));

            try
            {
                // Removes every test link of the offer in one procedure call. Nothing here checks
                // that any rows were affected.
                dba.Execute("sp_RemoveTestsFromEduOffer", @params);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public void ApplyTestToEduOffer(Guid test_id, int eduOffer_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@eduOffer_id", eduOffer_id));

            try
            {
                // Adds a single test-to-offer link. Duplicate handling is left to the procedure.
                dba.Execute("sp_ApplyTestToEduOffer", @params);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public void RemoveTestFromSeminar(Guid test_id, Guid module_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@module_id", module_id));

            try
            {
                // The reverse of ApplyTestToSeminar for one test and module pair.
                dba.Execute("sp_RemoveTestFromSeminar", @params);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        /// <summary>
        /// Number of times the user has executed a test
        /// </summary>
        public int GetTestExecutionCount(Guid test_id, int user_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@user_id", user_id));

            int result = 0;
            try
            {
                // The count is whatever Execute returns for the function. An exception is not
                // caught, so the initial 0 is never returned on failure; the error reaches the
                // caller.
                result = dba.Execute("fn_GetTestExecutionCount", @params);
            }
            finally
            {
                dba.CloseConnection();
            }

            return result;
        }

        /// <summary>
        /// Number of times the user has executed a Trainingsfeedback
        /// </summary>
        public int GetTrainingFeedbackExecutionCount(Guid test_id, int user_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            @params.Add(new SqlParameter("@test_id", test_id));
            @params.Add(new SqlParameter("@user_id", user_id));

            int result = 0;
            try
            {
                // Same pattern as GetTestExecutionCount, using the training-feedback function.
                result = dba.Execute("fn_GetTrainingFeedbackExecutionCount", @params);
            }
            finally
            {
                dba.CloseConnection();
            }

            return result;
        }

        private bool CompressTestSessionXML
        {
            get
            {
                // The first read stores false into the nullable backing field when it is still
                // null. Later reads return whatever the field holds.
                if (_compressTestSession == null)
                {
                    _compressTestSession = false;
                }

                return _compressTestSession.Value;
            }
        }

        #region testsession

        public DataTable GetOpenTestSessionsByQuestion(Guid question_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@question_id", question_id)
				};

            try
            {
                // Unlike the question-based test lookups, no result set gives null here, not an
                // empty table.
                DataSet ds = dba.GetDataSetRows("sp_GetTasOpenTestSessionIdByQuestionId", @params);
                if (ds.Tables.Count > 0)
                    return ds.Tables[0];
                else
                    return null;
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public int ExistingOpenTestSessionCountWithQuestion(Guid question_id)
        {
            DbAccess dba = new DbAccess();
            int result = 0;
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@question_id", question_id)
				};
            try
            {
                // The returned count is the integer Execute gives for the procedure.
                result = dba.Execute("sp_GetTasOpenTestSessionCountByQuestionId", @params);
            }
            finally
            {
                dba.CloseConnection();
            }
            return result;
        }

        public override void DeleteTasTestSessionPhysical(Guid testsession_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@testSession_id", testsession_id)
				};
            try
            {
                dba.Execute("sp_DeleteTasTestSessionPhysical", @params);
            }
            finally
            {
                dba.CloseConnection();
                // The cache entry is removed in finally, after the connection is closed. This also
                // runs when the delete throws, so the cached session is dropped on every path.
                DataLayerCache.Instance.RemoveTestSession(testsession_id);
            }
        }
        #endregion

        #region compression

        internal void CompressTestSession(Guid TestSessionId, byte[] testSessionXmlBytes)
        {


            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
                {
                     new SqlParameter("@id", TestSessionId),
                     new SqlParameter("@testSessionXmlBytes", testSessionXmlBytes)
                };

            try
            {
                // Stores the deflated bytes for one session id, as produced by CompressField.
                dba.Execute("sp_CompressTestsession", @params);
            }
            catch (System.Exception e)
            {
                // Failures are logged and swallowed, so CompressOldTestsessions goes on with the
                // next session and cannot tell that this one failed. The return still runs the
                // finally block.
                log.Error(e);
                return;
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        public int CompressOldTestsessions(int DaysThreshold)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>();
            int AffectedRecords = 0;
            // DaysThreshold is handed to the procedure. Which sessions count as old is decided
            // there.
            @params.Add(new SqlParameter("@daysThreshold", DaysThreshold));
            try
            {
                System.Data.DataSet ds = dba.GetDataSetRows("sp_GetUncompressedTasTestSessions", @params);

                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    // The return value is the number of sessions listed, not the number actually
                    // compressed. With 5 rows listed and 1 missing, it still returns 5.
                    AffectedRecords = ds.Tables[0].Rows.Count;

                    log.Debug("AffectedRecords" + AffectedRecords.ToString());
                    foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                    {
                        log.Debug("drID" + dr["ID"]?.ToString());
                        // Each session is re-read through the private GetTestSession, which opens
                        // its own DbAccess. This happens while the outer connection is not yet
                        // closed.
                        System.Data.DataRow dr_ts = GetTestSession(new System.Guid(dr["ID"].ToString()));
                        if (dr_ts != null)
                        {
                            // Text that is not compressed stays in the plain XML column.
                            byte[] zipped = CompressField(dr_ts["testSessionXml"].ToString());
                            // A null result from CompressField, whether from unencodable text or a
                            // logged failure, skips storing. The next debug line is written either
                            // way.
                            if (zipped != null)
                                CompressTestSession(new System.Guid(dr_ts["ID"].ToString()), zipped);
                            log.Debug("Compressing testsession " + dr_ts["ID"].ToString());
                        }
                        else
                        {
                            // The private GetTestSession gives null when the session row is
                            // missing or its read failed. Such ids are only logged.
                            log.Debug("TS not found" + dr["ID"]?.ToString());
                        }
                    }
                }
            }
            finally
            {
                dba.CloseConnection();
            }

            return AffectedRecords;
        }

        internal byte[] DecompressField(byte[] input)
        {
            try
            {
                // An empty array gives null without touching the inflater. A null array throws, is
                // caught below, and also gives null.
                if (input.Length < 1)
                {
                    return null;
                }
                // Reads the zlib-wrapped deflate stream that CompressField writes with
                // DeflaterOutputStream.
                InflaterInputStream decompressionStream = new InflaterInputStream(new MemoryStream(input));
                MemoryStream outStream = new MemoryStream();
                byte[] bytes = new byte[4096];

                int numBytes;
                while (true)
                {
                    // Decompressed data is copied in 4096-byte chunks until Read returns 0 or
                    // less. For 10000 output bytes the reads give 4096, 4096, 1808, then 0.
                    numBytes = decompressionStream.Read(bytes, 0, bytes.Length);
                    if (numBytes <= 0)
                        break;
                    outStream.Write(bytes, 0, numBytes);
                }
                decompressionStream.Close();
                return outStream.ToArray();
            }
            catch (System.Exception ex)
            {
                // Any failure, such as corrupt bytes, is logged and turned into null.
                // GetTestSession then falls back to the plain XML column.
                log.Error("DecompressField failed!\r\n", ex);
            }
            return null;
        }

        /// <summary>
        /// Compresses the text at the best deflate level with a 131072-byte (128 KiB) buffer.
        /// Encoding.Default is the machine's ANSI code page. GetTestSession decodes with the same
        /// encoding, so text that the code page cannot hold is not compressed and gives null.
        /// Failures are logged and give null.
        /// </summary>
        internal byte[] CompressField(string input)
        {
            try
            {
                byte[] inputBytes = Encoding.Default.GetBytes(input);
                // If the code page cannot encode a character, GetBytes replaces it. The decoded
                // string then differs from the input, so a lossy byte form is never stored.
                if (Encoding.Default.GetString(inputBytes) != input)
                {
                    return null;
                }
                MemoryStream memoryStream = new MemoryStream();
                var compressionStream = new DeflaterOutputStream(memoryStream, new Deflater((int)Deflater.BEST_COMPRESSION), 131072);
                compressionStream.Write(inputBytes, 0, inputBytes.Length);
                // Close finishes the deflater and writes its remaining output; without it the
                // array would lack the stream's tail. It also closes memoryStream, but ToArray
                // still works on a closed MemoryStream.
                compressionStream.Close();

                return memoryStream.ToArray();

            }
            catch (System.Exception ex)
            {
                log.Error("CompressField failed!\r\n", ex);
                return null;
            }
        }



        #endregion


        #region testsession

        // retrieves a test session with or without questions from the db
        public override TestSession GetTestSession(Guid testsession_id, SerializeOptions options)
        {
            // The cache is checked first under the requested options.
            TestSession result = DataLayerCache.Instance.GetTestSession(testsession_id, options);

            // A request without questions can also be met by a cached full session, so the Default
            // entry is tried as a second lookup.
            if (result == null && SerializeOptions.NoQuestions.Equals(options))
            {
                result = DataLayerCache.Instance.GetTestSession(testsession_id, SerializeOptions.Default);
            }

            if (result != null)
            {
                return result;
            }

            log.Debug("DataLayerDb.GetTestSession(" + testsession_id + ") started...");

            StopWatch sw = new StopWatch();

            DbAccess dba = new DbAccess();
            TestSession session = null;
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@testSession_id", testsession_id)
                };

            try
            {
                DataSet ds = null;
                // Parsing happens only when the returned count is 0. Any other count leaves
                // session null, and null is what gets cached and returned.
                int recordsAffected = dba.GetDataSetRows(out ds, "sp_GetTasTestSession", @params);
                if (recordsAffected == 0)
                {
                    string xmlString = string.Empty;
                    // A missing first row makes Rows[0] throw. The catch below logs it, and the
                    // method goes on with a null session.
                    if (ds.Tables[0].Rows[0]["testSessionXmlBytes"] != System.DBNull.Value)
                    {
                        // The compressed byte column is preferred. It is decoded with
                        // Encoding.Default, the same encoding CompressField used to produce the
                        // bytes.
                        byte[] tmpXmlString = DecompressField((byte[])ds.Tables[0].Rows[0]["testSessionXmlBytes"]);
                        if (tmpXmlString != null)
                        {
                            xmlString = Encoding.Default.GetString(tmpXmlString);
                        }
                    }
                    // Falls back to the plain XML column when there are no bytes, when
                    // decompression gave null, or when it gave empty text.
                    if (string.IsNullOrEmpty(xmlString))
                    {
                        if (ds.Tables[0].Rows[0]["testSessionXml"] != System.DBNull.Value)
                        {
                            xmlString = ds.Tables[0].Rows[0]["testSessionXml"] as string;
                        }
                    }

                    // Parse errors from the XML are caught below and logged, leaving session null.
                    session = TestSession.NewFromXml( new XmlTextReader(new StringReader(xmlString)), options );
                    
                    // clear the user id if the database has none for this test session
                    if (session.UserId != null && ds.Tables[0].Rows[0]["user_id"] == System.DBNull.Value)
                    {
                        session.UserId = null;
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error(string.Format("sp_GetTasTestSession failed! testSessionId={0}", testsession_id), ex);
            }
            finally
            {
                dba.CloseConnection();
            }
            if (session != null)
            {
                // set questions
                foreach (TestSessionPart sessionPart in session.Parts)
                {
                    // Parts already marked complete are left as the XML or cache gave them. Only
                    // incomplete parts trigger a question query.
                    if (!sessionPart.SessionQuestionsComplete)
                    {
                        var questionIdsWithData = GetTestSessionQuestionsAll(session.Id, sessionPart.Id);

                        // In this branch only the counters are filled in from the query rows. The
                        // part is not marked complete, so its question list stays as parsed.
                        if (options.WithoutQuestions)
                        {
                            //make sure to set the SessionQuestionsCount
                            sessionPart.SetSessionQuestionsCount(questionIdsWithData.Rows.Count);

                            var _answeredQuestionCount = 0;
                            var _correctQuestionCount = 0;
                            var _incorrectQuestionCount = 0;

                            foreach (DataRow questionRow in questionIdsWithData.Rows)
                            {
                                // A DBNull cell is not null. Its ToString is empty, so TryParse
                                // leaves count at 0 and the row counts as unanswered.
                                if (questionRow["answeredCount"] != null)
                                {
                                    var count = 0;

                                    // Example: rows with answeredCount/answeredCorrectly of 2/1,
                                    // 0/empty and 1/0 give 2 answered, 1 correct and 1 incorrect.
                                    int.TryParse(questionRow["answeredCount"].ToString(), out count);

                                    if (count > 0)
                                    {
                                        _answeredQuestionCount++;

                                        if (questionRow["answeredCorrectly"] != null && !string.IsNullOrEmpty(questionRow["answeredCorrectly"].ToString()))
                                        {
                                            var isCorrect = -1;

                                            // TryParse sets isCorrect to 0 when parsing fails, so
                                            // a non-empty, non-numeric value counts as incorrect.
                                            // Numbers other than 0 and 1 count as neither.
                                            int.TryParse(questionRow["answeredCorrectly"].ToString(), out isCorrect);

                                            if (isCorrect == 0)
                                                _incorrectQuestionCount++;
                                            else if (isCorrect == 1)
                                                _correctQuestionCount++;
                                        }
                                    }
                                }
                            }

                            sessionPart.SetAnsweredQuestionCount(_answeredQuestionCount);
                            sessionPart.SetCorrectQuestionCount(_correctQuestionCount);
                            sessionPart.SetIncorrectQuestionCount(_incorrectQuestionCount);
                        }
                        else //if not without questions
                        {
                            var dict = new Dictionary<Guid, TestSessionQuestion>();
                            foreach (var tsq in sessionPart.SessionQuestions)
                            {
                                // The questions parsed from the XML are kept by id as a fallback.
                                // A duplicate id makes Add throw, and that exception is not caught
                                // in this method.
                                dict.Add(tsq.Id, tsq);
                            }

                            // The list is rebuilt in the order of the query rows. IndexWithinPart
                            // is each question's position in the rebuilt list.
                            sessionPart.SessionQuestions.Clear();

                            //update the existing questions with current data
                            foreach (var questionIdWithData in questionIdsWithData.Rows)
                            {
                                // Rows whose id converts to Guid.Empty are skipped.
                                var questionId = CommonHelper.GetGuid(((DataRow)questionIdWithData)["questionId"].ToString());
                                if (questionId != Guid.Empty)
                                {
                                    // Fresh data from the database wins. The XML copy is used only
                                    // when this lookup gives null, and an id found in neither
                                    // source is dropped. Example: rows q2, q1, q9, with fresh data
                                    // only for q2 and XML holding q1 and q3, give q2 at 0 and q1
                                    // at 1.
                                    TestSessionQuestion sessionQuestion = GetTestSessionQuestionByPartId(session.Id, sessionPart.Id, questionId, options);

                                    if (sessionQuestion != null)
                                    {
                                        sessionQuestion.IndexWithinPart = sessionPart.SessionQuestions.Count;
                                        sessionPart.SessionQuestions.Add(sessionQuestion);
                                    }
                                    else if (dict.ContainsKey(questionId))
                                    {
                                        dict[questionId].IndexWithinPart = sessionPart.SessionQuestions.Count;
                                        sessionPart.SessionQuestions.Add(dict[questionId]);
                                    }
                                }
                            }

                            //if there is no data available, add all questions without data
                            if (sessionPart.SessionQuestions.Count == 0 && dict.Count > 0)
                            {
                                sessionPart.SessionQuestions.AddRange(dict.Values);
                            }

                            // Marks the part as complete, so a later load of this same object
                            // skips the query for it.
                            sessionPart.SessionQuestionsComplete = true;
                        }
                    }
                }

                // A language id of zero or below is replaced by the one from options.
                if(session.LanguageId <= 0)
                {
                    session.LanguageId = options.BOLanguageId;
                }
            }

            log.Debug(sw.EndTick("DataLayerDb.GetTestSession(" + testsession_id + ") took: "));
            
            // Reached on every path after the database read, including when session is null. The
            // result is cached under the requested options, so the next call with them is answered
            // by the first lookup.
            DataLayerCache.Instance.UpdateTestSession(session, options);
            return session;
            
        }

        private DataRow GetTestSession(Guid testsession_id)
        {
            DbAccess dba = new DbAccess();
            List<SqlParameter> @params = new List<SqlParameter>
				{
					new SqlParameter("@testSession_id", testsession_id)
                };

            DataSet ds = null;
            try
            {
                ds = dba.GetDataSetRows("sp_GetTasTestSession", @params);

                if (ds != null && ds.Tables.Count > 0)
                {
                    // Rows[0] throws when the first table is empty. The catch logs this and the
                    // method returns null, which CompressOldTestsessions reports as not found.
                    return ds.Tables[0].Rows[0];
                }
            }
            catch (System.Exception ex)
            {
                log.Error(string.Format("sp_GetTasTestSession failed! testSessionId={0}", testsession_id), ex);
            }
            finally
            {
                dba.CloseConnection();
            }
            return null;
        }
        #endregion
    }
}
