/*
 * Keeps cached categories, questions and tests consistent across load-balanced nodes by using a
 * shared database table of invalidations. Each process gets a node GUID and a watermark, which is
 * the highest invalidation row id already handled. Removing an object, or updating it with
 * invalidate set, changes the local single-machine cache and then inserts a row naming the object,
 * its type and this node. InvalidateCache reads rows that other nodes wrote above the watermark,
 * removes those objects locally and advances the watermark. The timestamp subclass runs that pass
 * from its getters on cache hits, and test sessions live only in the ASP.NET session.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

using WELRODOR.Utils;

using log4net;
using Veldabex.DataAccess;
using System.Data.SqlClient;
using System.Data;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// Base class for all load balanced data layer cache (NLB) implementation that uses a central database for invalidation information.    
    /// Due to realtime requirements of current system, all of these classes invalidate the cache by uid, not version. Synchronization of caches is therefore risky.
    /// </summary>
    public abstract class DataLayerCacheNLBbase : DataLayerCacheSingleMachine
    {
        /// <summary>
        /// Every construction reruns Initialisation, which replaces the static node id and rereads
        /// the watermark; both are shared by all instances.
        /// </summary>
        protected DataLayerCacheNLBbase()
        {
            Initialisation();
        }
        
        private static readonly ILog log = LogManager.GetLogger(typeof(DataLayerCacheNLBbase));


        // Key to track the session of the test client
        private const string KEY_TEST_SESSION_ID = "UserLastTestSessionId";
        private const string KEY_TEST_SESSION = "UserLastTestSession";
        private const string KEY_TEST_SESSION_OPTIONS = "UserLastTestSessionOptions";


        /// <summary>
        /// The highest invalidation-table row id this process has already applied. InvalidateCache
        /// asks only for rows above it and raises it as rows are applied.
        /// </summary>
        protected static long _objectMaxId = 1;
        /// <summary>
        /// Marks this process's own rows in the shared table so it can skip them. Initialisation
        /// replaces the initial value with a new GUID.
        /// </summary>
        protected static string _nodeId = "Node1";

        /// <summary>
        /// Starts the watermark at the table's current maximum, so rows written before this process
        /// started are not replayed. On an empty table MAX returns NULL, which the reader yields as
        /// DBNull rather than null. The parse branch therefore runs, and the failed TryParse sets
        /// the watermark to 0. A connection or query failure is only logged and leaves the previous
        /// value.
        /// </summary>
        protected static void Initialisation()
        {
            _nodeId = Guid.NewGuid().ToString();

            using (SqlConnection c = Database.CreateConnection())
            using (SqlCommand cmd = new SqlCommand("SELECT max(Id) AS Id FROM dbo.tblDataLayerCacheInvalidObjects", c))
            {
                SqlDataReader r = null;
                try
                {
                    c.Open();
                    r = cmd.ExecuteReader();

                    // read only once
                    if (r != null && r.Read())
                    {
                        try
                        {
                            if (r["Id"] != null)
                                long.TryParse(r["Id"].ToString(), out _objectMaxId);
                            else
                                _objectMaxId = 1;
                        }
                        catch
                        {
                            _objectMaxId = 1;
                        }
                    }

                    return;
                }
                catch (Exception e)
                {
                    log.Error("ObjectMaxId initialisation failed!", e);
                }
                finally
                {
                    if (r != null)
                        r.Close();
                }
            }
        }


        /// <summary>
        /// Invalidates cached objects based on invalidation table
        /// </summary>
        /// <returns>Number of invalidated objects</returns>
        protected virtual int InvalidateCache()
        {
            // Loads the rows written by other nodes above the watermark into memory first. If the
            // query fails it is logged, and the empty table makes the method return 0 without
            // touching the cache.
            DataTable dt = new DataTable();
            using (var c = Database.CreateConnection())
            using (var a = new SqlCommand("SELECT * FROM dbo.tblDataLayerCacheInvalidObjects where NodeId <> @NodeId and Id>@Id", c))
            {
                a.Parameters.AddWithValue("@NodeId", _nodeId);
                a.Parameters.AddWithValue("@Id", _objectMaxId);
                try
                {
                    SqlDataAdapter da = new SqlDataAdapter(a);
                    c.Open();
                    da.Fill(dt);
                    c.Close();
                }
                catch (Exception e)
                {
                    log.Error("DataLayerCacheNLBSqlNotification.CachedObjectOnChanged failed!", e);
                }
            }

            foreach (DataRow dr in dt.Rows)
            {
                // InvalidateObject stores ObjectType as a number. Enum.Parse accepts numeric text,
                // so a stored 3 becomes the member whose value is 3.
                DataLayerCache.ObjectType ot = (DataLayerCache.ObjectType)
                    Enum.Parse(typeof(DataLayerCache.ObjectType), dr["ObjectType"].ToString());
                Guid id = new Guid(dr["ObjectId"].ToString());
                log.Debug(string.Format("{0} with id = '{1}' invalidated!", ot, id));

                // Calls the base single-machine removals directly, because the overrides in this
                // class would write a fresh invalidation row for every row received. Types without
                // a case are skipped but still advance the watermark.
                switch (ot)
                {
                    case DataLayerCache.ObjectType.Category:
                        base.RemoveSingleCategory(id);
                        break;

                    case DataLayerCache.ObjectType.Question:
                        base.RemoveQuestion(id);
                        break;

                    case DataLayerCache.ObjectType.Test:
                        base.RemoveTest(id);
                        break;
                }

                // The cast requires the Id column to come back as a 64-bit integer. Each row is
                // compared, so the watermark ends at the largest Id seen whatever order the rows
                // arrive in.
                if ((long)dr["Id"] > _objectMaxId)
                    _objectMaxId = (long)dr["Id"];
            }

            // Counts every fetched row, including rows whose type has no case.
            return dt.Rows.Count;
        }


        /// <summary>
        /// remove all objects from cache with specified properties
        /// </summary>
        /// <param name="objectId">item id</param>
        /// <param name="objectType">object type</param>
        public override void InvalidateObject(Guid objectId, DataLayerCache.ObjectType objectType)
        {
            // An empty id is never published.
            if (objectId == Guid.Empty)
                return;

            using (var c = Database.CreateConnection())
            using (var a = new SqlCommand("INSERT INTO dbo.tblDataLayerCacheInvalidObjects (ObjectId, ObjectType, NodeId) values (@ObjectId, @ObjectType, @NodeId)", c))
            {
                // The type is stored as its Int16 value, which InvalidateCache parses back; the
                // node id lets the writing node skip its own row.
                a.Parameters.AddWithValue("@ObjectId", objectId.ToString());
                a.Parameters.AddWithValue("@ObjectType", Convert.ToInt16(objectType));
                a.Parameters.AddWithValue("@NodeId", _nodeId);
                try
                {
                    c.Open();
                    a.ExecuteNonQuery();
                    c.Close();
                }
                catch (Exception e)
                {
                    // A failed insert is only logged, so other nodes keep serving their cached
                    // copy of the object.
                    log.Error("InvalidateObject() failed!", e);
                }
            }
        }


        /// <summary>
        /// The remove and update overrides share one pattern: change the local cache through the
        /// base class, then publish an invalidation row so other nodes drop their copies. Updates
        /// publish only when invalidate is true, and a null object is ignored.
        /// </summary>
        public override void RemoveSingleCategory(Guid categoryId)
        {
            base.RemoveSingleCategory(categoryId);
            InvalidateObject(categoryId, DataLayerCache.ObjectType.Category);
        }
        public override void UpdateSingleCategory(QuestionCategory category, bool invalidate)
        {
            if (category == null)
                return;

            base.UpdateSingleCategory(category, invalidate);
            
            if(invalidate)
                InvalidateObject(category.Id, DataLayerCache.ObjectType.Category);
        }

        public override void RemoveQuestion(Guid questionId)
        {
            base.RemoveQuestion(questionId);
            InvalidateObject(questionId, DataLayerCache.ObjectType.Question);
        }
        public override void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate)
        {
            if (question == null)
                return;

            base.UpdateQuestion(question, options, currentVersion, invalidate);
            
            if (invalidate)
                InvalidateObject(question.Id, DataLayerCache.ObjectType.Question);
        }

        public override void RemoveTest(Guid testId)
        {
            base.RemoveTest(testId);
            InvalidateObject(testId, DataLayerCache.ObjectType.Test);
        }
        public override void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate)
        {
            if (test == null) return;

                base.UpdateTest(test, options, currentVersion, invalidate);
                        
            // Test.Id is nullable, and .Value throws if the test has no id.
            if(invalidate)
                InvalidateObject(test.Id.Value, DataLayerCache.ObjectType.Test);
        }

        #region Test client session, don't get database involved

        /// <summary>
        /// Keeps only the latest test session per web session under three keys, with no database or
        /// cross-node invalidation. A stored session is returned only when both its id and its
        /// options equal the request. Otherwise, or when there is no current HttpContext or
        /// session, the result is null, and lookup errors are logged rather than thrown.
        /// </summary>
        public override TestSession GetTestSession(Guid testSessionId, SerializeOptions options)
        {
            TestSession ts = null;
            HttpSessionState s = (HttpContext.Current == null) ? null : HttpContext.Current.Session;
            if (s != null)
            {
                // Locking the session object serializes the three session methods across
                // concurrent requests that share one web session, so the three keys are read and
                // written as a unit.
                lock (s)
                {
                    try
                    {
                        if (s[KEY_TEST_SESSION_ID] != null) //test client session handling
                        {
                            if ((s[KEY_TEST_SESSION_ID].ToString() == testSessionId.ToString()) && 
                                (s[KEY_TEST_SESSION_OPTIONS] != null) && (s[KEY_TEST_SESSION_OPTIONS].Equals(options)))
                                ts = s[KEY_TEST_SESSION] as TestSession;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(String.Format("GetTestSession failed! testSessionId={0}", testSessionId), e);
                    }
                }
            }

            return ts;
        }
        public override void RemoveTestSession(Guid testSessionId)
        {
            HttpSessionState s = (HttpContext.Current == null) ? null : HttpContext.Current.Session;
            if (s != null)
            {
                lock (s)
                {
                    // Clears the stored session whatever testSessionId is given.
                    s[KEY_TEST_SESSION_ID] =  null;
                    s[KEY_TEST_SESSION] = null;
                    s[KEY_TEST_SESSION_OPTIONS] = null;
                }
            }
        }

        public override void UpdateTestSession(TestSession testSession, SerializeOptions options)
        {
            HttpSessionState s = (HttpContext.Current == null) ? null : HttpContext.Current.Session;
            // A null test session is not stored and leaves any earlier one in place. Storing
            // replaces the previous id, session and options together.
            if (testSession != null && s != null)
            {
                lock (s)
                {
                    // test client session handling
                    s[KEY_TEST_SESSION_ID] = testSession.Id.ToString();
                    s[KEY_TEST_SESSION] = testSession;
                    s[KEY_TEST_SESSION_OPTIONS] = options;
                }
            }
        }

        #endregion
    }


    /// <summary>
    /// Load balanced data layer cache (NLB) implementation that uses a central database with timestamp based invalidation information.
    /// </summary>
    public class DataLayerCacheNLBTimeStamp : DataLayerCacheNLBbase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DataLayerCacheNLBTimeStamp));

        /// <summary>
        /// The time the last check finished; a call proceeds only if it started later than this.
        /// </summary>
        private static DateTime _timeStamp = DateTime.Now;
        private static object _timeStampLock = new object();
        /// <summary>
        /// One connection shared by all instances and kept open between checks; it is used only
        /// inside _timeStampLock.
        /// </summary>
        private static SqlConnection _connection = Database.CreateConnection();


        /// <summary>
        /// Runs a cheap count of pending rows first and calls the full base pass only when the
        /// count is positive. refreshTime is taken before the lock. A caller that waited while
        /// another thread finished a check therefore sees a later _timeStamp and returns 0 instead
        /// of querying again.
        /// </summary>
        protected override int InvalidateCache()
        {
            DateTime refreshTime = DateTime.Now;

            lock (_timeStampLock)
            {
                if (refreshTime > _timeStamp)
                {
                    int icount = 0;
                    using (var a = new SqlCommand("SELECT count(Id) FROM dbo.tblDataLayerCacheInvalidObjects where NodeId <> @NodeId and Id>@Id", _connection))
                    {
                        a.Parameters.AddWithValue("@NodeId", _nodeId);
                        a.Parameters.AddWithValue("@Id", _objectMaxId);
                        try
                        {
                            if (_connection.State != ConnectionState.Open)
                                _connection.Open();

                            // Concatenation turns the scalar into text, so a null result fails to
                            // parse and leaves icount at 0.
                            int.TryParse(a.ExecuteScalar() + "", out icount);
                            if (icount > 0)
                                icount = base.InvalidateCache();
                        }
                        catch (Exception e)
                        {
                            log.Error(e);
                        }
                    }

                    // The timestamp advances even when the query failed.
                    _timeStamp = DateTime.Now;
                    return icount;
                }
            }

            return 0;
        }


        /// <summary>
        /// The three getters apply pending invalidations only on a local hit and then read again,
        /// so an entry that another node just invalidated is not returned. A miss returns null
        /// without any database check.
        /// </summary>
        public override QuestionCategory GetSingleCategory(Guid categoryId)
        {
            if (base.GetSingleCategory(categoryId) != null)
            {
                InvalidateCache();
                return base.GetSingleCategory(categoryId);
            }

            return null;
        }

        public override Question GetQuestion(Guid questionId, int version, SerializeOptions options)
        {
            if (base.GetQuestion(questionId, version, options) != null)
            {
                InvalidateCache();
                return base.GetQuestion(questionId, version, options);
            }

            return null;
        }

        public override Test GetTest(Guid testId, int version, SerializeOptions options)
        {
            if (base.GetTest(testId, version, options) != null)
            {
                InvalidateCache();
                return base.GetTest(testId, version, options);
            }

            return null;
        }
    }
}
