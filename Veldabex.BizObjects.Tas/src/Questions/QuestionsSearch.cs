/*
 * Searches the mandator's questions by a set of optional criteria and describes those criteria as
 * localized text. The public fields hold the filters, where -1, null or "" mean "not set". Run
 * first asks the data layer for ids matching the scalar criteria. It then narrows that list in
 * stages by up to three categories, removal of deleted questions, and the topic subtree. Finally
 * it loads each question, applies the word search and per-user permission checks, and stops at
 * MaxResults. Progress is reported through the callback at each stage. GetQuestionParentCategory
 * lazily builds a question-to-category map from the question tree and the deleted-questions
 * category.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Web;

using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Permissions;
using Veldabex.BizObjects.Tas.Categories;

namespace Veldabex.BizObjects.Tas.Questions
{
	public class QuestionsSearch : LongTermOperationBase
	{
		/// <summary>
		/// Supplies the mandator, language and resource strings; _permissionUser separately decides
		/// permission filtering and is overwritten by each Run call.
		/// </summary>
		private AppUser _appUser = null;
		private AppUser _permissionUser = null;
		private Veldabex.BizObjects.Tas.DataLayers.DataLayerDb _dataLayer = null;
		private Mandator _mandator = null;

		private Dictionary<Guid, QuestionCategory> _questionParentCategory = null;

		#region Public Members
		public Guid? TopicID = null;
		public string QuestionNumber = "";
		public string QuestionName = "";
		public string QuestionAnswerText = "";
		public int Locked = -1;
		public Guid? CategoryID1 = null;
		public Guid? CategoryID2 = null;
		public Guid? CategoryID3 = null;
		public int Difficulty = -1;
		public int QuestionType = -1;
		public int LastModifierID = -1;
		public DateTime? LastModificationBegin = null;
		public DateTime? LastModificationEnd = null;
		public bool? PollOnly = null;
		public int MaxResults = 100;

		public AppUser PermissionUser { get { return _permissionUser; } set { _permissionUser = value; } }

		/// <summary>
		/// PollOnly and MaxResults are not considered, so this is true even when PollOnly is set.
		/// </summary>
		public bool SearchAll
		{
			get { return (!TopicID.HasValue && QuestionNumber == "" && QuestionName == "" && QuestionAnswerText == ""
				&& Locked == -1 && !CategoryID1.HasValue 
				&& !CategoryID2.HasValue && !CategoryID3.HasValue && Difficulty == -1
				&& QuestionType == -1 && LastModifierID == -1 && !LastModificationBegin.HasValue && !LastModificationEnd.HasValue);
			}
		}
		#endregion


		public QuestionsSearch(AppUser appUser, Veldabex.BizObjects.Tas.DataLayers.DataLayerDb dataLayer)
		{
            _appUser = appUser;
			_dataLayer = dataLayer;
			// The mandator is read here, so appUser must not be null.
			_mandator = appUser.Mandator;
		}

		public string GetSettingsAsString()
		{
			// With no criteria set, the result is only the localized "all questions" text.
			if (SearchAll) { return _appUser.ResourceString("AdminTestQuestionAssignmentEdit.AllQuestions"); }
			StringBuilder sb = new StringBuilder();

			if (TopicID.HasValue)
			{
				QuestionCategory topic = _dataLayer.GetSingleQuestionCategory(TopicID.Value);
				if (topic != null)
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Topic"));
					sb.Append(topic.Name.GetText(_appUser.LanguageId, true));
				}
			}

			if (QuestionNumber != "")
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionNumber"));
				sb.Append(QuestionNumber);
			}

			if (QuestionName != "")
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionName"));
				sb.Append(QuestionName);
			}

			if (QuestionAnswerText != "")
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionAnswerText"));
				sb.Append(QuestionAnswerText);
			}

			if (Locked != -1)
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Locked"));
				// Locked values other than 0 and 1 append the label with no value.
				switch (Locked)
				{
					case 0: sb.Append(_appUser.ResourceString("AdminQuestionsSearch.LockedNotLocked")); break;
					case 1: sb.Append(_appUser.ResourceString("AdminQuestionsSearch.LockedLocked")); break;
				}
			}

			// An id whose category cannot be loaded is skipped, and nothing is appended for it.
			if (CategoryID1.HasValue)
			{
				QuestionCategory category = _dataLayer.GetSingleQuestionCategory(CategoryID1.Value);
				if (category != null)
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Catgegories"));
					sb.Append(category.Name.GetText(_appUser.LanguageId, true));
				}
			}

			if (CategoryID2.HasValue)
			{
				QuestionCategory category = _dataLayer.GetSingleQuestionCategory(CategoryID2.Value);
				if (category != null)
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Catgegories"));
					sb.Append(category.Name.GetText(_appUser.LanguageId, true));
				}
			}

			if (CategoryID3.HasValue)
			{
				QuestionCategory category = _dataLayer.GetSingleQuestionCategory(CategoryID3.Value);
				if (category != null)
				{
					AppendSeparator(ref sb);
					sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Catgegories"));
					sb.Append(category.Name.GetText(_appUser.LanguageId, true));
				}
			}

			if (Difficulty != -1)
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.Difficulty"));
				switch (Difficulty)
				{
					case 0: sb.Append(_appUser.ResourceString("AdminQuestionGeneralSettings.DifficultyEasy")); break;
					case 1: sb.Append(_appUser.ResourceString("AdminQuestionGeneralSettings.DifficultyMedium")); break;
					case 2: sb.Append(_appUser.ResourceString("AdminQuestionGeneralSettings.DifficultyHard")); break;
				}
			}

			if (QuestionType != -1)
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.QuestionType"));
				sb.Append(Question.GetTypeName((Question.QuestionType)QuestionType, _appUser));
			}

			if (LastModifierID != -1)
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearch.LastModifier"));

				// The modifier is shown by the lastname column; if no user row is found, only the
				// label remains.
				DataRow dr = BOUser.SelectByID(LastModifierID);
				if (dr != null)
					sb.Append(dr["lastname"].ToString());
			}

			if (LastModificationBegin.HasValue)
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearchResult.LastModificationBegin"));
				sb.Append(LastModificationBegin.ToString());
			}

			if (LastModificationEnd.HasValue)
			{
				AppendSeparator(ref sb);
				sb.Append(_appUser.ResourceStringWithSeparator("AdminQuestionsSearchResult.LastModificationEnd"));
				sb.Append(LastModificationEnd.ToString());
			}

			return sb.ToString();
		}

		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			// Uses whatever PermissionUser was set beforehand; if it is null, no per-question
			// permission check is made.
			List<Question> result = Run(_permissionUser, feedback);

			if (feedback != null)
				feedback(this, true, 100, null, result);
		}

		public List<Question> Run(AppUser appUser, LongTermOperationFeedbackDelegate OnProgress)
		{
			_permissionUser = appUser;
			List<Question> questions = new List<Question>();

			if (OnProgress != null)
				OnProgress(this, false, 0, ":AdminQuestionsSearchTask.LoadQuestionsFromDB", null);

			// Empty strings become null so the data layer ignores that criterion. Spaces are
			// stripped from the question number before parsing, e.g. "12 34" becomes 1234. Locked
			// 0 maps to false and any other value except -1 maps to true.
			List<Guid> qIDs = _dataLayer.SearchQuestions(_mandator.Id,
				_appUser.LanguageId,
				(((QuestionName == null) || (QuestionName == "")) ? null : QuestionName),
				(((QuestionNumber != null) && (QuestionNumber != "")) ? WELRODOR.Utils.CommonHelper.GetInt(QuestionNumber.Replace(" ", "")) : null),
				(Locked != -1 ? (bool?)((Locked == 0) ? false : true) : null),
				(Difficulty != -1 ? (Question.QuestionDifficulty?)Difficulty : null),
				(QuestionType != -1 ? (Question.QuestionType?)QuestionType : null),
				(LastModifierID != -1 ? (int?)LastModifierID : null),
				LastModificationBegin,
				LastModificationEnd,
				PollOnly);

			if (OnProgress != null)
				OnProgress(this, false, 50, null, null);

			// Each category filter intersects: only ids listed in the category survive. A found
			// category with no question ids empties the result, while an unloadable category
			// leaves the list unchanged. For example, ids {A,B,C} and a category holding {B,D}
			// give {B}.
			if (CategoryID1.HasValue)
			{
				QuestionCategory category1 = _dataLayer.GetSingleQuestionCategory(CategoryID1.Value);
				if (category1 != null)
				{
					List<Guid> res = qIDs;
					qIDs = new List<Guid>();

					if (category1.QuestionIds.Count > 0)
					{
						if (OnProgress != null)
							OnProgress(this, false, 0, ":AdminQuestionsSearchTask.CheckCategories", null);
						int count = 0;
						foreach (Guid id in res)
						{
							// The division is safe because the loop only runs when res has
							// elements.
							if (OnProgress != null)
								OnProgress(this, false, 100 * (++count) / res.Count, null, null);
							if (category1.QuestionIds.Contains(id))
								qIDs.Add(id);
						}
					}
				}
			}

			if (CategoryID2.HasValue)
			{
				QuestionCategory category2 = _dataLayer.GetSingleQuestionCategory(CategoryID2.Value);
				if (category2 != null)
				{
					List<Guid> res = qIDs;
					qIDs = new List<Guid>();

					if (category2.QuestionIds.Count > 0)
					{
						if (OnProgress != null)
							OnProgress(this, false, 0, ":AdminQuestionsSearchTask.CheckCategories", null);
						int count = 0;
						foreach (Guid id in res)
						{
							if (OnProgress != null)
								OnProgress(this, false, 100 * (++count) / res.Count, null, null);
							if (category2.QuestionIds.Contains(id))
								qIDs.Add(id);
						}
					}
				}
			}

			if (CategoryID3.HasValue)
			{
				QuestionCategory category3 = _dataLayer.GetSingleQuestionCategory(CategoryID3.Value);
				if (category3 != null)
				{
					List<Guid> res = qIDs;
					qIDs = new List<Guid>();

					if (category3.QuestionIds.Count > 0)
					{
						if (OnProgress != null)
							OnProgress(this, false, 0, ":AdminQuestionsSearchTask.CheckCategories", null);
						int count = 0;
						foreach (Guid id in res)
						{
							if (OnProgress != null)
								OnProgress(this, false, 100 * (++count) / res.Count, null, null);
							if (category3.QuestionIds.Contains(id))
								qIDs.Add(id);
						}
					}
				}
			}

			// clean up deleted questions
			QuestionCategory deletedQuestionCategory = _dataLayer.GetSpecialQuestionCategory(_mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions, _appUser.UserId);
			// Removes ids listed in the deleted-questions category; the step is skipped when that
			// category is missing or empty.
			if (deletedQuestionCategory != null && deletedQuestionCategory.QuestionIds.Count > 0)
			{
				List<Guid> res = qIDs;
				qIDs = new List<Guid>();

				if (OnProgress != null)
					OnProgress(this, false, 0, ":AdminQuestionsSearchTask.CleanupQuestions", null);
				int count = 0;
				foreach (Guid id in res)
				{
					if (OnProgress != null)
						OnProgress(this, false, 100 * (++count) / res.Count, null, null);
					if (!deletedQuestionCategory.QuestionIds.Contains(id))
						qIDs.Add(id);
				}
			}

			// filter by topic
			if (TopicID.HasValue)
			{
				// Matches questions anywhere in the topic's subtree, not only the topic itself. A
				// topic whose subtree holds no questions yields an empty result.
				QuestionCategory topicCategory = _dataLayer.GetQuestionCategory(TopicID.Value, new SerializeOptions());
				if (topicCategory != null)
				{
					List<Guid> topicQids = new List<Guid>();
					CollectQuestionIds(topicCategory, ref topicQids);
					List<Guid> res = qIDs;
					qIDs = new List<Guid>();
					if (topicQids.Count > 0)
					{
						if (OnProgress != null)
							OnProgress(this, false, 0, ":AdminQuestionsSearchTask.CheckTopics", null);
						int count = 0;
						foreach (Guid id in res)
						{
							if (OnProgress != null)
								OnProgress(this, false, 100 * (++count) / res.Count, null, null);
							if (topicQids.Contains(id))
								qIDs.Add(id);
						}
					}
				}
			}

			// True only for a permission user who is neither admin nor platform admin; admins and
			// a null user skip the per-question permission check.
			bool cachePath = false;
			if (_permissionUser != null)
				cachePath = !BORole.IsAdminOrPlattformAdmin(_permissionUser.UserId, _permissionUser.MandantId);

			int totalQuestions = qIDs.Count;
			if (OnProgress != null)
				OnProgress(this, false, 0, ":AdminQuestionsSearchTask.CheckQuestionPermissions", null);
			int idx = 0;
			foreach (Guid qid in qIDs)
			{
				// Progress takes the larger of ids checked and results found. For example, 40 of
				// 200 ids gives 20 and 50 found of MaxResults 100 gives 50, so 50 is reported.
				// MaxResults must be above zero because it is the divisor here.
				int prog_count = 100 * (++idx) / totalQuestions;
				int prog_max = 100 * questions.Count / MaxResults;

				int prog_combined = Math.Max(prog_count, prog_max);

				if (OnProgress != null)
					OnProgress(this, false, prog_combined, null, null);

				// Ids whose question cannot be loaded are skipped and do not count toward
				// MaxResults.
				Question q = _dataLayer.GetQuestion(qid, new SerializeOptions());
				if (q != null)
				{
					if (QuestionAnswerText != "")
					{
						// Splits on single spaces; an empty word from doubled spaces matches at
						// the current position, so it never rejects a question.
						string[] words = QuestionAnswerText.Split(new char[] { ' ' });
						if (!QueryQuestion(q, words))
							continue;
					}

					if (cachePath && !new Permissions.Permissions(_dataLayer, q).IsUserPermitted(_permissionUser.UserId, _permissionUser.MandantId, true, false))
						continue;

					questions.Add(q);
					// Stops once MaxResults questions are collected, so the remaining ids are
					// never loaded.
					if (questions.Count >= MaxResults)
						break;
				}
			}

			return questions;
		}

		public QuestionCategory GetQuestionParentCategory(Guid qid)
		{
			// The map is built on the first call and reused afterwards, so later changes to the
			// category tree are not seen by this instance.
			if (_questionParentCategory == null)
			{
				_questionParentCategory = new Dictionary<Guid, QuestionCategory>();


				QuestionCategory questionTreeCat = _dataLayer.GetSpecialQuestionCategory(_mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, _appUser.UserId);
				if (questionTreeCat != null)
					FillQuestion2ParentCategoryDictionary(questionTreeCat, ref _questionParentCategory);

				// The deleted-questions tree is filled second, so a question present in both maps
				// to its category on the deleted side.
				questionTreeCat = _dataLayer.GetSpecialQuestionCategory(_mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions, _appUser.UserId);
				if (questionTreeCat != null)
					FillQuestion2ParentCategoryDictionary(questionTreeCat, ref _questionParentCategory);
			}

			if (_questionParentCategory == null)
				return null;

			if (!_questionParentCategory.ContainsKey(qid))
				return null;

			return _questionParentCategory[qid];
		}

		/// <summary>
		/// Walks depth-first and keeps duplicates; the result is only used for membership tests.
		/// </summary>
		private static void CollectQuestionIds(Categories.QuestionCategory cat, ref List<Guid> questionIds)
		{
			if (cat == null || questionIds == null)
				return;

			// Add current objects
			foreach (Guid id in cat.QuestionIds)
				questionIds.Add(id);

			// Do the same for all children
			foreach (QuestionCategory child in cat.Children)
				CollectQuestionIds(child, ref questionIds);
		}

		/// <summary>
		/// A parent is filled before its children, so a question listed in both maps to the deeper
		/// category.
		/// </summary>
		private static void FillQuestion2ParentCategoryDictionary(Categories.QuestionCategory cat,
				ref Dictionary<Guid, QuestionCategory> dict)
		{
			if (cat == null || dict == null)
				return;

			// Add current objects
			foreach (Guid id in cat.QuestionIds)
				dict[id] = cat;

			// Do the same for all children
			foreach (QuestionCategory child in cat.Children)
				FillQuestion2ParentCategoryDictionary(child, ref dict);
		}

		#region Private methods

		private void AppendSeparator(ref StringBuilder s)
		{
			// Adds a comma only between entries, so the first entry has no leading separator.
			if (s.Length > 0)
				s.Append(", ");
		}

		/// <summary>
		/// Returns true as soon as any element matches. A nested Question element is searched
		/// recursively and returns true on a match; otherwise its own text is skipped.
		/// </summary>
		private bool QueryQuestion(Question q, string[] words)
		{
			int pos;
			foreach (QuestionElement element in q.QuestionElements)
			{
				if (element is Question)
				{
					if (!QueryQuestion((Question)element, words))
						continue;
					else
						return true;
				}
				// HTML entities are decoded first, so the words are compared against the
				// characters as displayed.
				string text = MultilingualText.GetAllTexts(element.LayoutableElements, _appUser.LanguageId);
				text = HttpUtility.HtmlDecode(text);

				bool found = false;
				if ((text != null) && (text != ""))
				{
					pos = 0;
					found = true;
					// Words must occur in the given order. Each search starts at the previous
					// match's start, so "red car" fails on "car red": "red" is at 4, and "car" is
					// not found from 4 onward.
					foreach (string word in words)
					{
						pos = text.IndexOf(word, pos, StringComparison.CurrentCultureIgnoreCase);
						if (pos < 0)
						{
							found = false;
							break;
						}
					}
				}

				if (found)
					return true;


				bool foundInChoice = false;
				if (element is QuestionPartChoice)
				{
					// Each answer part contributes only its first text, while the element itself
					// contributes all of its texts.
					foreach (AnswerPartChoice apc in ((QuestionPartChoice)element).AnswerParts)
					{
						string text2 = MultilingualText.GetFirstText(apc.LayoutableElements, _appUser.LanguageId);
						text2 = HttpUtility.HtmlDecode(text2);

						if ((text2 != null) && (text2 != ""))
						{
							pos = 0;
							bool found2 = true;
							foreach (string word in words)
							{
								pos = text2.IndexOf(word, pos, StringComparison.CurrentCultureIgnoreCase);
								if (pos < 0)
								{
									found2 = false;
									break;
								}
							}
							if (found2)
								foundInChoice = true;
						}
					}
				}

				if (found || foundInChoice)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when the item's id or parent id equals the search id, checked up through its
		/// ancestors. It follows the loaded Parent, or fetches the parent by ParentId when none is
		/// loaded, and stops at a null category.
		/// </summary>
		private bool HasInPath(QuestionCategory item, Guid searchItemId)
		{
			if (item == null)
				return false;
			if (item.Id == searchItemId)
				return true;
			if (item.ParentId == searchItemId)
				return true;

			if (item.Parent == null)
				return HasInPath(_dataLayer.GetSingleQuestionCategory(item.ParentId), searchItemId);
			return HasInPath(item.Parent, searchItemId);
		}
		#endregion
	}
}
