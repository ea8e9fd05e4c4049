/*
 * Exports chosen tests to XML and imports such XML into the current mandator. Export serializes
 * each test the user may see, then appends four tables of id and creation_id pairs: question
 * categories, questions, subject groups and certificates. Import reads the tests and these tables
 * in a single pass. It then resolves each creation_id to the matching record of the destination
 * mandator, rewrites the references inside every test to those ids and saves it. Resolution starts
 * only after the whole file is read, so where a table sits relative to the tests does not matter.
 * _errorMsg, _mandatorId, _user, WriteProgress and Eoln come from XmlImportExportBase, since this
 * class declares none of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

using Veldabex;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.Export;
using Veldabex.IO;
using System.Xml;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Tests
{
	[Serializable]
	public class TestImportExport : XmlImportExportBase
	{
		/// <summary>
		/// Every failure that import or export swallows is logged here instead of being thrown.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestImportExport));

		public TestImportExport(Guid mandatorId, AppUser user) : base(mandatorId, user)
		{
		}

		/// <summary>
		/// Same as the first constructor, but also hands a TextWriter on to the base class.
		/// </summary>
		public TestImportExport(Guid mandatorId, AppUser user, TextWriter progressLogger)
			: base(mandatorId, user, progressLogger)
		{
		}

		#region XML Import
		/// <summary>
		/// Root element, which carries the application version attribute, and the element wrapping
		/// each serialized test.
		/// </summary>
		protected const string XML_TESTS_ELEMENT = "TasTests";
		protected const string XML_TEST_ELEMENT = "Test";

		/// <summary>
		/// Table elements and their entry elements. WriteXML writes them after the tests and
		/// ImportFromXml reads them back; each entry carries only the two attributes below.
		/// </summary>
		protected const string XML_QUESTION_CATEGORY_IDS_ELEMENT = "QuestionCategoryIds";
		protected const string XML_QUESTION_CATEGORY_ELEMENT = "QuestionCategory";
		protected const string XML_QUESTION_IDS_ELEMENT = "QuestionIds";
		protected const string XML_QUESTION_ELEMENT = "Question";
		protected const string XML_SUBJECT_GROUP_IDS_ELEMENT = "SubjectGroupIds";
		protected const string XML_SUBJECT_GROUP_ELEMENT = "SubjectGroup";
		protected const string XML_CERTIFICATE_IDS_ELEMENT = "CertificateIds";
		protected const string XML_CERTIFICATE_ELEMENT = "Certificate";

		/// <summary>
		/// The id attribute holds the record's id in the exporting mandator, and creation_id holds
		/// the value used to find the same record in the destination mandator.
		/// </summary>
		protected const string XML_ATT_ID = "id";
		protected const string XML_ATT_CREATIONID = "creation_id";

		/// <summary>
		/// Starts as the running application's version and is replaced by the version read from the
		/// root element of an imported file.
		/// </summary>
		private string _ApplicationVersion = ApplicationVersion;

		/// <summary>
		/// Returns false as soon as one test fails to save; tests saved before it stay saved and
		/// later ones are not tried. Returns true in every other case, including a missing root
		/// element, which leaves no tests and reports "0 Test(s) Successfully imported.".
		/// </summary>
		protected override bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action)
		{
			List<Test> _resTests = new List<Test>();
			// Each table dictionary maps an exported id to its creation_id.
			Dictionary<Guid, Guid> _resCategories = new Dictionary<Guid, Guid>();
			Dictionary<Guid, Guid> _resQuestions = new Dictionary<Guid, Guid>();
			Dictionary<Guid, Guid> _resSubjectGroups = new Dictionary<Guid, Guid>();
			Dictionary<Guid, Guid> _resCertificates = new Dictionary<Guid, Guid>();

			DataLayerDb dl = new DataLayerDb();
			action = EnumAction.Import;

			// Moves to the first node and, if it is the XML declaration, one node further, so that
			// the root check below sees the root element.
			reader.Read();
			if (reader.NodeType == XmlNodeType.XmlDeclaration)
			{
				reader.Read();
			}

			if (reader.Name == XML_TESTS_ELEMENT && reader.IsStartElement())
			{
				_ApplicationVersion = ReadApplicationVersion(reader);
				// One forward pass over the whole file. Every if below tests the node the reader
				// stands on in this iteration, so after one branch moves the reader, the later
				// branches check the new node.
				while (reader.Read())
				{
					// Self-closing Test elements carry no content and are skipped.
					if (reader.Name == XML_TEST_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
					{
						try
						{
							// A test that cannot be parsed is logged and skipped, so it is neither
							// imported nor counted in the summary.
							Test e = Test.NewFromXml(reader, new SerializeOptions());
							_resTests.Add(e);
						}
						catch (Exception ex)
						{
							_errorMsg = "Failed to read test!";
							log.Error(_errorMsg, ex);
						}
					}

					if (reader.Name == XML_QUESTION_CATEGORY_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
					{
						try
						{
							// Steps onto the first entry. The loop reads entries only while each
							// node right after the previous one is an entry element, and stops at
							// the first node with any other name, such as the closing table
							// element.
							reader.Read();
							while (reader.Name == XML_QUESTION_CATEGORY_ELEMENT)
							{
								// The value of the id attribute goes into creationId and the value
								// of creation_id into mappingId, so the dictionary is keyed by the
								// exported id.
								Guid creationId = Guid.Empty;
								Guid mappingId = Guid.Empty;
								string readGuid = reader.GetAttribute(XML_ATT_ID);
								if (readGuid != null)
								{
									try
									{
										creationId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "QuestionCategory.Id: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								readGuid = reader.GetAttribute(XML_ATT_CREATIONID);
								if (readGuid != null)
								{
									try
									{
										mappingId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "QuestionCategory.CreationId: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								// An entry is kept only when both attributes parse. A repeated id
								// makes Add throw, and the outer catch then ends the reading of
								// this table, so its remaining entries are lost.
								if (creationId != Guid.Empty && mappingId != Guid.Empty)
								{
									_resCategories.Add(creationId, mappingId);
								}
								reader.Read();
							}
						}
						catch (Exception ex)
						{
							_errorMsg = "Failed to read question category ids!";
							log.Error(_errorMsg, ex);
						}
					}

					if (reader.Name == XML_QUESTION_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
					{
						try
						{
							reader.Read();
							while (reader.Name == XML_QUESTION_ELEMENT)
							{
								Guid creationId = Guid.Empty;
								Guid mappingId = Guid.Empty;
								string readGuid = reader.GetAttribute(XML_ATT_ID);
								if (readGuid != null)
								{
									try
									{
										creationId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "Question.Id: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								readGuid = reader.GetAttribute(XML_ATT_CREATIONID);
								if (readGuid != null)
								{
									try
									{
										mappingId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "Question.CreationId: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								if (creationId != Guid.Empty && mappingId != Guid.Empty)
								{
									_resQuestions.Add(creationId, mappingId);
								}
								reader.Read();
							}
						}
						catch (Exception ex)
						{
							// Logs a fixed message, then whatever _errorMsg held before.
							log.Error("Failed to read question ids!", ex);
							log.Error(_errorMsg, ex);
						}
					}

					if (reader.Name == XML_SUBJECT_GROUP_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
					{
						try
						{
							reader.Read();
							while (reader.Name == XML_SUBJECT_GROUP_ELEMENT)
							{
								Guid creationId = Guid.Empty;
								Guid mappingId = Guid.Empty;
								string readGuid = reader.GetAttribute(XML_ATT_ID);
								if (readGuid != null)
								{
									try
									{
										creationId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "SubjectGroup.Id: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								readGuid = reader.GetAttribute(XML_ATT_CREATIONID);
								if (readGuid != null)
								{
									try
									{
										mappingId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "SubjectGroup.CreationId: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								if (creationId != Guid.Empty && mappingId != Guid.Empty)
								{
									_resSubjectGroups.Add(creationId, mappingId);
								}
								reader.Read();
							}
						}
						catch (Exception ex)
						{
							_errorMsg = "Failed to read subject group ids!";
							log.Error(_errorMsg, ex);
						}
					}

					if (reader.Name == XML_CERTIFICATE_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
					{
						try
						{
							reader.Read();
							while (reader.Name == XML_CERTIFICATE_ELEMENT)
							{
								Guid creationId = Guid.Empty;
								Guid mappingId = Guid.Empty;
								string readGuid = reader.GetAttribute(XML_ATT_ID);
								if (readGuid != null)
								{
									try
									{
										creationId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "CertificateId: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								readGuid = reader.GetAttribute(XML_ATT_CREATIONID);
								if (readGuid != null)
								{
									try
									{
										mappingId = new Guid(readGuid);
									}
									catch (Exception ex)
									{
										_errorMsg = "Certificate CreationId: Invalid GUID (" + readGuid + ")";
										log.Error(_errorMsg, ex);
									}
								}

								if (creationId != Guid.Empty && mappingId != Guid.Empty)
								{
									_resCertificates.Add(creationId, mappingId);
								}
								reader.Read();
							}
						}
						catch (Exception ex)
						{
							_errorMsg = "Failed to read certificate ids!";
							log.Error(_errorMsg, ex);
						}
					}
				}
			}
			else
			{
				// The root element is not TasTests, so nothing is read and every list stays empty.
				_errorMsg = "Content not found!";
			}

			// create id mapping
			List<string> _notImportedCategories = new List<string>();
			List<string> _notImportedQuestions = new List<string>();
			List<string> _notImportedSubjectGroups = new List<string>();
			List<string> _notImportedCertificates = new List<string>();

			Dictionary<Guid, Guid> _mappingCategories = new Dictionary<Guid, Guid>();
			foreach (Guid id in _resCategories.Keys)
			{
				// The creation_id is looked up in the destination mandator. For example, an
				// exported id A with creation_id C that resolves to local id L gives the entry
				// A→L; a null or empty result puts A on the not-imported list.
				Guid? newId = dl.GetQuestionCategoryIdByCreationId(_mandatorId, _resCategories[id]);
				if (newId != null && newId != Guid.Empty)
				{
					_mappingCategories.Add(id, newId.Value);
				}
				else
				{
					_notImportedCategories.Add(id.ToString());
				}
			}

			Dictionary<Guid, Guid> _mappingQuestions = new Dictionary<Guid, Guid>();
			foreach (Guid id in _resQuestions.Keys)
			{
				Guid? newId = dl.GetQuestionIdByCreationId(_mandatorId, _resQuestions[id]);
				if (newId != null && newId != Guid.Empty)
				{
					_mappingQuestions.Add(id, newId.Value);
				}
				else
				{
					_notImportedQuestions.Add(id.ToString());
				}
			}

			Dictionary<Guid, Guid> _mappingSubjectGroups = new Dictionary<Guid, Guid>();
			foreach (Guid id in _resSubjectGroups.Keys)
			{
				// Subject groups go through the question-category lookup, just as WriteXML loads
				// them with GetSingleQuestionCategory.
				Guid? newId = dl.GetQuestionCategoryIdByCreationId(_mandatorId, _resSubjectGroups[id]);
				if (newId != null && newId != Guid.Empty)
				{
					_mappingSubjectGroups.Add(id, newId.Value);
				}
				else
				{
					_notImportedSubjectGroups.Add(id.ToString());
				}
			}

			Dictionary<Guid, Guid> _mappingCertificates = new Dictionary<Guid, Guid>();
			foreach (Guid id in _resCertificates.Keys)
			{
				// A certificate is matched by creation_id within the mandator first. For
				// multi-mandator trainings it falls back to the certificate carrying the exported
				// id itself, but only when that row is flagged isGlobal.
				DataRow drCert = BOCertificates.Select(_mandatorId, _resCertificates[id]);
				if (drCert == null && _user.Mandator.TrainingsMultiMandator)
				{
					drCert = BOCertificates.Select(id);
					if (drCert != null)
					{
						if (!CommonHelper.GetBool(drCert["isGlobal"], false))
						{
							drCert = null;
						}
					}
				}
				if (drCert != null)
				{
					_mappingCertificates.Add(id, CommonHelper.GetGuid(drCert["id"].ToString()));
				}
				else
				{
					_notImportedCertificates.Add(id.ToString());
				}
			}

			// import tests
			Dictionary<Test, string> _missingIds = new Dictionary<Test, string>();

			WriteProgress(string.Format("Parse xml file, found {0} test(s).", _resTests.Count));
			foreach (Test t in _resTests)
			{
				List<string> notFoundIds = new List<string>();

				try
				{
					// prepare, remove empty blocks and parts, map change question pool ids
					for (int partIndex = t.TestParts.Count - 1; partIndex >= 0; partIndex--)
					{
						TestPart part = t.TestParts[partIndex];
						for (int blockIndex = part.QuestionBlocks.Count - 1; blockIndex >= 0; blockIndex--)
						{
							// A topic id with no mapping is left as it was and only recorded as
							// missing.
							if (part.QuestionBlocks[blockIndex].TopicId != Guid.Empty)
							{
								if (_mappingCategories.ContainsKey(part.QuestionBlocks[blockIndex].TopicId))
								{
									part.QuestionBlocks[blockIndex].TopicId = _mappingCategories[part.QuestionBlocks[blockIndex].TopicId];
								}
								else
								{
									notFoundIds.Add(string.Format("Missing topic id={0}", part.QuestionBlocks[blockIndex].TopicId));
								}
							}
							if (part.QuestionBlocks[blockIndex].BasePool != null)
							{
								// Remaps the pool tree in place; sub-pools whose category cannot
								// be mapped are removed from it.
								notFoundIds.AddRange(ChangeQuestionCategoryIds(part.QuestionBlocks[blockIndex].BasePool, _mappingCategories, _mappingQuestions));
							}
							// A block left with no pool at all is removed and reported.
							if (part.QuestionBlocks[blockIndex].BasePool == null || part.QuestionBlocks[blockIndex].BasePool.QuestionPools.Count == 0)
							{
								notFoundIds.Add(string.Format("Empty question block id={0}", part.QuestionBlocks[blockIndex].Id));
								part.QuestionBlocks.RemoveAt(blockIndex);
							}
						}

						// An empty part is removed only while the test still has more than one
						// part. With three empty parts, indexes 2 and 1 are removed (counts 3 and
						// 2) and index 0 stays, because the count is now 1.
						if (t.TestParts.Count > 1 && part.QuestionBlocks.Count == 0)
						{
							notFoundIds.Add(string.Format("Empty test part id={0}", t.TestParts[partIndex].Id));
							t.TestParts.RemoveAt(partIndex);
						}
					}

					// save test
					Test saveTest = (Test)t.CloneSynchronized();
					saveTest.MandatorId = _mandatorId;
					saveTest.CreatedByUserId = _user.UserId;
					saveTest.ModifiedByUserId = _user.UserId;
					saveTest.Modified = DataLayerDb.DatabaseTime;
					Veldabex.BizObjects.Authorization.Authorization.SetInitialAuthorizationValues(
							saveTest, _user);
					saveTest.Authorization.NewOwnerId = _user.UserId;
					// A test with the same creation id already in the mandator is overwritten by
					// taking over its id. Otherwise, if the tag is already in use, the new test is
					// saved without a tag.
					Guid? dbId = dl.GetTestIdByCreationId(_mandatorId, t.CreationId);

					if (dbId.HasValue)
					{
						saveTest.Id = dbId.Value;
						saveTest.Modified = DataLayerDb.DatabaseTime;
					}
					else if(dl.GetTestIdByTag(_mandatorId, t.Tag).HasValue)
					{
						saveTest.Tag = null;
						WriteProgress(string.Format("Test with tag \"{0}\" already exists. (test \"{1}\" imported without tag)", t.Tag, saveTest.Title ?? saveTest.Id.ToString()));
					}

					// apply feedback css class
					if (t.Mode == Test.TestMode.Feedback && t.ItemType != ItemType.Feedback)
					{
						saveTest.ItemType = ItemType.Feedback;
					}

					// apply poll css class
					if (t.Mode == Test.TestMode.Poll && t.ItemType != ItemType.Polls)
					{
						saveTest.ItemType = ItemType.Polls;
					}

					// An unmapped certificate keeps the certificate of the existing database test
					// when there is one; otherwise the test is saved without a certificate.
					if (t.CertificateId != null && t.CertificateId != Guid.Empty)
					{
						if (_mappingCertificates.ContainsKey(t.CertificateId.Value))
						{
							saveTest.CertificateId = _mappingCertificates[t.CertificateId.Value];
						}
						else
						{
							notFoundIds.Add(string.Format("Missing certificate id={0}", saveTest.CertificateId));
							if (dbId.HasValue)
							{
								// maintain the existing certificate ID of the test in the database
								Test dbTest = dl.GetTestByUser(dbId.Value, SerializeOptions.QuickTestInfo, _user);
								saveTest.CertificateId = dbTest.CertificateId;
							}
							else
							{
								saveTest.CertificateId = null;
							}
						}
					}

					// Each frozen session question whose id is in the question mapping is replaced
					// by the question loaded from the destination database. Subject group and
					// topic ids are remapped where a mapping exists and left unchanged otherwise.
					if (saveTest.FrozenTestSession != null)
					{
						// update references in frozen test session
						foreach (var part in saveTest.FrozenTestSession.Parts)
						{
							foreach (var question in part.SessionQuestions)
							{
								if (question.Question != null && _mappingQuestions.ContainsKey(question.Question.Id))
								{
									question.Question = dl.GetQuestion(_mappingQuestions[question.Question.Id],
										SerializeOptions.Default);
								}
								if (question.SubjectGroupId != Guid.Empty && _mappingSubjectGroups.ContainsKey(question.SubjectGroupId))
								{
									question.SubjectGroupId = _mappingSubjectGroups[question.SubjectGroupId];
								}
								if (question.TopicId != Guid.Empty && _mappingCategories.ContainsKey(question.TopicId))
								{
									question.TopicId = _mappingCategories[question.TopicId];
								}
							}
						}
					}
					//Erase a none existing mail template reference
					if (saveTest.FirstReminderVariantTemplateId != null
						&& BOMailTemplates.GetTemplate(saveTest.FirstReminderVariantTemplateId.Value) == null)
					{
						saveTest.FirstReminderVariantTemplateId = null;
					}
					//Erase a none existing mail template reference
					if (saveTest.SecondReminderVariantTemplateId != null
						&& BOMailTemplates.GetTemplate(saveTest.SecondReminderVariantTemplateId.Value) == null)
					{
						saveTest.SecondReminderVariantTemplateId = null;
					}
					//Erase a none existing mail template reference
					if (saveTest.ExpirationReminderVariantTemplateId != null
						&& BOMailTemplates.GetTemplate(saveTest.ExpirationReminderVariantTemplateId.Value) == null)
					{
						saveTest.ExpirationReminderVariantTemplateId = null;
					}
					//Erase a none existing mail template reference
					if (saveTest.BeginReminderVariantTemplateId != null
						&& BOMailTemplates.GetTemplate(saveTest.BeginReminderVariantTemplateId.Value) == null)
					{
						saveTest.BeginReminderVariantTemplateId = null;
					}
					// write to database
					var opt = SerializeOptions.Default;
					opt.WithoutCache = true;
					saveTest.Save(opt, _user);
					WriteProgress(string.Format("Import test \"{0}\"", saveTest.Title ?? saveTest.Id.ToString()));
				}
				catch (Exception ex)
				{
					logDescription = string.Format("Failed to import test \"{0}\".", t.Title ?? t.Id.ToString());
					log.Error(logDescription, ex);
					return false;
				}

				if (notFoundIds.Count > 0)
				{
					// The guard avoids a duplicate key if the same Test instance appears twice in
					// the list.
					if (!_missingIds.ContainsKey(t))
					{
						_missingIds.Add(t, String.Join(",", notFoundIds.ToArray()));
					}
				}
			}

			// Fully imported count = tests read minus tests with missing ids. For example, 5 read
			// with 2 incomplete gives "3 Test(s) Successfully imported: (A, B, C)."; a count of 0
			// ends the sentence with a period and Eoln.
			logDescription = string.Format("{0} Test(s) Successfully imported{1}",
					_resTests.Count - _missingIds.Count, _resTests.Count - _missingIds.Count == 0 ? "." + Eoln : ": ");
			string testTitles = "";
			foreach (Test t in _resTests)
			{
				if (!_missingIds.ContainsKey(t))
				{
					testTitles += (testTitles == "" ? "" : ", ") + t.Title;
				}
			}
			logDescription += (testTitles != "" ? "(" + testTitles + ")." + Eoln : "");

			// Incomplete tests are listed with their missing references in brackets after each
			// title.
			if (_missingIds.Count > 0)
			{
				logDescription += string.Format("{0} Test(s) not fully imported: ", _missingIds.Count);
				testTitles = "";
				foreach (Test t in _missingIds.Keys)
				{
					testTitles += (testTitles == "" ? "" : ", ") + t.Title + string.Format(" ({0})", _missingIds[t]);
				}
				logDescription += (testTitles != "" ? "(" + testTitles + ")." + Eoln : "");
			}

			// Unresolved table entries go only to the info log, not into logDescription. The
			// second format argument chooses the singular or plural ending.
			if (_notImportedQuestions.Count > 0)
			{
				log.Info(string.Format("Dropped question{1} ({0}). (not exists in destination mandator){2}", String.Join(",", _notImportedQuestions.ToArray()), _notImportedQuestions.Count == 1 ? "" : "s", Eoln));
			}
			if (_notImportedCategories.Count > 0)
			{
				log.Info(string.Format("Dropped categor{1} ({0}). (not exists in destination mandator){2}", String.Join(",", _notImportedCategories.ToArray()), _notImportedCategories.Count == 1 ? "y" : "ies", Eoln));
			}
			if (_notImportedSubjectGroups.Count > 0)
			{
				log.Info(string.Format("Dropped subject group{1} ({0}). (not exists in destination mandator){2}", String.Join(",", _notImportedSubjectGroups.ToArray()), _notImportedSubjectGroups.Count == 1 ? "" : "s", Eoln));
			}
			if (_notImportedCertificates.Count > 0)
			{
				log.Info(string.Format("Dropped certificate{1} ({0}). (not exists in destination mandator){2}", String.Join(",", _notImportedCertificates.ToArray()), _notImportedCertificates.Count == 1 ? "" : "s", Eoln));
			}
			return true;
		}
		#endregion

		#region XML Export

		/// <summary>
		/// Adds to the four lists every id the test refers to; the lists may end up with repeats,
		/// which WriteXML removes later. A null test returns at once, and null category, question
		/// or subject group lists are replaced by new ones.
		/// </summary>
		private void GetReferencedItems(Test t, ref List<Guid> categories, ref List<Guid> questions, ref List<Guid> subjectGroups, ref List<Guid> certificates, DataLayer dl)
		{
			if (t == null)
				return;
			if (categories == null)
				categories = new List<Guid>();
			if (questions == null)
				questions = new List<Guid>();
			if (subjectGroups == null)
				subjectGroups = new List<Guid>();

			categories.AddRange(t.GetQuestionCategoryIds(false));
			// Question ids are gathered for all four assignment modes, Deleted included.
			questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Deleted));
			questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly));
			questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Locked));
			questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly));

			foreach (TestPart part in t.TestParts)
			{
				foreach (QuestionBlock block in part.QuestionBlocks)
				{
					// A block topic is added as a category, and the subject group of the topic is
					// added only when that topic is seen for the first time.
					if (block.TopicId != Guid.Empty)
					{
						if (!categories.Contains(block.TopicId))
						{
							categories.Add(block.TopicId);

							QuestionCategoryTopic qcTopic = dl.GetSingleQuestionCategory(block.TopicId) as QuestionCategoryTopic;
							if (qcTopic != null && qcTopic.SubjectGroup != null)
							{
								// add subject group
								if (!subjectGroups.Contains(qcTopic.SubjectGroup.Id))
									subjectGroups.Add(qcTopic.SubjectGroup.Id);
							}
						}
					}
				}
			}
			// A set certificate id is added once.
			if (t.CertificateId != null && t.CertificateId != Guid.Empty)
			{
				if (!certificates.Contains(t.CertificateId.Value))
					certificates.Add(t.CertificateId.Value);
			}
		}

		/// <summary>
		/// True when the user's right on the test's authorization is View or higher.
		/// </summary>
		public bool CanExport(AppUser currentUser, Test t)
		{
			return ItemOuAuthorizationChecker.GetUserRight(currentUser, t.Authorization) >= Right.View;
		}

		/// <summary>
		/// Each entry of itemsToExport must be a GUID string; new Guid throws on anything else. The
		/// file holds the root element with the application version, the readable tests, and then
		/// the category, question, subject group and certificate tables in that order.
		/// </summary>
		protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
		{
			DataLayerDb dl = new DataLayerDb();

			writer.WriteStartDocument();
			writer.WriteStartElement(XML_TESTS_ELEMENT);
			writer.WriteAttributeString(XMLAppVersionName, ApplicationVersion);

			List<Guid> _resCategories = new List<Guid>();
			List<Guid> _resQuestions = new List<Guid>();
			List<Guid> _resSubjectGroups = new List<Guid>();
			List<Guid> _resCertificates = new List<Guid>();

			// Tests are collected by id, so an id requested twice is exported once; tests the data
			// layer does not return are skipped.
			Dictionary<Guid, Test> _tests = new Dictionary<Guid, Test>();
			foreach (string id in itemsToExport)
			{
				Guid itemId = new Guid(id);
				Test test = dl.GetTestByUser(itemId, new SerializeOptions(), _user);
				if (test != null)
				{
					if (!_tests.ContainsKey(test.Id.Value))
						_tests.Add(test.Id.Value, test);
				}
			}

			foreach (Test test in _tests.Values)
			{
				if (test != null)
				{
					// Administrators and platform administrators export tests even without the
					// View right.
					if (CanExport(_user, test) ||
						BORole.IsAdminOrPlattformAdmin(_user.UserId, _user.MandantId))
					{
						test.ToXml(writer, new SerializeOptions());
						GetReferencedItems(test, ref _resCategories, ref _resQuestions,
							ref _resSubjectGroups, ref _resCertificates, dl);
					}
				}
			}

			Dictionary<Guid, Guid> categoryIds = new Dictionary<Guid, Guid>();
			Dictionary<Guid, Guid> questionIds = new Dictionary<Guid, Guid>();
			Dictionary<Guid, Guid> subjectGroupIds = new Dictionary<Guid, Guid>();
			Dictionary<Guid, Guid> certificateIds = new Dictionary<Guid, Guid>();

			// write referenced items as dictionary of id and creationId
			SerializeOptions _SO = new SerializeOptions();
			_SO.AnswerOnly = true;
			_SO.CorrectnessInformation = false;
			_SO.Depth = 0;
			_SO.Recursive = false;
			_SO.WithoutContent = true;

			foreach (Guid guid in _resCategories)
			{
				if (!categoryIds.ContainsKey(guid))
				{
					// Categories and subject groups that cannot be loaded are left out of their
					// tables.
					QuestionCategory q = dl.GetSingleQuestionCategory(guid);
					if (q != null)
					{
						categoryIds.Add(q.Id, q.CreationId);
					}
				}
			}

			foreach (Guid guid in _resQuestions)
			{
				if (!questionIds.ContainsKey(guid))
				{
					Question q = dl.GetQuestion(guid, _SO);
					questionIds.Add(q.Id, q.CreationId);
				}
			}

			foreach (Guid guid in _resSubjectGroups)
			{
				if (!subjectGroupIds.ContainsKey(guid))
				{
					QuestionCategory q = dl.GetSingleQuestionCategory(guid);
					if (q != null)
					{
						subjectGroupIds.Add(q.Id, q.CreationId);
					}
				}
			}

			foreach (Guid guid in _resCertificates)
			{
				if (!certificateIds.ContainsKey(guid))
				{
					// A certificate is written only when its row exists and has a creation_id
					// column.
					DataRow dtC = BOCertificates.Select(guid);
					if (dtC != null
						&& dtC.Table.Columns.Contains("creation_id"))
					{
						certificateIds.Add(CommonHelper.GetGuid(dtC["id"].ToString()),
							CommonHelper.GetGuid(dtC["creation_id"].ToString()));
					}
				}
			}

			// Each table is written even when it has no entries. The resulting empty element is
			// skipped by ImportFromXml's IsEmptyElement check.
			writer.WriteStartElement(XML_QUESTION_CATEGORY_IDS_ELEMENT);

			foreach (Guid id in categoryIds.Keys)
			{
				writer.WriteStartElement(XML_QUESTION_CATEGORY_ELEMENT);
				writer.WriteAttributeString(XML_ATT_ID, id.ToString());
				writer.WriteAttributeString(XML_ATT_CREATIONID, categoryIds[id].ToString());
				writer.WriteEndElement(); // category
			}

			writer.WriteEndElement();

			writer.WriteStartElement(XML_QUESTION_IDS_ELEMENT);

			foreach (Guid id in questionIds.Keys)
			{
				writer.WriteStartElement(XML_QUESTION_ELEMENT);
				writer.WriteAttributeString(XML_ATT_ID, id.ToString());
				writer.WriteAttributeString(XML_ATT_CREATIONID, questionIds[id].ToString());
				writer.WriteEndElement(); // question
			}

			writer.WriteEndElement();

			writer.WriteStartElement(XML_SUBJECT_GROUP_IDS_ELEMENT);

			foreach (Guid id in subjectGroupIds.Keys)
			{
				writer.WriteStartElement(XML_SUBJECT_GROUP_ELEMENT);
				writer.WriteAttributeString(XML_ATT_ID, id.ToString());
				writer.WriteAttributeString(XML_ATT_CREATIONID, subjectGroupIds[id].ToString());
				writer.WriteEndElement(); // subject group
			}

			writer.WriteEndElement();

			writer.WriteStartElement(XML_CERTIFICATE_IDS_ELEMENT);

			foreach (Guid id in certificateIds.Keys)
			{
				writer.WriteStartElement(XML_CERTIFICATE_ELEMENT);
				writer.WriteAttributeString(XML_ATT_ID, id.ToString());
				writer.WriteAttributeString(XML_ATT_CREATIONID, certificateIds[id].ToString());
				writer.WriteEndElement(); // certificate
			}

			writer.WriteEndElement();

			writer.WriteEndElement(); //root
			writer.WriteEndDocument();
		}

		/// <summary>
		/// Rewrites a pool tree in place from exported to destination ids and returns messages for
		/// question ids that could not be mapped. A pool whose category cannot be mapped is removed
		/// from its parent's list and adds no message; its sub-pools are not visited.
		/// </summary>
		private List<string> ChangeQuestionCategoryIds(QuestionPool qp, Dictionary<Guid, Guid> mappingCategoryIds, Dictionary<Guid, Guid> mappingQuestionIds)
		{
			List<string> notFoundIds = new List<string>();

			Guid id = qp.QuestionCategoryId;
			if (qp.QuestionCategoryId != Guid.Empty)
			{
				if (mappingCategoryIds.ContainsKey(qp.QuestionCategoryId))
				{
					qp.QuestionCategoryId = mappingCategoryIds[qp.QuestionCategoryId];
				}
				else
				{
					qp.Parent.QuestionPools.Remove(qp);
					return notFoundIds;
				}
			}

			// Children are visited from the end, because the recursive call may remove the child
			// from this list.
			for (int j = qp.QuestionPools.Count - 1; j >= 0; j--)
			{
				notFoundIds.AddRange(ChangeQuestionCategoryIds(qp.QuestionPools[j], mappingCategoryIds, mappingQuestionIds));
			}

			// Adds the messages returned when the pool's own question ids are mapped.
			notFoundIds.AddRange(qp.MapQuestionIdsToDbIds(mappingQuestionIds));
			return notFoundIds;
		}

		/// <summary>
		/// The version read by the last import, or the running application's version when none was
		/// read.
		/// </summary>
		public string XmlApplicationVersion
		{
			get { return _ApplicationVersion; }
		}
		#endregion
	}
}
