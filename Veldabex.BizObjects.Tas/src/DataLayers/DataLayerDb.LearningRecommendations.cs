/*
 * Runs the test system's database lookups and maintenance through stored procedures. It resolves
 * questions, categories and tests by creation id or tag, deletes questions permanently, and reads,
 * displays and refreshes learning recommendations. Each database method makes its own DbAccess,
 * runs one procedure and closes the connection in a finally block. The id lookups log failures and
 * return null, while the recommendation methods let exceptions reach the caller. Recommendations
 * are read as maps from a WBT id to its SCO ids, then turned into a DataTable or learner tiles.
 * They are refreshed by walking the question-category tree and matching learning targets against
 * catalog entries.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using WELRODOR.Utils;
using log4net;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Linker;
using Veldabex.Core.Interfaces;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;
using Veldabex.Web.ViewModel.DTO.React;
using Veldabex.Web.ViewModel.DTO.React.Enums;
using Veldabex.Web.UI.ViewModel;
using Tabs = Veldabex.Web.UI.ViewModel.Tabs;
using Veldabex.Web.UI.ViewModel.DTO.React;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        #region Constants and Members 

        /// <summary>
        /// One static logger is shared by every instance and used by the id lookups to record
        /// swallowed exceptions.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DataLayerDb));

        #endregion

        #region Questions

        /// <summary>
        /// Returns the question id stored for a creation id within a mandator, or null if there is
        /// no row or the query fails.
        /// </summary>
        public Guid? GetQuestionIdByCreationId(Guid mandator_id, Guid creation_id)
        {
            // An empty creation id short-circuits to null without opening a connection.
            if (creation_id == Guid.Empty)
            {
                return null;
            }

            DbAccess db = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            param.Add(new SqlParameter("@creation_id", creation_id));

            try
            {
                // Only the first row is read; any further rows are ignored.
                SqlDataReader reader = db.GetDataRows("sp_GetTasQuestionIdByCreationId", param);

                if (reader.HasRows)
                {
                    reader.Read();
                    // The id column is converted through its string form, so a DBNull or non-Guid
                    // value throws here and ends up in the catch below as a null result.
                    return new Guid(reader["id"].ToString());
                }
            }
            catch (Exception e)
            {
                // The exception is logged as a warning and swallowed, so callers cannot tell a
                // failure from "not found".
                log.Warn("GetQuestionIdByCreationId() creation_id=" + creation_id.ToString(), e);
            }
            finally
            {
                // Runs on every path, including the early return inside the try, so the connection
                // is closed before the Guid reaches the caller.
                db.CloseConnection();
            }

            return null;
        }

        #endregion

        #region Question category

        /// <summary>
        /// Same pattern as the question lookup, but against the category procedure: null for an
        /// empty creation id, no row or any error.
        /// </summary>
        public Guid? GetQuestionCategoryIdByCreationId(Guid mandator_id, Guid creation_id)
        {
            if (creation_id == Guid.Empty)
            {
                return null;
            }

            DbAccess db = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            param.Add(new SqlParameter("@creation_id", creation_id));

            try
            {
                // As with questions, only the first returned row counts.
                SqlDataReader reader = db.GetDataRows("sp_GetTasQuestionCategoryIdByCreationId", param);

                if (reader.HasRows)
                {
                    reader.Read();
                    return new Guid(reader["id"].ToString());
                }
            }
            catch (Exception e)
            {
                log.Warn("GetQuestionCategoryIdByCreationId() creation_id=" + creation_id.ToString(), e);
            }
            finally
            {
                db.CloseConnection();
            }

            return null;
        }

        #endregion

        #region Test 

        /// <summary>
        /// Resolves a test id from its creation id under a mandator; null on empty input, no row or
        /// error.
        /// </summary>
        public Guid? GetTestIdByCreationId(Guid mandator_id, Guid creation_id)
        {
            if (creation_id == Guid.Empty)
            {
                return null;
            }

            DbAccess db = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            param.Add(new SqlParameter("@creation_id", creation_id));

            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetTasTestIdByCreationId", param);

                if (reader.HasRows)
                {
                    reader.Read();
                    return new Guid(reader["id"].ToString());
                }
            }
            catch (Exception e)
            {
                log.Warn("GeTestIdByCreationId() creation_id=" + creation_id.ToString(), e);
            }
            finally
            {
                db.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Resolves a test by tag. A null or empty tag returns null without a query.
        /// </summary>
        public Guid? GetTestIdByTag(Guid mandator_id, string tag)
        {
            if (String.IsNullOrEmpty(tag))
            {
                return null;
            }

            DbAccess db = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandator_id", mandator_id));
            param.Add(new SqlParameter("@tag", tag));

            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetTasTestIdByTag", param);

                if (reader.HasRows)
                {
                    reader.Read();
                    Guid id = new Guid(reader["id"].ToString());
                    // A second Read returning true means the tag is not unique. This is only
                    // logged, and the first row's id is still returned.
                    if (reader.Read())
                    {
                        log.Warn("More than one row returned by GetTestIdByTag with tag = " + tag);
                    }
                    return id;
                }
            }
            catch (Exception e)
            {
                // Errors, including a non-Guid id column, are logged and turn into a null result.
                log.Warn("GetTestIdByTag() tag=" + tag, e);
            }
            finally
            {
                db.CloseConnection();
            }

            return null;
        }
        #endregion

        #region Permament Delete
        //delete question permanently from database
        public void DeleteQuestionPermanent(Guid question_id)
        {
            // Has no catch, so a failing delete propagates to the caller after the finally block
            // has run.
            DbAccess db = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@question_id", question_id));
            // The procedure takes this flag as an int, and 1 selects the permanent variant.
            int deletePermanently = 1;
            param.Add(new SqlParameter("@deletePermanently", deletePermanently));
            try
            {
                db.Execute("sp_DeleteTasQuestion", param);
            }
            finally
            {
                // The cache entry is removed inside finally, so it is dropped even when the delete
                // throws.
                db.CloseConnection();
                //a delete requires a cache refresh
                DataLayerCache.Instance.RemoveQuestion(question_id);
            }

        }
        #endregion

        #region learninrecommendations
        /// <summary>
        /// The count written to testSessionsUpdated is whatever db.Execute returns for the
        /// procedure. Because that assignment is the only one, an exception leaves the out value
        /// unassigned and propagates.
        /// </summary>
        public void UpdateTestSessonLearningRecommendations(Guid mandatorId, out int testSessionsUpdated, int userId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@mandatorId", mandatorId));

            try
            {
                // Only the mandator id is passed to the procedure; userId is not sent.
                testSessionsUpdated = db.Execute("sp_UpdateTestSessonLearningRecommendations", param);
            }
            finally
            {
                db.CloseConnection();
            }
        }
        /// <summary>
        /// Builds a map from WBT id to its distinct SCO ids for one test session. The optional user
        /// id is sent only when present, so with null the procedure runs with its own default for
        /// that parameter.
        /// </summary>
        public override Dictionary<Guid, List<String>> GetLearningRecommendations(Guid testSession_id, int? user_id)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@testSession_id", testSession_id));
            if (user_id != null)
            {
                param.Add(new SqlParameter("@user_id", user_id));
            }

            Dictionary<Guid, List<String>> learningRecommendationsList = new Dictionary<Guid, List<string>>();
            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetLearningRecommendationsByTestSession", param);
                while (reader.Read())
                {
                    String wbtId = reader["wbt_Id"].ToString();
                    // Starts as Guid.Empty so that a value that fails to parse (for example
                    // DBNull, which becomes an empty string) is skipped by the check below.
                    Guid wbtID = Guid.Empty;
                    try
                    {
                        wbtID = new Guid(wbtId);
                    }
                    catch
                    {
                    }
                    // Rows without a valid WBT id are dropped entirely.
                    if (wbtID != Guid.Empty)
                    {
                        String scoId = reader["sco_Id"].ToString();
                        if (!learningRecommendationsList.ContainsKey(wbtID))
                        {
                            learningRecommendationsList.Add(wbtID, new List<string>());
                        }
                        // List.Contains keeps each SCO once per WBT. Two rows (W, "a") and one (W,
                        // "b") give W → ["a", "b"].
                        if (!learningRecommendationsList[wbtID].Contains(scoId))
                        {
                            learningRecommendationsList[wbtID].Add(scoId);
                        }
                    }
                }

            }
            finally
            {
                db.CloseConnection();
            }

            return learningRecommendationsList;

        }
        /// <summary>
        /// Produces a display table of recommendations for one session. The out map gives each
        /// WBT's blocked flag, and stays empty for a mandator restricted to the test system. Every
        /// cell is typed as string, so the bool and int values assigned below are stored as their
        /// text.
        /// </summary>
        public DataTable GetLearningRecommendationsLD(AppUser user, Guid testSession_id, out Dictionary<Guid, bool> wbtsBlocked)
        {
            DataTable table = new DataTable();
            table.Columns.Add("themeName", typeof(string));
            table.Columns.Add("entryName", typeof(string));
            table.Columns.Add("entryUrl", typeof(string));
            table.Columns.Add("themeWidth", typeof(string));
            table.Columns.Add("themeHeight", typeof(string));
            table.Columns.Add("wbtGuid", typeof(string));
            table.Columns.Add("identifier", typeof(string));
            table.Columns.Add("isModuleItemBlocked", typeof(string));
            table.Columns.Add("greenMark", typeof(string));

            wbtsBlocked = new Dictionary<Guid, bool>();

            // Mandators that are not test-only get WBT/SCO entries with pass status; test-only
            // mandators fall through to plain learning-target names.
            if (!user.Mandator.TasOnly)
            {
                Dictionary<Guid, Dictionary<string, int>> learningRecommendationsList = GetLearningRecommendationsWithStatus(testSession_id, user.UserId, out wbtsBlocked);

                Dictionary<Guid, DataTable> structures = new Dictionary<Guid, DataTable>();
                foreach (Guid wbtId in learningRecommendationsList.Keys)
                {
                    DataRow rowTheme = BOTheme.SelectByID(wbtId, user.UserId);
                    // Reading wbtsBlocked with the indexer cannot miss, because
                    // GetLearningRecommendationsWithStatus sets a flag for every WBT key it adds.
                    bool visibleForUser = !wbtsBlocked[wbtId] && BOItems.IsWbtOrDocumentConnectedAndNotBlockedForUser(user.UserId, wbtId);
                    if (!structures.ContainsKey(wbtId))
                    {
                        // A blank separator row is inserted before every theme except the first.
                        // For themes A and B the rows are: A header, A entries, blank, B header, B
                        // entries.
                        if (structures.Count > 0)
                        {
                            table.Rows.Add(table.NewRow());
                        }
                        // The header row carries only the theme title and the visibility value;
                        // the other columns stay empty.
                        DataRow rowEmpty = table.NewRow();
                        table.Rows.Add(rowEmpty);

                        // The theme structure is loaded once per WBT and cached in structures for
                        // the SCO lookups below.
                        DataTable structure = BOTheme.SelectStructure(wbtId,false);
                        structures.Add(wbtId, structure);
                        rowEmpty["themeName"] = rowTheme["titleForLearners"];
                        rowEmpty["isModuleItemBlocked"] = visibleForUser;
                    }
                    foreach (String scoId in learningRecommendationsList[wbtId].Keys)
                    {
                        DataRow row = table.NewRow();
                        table.Rows.Add(row);
                        row["isModuleItemBlocked"] = visibleForUser;

                        // Finds the structure node whose identifier matches the SCO id. The id is
                        // inserted directly into the filter expression, so a quote in it changes
                        // the expression.
                        DataRow[] rows = structures[wbtId].Select(String.Format("identifier='{0}'", scoId));

                        // An unmatched SCO yields an empty entry name, which the branches below
                        // replace with the theme title.
                        row["entryName"] = rows.Length > 0 ? rows[0]["title"].ToString() : "";
                        if (visibleForUser)
                        {
                            // With no matching node, the row links to the whole theme: size and
                            // WBT id are set, but identifier stays empty.
                            if (row["entryName"].ToString() == "")
                            {
                                row["entryName"] = rowTheme["titleForLearners"].ToString();
                                row["themeHeight"] = rowTheme["themeHeight"];
                                row["themeWidth"] = rowTheme["themeWidth"];
                                row["wbtGuid"] = wbtId.ToString();
                            }
                            else
                            {
                                // A matched node also gets its SCO identifier, so the row points
                                // to that entry inside the theme.
                                row["themeHeight"] = rowTheme["themeHeight"];
                                row["themeWidth"] = rowTheme["themeWidth"];
                                row["wbtGuid"] = wbtId.ToString();
                                row["identifier"] = scoId;
                            }
                        }
                        else
                        {
                            // When the WBT is not visible, only a name is shown and no size, link
                            // or identifier is filled in.
                            if (row["entryName"].ToString() == "")
                            {
                                row["entryName"] = rowTheme["titleForLearners"].ToString();
                            }
                        }
                        // greenMark holds the "passed" value read for that SCO, 0 when the helper
                        // falls back.
                        row["greenMark"] = learningRecommendationsList[wbtId][scoId];
                    }
                }
            }
            else
            {
                // Test-only path: one row per learning-target category of the session, with only
                // entryName filled, in the user's language.
                List<Guid> learningIds = GetLearningTargetIds(testSession_id);
                foreach (Guid category_id in learningIds)
                {
                    QuestionCategory cat = GetSingleQuestionCategory(category_id);
                    if (cat != null)
                    {
                        // Categories that resolve to any other category type are skipped without a
                        // row.
                        if (cat is QuestionCategoryLearningTarget)
                        {
                            DataRow row = table.NewRow();
                            table.Rows.Add(row);
                            row["entryName"] = ((QuestionCategoryLearningTarget)cat).Name.GetText(user.LanguageId);
                        }
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Reads the same procedure as GetLearningRecommendations, but always with a user id. It
        /// keeps each SCO's "passed" value and gives each WBT a blocked flag.
        /// </summary>
        public Dictionary<Guid, Dictionary<string, int>> GetLearningRecommendationsWithStatus(Guid testSession_id, int user_id, out Dictionary<Guid, bool> wbtsBlocked)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@testSession_id", testSession_id));
            param.Add(new SqlParameter("@user_id", user_id));

            Dictionary<Guid, Dictionary<string, int>> learningRecommendationsList = new Dictionary<Guid, Dictionary<string, int>>();
            // The out map is created before the query, so a caller still holds an assigned
            // dictionary if the read throws.
            wbtsBlocked = new Dictionary<Guid, bool>();
            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetLearningRecommendationsByTestSession", param);
                while (reader.Read())
                {
                    // The Guid is read through CommonHelper.GetGuid instead of a try/catch parse;
                    // rows that yield Guid.Empty are skipped.
                    Guid wbtId = CommonHelper.GetGuid(reader["wbt_Id"]);
                    if (wbtId != Guid.Empty)
                    {
                        String scoId = reader["sco_Id"].ToString();
                        if (!learningRecommendationsList.ContainsKey(wbtId))
                        {
                            learningRecommendationsList.Add(wbtId, new Dictionary<string, int>());
                        }
                        // Only the first row for a given SCO sets its passed value; later
                        // duplicates do not overwrite it.
                        if (!learningRecommendationsList[wbtId].ContainsKey(scoId))
                        {
                            learningRecommendationsList[wbtId].Add(scoId, CommonHelper.GetInt(reader["passed"], 0));
                        }
                        // The blocked flag is written for every row of a WBT, so the last row read
                        // for that WBT decides it. A DBNull counts as not blocked, and any value
                        // other than 1 also counts as false.
                        if (reader["isModuleItemBlocked"] == DBNull.Value)
                        {
                            wbtsBlocked[wbtId] = false;
                        }
                        else
                        {
                            wbtsBlocked[wbtId] = Convert.ToInt32(reader["isModuleItemBlocked"]) == 1;
                        }
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return learningRecommendationsList;
        }
        /// <summary>
        /// Returns the distinct learning-target category ids linked to a test session, in the order
        /// the procedure returns them.
        /// </summary>
        public List<Guid> GetLearningTargetIds(Guid testSession_id)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@testSession_id", testSession_id));

            List<Guid> learningIds = new List<Guid>();
            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetLearningTargetIdsByTestSession", param);
                while (reader.Read())
                {
                    // Values that fail to parse stay Guid.Empty and are skipped, as in
                    // GetLearningRecommendations.
                    Guid catId = Guid.Empty;
                    try
                    {
                        catId = new Guid(reader["questionCategory_id"].ToString());
                    }
                    catch
                    {
                    }
                    if (catId != Guid.Empty)
                    {
                        // List.Contains removes repeats, so the same category returned twice
                        // appears once.
                        if (!learningIds.Contains(catId))
                        {
                            learningIds.Add(catId);
                        }
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return learningIds;
        }

        /// <summary>
        /// Returns true only when db.Execute yields exactly 1; any other result, including 0, means
        /// false.
        /// </summary>
        public bool ExistLRforUser(Guid test_id, int user_id, bool all)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@test_id", test_id));
            param.Add(new SqlParameter("@user_id", user_id));
            param.Add(new SqlParameter("@all", all));
            int result = 0;
            try
            {
                result = db.Execute("fn_ExistLRforUser", param);
            }
            finally
            {
                db.CloseConnection();
            }

            return result == 1;
        }

        /// <summary>
        /// Lists every WBT/SCO pair a test could recommend, independent of any session or user,
        /// using the same parsing and de-duplication as GetLearningRecommendationsWithStatus.
        /// </summary>
        public Dictionary<Guid, List<String>> GetPossibleLearningRecommendations(Guid testId)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@test_id", testId));

            Dictionary<Guid, List<String>> learningRecommendationsList = new Dictionary<Guid, List<string>>();
            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetLearningRecommendationsByTest", param);
                while (reader.Read())
                {
                    Guid wbtId = CommonHelper.GetGuid(reader["wbt_Id"]);
                    if (wbtId != Guid.Empty)
                    {
                        String scoId = reader["sco_Id"].ToString();
                        if (!learningRecommendationsList.ContainsKey(wbtId))
                        {
                            learningRecommendationsList.Add(wbtId, new List<string>());
                        }
                        if (!learningRecommendationsList[wbtId].Contains(scoId))
                        {
                            learningRecommendationsList[wbtId].Add(scoId);
                        }
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return learningRecommendationsList;
        }

        /// <summary>
        /// Reads a user's recommended tests as the first table of the procedure's data set, or null
        /// if it returns no tables.
        /// </summary>
        public DataTable GetLearningRecommendations(int userId, int languageId, int? records, bool? excludePassedTests)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@user_id", userId));
            param.Add(new SqlParameter("@language_id", languageId));
            // A missing, zero or negative page size becomes int.MaxValue, which effectively asks
            // for all records; GetUserLearningRecommendations passes 0 to get this.
            if (records.HasValue && records.Value > 0)
            {
                param.Add(new SqlParameter("@recordsPerPage", records.Value));
            }
            else
            {
                param.Add(new SqlParameter("@recordsPerPage", int.MaxValue));
            }
            if (excludePassedTests.HasValue)
            {
                // Boolean.GetHashCode returns 1 for true and 0 for false, so the procedure gets an
                // int flag. A missing value is sent explicitly as 0, the same as false.
                param.Add(new SqlParameter("@excludePassedTests", excludePassedTests.Value.GetHashCode()));
            }
            else
            {
                param.Add(new SqlParameter("@excludePassedTests", SqlDbType.Int) { Value = 0 });
            }

            DataTable resultTable = null;
            try
            {
                DataSet dataSet;
                int _i = db.GetDataSetRows(out dataSet, "sp_GetLearningRecommendationsByUser", param);
                // A non-zero status from GetDataSetRows is turned into an exception that names the
                // procedure and the status. The finally block still closes the connection.
                if (_i != 0)
                {
                    throw new Exception(
                        string.Format("Error reading learning recommendations {0} ({1})", "sp_GetLearningRecommendationsByUser", _i));
                }
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    resultTable = dataSet.Tables[0];
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return resultTable;
        }

        /// <summary>
        /// Reconciles each learning target's recommendations with existing theme entries and the
        /// catalog, and saves targets that changed. oldUpdated counts targets that lost entries or
        /// found catalog rows without adding any. newUpdated counts targets that gained entries.
        /// The dictionary value for each target is the catalog name used to build its search tag.
        /// </summary>
        public void UpdateLearningRecommendations(Guid mandatorId, Dictionary<QuestionCategoryLearningTarget, String> listOfLT, out int oldUpdated, out int newUpdated, int userId)
        {
            newUpdated = 0;
            oldUpdated = 0;

            foreach (QuestionCategoryLearningTarget lt in listOfLT.Keys)
            {
                bool updateLT = false;
                bool emptyLT = false;
                //remove missing
                QuestionCategoryLearningTarget cat = GetSingleQuestionCategory(lt.Id) as QuestionCategoryLearningTarget;
                if (cat != null)
                {
                    // If the stored copy has more recommendations than the passed object, entries
                    // were dropped, so the target has to be saved.
                    if (lt.LearningRecommendations.Count < cat.LearningRecommendations.Count)
                    {
                        updateLT = true;
                    }
                }
                //check all
                for (int j = lt.LearningRecommendations.Count - 1; j >= 0; j--)
                {
                    // The loop walks backwards so that RemoveAt does not shift the entries still
                    // to be visited.
                    LearningRecommendation rc = lt.LearningRecommendations[j];
                    //Does the rc exists?
                    String entry = BOTheme.GetEntryDisplayPath(rc.WbtId, rc.ScoId, userId);
                    // An empty display path means the WBT/SCO pair no longer resolves to an entry,
                    // so the recommendation is removed.
                    if (entry == String.Empty)
                    {
                        //no
                        lt.LearningRecommendations.RemoveAt(j);
                        updateLT = true;
                    }
                }
                //new?
                String tag = lt.InternalName.Trim().ToLower();
                if (tag != "")
                {
                    // The search term is "catalog:tag": catalog name "Sem1" with internal name "
                    // Algebra " gives "Sem1:algebra".
                    DataTable result = BOTestsystem.SelectItemsFromCatalogEntries(mandatorId, -1, Guid.Empty, listOfLT[lt] + ":" + tag);
                    if (result.Rows.Count > 0)
                    {
                        //yes
                        bool added = false;
                        foreach (DataRow row in result.Rows)
                        {
                            // The OR-assignment keeps calling AddNewRecommendation for every row,
                            // and the result is true if at least one call added something.
                            added |= lt.AddNewRecommendation(new Guid(row["theme_id"].ToString()), row["ref_id"].ToString());
                        }
                        if (added)
                        {
                            // Clearing the flags prevents a second save below. This save also
                            // writes any removals made above, because it stores the same modified
                            // object.
                            updateLT = false;
                            emptyLT = false;
                            SaveQuestionCategory(lt, new SerializeOptions(),userId);
                            newUpdated++;
                        }
                        else
                        {
                            // Catalog rows were found but none added a recommendation.
                            emptyLT = true;    //even after updating could not find any matching entry
                        }
                    }
                }

                // Example: a target with one dead entry removed and catalog rows that add nothing
                // has both flags set, so oldUpdated rises by 1 and the target is saved once.
                if (emptyLT || updateLT)
                {
                    oldUpdated++;
                    if (updateLT)
                    {
                        //LT  has changed -> save it
                        SaveQuestionCategory(lt, new SerializeOptions(), userId);
                    }
                }
            }
        }

        /// <summary>
        /// Collects every learning target under the mandator's question tree, each paired with the
        /// catalog name of its enclosing seminar, then runs the reconciliation.
        /// </summary>
        public void UpdateAllLearningRecommendations(Guid mandatorId, out int oldUpdated, out int newUpdated, int userId)
        {
            QuestionCategory root = GetSpecialQuestionCategory(mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, userId);
            Dictionary<QuestionCategoryLearningTarget, String> listOfLT = new Dictionary<QuestionCategoryLearningTarget, string>();
            // The walk starts with an empty catalog name. Targets outside any seminar therefore
            // get search terms such as ":tag".
            FillListOfLearningTargets(listOfLT, root, "");

            UpdateLearningRecommendations(mandatorId, listOfLT, out oldUpdated, out newUpdated, userId);
            
        }
        /// <summary>
        /// Same update as the overload above, with the two counts discarded.
        /// </summary>
        public void UpdateAllLearningRecommendations(Guid mandatorId, int userId)
        {
            int newUpdated = 0;
            int oldUpdated = 0;
            UpdateAllLearningRecommendations(mandatorId, out oldUpdated, out newUpdated, userId);
        }

        private static void FillListOfLearningTargets(Dictionary<QuestionCategoryLearningTarget, String> listOfLT, QuestionCategory qc, String catalogName)
        {
            //If a LT is inside a seminar, the name of the seminar has to be used as tag, because only these tags can be IMS,SCORM or Documents
            if (qc is QuestionCategorySeminar)
            {
                // A seminar with a catalog name replaces the inherited one for its whole subtree.
                if (((QuestionCategorySeminar)qc).CatalogName != null && ((QuestionCategorySeminar)qc).CatalogName != "")
                {
                    catalogName = ((QuestionCategorySeminar)qc).CatalogName;
                }
                else
                {
                    // A seminar with a null or empty catalog name stops the walk, so none of its
                    // descendants are collected.
                    return; //no catalog no linking
                }
            }
            // A learning target is added but its children are not visited. Dictionary.Add throws
            // if the same target instance is reached twice.
            if (qc is QuestionCategoryLearningTarget)
            {
                listOfLT.Add((QuestionCategoryLearningTarget)qc, catalogName);
            }
            else
            {
                foreach (QuestionCategory child in qc.Children)
                {
                    FillListOfLearningTargets(listOfLT, child, catalogName);
                }
            }
        }

        /// <summary>
        /// Marks a session finished and saves its statistics and then the session. It does nothing
        /// when the session is not found or is already finished.
        /// </summary>
        public void CloseOpenTestSession(Guid openTestSession_id)
        {
            TestSession testSession = GetTestSession(openTestSession_id, SerializeOptions.Default);
            if (testSession != null)
            {
                if (testSession.State != TestSession.TestSessionState.Finished)
                {
                    testSession.State = TestSession.TestSessionState.Finished;
                    SaveTestSessionStatistics(testSession);
                    SaveTestSession(testSession, SerializeOptions.Default);
                }
            }
        }

        /// <summary>
        /// Turns the user's recommended tests into learner-desktop tiles. Each row gives one tile
        /// with a title, a link to the test's info tab, a status and a date pictogram.
        /// </summary>
        public List<TileData> GetUserLearningRecommendations(int userId, int languageId, string urlRoot, Uri requestUrl, Mandator mandator, Func<string, string> resourceString)
        {
            // Passing 0 as the record count makes GetLearningRecommendations request every row.
            // The mandator's ExcludePassedTests setting decides whether passed tests are filtered
            // out.
            var recommendations = GetLearningRecommendations(userId, languageId, 0, mandator.ExcludePassedTests);
            var result = new List<TileData>();
            // Declared once outside the loop and filled only when TryParseEnum succeeds, so a row
            // whose status does not parse keeps the value from the previous row for the tooltip
            // choice.
            StatusLevel status = default(StatusLevel);

            foreach (DataRow row in recommendations.Rows)
            {
                TileData tile = new TileData();
                tile.hoverText = resourceString("General.Open");
                tile.textButtonIcon = "info";
                tile.itemType = ItemType.Test;
                tile.textButtonTooltip = resourceString("LearnerDesktop.Card.GoToInfo.Tooltip");
                // The description is the learner title with HTML removed, while the title keeps
                // the raw column value.
                tile.description = HtmlStringTools.HtmlToPlainText(DbUtil.GetColumnValue<string>(row, "titleForLearners"));
                tile.title = DbUtil.GetColumnValue<string>(row, "titleForLearners");
                tile.itemId = DbUtil.GetColumnValue<Guid>(row, "test_id").ToString();
                var linkgenerator = LinkerFactory.CreateGenerator(new LinkSpecification() { LinkedObjectId = tile.itemId, LinkedObjectType = LinkedObjectType.Test, LinkType = ItemLinkType.LongLink }, mandator, AppUser.Get(userId), requestUrl, urlRoot, false);
                // The generated long link gets a tabname query parameter, so it opens the
                // test-info tab.
                tile.itemLink = LinkBuilder.AddQueryParam(linkgenerator.GenerateLink(), "tabname", Tabs.ItemInfoTab.TabNames.TestInfo);
                tile.status = new StatusBar();
                tile.status.status = StatusLevel.Normal;
                // The status bar defaults to Normal and takes the row's status only if that
                // integer parses as a StatusLevel.
                if (CommonHelper.TryParseEnum<StatusLevel>(DbUtil.GetColumnValue<int>(row, "status"), ref status))
                {
                    tile.status.status = status;
                }
                string tooltipResource = "LearnerDesktop.ToggleControl.Status.LearningRecommendation.Untouched.Tooltip";
                // Only InfoMedium selects the in-progress tooltip; every other status uses the
                // untouched text.
                if (status == StatusLevel.InfoMedium)
                {
                    tooltipResource = "LearnerDesktop.ToggleControl.Status.LearningRecommendation.InProgress.Tooltip";
                }
                tile.status.text = resourceString(tooltipResource);
                // The single calendar pictogram shows a date range formatted from the row's
                // endDate column.
                tile.pictograms = new List<Pictogram>() { new Pictogram() { className = SpriteIconName.calendar.ToString(), text = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(row, "endDate"), tooltipText = resourceString("LearnerDesktop.Item.InfoPage.ToolTip.DateAndlocation") } };
                result.Add(tile);
            }

            return result;
        }
        #endregion


    }
}
