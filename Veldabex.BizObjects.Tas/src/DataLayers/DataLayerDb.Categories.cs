/*
 * Reads and writes question categories, permissions, multilingual resource strings and statistics
 * through stored procedures called via DbAccess. Most methods create their own DbAccess and close
 * its connection in a finally block, so calls share no connection state. The category loader reads
 * one procedure with up to six result sets: the first builds the category tree, and each later set
 * adds type-specific details to categories already read. Name and description texts are filled by
 * GetResources, which opens a separate connection for each resource. Statistics methods pass only
 * the filters that are set and return the first table of the result.
 */
namespace Veldabex.BizObjects.Tas.DataLayers
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using Veldabex.DataAccess;
	using WELRODOR.Utils;
	using Veldabex.ConfigurationSections;
	using Veldabex.BizObjects.Tas.DataLayers;
	using Veldabex.BizObjects.Tas.Questions;
	using Veldabex.BizObjects.Tas.Categories;
	using System.Data;

    public partial class DataLayerDb : DataLayer
	{
		/// <summary>
		/// Returns the root of the category tree loaded for category_id, or null when the first
		/// result set has no rows. Categories are indexed by Id in a dictionary, so the later
		/// result sets can reach any loaded node in constant time. The progress callback, if set,
		/// is raised before and during the first set and after each later set.
		/// </summary>
		public QuestionCategory GetQuestionCategoryFromDatabase(Guid category_id, SerializeOptions options)
		{
            
            // Progress counters: currentSubGroupInQuestionLoad counts finished phases, and
            // totalSubGroupsInQuestionLoad grows by one for each extra result set. With a total of
            // 3, the first report is 100*1/3 = 33.
            LongTermOperationFeedbackDelegate onProgress = options.OnProgress;
            int currentSubGroupInQuestionLoad = 0;
            int totalSubGroupsInQuestionLoad = 3;

            // Recursive loading sends -1 as @depth; otherwise options.Depth is sent unchanged.
            int requestedDepth = 0;
			if (options.Recursive)
				requestedDepth = -1;
			else
				requestedDepth = options.Depth;

			DbAccess dbAccess = new DbAccess();
			QuestionCategory rootCategory = null;
			Dictionary<Guid, QuestionCategory> categories = new Dictionary<Guid, QuestionCategory>();
			List<SqlParameter> paramList = new List<SqlParameter>();
		paramList.Add(new SqlParameter("@category_id", category_id));
		paramList.Add(new SqlParameter("@depth", requestedDepth));

		try
		{
			currentSubGroupInQuestionLoad++;
			if (onProgress != null)
				onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, ":AdminQuestionsImport.LoadingQuestionTree", null);

                StopWatch stopWatch = new StopWatch();
                SqlDataReader rd = dbAccess.GetDataRows("sp_GetTasQuestionCategoryFull", paramList);
			    // A per-record progress report is only made when this count is positive, so a
			    // count of zero or less gives no per-record reports.
			    int recordCount = rd.RecordsAffected;
                int recordIndex = 0;
			while (rd.Read())
			{
                recordIndex++;
				// categoryType is read as text and parsed to int, then cast to the enum that
				// chooses which concrete category class to create.
				QuestionCategoryTypes type = (QuestionCategoryTypes)int.Parse(rd["categoryType"].ToString());
				QuestionCategory c = null;

				Guid creation_id = new Guid(rd["creation_id"].ToString());

				switch (type)
				{
					case QuestionCategoryTypes.Basic:
						c = QuestionCategory.New(creation_id);
						break;
					case QuestionCategoryTypes.Seminar:
						c = QuestionCategorySeminar.New(creation_id);
						break;
					case QuestionCategoryTypes.Topic:
						c = QuestionCategoryTopic.New(creation_id);
						break;
					case QuestionCategoryTypes.LearningTarget:
						c = QuestionCategoryLearningTarget.New(creation_id);
						break;
				}

				c.Id = new Guid(rd["id"].ToString());
				c.MandatorId = new Guid(rd["mandator_id"].ToString());
				// A NULL column prints as an empty string, so "" is the test for a missing value
				// here and in the checks below.
				if (rd["parent_id"].ToString() != "")
					c.ParentId = new Guid(rd["parent_id"].ToString());

				if (rd["name_resource_id"].ToString() == "")
					c.Name = null;
				else
					c.Name = GetResources(new Guid(rd["name_resource_id"].ToString()));

				// The column is parsed as an int and cast to the special-purpose enum.
				c.SpecialPurpose = (QuestionCategory.QuestionCategorySpecialPurpose)int.Parse(rd["specialPurpose"].ToString());
				c.InternalName = rd["internal_name"].ToString();

				if (rd["shortDesc_resource_id"].ToString() == "")
					c.ShortDescription = null;
				else
					c.ShortDescription = GetResources(new Guid(rd["shortDesc_resource_id"].ToString()));

				if (rd["desc_resource_id"].ToString() == "")
					c.Description = null;
				else
					c.Description = GetResources(new Guid(rd["desc_resource_id"].ToString()));

				if (rd["createdBy_user_id"].ToString() == "")
					c.CreatedByUserId = null;
				else
					c.CreatedByUserId = int.Parse(rd["createdBy_user_id"].ToString());

				if (rd["modifiedBy_user_id"].ToString() == "")
					c.ModifiedByUserId = null;
				else
					c.ModifiedByUserId = int.Parse(rd["modifiedBy_user_id"].ToString());

				if (rd["created"].ToString() == "")
					c.Created = null;
				else
					c.Created = (DateTime?)rd["created"];

				if (rd["modified"].ToString() == "")
					c.Modified = null;
				else
					c.Modified = (DateTime?)rd["modified"];

				// A NULL children count means no children; otherwise any count above 0 sets
				// HasChildren.
				if (rd["children"].ToString() == "")
					c.HasChildren = false;
				else
					c.HasChildren = int.Parse(rd["children"].ToString()) > 0;

				// The first row read becomes the root. A later row is only attached when its
				// parent was already read, so the procedure must return parents before their
				// children. A row whose parent is not loaded yet is still indexed but stays
				// unattached.
				if (rootCategory == null)
					rootCategory = c;
				else if(categories.ContainsKey(c.ParentId))
					categories[c.ParentId].AddChild(c);

				// Dictionary.Add throws on a repeated Id. The catch below logs that and rethrows
				// it.
				categories.Add(c.Id, c);
                if (onProgress != null && recordCount > 0)
                    onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad + 100 * recordIndex / recordCount / totalSubGroupsInQuestionLoad, ":AdminQuestionsImport.LoadingQuestionTree2", null);
                    
			}
			
			// The second result set holds seminar details. A row whose category is missing or is
			// not a seminar is skipped.
			if (rd.NextResult())
			{
                    currentSubGroupInQuestionLoad++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, null, null);
                
                    while (rd.Read())
				{
                    
					Guid questionCategoryId = new Guid(rd["questionCategory_id"].ToString());
					if (categories.ContainsKey(questionCategoryId))
					{
						QuestionCategorySeminar qc = categories[questionCategoryId] as QuestionCategorySeminar;
						if (qc != null)
						{
							// lockedForTests is cast to int, and any nonzero value means locked.
							qc.LockedForTests = IntToBool((int)rd["lockedForTests"]);
							if (rd["CatalogName"].ToString() == string.Empty)
								qc.CatalogName = string.Empty;
							else
								qc.CatalogName = rd["CatalogName"].ToString();
						}
					}
				}
                    // Both the counter and the total rise, so the reported share moves from 2/3
                    // (66) to 3/4 (75).
                    currentSubGroupInQuestionLoad++;
				totalSubGroupsInQuestionLoad++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, null, null);
                
                }

			// The third result set links topics to a subject-group category, which is looked up
			// separately with GetSingleQuestionCategory.
			if (rd.NextResult())
			{
				while (rd.Read())
				{
					Guid questionCategoryId = new Guid(rd["questionCategory_id"].ToString());
					if (categories.ContainsKey(questionCategoryId))
					{
						QuestionCategoryTopic qc = categories[questionCategoryId] as QuestionCategoryTopic;
						if (qc != null)
						{
							// Without a subject group id, SubjectGroup is left as the new topic
							// object had it.
							if (rd["subjectGroupQuestionCategory_id"].ToString() != "")
							{
								Guid subjectGroupQuestionCategoryId = new Guid(rd["subjectGroupQuestionCategory_id"].ToString());
								qc.SubjectGroup = GetSingleQuestionCategory(subjectGroupQuestionCategoryId);
							}
						}
					}
				}
                    currentSubGroupInQuestionLoad++;
				totalSubGroupsInQuestionLoad++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, null, null);
                
                }

			// The fourth result set gives learning-target weightings. NULL becomes a null
			// Weighting.
			if (rd.NextResult())
			{
				while (rd.Read())
				{
					Guid questionCategoryId = new Guid(rd["questionCategory_id"].ToString());
					if (categories.ContainsKey(questionCategoryId))
					{
						QuestionCategoryLearningTarget qc = categories[questionCategoryId] as QuestionCategoryLearningTarget;
						if (qc != null)
						{
							if (rd["weighting"].ToString() == "")
								qc.Weighting = null;
							else
								qc.Weighting = int.Parse(rd["weighting"].ToString());
						}
					}
				}
                    currentSubGroupInQuestionLoad++;
				totalSubGroupsInQuestionLoad++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, null, null);
                
                }

			// The fifth result set adds learning recommendations to learning targets. It is keyed
			// by category_id rather than questionCategory_id.
			if (rd.NextResult())
			{
				while (rd.Read())
				{
					Guid questionCategoryId = new Guid(rd["category_id"].ToString());
					if (categories.ContainsKey(questionCategoryId))
					{
						QuestionCategoryLearningTarget cat = categories[questionCategoryId] as QuestionCategoryLearningTarget;
						if (cat != null)
						{
							Veldabex.BizObjects.Tas.Categories.LearningRecommendation learningRecommendation = Veldabex.BizObjects.Tas.Categories.LearningRecommendation.New();	
							learningRecommendation.Id = new Guid(rd["id"].ToString());
							learningRecommendation.ScoId = rd["sco_id"].ToString();
							learningRecommendation.WbtId = new Guid(rd["wbt_id"].ToString());
							
							cat.LearningRecommendations.Add(learningRecommendation);
						}
					}
				}
                    currentSubGroupInQuestionLoad++;
				totalSubGroupsInQuestionLoad++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, null, null);
                
                }

			// The sixth result set sorts question ids by category. It applies to any category
			// type.
			if (rd.NextResult())
			{
				while (rd.Read())
				{
					Guid questionCategoryId = new Guid(rd["category_id"].ToString());
					if (categories.ContainsKey(questionCategoryId))
					{
						QuestionCategory cat = categories[questionCategoryId];
						if (cat != null)
						{
							Guid questionId = new Guid(rd["question_id"].ToString());
							// A bit column converted with ToString reads "True", so only a true
							// pollOnly puts the id into PollIds. False or NULL puts it into
							// RealQuestionIds.
							if(rd["pollOnly"].ToString() == "True")
								cat.PollIds.Add(questionId);
							else
								cat.RealQuestionIds.Add(questionId);
						}
					}
				}
                    currentSubGroupInQuestionLoad++;
				totalSubGroupsInQuestionLoad++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * currentSubGroupInQuestionLoad / totalSubGroupsInQuestionLoad, null, null);
                
                }

            
            }
			catch (Exception ex)
			{
				// Logs the failing category id, then rethrows with throw; so the original stack
				// trace is kept.
				log.Error("DataLayerDb.GetQuestionCategoryFromDatabase(" + category_id.ToString() + ") ", ex);
				throw;
			}
			finally
			{
				// Closes the connection on success and on failure, after all result sets have been
				// read.
				dbAccess.CloseConnection();
			}
			return rootCategory;
		}

		// Rechte

		public override List<DataLayer.PermissionInfo> GetPermissions(System.Guid objectId)
		{
			// Stays empty when the procedure call does not return 0 or the table has no rows.
			List<DataLayer.PermissionInfo> permissionInfos = new List<DataLayer.PermissionInfo>();
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@object_id", objectId));

			try
			{
				System.Data.DataSet ds;
				// With the out-parameter overload, a return value of 0 is treated as success
				// before ds is read.
				if (dbAccess.GetDataSetRows(out ds, "sp_GetTasPermissionsByObjectId", paramList) == 0)
				{
					foreach (System.Data.DataRow r in ds.Tables[0].Rows)
					{
						// Each row becomes one PermissionInfo of user id, allowed, and
						// allowed-at-children, in table order.
						permissionInfos.Add(
							new DataLayer.PermissionInfo(
								(int)r["userId"],
								(bool)r["allowed"],
								(bool)r["allowed_at_children"]
							)
						);
					}
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
			return permissionInfos;
		}

		public override DataLayer.PermissionInfo GetPermission(System.Guid objectId, int userId)
		{
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@object_id", objectId));

			try
			{
				System.Data.DataSet ds;
				if (dbAccess.GetDataSetRows(out ds, "sp_GetTasPermissionsByObjectId", paramList) == 0)
				{
					foreach (System.Data.DataRow r in ds.Tables[0].Rows)
					{
						int thisUserId = (int)r["userId"];
						// The first matching row wins, so a repeated user id returns only its
						// first row.
						if (thisUserId == userId)
						{
							return new DataLayer.PermissionInfo(thisUserId, (bool)r["allowed"], (bool)r["allowed_at_children"]);
						}
					}
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
			// Returns null when no row matches or the call did not return 0.
			return null;
		}

		/// <summary>
		/// Sends all four values to sp_SaveTasPermission. Whether that inserts or updates is
		/// decided by the procedure.
		/// </summary>
		public override void SavePermission(System.Guid objectId, int userId, bool permitted, bool permittedAtChildren)
		{
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@object_id", objectId));
			paramList.Add(new SqlParameter("@user_id", userId));
			paramList.Add(new SqlParameter("@permitted", permitted));
			paramList.Add(new SqlParameter("@permitted_at_children", permittedAtChildren));

			try
			{
				dbAccess.Execute("sp_SaveTasPermission", paramList);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Löscht den Datensatz physikalisch
		/// </summary>
		public override bool DeleteTasPermissionPhysical(Guid objectId, int userId)
		{
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@object_id", objectId));
			paramList.Add(new SqlParameter("@user_id", userId));

			int changed = 0;

			try
			{
				changed = dbAccess.Execute("sp_DeleteTasPermissionPhysical", paramList);
			}
			finally
			{
				dbAccess.CloseConnection();
			}

			// Returns true when Execute reports a nonzero result, and false when it reports 0.
			return changed != 0;
		}

		// Resource-IDs

		/// <summary>
		/// Löscht eine Resource physikalisch
		/// </summary>
		private void DeleteResourceStringPhysical(Guid resource_id)
		{
			// Guid.Empty is rejected before any database call is made.
			if (resource_id == Guid.Empty)
				throw new ArgumentException("resource_id musn't be empty");

			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@resource_id", resource_id));

			try
			{
				dbAccess.Execute("sp_DeleteResourceStringPhysical", paramList);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Erstellt eine neue Resource
		/// </summary>
		private bool CreateResources(Guid resource_id, PlainMultilingualText pmt)
		{
			// Becomes true once at least one language is saved. It stays false when pmt is null or
			// has no languages.
			bool someLangsSave = false;
			if (resource_id == Guid.Empty)
				throw new ArgumentException("resource_id musn't be empty");

			if (pmt == null)
				return someLangsSave;

			// Each language is saved with its own DbAccess, which the using block disposes after
			// that language's call.
			foreach (int lang_id in pmt.GetLanguages())
			{
				using (DbAccess dbAccess = new DbAccess())
				{
					string txt = pmt.GetText(lang_id);
					List<SqlParameter> paramList = new List<SqlParameter>();
					paramList.Add(new SqlParameter("@resource_id", resource_id));
					paramList.Add(new SqlParameter("@language_id", lang_id));
					paramList.Add(new SqlParameter("@text", txt));

					// Here a return value of 0 from Execute counts as a successful save of that
					// language.
					if (dbAccess.Execute("sp_SaveResourceString", paramList) == 0)
					{
						// Okay, ist alles gespeichert worden
						someLangsSave = true;
					}
				}
			}
			return someLangsSave;
		}

		/// <summary>
		/// Erstellt eine neue Resource
		/// </summary>
		private void CreateRichResources(Guid resource_id, MultilingualText pmt)
		{
			// Same rules as CreateResources: an empty id throws, and a null text returns at once.
			// This variant reports nothing back.
			if (resource_id == Guid.Empty)
				throw new ArgumentException("resource_id musn't be empty");

			if (pmt == null)
				return;

			// One DbAccess serves every language, and its connection is closed after each Execute
			// call.
			DbAccess dbAccess = new DbAccess();
			foreach (int lang_id in pmt.GetLanguages())
			{
				try
				{
					string txt = pmt.GetText(lang_id);
					List<SqlParameter> paramList = new List<SqlParameter>();
					paramList.Add(new SqlParameter("@resource_id", resource_id));
					paramList.Add(new SqlParameter("@language_id", lang_id));
					paramList.Add(new SqlParameter("@text", txt));

					dbAccess.Execute("sp_SaveResourceString", paramList);
				}
				finally
				{
					dbAccess.CloseConnection();
				}
			}
		}

		/// <summary>
		/// Any nonzero value maps to true. For example, 1 and -1 both give true, and only 0 gives
		/// false.
		/// </summary>
		private bool IntToBool(int i)
		{
			if (i == 0)
				return false;
			return true;
		}

		/// <summary>
		/// Liefert ein PlainMultilingualText-Objekt mit den Resources mit der ID resource_id.
		/// </summary>
		public PlainMultilingualText GetResources(Guid resource_id)
		{
			// Each row adds one text for its Language_ID. With no rows, the result is an empty
			// object rather than null.
			PlainMultilingualText result = new PlainMultilingualText();
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@resource_id", resource_id));

			try
			{
				SqlDataReader rd = dbAccess.GetDataRows("sp_GetResourceStrings", paramList);

				while (rd.Read())
					result.AddText((string)rd["Text"], (int)rd["Language_ID"]);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
			return result;
		}

		/// <summary>
		/// Liefert ein MultilingualText-Objekt mit den Resources mit der ID resource_id.
		/// </summary>
		public MultilingualText GetRichResources(Guid resource_id)
		{
			// Uses the same procedure and row mapping as GetResources, but fills a
			// MultilingualText instead.
			MultilingualText result = new MultilingualText();
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@resource_id", resource_id));

			try
			{
				SqlDataReader rd = dbAccess.GetDataRows("sp_GetResourceStrings", paramList);

				while (rd.Read())
					result.AddText((string)rd["Text"], (int)rd["Language_ID"]);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
			return result;
		}

		public override DataTable GetStatsTestSessions(Guid? testSession_id)
		{
            return GetStatsTestSessions(testSession_id, null);
		}

        public DataTable GetStatsTestSessions(Guid? testSessionId, int? languageId)
        {
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();

            // Each filter is added only when it has a value, so a null id or language leaves that
            // parameter out.
            if (testSessionId.HasValue)
                paramList.Add(new SqlParameter("@testSession_id", testSessionId.Value));

			if ( languageId.HasValue )
				paramList.Add(new SqlParameter("@language_id", languageId.Value));

			try
			{
                // Only the first table of the returned DataSet is handed back.
                DataSet ds = dbAccess.GetDataSetRows("sp_GetTasStatsTestSessions", paramList);
                return ds.Tables[0];
			}
			finally
			{
				dbAccess.CloseConnection();
			}

			
		}

		public DataTable GetStatsTestSessions()
		{
            return GetStatsTestSessions(null);
		}

        public void DeleteStatsTestSession(Guid testsession_id)
        {
            // The statistics are read first. The delete below runs whether or not any rows were
            // found.
            var stats = GetStatsTestSessions(testsession_id);
            var trainingId = Guid.Empty;

            if (stats != null && stats.Rows.Count > 0)
            {
                var userId = WELRODOR.Utils.CommonHelper.GetInt(stats.Rows[0]["user_id"], 0);
                var testId = WELRODOR.Utils.CommonHelper.GetGuid(stats.Rows[0]["test_id"].ToString());
            }

            DeleteTasStatsTestSessionPhysical(testsession_id);
        }


		private void DeleteTasStatsTestSessionPhysical(Guid testsession_id)
		{
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@testSession_id", testsession_id));

			try
			{
				dbAccess.Execute("sp_DeleteTasStatsTestSessionPhysical", paramList);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}


		public DataTable GetUsersByModule(Guid module_id)
		{
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@module_id", module_id));

			try
			{
				DataSet ds = dbAccess.GetDataSetRows("sp_GetUsersByModule", paramList);
				return ds.Tables[0];
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}


		public DataTable GetStatsTestSessionsAssignedToTargetGroup( int currentUserId,
                 	                                                Guid? mandator_id,
                                                                    int? targetGroup_id,
                                                                    Guid? test_id,
                                                                    List<Guid> orgUnitIds,
                                                                    bool includeOnlyOULeafManagers,
			                                                        bool isAuthorizedForAllTgsContent,
			                                                        List<int> targetGroupIds,
			                                                        DateTime? start,
			                                                        DateTime? end,
			                                                        bool? assigned,
			                                                        bool sortAscending,
			                                                        bool? visible)
        {
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();

			// The user id is always sent as an Int parameter. The nullable filters that follow are
			// added only when they have a value.
			paramList.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });

			if ( mandator_id.HasValue )
				paramList.Add(new SqlParameter("@mandator_id", mandator_id.Value));

			if ( targetGroup_id.HasValue )
				paramList.Add(new SqlParameter("@targetGroup_id", targetGroup_id.Value));

			if ( test_id.HasValue )
				paramList.Add(new SqlParameter("@test_id", test_id.Value));

			// Both id lists are always passed, each turned into one parameter by DbUtil.Param.
			paramList.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
			paramList.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));

			if (start.HasValue)
				paramList.Add(new SqlParameter("@start", start));

			if (end.HasValue)
				paramList.Add(new SqlParameter("@end", end));

			if (assigned.HasValue)
				paramList.Add(new SqlParameter("@assigned", assigned));
			    
			paramList.Add(new SqlParameter("@sortAscending", sortAscending));
			// includeOnlyOULeafManagers is sent under the name @childManagersOnly.
			paramList.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
			paramList.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));

			if (visible.HasValue)
				paramList.Add(new SqlParameter("@visible", visible.Value));

			try
			{
				DataSet ds = dbAccess.GetDataSetRows("sp_GetTasStatsTestSessionsAssignedToTargetGroup", paramList);
				return ds.Tables[0];
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		public DataTable GetUserTestActivity(
			int currentUserId,
			Guid testId,
			string searchValue,
			List<int> targetGroupIds,
			List<Guid> orgUnitIds,
			bool includeOnlyOULeafManagers,
			bool isAuthorizedForAllTgsContent,
			string sDivision,
			string sOffice,
			int? nMaxRecords,
			int nCursorPos,
			ref int nMaxRecordsInDatabase,
			string sortField,	
			bool isSortDescending)
		{

			DbAccess dbAccess = new DbAccess();

			// The search text is split into two patterns, passed below as @pattern1 and @pattern2.
			Tuple<string, string> searchPatterns = DbUtil.SplitSeachPattern(searchValue, true);

			// The order of this list matters: the record total is read back from index 8, which is
			// @recordsInDatabase. Inserting or removing an entry before it breaks that read.
			var paramList = new List<SqlParameter> {
				new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId },
				new SqlParameter("@test_id", testId),
				new SqlParameter("@pattern1", searchPatterns.Item1),
				new SqlParameter("@pattern2", searchPatterns.Item2),
				DbUtil.Param("@targetGroupIds", targetGroupIds),
				DbUtil.Param("@orgUnitIds", orgUnitIds),
				(nCursorPos>0?new SqlParameter("@cursorPos", nCursorPos):new SqlParameter("@cursorPos", 1))
				,(!nMaxRecords.HasValue || nMaxRecords==-1? new SqlParameter("@recordsPerPage", SqlDbType.Int):new SqlParameter("@recordsPerPage", nMaxRecords))
				,new SqlParameter("@recordsInDatabase", nMaxRecordsInDatabase) { Direction = System.Data.ParameterDirection.InputOutput },
				new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers),
				new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent),
				( !string.IsNullOrEmpty(sDivision)?new SqlParameter("@division",DbUtil.WildcardSearch(sDivision, true, true, true)):new SqlParameter("@division",System.Data.SqlDbType.NVarChar)),
				( !string.IsNullOrEmpty(sOffice)?new SqlParameter("@office",DbUtil.WildcardSearch(sOffice, true, true, true)):new SqlParameter("@office",System.Data.SqlDbType.NVarChar)),
				new SqlParameter("@sortField", sortField),
				new SqlParameter("@isSortDescending", isSortDescending)
			};

			try
			{
				DataSet ds;
				// The return value is not checked here. The ref count is updated from the output
				// parameter, and then the first table is returned.
				dbAccess.GetDataSetRows(out ds, "sp_GetUserTestActivity", paramList);
				// The output value is parsed through its text form into the ref argument, for
				// example "250" becomes 250.
				nMaxRecordsInDatabase = int.Parse(paramList[8].Value.ToString());
				return ds.Tables[0];
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}



        public DataTable GetStatsQuestionCategoryStatistics(Guid questionCategory_id, DateTime? dateFrom, DateTime? dateTo)
        {
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();
			paramList.Add(new SqlParameter("@questionCategory_id", questionCategory_id));

			// Unlike the other statistics queries, a missing date is still sent, with the value
			// DBNull.
			if (!dateFrom.HasValue)
				paramList.Add(new SqlParameter("@dateFrom", System.DBNull.Value));
			else
				paramList.Add(new SqlParameter("@dateFrom", dateFrom));

			if (!dateTo.HasValue)
				paramList.Add(new SqlParameter("@dateTo", System.DBNull.Value));
			else
				paramList.Add(new SqlParameter("@dateTo", dateTo));

			try
			{
				DataSet ds = dbAccess.GetDataSetRows("sp_GetQuestionCategoryStatistics", paramList);
				return ds.Tables[0];
			}
			finally
			{
				dbAccess.CloseConnection();
			}

			
		}

		public DataTable GetStatsQuestionsIdsByType(Guid questionCategory_id, Veldabex.BizObjects.Tas.Questions.Question.QuestionType questionType, DateTime? dateFrom, DateTime? dateTo)
		{
			DbAccess dbAccess = new DbAccess();
			List<SqlParameter> paramList = new List<SqlParameter>();

			paramList.Add(new SqlParameter("@questionCategory_id", questionCategory_id));
			// The question type enum is sent as its int value.
			paramList.Add(new SqlParameter("@questionType", (int) questionType));

			// As in GetStatsQuestionCategoryStatistics, a missing date range end is sent as DBNull
			// rather than left out.
			if (!dateFrom.HasValue)
				paramList.Add(new SqlParameter("@dateFrom", System.DBNull.Value));
			else
				paramList.Add(new SqlParameter("@dateFrom", dateFrom));

			if (!dateTo.HasValue)
				paramList.Add(new SqlParameter("@dateTo", System.DBNull.Value));
			else
				paramList.Add(new SqlParameter("@dateTo", dateTo));

			try
			{
				DataSet ds = dbAccess.GetDataSetRows("sp_GetTasStatsQuestionsIdsByType", paramList);
				return ds.Tables[0];
			}
			finally
			{
				dbAccess.CloseConnection();
			}


		}

	}
}
