/*
 * Reads and writes trees of question pools and manages question categories for the test data
 * layer. GetQuestionPool rebuilds a pool tree from one procedure's three result sets, linking
 * pools to parents, collecting each pool's category questions and difficulties, then applying
 * stored assignments and name ordering. SaveQuestionPool walks a tree depth-first, replacing each
 * pool's row and assignments and reporting progress through the shared _testSavedCount and
 * _testAllCount counters. Category deletion strips the category from the tests that use it and
 * recurses into children before removing rows and the cache entry; missing special-purpose
 * categories are created as a set and looked up again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using WELRODOR.Utils;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.ConfigurationSections;
using log4net;

namespace Veldabex.BizObjects.Tas.DataLayers
{
  public partial class DataLayerDb : DataLayer
  {
    #region --- QuestionPools -------------

    /// <summary>
    /// Loads a pool tree from three result sets of one procedure call: pools, then category
    /// questions, then explicit pool assignments. Returns null if no pool row is read; errors are
    /// logged and rethrown.
    /// </summary>
    public QuestionPool GetQuestionPool(Guid pool_id, bool poll, SerializeOptions options)
    {
      log.Debug("DataLayerDb.GetQuestionPool(" + pool_id.ToString() + ",..) started");
      StopWatch sw = new StopWatch();

      DbAccess db = new DbAccess();
      List<SqlParameter> prm;
      QuestionPool rootPool = null;
      // Overwritten from the first row's sort column. It decides both how child pools are ordered
      // under their parent and whether each pool's questions are sorted by name in the final pass.
      bool rootPoolAssigned = poll;
      // allPools keeps read order for the final pass, pools indexes every pool by id for parent
      // and assignment lookups, and categoryPools maps a category id to the first pool that uses
      // it.
      List<QuestionPool> allPools = new List<QuestionPool>();
      Dictionary<Guid, QuestionPool> pools = new Dictionary<Guid, QuestionPool>();
      Dictionary<Guid, QuestionPool> categoryPools = new Dictionary<Guid, QuestionPool>();
      // User limits are gathered while reading the first result set and copied onto the pools only
      // in the final loop, after all rows are read.
      Dictionary<Guid, int?> userMinDictionary = new Dictionary<Guid, int?>();
      Dictionary<Guid, int?> userMaxDictionary = new Dictionary<Guid, int?>();

      prm = new List<SqlParameter>();
      prm.Add(new SqlParameter("@questionPool_id", pool_id));

      try
      {
        //get question pools and fill properties
        SqlDataReader reader = db.GetDataRows("sp_GetTasQuestionPoolFull", prm);
        while (reader.Read())
        {
          QuestionPool pool = QuestionPool.New();
          pool.Id = new Guid(reader["id"].ToString());
          pool.Parent = null;
          // Both flags arrive as small integers and pass through IntToBool; Assigned later decides
          // whether leftover category questions are added randomly.
          pool.Locked = IntToBool(Int16.Parse(reader["locked"].ToString()));
          pool.Assigned = IntToBool(Int16.Parse(reader["mandatoryQuestionsOnly"].ToString()));
          // A database NULL turns into an empty string through ToString, so an empty string marks
          // a missing value here and in the percentage columns below.
          if (reader["userMin"].ToString() != "")
          {
            userMinDictionary[pool.Id] = (int?)reader["userMin"];
          }
          if (reader["userMax"].ToString() != "")
          {
            userMaxDictionary[pool.Id] = (int?)reader["userMax"];
          }
          if (reader["percentageEasy"].ToString() == "")
          {
            pool.PercentageEasy = null;
          }
          else
          {
            pool.PercentageEasy = (int?)reader["percentageEasy"];
          }
          if (reader["percentageMiddle"].ToString() == "")
          {
            pool.PercentageMiddle = null;
          }
          else
          {
            pool.PercentageMiddle = (int?)reader["percentageMiddle"];
          }
          if (reader["percentageHard"].ToString() == "")
          {
            pool.PercentageHard = null;
          }
          else
          {
            pool.PercentageHard = (int?)reader["percentageHard"];
          }
          // A pool without a category gets Guid.Empty, so all such pools share one key in
          // categoryPools below.
          if (reader["questionCategory_id"] != null && reader["questionCategory_id"].ToString() != "")
          {
            pool.QuestionCategoryId = new Guid(reader["questionCategory_id"].ToString());
          }
          else
          { pool.QuestionCategoryId = Guid.Empty; }



          // The first row read becomes the root of the tree; every later row must name a parent
          // read earlier in the same result set to be attached.
          if (rootPool == null)
          {
            rootPool = pool;
            //if the root pool has sort > 0
            //rootPoolAssigned must be false
            if (reader["sort"] != null && (int)reader["sort"] > 0)
            { rootPoolAssigned = false; }
            else
            { rootPoolAssigned = true; }
          }
          else
          {
            Guid parentId = CommonHelper.GetGuid(reader["parent_id"]);            
            // A row whose parent has not been read yet is left unattached, but it is still
            // registered below and can still receive questions.
            if (parentId != Guid.Empty && pools.ContainsKey(parentId))
            {
              QuestionPool parent = (QuestionPool)pools[parentId];
              // With a positive root sort, children keep the result set's order; otherwise each
              // one is placed by category name.
              if (!rootPoolAssigned)
              {
                parent.AddChildPool(pool);
              }
              else
              {
                QuestionCategory newQc = GetSingleQuestionCategory(pool.QuestionCategoryId);
                // The sort key is the category's InternalName when set, otherwise its name in the
                // back-office language; a category that cannot be loaded sorts as an empty string,
                // ahead of any named one.
                string newQcFullName = newQc != null ? (!string.IsNullOrEmpty(newQc.InternalName) ? newQc.InternalName : newQc.Name.GetText(options.BOLanguageId, true)) : string.Empty;

                bool insertPoolSuccess = false;

                // Insertion by linear scan: the new pool goes before the first sibling whose name
                // is equal or greater. Example: siblings "Alpha" and "Gamma" and a new "Beta":
                // "Beta" is greater than "Alpha" and less than "Gamma", so it is inserted at index
                // 1.
                for (int i = 0; i < parent.QuestionPools.Count; i++)
                {
                  QuestionCategory qc = GetSingleQuestionCategory(parent.QuestionPools[i].QuestionCategoryId);
                  string qcFullName = qc != null ? (!string.IsNullOrEmpty(qc.InternalName) ? qc.InternalName : qc.Name.GetText(options.BOLanguageId, true)) : string.Empty;

                  if (newQcFullName.CompareTo(qcFullName) <= 0)
                  {
                    parent.AddChildPoolAt(pool, i);
                    insertPoolSuccess = true;
                    break;
                  }
                }
                // No sibling sorts after it, so it goes last; this also covers the first child of
                // a parent.
                if (!insertPoolSuccess)
                {
                  parent.AddChildPool(pool);
                }
              }
            }
            else if (parentId == Guid.Empty)
            {
              log.Warn(string.Format("GetQuestionPool - parentId is empty, pool_id={0}", pool.Id));
            }
          }

          allPools.Add(pool);
          // A repeated pool id makes Dictionary.Add throw, which ends the load through the catch
          // block.
          pools.Add(pool.Id, pool);
          // Only the first pool with a given category (or with no category, Guid.Empty) is kept
          // for matching questions.
          if (!categoryPools.ContainsKey(pool.QuestionCategoryId))
          { categoryPools.Add(pool.QuestionCategoryId, pool); }
        }


        //get questions and fill the Difficulty Dictionary
        Dictionary<Guid, List<Guid>> filteredQuestions = new Dictionary<Guid, List<Guid>>();
        // Each NextResult moves the same reader to the next result set; if the procedure returns
        // fewer sets, the later passes are skipped and the pools keep no questions.
        if (reader.NextResult())
        {
          while (reader.Read())
          { 
            Guid qc_id = CommonHelper.GetGuid(reader["category_id"]);
            // Questions are matched to pools through their category, so a category shared by
            // several pools feeds only the first of them.
            if (qc_id != Guid.Empty && categoryPools.ContainsKey(qc_id))
            {
              QuestionPool qpool = (QuestionPool)categoryPools[qc_id];
              //questions that should go in a question pool - this could be used to assign random questions that should be uniform accrossed candidates
              List<Guid> filtered = null;
              if (filteredQuestions.ContainsKey(qpool.Id))
              {
                filtered = (List<Guid>)filteredQuestions[qpool.Id];
              }
              else
              {
                filtered = new List<Guid>();
                filteredQuestions[qpool.Id] = filtered;
              }


              // Keeps a row only when pollOnly matches the requested mode: with poll true only
              // "True" passes, with poll false only "False" passes. Any other value, such as an
              // empty one from NULL, is dropped in both modes.
              if ((!(reader["pollOnly"].ToString() != "True") && poll) || (!(reader["pollOnly"].ToString() != "False") && !poll))
              {
                Guid question_id = CommonHelper.GetGuid(reader["question_id"]);
                if (question_id != Guid.Empty)
                {
                  filtered.Add(question_id);
                  // The difficulty column is parsed as an integer and cast to QuestionDifficulty.
                  qpool.Difficulty.Add(question_id, (Question.QuestionDifficulty)int.Parse(reader["difficulty"].ToString()));
                }
              }
            }
            else if (qc_id == Guid.Empty)
            {
              log.Warn(string.Format("GetQuestionPool - qcId is empty, root pool_id={0}", pool_id));
            }
          }
        }

        //fill question pools with questions depending on question mode property
        if (reader.NextResult())
        {
          while (reader.Read())
          {
            // Assignment rows are looked up in pools rather than categoryPools, so they can target
            // any pool, but they take effect only for questions already collected for that pool
            // from its category.
            Guid questionPool_id = CommonHelper.GetGuid(reader["questionPool_id"]);
            if (questionPool_id != Guid.Empty && pools.ContainsKey(questionPool_id))
            {
              QuestionPool pool = (QuestionPool)pools[questionPool_id];
              //questions that should go in a question pool - this could be used to assign random questions that should be uniform accrossed candidates
              List<Guid> filtered = null;
              if (filteredQuestions.ContainsKey(pool.Id))
              {
                filtered = (List<Guid>)filteredQuestions[pool.Id];
              }
              else
              {
                // A pool that received no category questions gets an empty list here, so none of
                // its assignment rows can match.
                filtered = new List<Guid>();
                filteredQuestions[pool.Id] = filtered;
              }

              Guid question_id = CommonHelper.GetGuid(reader["question_id"]);
              // The type column is parsed as Int16 and cast to AssignmentMode.
              QuestionPool.AssignmentMode mode = (QuestionPool.AssignmentMode)Int16.Parse(reader["type"].ToString());

              // Removing the id after assigning it means a second row for the same question is
              // ignored.
              if (question_id != Guid.Empty && filtered.Contains(question_id))
              {
                pool.AddQuestionId(question_id, mode);
                filtered.Remove(question_id);
              }
            }
            else if (questionPool_id == Guid.Empty)
            {
              log.Warn(string.Format("GetQuestionPool - questionPool_id is empty, root pool_id={0}", pool_id));
            }
          }
        }

        //if it has the Assigned property = true, add questions not agreeing with the restrictions randomly
        foreach (QuestionPool pool in allPools)
        {
          // Pools marked Assigned, which is loaded from mandatoryQuestionsOnly, take every
          // remaining category question in Randomly mode; other pools drop those questions.
          if (pool.Assigned && filteredQuestions.ContainsKey(pool.Id))
          {
            foreach (Guid id in (List<Guid>)filteredQuestions[pool.Id])
            {
              pool.AddQuestionId(id, QuestionPool.AssignmentMode.Randomly);
            }
          }

          // A pool missing from a dictionary gets null, so a NULL column clears the limit.
          pool.UserMax = (!userMaxDictionary.ContainsKey(pool.Id)) ? null : userMaxDictionary[pool.Id];
          pool.UserMin = (!userMinDictionary.ContainsKey(pool.Id)) ? null : userMinDictionary[pool.Id];

          //for some reasons the questions are not sorted by name correctly in the SQL
          //so just do it after they are loaded
          if (rootPoolAssigned)
          {
            // Sorting runs only when the root's sort was zero or missing, matching the name order
            // used for child pools above; lists of zero or one question stay as loaded.
            if (pool.LocalQuestionIds.Count > 1)
            {
              // Insertion sort by the question's name in the back-office language; a question that
              // cannot be loaded sorts as an empty string. Each comparison loads the compared
              // question again through GetQuestion, so n questions cost roughly n squared loads.
              List<Guid> newSortedList = new List<Guid>();
              
              //loop through every question
              foreach(Guid questionId in pool.LocalQuestionIds)
              {
                Question question = GetQuestion(questionId, new SerializeOptions(false, 0));
                string questionFullName = (question != null) ? question.Name.GetText(options.BOLanguageId, true) : string.Empty;
                bool insertSuccess = false;
                for (int i = 0; i < newSortedList.Count; i++)
                { 
                  //loop through every question in the existing newSortedList
                  //Question is loaded optmized s.t. the data is not cached and accesed as readonly
                  Question newSortedQuestion = GetQuestion(newSortedList[i], new SerializeOptions(false, 0));
                  string newSortedQuestionFullName = (newSortedQuestion != null) ? newSortedQuestion.Name.GetText(options.BOLanguageId, true) : string.Empty;

                  // Equal names insert before the existing entry, so questions with the same name
                  // end up in the reverse of their loaded order.
                  if (questionFullName.CompareTo(newSortedQuestionFullName) <= 0)
                  {
                    newSortedList.Insert(i, questionId);
                    insertSuccess = true;
                    break;
                  }
                }
                if (!insertSuccess)
                {
                  newSortedList.Add(questionId);
                }
              }

              // The sorted ids are written back into the same list object instead of replacing it,
              // so anything holding LocalQuestionIds sees the new order.
              pool.LocalQuestionIds.Clear();
              for (int i = 0; i < newSortedList.Count; i++)
              {
                pool.LocalQuestionIds.Add(newSortedList[i]);
              }
            }
          }
        }

      }
      catch (Exception ex)
      {
        log.Error(string.Format("GetQuestionPool failed pool_id={0}", pool_id.ToString()), ex);
        throw;
      }
      finally
      {
        // Runs on both success and failure, closing the connection the reader was opened on.
        db.CloseConnection();
      }
      
      // Only reached on success, because failures are rethrown from the catch block.
      log.Debug(sw.EndTick("DataLayerDb.GetQuestionPool(" + pool_id.ToString() + ",..) took: "));
      return rootPool;
    }

    /// <summary>
    /// Runs only for tests with ConsiderLearningTargets set. For each block with a base pool it
    /// starts at the first child pool and uses that child's Max as the total that every
    /// learning-target weighting below it refers to.
    /// </summary>
    private void WeightLearningTargets(Test t)
    {
      if (!t.ConsiderLearningTargets)
      { return; }

      foreach (TestPart part in t.TestParts)
      {
        foreach (QuestionBlock block in part.QuestionBlocks)
        {
          if (block.BasePool != null && block.BasePool.QuestionPools.Count > 0)
          {
            // Only the first child pool of each base pool and that child's descendants are
            // weighted; later children are not visited.
            WeightLearningTargets(block.BasePool.QuestionPools[0], block.BasePool.QuestionPools[0].Max);
          }
        }
      }
    }

    /// <summary>
    /// Turns a learning target's percentage weighting into a minimum question count, then recurses
    /// into all children with the same total. Example: weighting 25 and sum 40 give 0.25 * 40 = 10,
    /// cut to GetMaxMaxValue if that is smaller; UserMax is cleared and UserMin becomes 10, or
    /// GetMinMinValue if 10 does not exceed it.
    /// </summary>
    private void WeightLearningTargets(QuestionPool pool, int sum)
    {
      if (pool == null)
      { return; }
      try
      {
        // Pools whose category is not a learning target, or whose weighting is missing or zero,
        // keep their limits but still pass the sum on to their children.
        QuestionCategory c = GetSingleQuestionCategory(pool.QuestionCategoryId);
        if (c != null && c is QuestionCategoryLearningTarget)
        {
          QuestionCategoryLearningTarget learningTarget = (QuestionCategoryLearningTarget)c;
          if (learningTarget.Weighting.HasValue && learningTarget.Weighting.Value > 0)
          {
            // The cast to int truncates, so 33 percent of 10 gives 3.
            int newMax = (int)((learningTarget.Weighting.Value / 100d) * sum);
            if (newMax > pool.GetMaxMaxValue())
            { newMax = pool.GetMaxMaxValue(); }
            //If the Max used in the interface is the minMax then the UserMin is lower and
            //it must be modified so the PoolGroup doesn't show an error
            pool.UserMax = null;
            if (newMax > pool.GetMinMinValue())
            { pool.UserMin = newMax; }
            else
            { pool.UserMin = pool.GetMinMinValue(); }
          }
        }
      }
      catch (Exception ex)
      {
        // An error in one pool is logged, and the recursion still continues into its children.
        log.Error(string.Format("WeightLearningTargets failed for pool id={0}.", pool.Id), ex);
      }

      foreach (QuestionPool child in pool.QuestionPools)
      {
        WeightLearningTargets(child, sum);
      }
    }

    /// <summary>
    /// Writes one pool and, recursively, its whole subtree. Each pool's row is saved first, then
    /// all of its question assignments are deleted and rewritten from the in-memory pool.
    /// </summary>
    public void SaveQuestionPool(QuestionPool p, SerializeOptions options, int sortNr)
    {
      LongTermOperationFeedbackDelegate feedback = options.OnProgress;
      
      DbAccess db = new DbAccess();
      List<SqlParameter> prm;
      prm = new List<SqlParameter>();

      prm.Add(new SqlParameter("@id", p.Id));
      if (p.Parent != null)
      {
        prm.Add(new SqlParameter("@parent_id", p.Parent.Id));
      }
      else
      {
        prm.Add(new SqlParameter("@parent_id", null));
      }
      prm.Add(new SqlParameter("@locked", (p.Locked ? 1 : 0)));
      prm.Add(new SqlParameter("@mandatoryQuestionsOnly", (p.Assigned ? 1 : 0)));
      prm.Add(new SqlParameter("@userMin", p.UserMin));
      prm.Add(new SqlParameter("@userMax", p.UserMax));
      prm.Add(new SqlParameter("@percentageEasy", p.PercentageEasy));
      prm.Add(new SqlParameter("@percentageMiddle", p.PercentageMiddle));
      prm.Add(new SqlParameter("@percentageHard", p.PercentageHard));
      if (p.QuestionCategoryId != Guid.Empty)
      {
        prm.Add(new SqlParameter("@questionCategory_id", p.QuestionCategoryId));
      }
      else
      {
        prm.Add(new SqlParameter("@questionCategory_id", null));
      }
      // sortNr is stored as the pool's sort; GetQuestionPool reads the root's value to choose
      // between name order and stored order when loading.
      prm.Add(new SqlParameter("@sort", sortNr));

      try
      {
        db.Execute("sp_SaveTasQuestionPool", prm);
      }
      finally
      {
        db.CloseConnection();
      }

      //delete assignments
      prm = new List<SqlParameter>();
      // All existing assignments of this pool are removed before new ones are written, so the
      // database holds only what the loops below write.
      prm.Add(new SqlParameter("@questionPool_id", p.Id));
      try
      {
        db.Execute("sp_RemoveTasQuestionsFromQuestionPool", prm);
      }
      finally
      {
        db.CloseConnection();
      }
      
      //only if the question pool is rootPool
      if (sortNr == 0)
      {
        //save assignments
        foreach (Guid id in p.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly))
        {
          // With sort 0, questions are written per mode, first Directly, then Locked, then
          // Deleted, each with sort 0; questions in any other mode, such as Randomly, are not
          // written.
          ApplyQuestionToQuestionPool(id, p.Id, (int)(QuestionPool.AssignmentMode.Directly), 0);
        }
        foreach (Guid id in p.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Locked))
        {
          ApplyQuestionToQuestionPool(id, p.Id, (int)(QuestionPool.AssignmentMode.Locked), 0);
        }
        foreach (Guid id in p.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Deleted))
        {
          ApplyQuestionToQuestionPool(id, p.Id, (int)(QuestionPool.AssignmentMode.Deleted), 0);
        }
      }
      else
      {
        //save questions assigned to poolGroup directly
        //Assignment Mode is dependant on Assigned property of the parent
        int sort = 0;
        // With a non-zero sortNr, each local question is written with its own mode and a running
        // sort starting at 1, preserving list order.
        foreach (Guid id in p.LocalQuestionIds)
        {
          ApplyQuestionToQuestionPool(id, p.Id, (int)p.QuestionAssigmentModes[id], ++sort);
        }
      }

      // Progress is an integer percentage, so 3 of 12 saved pools report 25; nothing is reported
      // while _testAllCount is zero.
      _testSavedCount++;

      if (feedback != null && _testAllCount > 0)
      {
        feedback(this, false, 100 * _testSavedCount / _testAllCount, null, null);
      }

      int poollCount = 0;
      // Children of a pool saved with sortNr 0 also get 0, so a whole tree saved from 0 stays at
      // sort 0; otherwise siblings are numbered 1, 2, 3 in list order.
      foreach(QuestionPool pool in p.QuestionPools)
      {
        SaveQuestionPool(pool, options, (sortNr == 0 ? 0 : ++poollCount));
      }
    }

    /// <summary>
    /// Writes one question-to-pool link. The procedure's result must be 0; anything else throws,
    /// and the exception propagates out of SaveQuestionPool, leaving later questions and child
    /// pools unsaved.
    /// </summary>
    private void ApplyQuestionToQuestionPool(Guid question_id, Guid questionPool_id, int type, int sort)
    {
      DbAccess db = new DbAccess();
      List<SqlParameter> prm;

      prm = new List<SqlParameter>();
      prm.Add(new SqlParameter("@question_id", question_id));
      prm.Add(new SqlParameter("@questionPool_id", questionPool_id));
      prm.Add(new SqlParameter("@type", type));
      prm.Add(new SqlParameter("@sort", sort));

      try
      {
        int result = db.Execute("sp_ApplyTasQuestionToQuestionPool", prm);
        if (result != 0)
        {
          throw new Exception("ApplyTasQuestionToQuestionPool was not successfull! Error code " + result.ToString());
        }
      }
      finally
      {
        db.CloseConnection();
      }
    }

    public void DeleteTasQuestionPoolPhysical(Guid pool_id)
    {
      // An empty id returns without touching the database.
      if (pool_id == Guid.Empty)
      {
        return;
      }
      DbAccess db = new DbAccess();
      List<SqlParameter> prm;
      prm = new List<SqlParameter>();
      prm.Add(new SqlParameter("@questionPool_id", pool_id));

      try
      {
        db.Execute("sp_DeleteTasQuestionPoolPhysical", prm);
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Tests that use the category are updated and saved first, then children are deleted
    /// recursively. Only after that are this category's question links, its type-specific row and
    /// its base row removed, followed by the cache entry and an action log entry with the elapsed
    /// milliseconds.
    /// </summary>
    public override void DeleteTasQuestionCategoryPhysical(Guid category_id, int currentUserId)
    {
      DbAccess db = new DbAccess();
      List<SqlParameter> prm;

      // A category that cannot be loaded ends the call with nothing changed.
      QuestionCategory category = GetQuestionCategory(category_id, new SerializeOptions(false, 1));
      if (category == null)
      { return; }

      // Mandator, name and type are captured before deletion because the log entry at the end
      // needs them.
      Guid mandatorId = category.MandatorId;
      string catName = category.Name.GetText(0);
      string catType = QuestionCategory.GetQuestionCategoryType(category).ToString();
      DateTime start = DateTime.Now;

      DataTable dt = GetTestTableByQuestionCategory(category_id);
      foreach (DataRow row in dt.Rows)
      {
        Guid testId = Guid.Empty;
        try
        {
          // A row whose id does not parse leaves testId empty and is skipped.
          testId = new Guid(row["id"].ToString());
        }
        catch
        { }
        if (testId != Guid.Empty)
        {
          Test t = GetTest(testId, SerializeOptions.NoCache);
          if (t != null)
          {
            t.RemoveQuestionCategory(category_id);
            List<TestPart> emptyParts = new List<TestPart>();
            foreach (TestPart part in t.TestParts)
            {
              foreach (QuestionBlock block in part.QuestionBlocks)
              {
                // Only the first block per part that lost its pools is removed. The break is
                // required because the collection changed inside its own foreach; any further
                // empty blocks in that part stay.
                if (block.BasePool == null || block.BasePool.QuestionPools.Count == 0)
                {
                  part.QuestionBlocks.Remove(block);
                  if (part.QuestionBlocks.Count == 0)
                  { emptyParts.Add(part); }
                  break;//foreach
                }
              }
            }
            // Empty parts are removed only while the test has more than one part, so a test keeps
            // at least one part even if it is empty.
            foreach (TestPart emptyPart in emptyParts)
            {
              if (t.TestParts.Count > 1)
              { t.TestParts.Remove(emptyPart); }
            }
            t.Save(SerializeOptions.Default, currentUserId);
          }
        }
      }

      // Children are deleted before this category, so their test references and rows go first.
      foreach (QuestionCategory child in category.Children)
      {
        DeleteTasQuestionCategoryPhysical(child.Id, currentUserId);
      }

      prm = new List<SqlParameter>();
      prm.Add(new SqlParameter("@questionCategory_id", category.Id));
      try
      {
        db.Execute("sp_RemoveTasQuestionsFromCategory", prm);
      }
      finally
      {
        db.CloseConnection();
      }

      prm = new List<SqlParameter>();
      prm.Add(new SqlParameter("@category_id", category.Id));

      // Seminar, topic and learning-target categories have their type-specific row deleted first;
      // other types go straight to the base delete.
      string storedProc = "";
      if (category is QuestionCategorySeminar)
      {
        storedProc = "sp_DeleteTasQuestionCategorySeminarPhysical";
      }
      else if (category is QuestionCategoryTopic)
      {
        storedProc = "sp_DeleteTasQuestionCategoryTopicPhysical";
      }
      else if (category is QuestionCategoryLearningTarget)
      {
        storedProc = "sp_DeleteTasQuestionCategoryLearningTargetPhysical";
      }
      if (storedProc != "")
      {
        try
        {
          db.Execute(storedProc, prm);
        }
        finally
        {
          db.CloseConnection();
        }
      }

      prm = new List<SqlParameter>();
      prm.Add(new SqlParameter("@category_id", category.Id));
      try
      {
        db.Execute("sp_DeleteTasQuestionCategoryPhysical", prm);
      }
      finally
      {
        db.CloseConnection();
      }
      DataLayerCache.Instance.RemoveSingleCategory(category.Id);
      AppUser.LogAction(mandatorId, currentUserId, EnumAction.DLDBQuestionCategoryDeleted
        , string.Format("{0} category type, name='{1}' is deleted.", catType, catName)
        , Convert.ToInt32((DateTime.Now.Subtract(start)).TotalMilliseconds), category_id);
    }

    /// <summary>
    /// Returns the cached category when present; otherwise reads it at depth 0 and stores it in the
    /// cache before returning.
    /// </summary>
    public override QuestionCategory GetSingleQuestionCategory(Guid categoryId)
    {
      QuestionCategory category = DataLayerCache.Instance.GetSingleCategory(categoryId);
      if (category != null)
      { return category; }

      category = GetQuestionCategoryFromDatabase(categoryId, new SerializeOptions(false, 0));
      DataLayerCache.Instance.UpdateSingleCategory(category, false);
      return category;
    }

    /// <summary>
    /// Bypasses the cache, unlike GetSingleQuestionCategory.
    /// </summary>
    public override QuestionCategory GetQuestionCategory(Guid categoryId, SerializeOptions options)
    {
      return GetQuestionCategoryFromDatabase(categoryId, options);
    }

    /// <summary>
    /// Returns Guid.Empty when the lookup itself failed or for NP. If no category exists, the full set
    /// of special categories is created under a new root and the lookup is repeated.
    /// </summary>
    public override Guid GetSpecialQuestionCategoryId(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId)
    {
      QuestionCategory cat;
      // A true result with a null category means the lookup ran but found nothing; only that case
      // creates the categories.
      if (FindSpecialQuestionCategory(mandator_id, specialPurpose, out cat))
      {
        if (cat == null)
        {
          //Create special purpose categories 
          log.WarnFormat("Special purpose ({0}) category doesn't exist in GetSpecialQuestionCategoryId for mandatorId ({1})", specialPurpose, mandator_id);
          // The root gets the mandator id as its own id and five special children; the tree is
          // saved through rootCat, and then the whole lookup is repeated.
          QuestionCategory rootCat = CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.MandatorRoot);
          rootCat.AddChild(CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions));
          rootCat.AddChild(CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory));
          rootCat.AddChild(CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.ImportQuestions));
          rootCat.AddChild(CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree));
          rootCat.AddChild(CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.TopicGroups));
          SaveQuestionCategory(rootCat, new SerializeOptions(), userId);
          return GetSpecialQuestionCategoryId(mandator_id, specialPurpose, userId);
        }
        else
        {
          return cat.Id;
        }
      }
      return Guid.Empty;
    }

    public QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, LongTermOperationFeedbackDelegate OnProgress, int userId)
    {
      Guid id = GetSpecialQuestionCategoryId(mandator_id,specialPurpose, userId);

      if (id == Guid.Empty)
      { return null; }

      SerializeOptions options = new SerializeOptions();
      if (OnProgress != null)
      {
        options.OnProgress = OnProgress;
      }

      // DeletedQuestions loads no children, flat and topic-group categories load one level, and
      // the question tree and imports load the full depth; other purposes keep the defaults of a
      // new SerializeOptions.
      switch (specialPurpose)
      {
        case QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions:
          //only standalone questions (all questions are from db root)
          options.Recursive = false;         
          options.Depth = 0;
          break;
        case QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory:
        case QuestionCategory.QuestionCategorySpecialPurpose.TopicGroups :
          options.Recursive = false;         
          options.Depth = 1;
          break;
        case QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree:
        case QuestionCategory.QuestionCategorySpecialPurpose.ImportQuestions:          
          options.Recursive = true;          
          options.Depth = -1;
          break;
      }

      return GetQuestionCategory(id, options);
    }

    public override QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId)
    {
      return GetSpecialQuestionCategory(mandator_id, specialPurpose, null, userId);
    }

    private bool FindSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, out QuestionCategory cat)
    {
      // NP counts as not found, which makes GetSpecialQuestionCategoryId return Guid.Empty.
      if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.NP)
      {
        cat = null;
        return false;
      }
      DbAccess db = new DbAccess();
      List<SqlParameter> prm;
      prm = new List<SqlParameter>();

      prm.Add(new SqlParameter("@mandator_id", mandator_id));
      prm.Add(new SqlParameter("@specialPurpose", (int)specialPurpose));

      try
      {
        // Only the first row is used if the procedure returns several.
        SqlDataReader reader = db.GetDataRows("sp_GetTasQuestionCategorySpecialPurpose", prm);
        if (reader.HasRows)
        {
          reader.Read();

          // The category is resolved through GetSingleQuestionCategory, so a cached copy is
          // preferred.
          cat = GetSingleQuestionCategory(new Guid(reader["id"].ToString()));
        }
        else
        {
          cat = null;
        }

        // true means the query ran, whether or not a row was found; cat tells the two cases apart.
        return true;
      }
      catch (Exception ex)
      {
        log.Error("Caught Exception in FindSpecialQuestionCategory", ex);
        cat = null;
        return false;
      }
      finally
      {
        db.CloseConnection();
      }

    }

    private QuestionCategory CreateSpecialPurposeQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose)
    {
      QuestionCategory cat = QuestionCategory.New();

      if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.MandatorRoot)
      {
        //because the mandatorId get taken from category.MandatorId below
        cat.Id = mandator_id;
      }

      cat.SpecialPurpose = specialPurpose;
      cat.MandatorId = mandator_id;
      cat.Created = DataLayer.DatabaseTime;
      // Only four purposes get a resource name; for FlatQuestionCategory, TopicGroups and any
      // other purpose, pmlText stays null and the category is created without a name.
      PlainMultilingualText pmlText = null;
      if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.MandatorRoot)
      {
        pmlText = ResourceString(mandator_id, "DataLayerDb.MandatorRoot");
      }
      else if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions)
      {
        pmlText = ResourceString(mandator_id, "DataLayerDb.DeletedQuestions");
      }
      else if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.ImportQuestions)
      {
        pmlText = ResourceString(mandator_id, "DataLayerDb.ImportedQuestions");
      }
      else if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree)
      {
        pmlText = ResourceString(mandator_id, "DataLayerDb.QuestionTree");
      }
      cat.Name = pmlText;

      return cat;
    }

    #endregion //QuestionPools
  }  
}
