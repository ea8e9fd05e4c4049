/*
 * Loads one test definition, trying the shared DataLayerCache first and otherwise reading it from
 * the database. The database path maps the single row from sp_GetTasTest onto a new Test,
 * resolving footer resources, the frozen test session and authorization along the way. It then
 * adds grades from sp_GetTasTestGrades and, when the options ask for depth, the test parts. One
 * DbAccess instance is reused for both reads, and its connection is closed after each one. Only
 * results loaded with SerializeOptions.Default are written back to the cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using Veldabex.BizObjects.Authorization;
using Veldabex.Web.Model.AdminTool;
using Veldabex.Core;
using Veldabex.Web.Model;
using System.Xml;
using System.Linq;
using System.Web;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        #region Tests

        public Test GetTestData(Guid test_id, int current_user_id, int version, SerializeOptions options)
        {
            // The cache is given the version and options, but the version of the returned entry is
            // still checked below before it is used.
            Test returnValue = DataLayerCache.Instance.GetTest(test_id, version, options);

            // For example, a request for version 3 while the cache holds version 5 falls through
            // to the database. A request for version -1 takes the cached version 5.
            if (returnValue != null
                && (version == -1 || version == returnValue.Version))
            {
                // Marks the object as served from cache so callers can tell it apart from a fresh
                // database load.
                returnValue.IsReadFromCache = true;

                return returnValue;
            }

            // Clears a cached entry that was rejected above, so that a database read with no rows
            // yields null and not the mismatched cached test.
            returnValue = null;
            log.Debug("DataLayerDb.GetTest(" + test_id.ToString() + ") started");
            StopWatch sw = new StopWatch();

            DbAccess db = new DbAccess();
            List<SqlParameter> prms = new List<SqlParameter>();
            prms.Add(new SqlParameter("@test_id", test_id));
            prms.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
            // A negative version leaves @version out, so the procedure's own default decides which
            // version is returned.
            if (version >= 0)
            {
                prms.Add(new SqlParameter("@version", version));
            }
            // The WithoutContent flag is passed as @frozen_test_session. The same flag also
            // decides below whether the frozen session is loaded.
            prms.Add(new SqlParameter("@frozen_test_session", options.WithoutContent));
            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetTasTest", prms);
                DataRow row = null;
                if (reader.HasRows)
                {

                    DataTable dtbl = new DataTable();
                    dtbl.Load(reader);

                    // A row is taken only when exactly one row came back. All of the mapping below
                    // reads from that row.
                    if (dtbl != null && dtbl.Rows.Count == 1)
                    {
                        row = dtbl.Rows[0];
                    }

                    // The Test is built from creation_id, and its Id is then set to the id that
                    // was requested.
                    returnValue = Test.New(new Guid(row["creation_id"].ToString()));
                    returnValue.Id = test_id;
                    returnValue.Version = CommonHelper.GetInt(row["version"]);

                    // .Value requires versionCreated to hold a date. A null result from GetDate
                    // would throw here.
                    returnValue.VersionCreated = CommonHelper.GetDate(row["versionCreated"]).Value;

                    returnValue.Created = CommonHelper.GetDate(row["created"]);
                    returnValue.CreatedBy = row["createdBy"].ToString();
                    returnValue.CreatedByUserId = CommonHelper.GetInt(row["createdBy_user_id"]);
                    returnValue.Modified = CommonHelper.GetDate(row["modified"]);
                    returnValue.ModifiedBy = row["modifiedBy"].ToString();
                    returnValue.ModifiedByUserId = CommonHelper.GetInt(row["modifiedBy_user_id"]);
                    returnValue.Deleted = CommonHelper.GetDate(row["deleted"]);
                    returnValue.DeletedBy = row["deletedBy"].ToString();
                    returnValue.DeletedByUserId = CommonHelper.GetInt(row["deletedBy_user_id"]);

                    returnValue.MandatorId = new Guid(row["mandator_id"].ToString());

                    returnValue.CertificateId = CommonHelper.GetGuid(row["certificateLayout_id"]);

                    // The direct (int) casts used for these flags require the column to be a
                    // non-null int. IntToBool turns each one into a bool.
                    returnValue.PrintPageNumbers = IntToBool((int)row["certificatePageNumbers"]);
                    returnValue.ColumnsPerPrintPage = short.Parse(row["columnsPerPrintPage"].ToString());

                    // DBNull.ToString() is an empty string, so this test catches a NULL column. A
                    // present id is resolved into multilingual text through GetResources.
                    if (row["certificateFooterLeft_resource_id"].ToString() == "")
                        returnValue.PrintFooterLeft = null;
                    else
                        returnValue.PrintFooterLeft = this.GetResources(new Guid(row["certificateFooterLeft_resource_id"].ToString()));

                    if (row["certificateFooterRight_resource_id"].ToString() == "")
                        returnValue.PrintFooterRight = null;
                    else
                        returnValue.PrintFooterRight = this.GetResources(new Guid(row["certificateFooterRight_resource_id"].ToString()));

                    returnValue.ConsiderExcludingQuestions = IntToBool((int)row["considerExcludingQuestions"]);
                    returnValue.ConsiderLearningTargets = IntToBool((int)row["considerLearningTargets"]);

                    returnValue.Title = row["title"].ToString();
                    returnValue.TitleForLearners = row["titleForLearners"].ToString();
                    // Description and Tag become null for DBNull, whereas Title and
                    // TitleForLearners become an empty string.
                    returnValue.Description = row["description"] != DBNull.Value ? row["description"].ToString() : null;
                    returnValue.Tag = row["tag"] == DBNull.Value ? null : row["tag"].ToString();

                    // Only the value 1 counts as true. Any other number gives false.
                    returnValue.IsVisibleInEducationCard = Convert.ToInt32(row["isVisibleInEducationCard"]) == 1;
                    returnValue.EducationTime = (int) row["educationTime"];

                    returnValue.CanRescore = Convert.ToInt32(row["canRescore"]) == 1;

                    // When these optional columns are NULL, the properties keep whatever default
                    // the Test object already has.
                    if (row["learningType_id"] != DBNull.Value)
                    {
                        returnValue.LearningTypeId = (int)row["learningType_id"];
                    }

                    if (row["itemType_id"] != DBNull.Value)
                    {
                        returnValue.ItemType = (ItemType)row["itemType_id"];
                    }

                    if(row["learningContent"] != DBNull.Value)
                    {
                        returnValue.LearningContent = (string)row["learningContent"];
                    }

                    returnValue.EnableResultPrinting = IntToBool((int)row["enableResultPrinting"]);
                    returnValue.EnableTestPartSelection = IntToBool((int)row["enableTestPartSelection"]);
                    returnValue.Frozen = IntToBool((int)row["frozen"]);
                    returnValue.IsTemplate = IntToBool((int)row["isTemplate"]);

                    // As with the footers, an empty string means DBNull and maps to null.
                    // Otherwise the boxed int is unboxed to int?.
                    if (row["mainSubjectGroupThreshold"].ToString() == "")
                        returnValue.MainSubjectGroupThreshold = null;
                    else
                        returnValue.MainSubjectGroupThreshold = (int?)row["mainSubjectGroupThreshold"];

                    if (row["maximumAnswerAttempts"].ToString() == "")
                        returnValue.MaximumAnswerAttempts = null;
                    else
                        returnValue.MaximumAnswerAttempts = (int?)row["maximumAnswerAttempts"];

                    if (row["maximumExecutions"].ToString() == "")
                        returnValue.MaximumExecutions = null;
                    else
                        returnValue.MaximumExecutions = (int?)row["maximumExecutions"];

                    // A single column encodes two flags: 1 sets MixAnswerPartOrder, 2 sets
                    // ManualOrdering, and any other value (for example 0) leaves both false.
                    returnValue.MixAnswerPartOrder = ((int)row["mixAnswerPartOrder"] == 1) ? true : false;
                    returnValue.ManualOrdering = ((int)row["mixAnswerPartOrder"] == 2) ? true : false;
                    returnValue.Mode = (Test.TestMode)(int)row["mode"];

                    if (row["otherSubjectGroupsThreshold"].ToString() == "")
                        returnValue.OtherSubjectGroupsThreshold = null;
                    else
                        returnValue.OtherSubjectGroupsThreshold = (int?)row["otherSubjectGroupsThreshold"];

                    // The certificate flag holds only for exam-mode tests. A test in any other
                    // mode gets false even if the column is 1.
                    returnValue.PrintCertificate = IntToBool((int)row["printCertificate"]) && returnValue.Mode == Test.TestMode.Exam;
                    returnValue.PrinterOnly = IntToBool((int)row["printerOnly"]);
                    returnValue.PrintResultDetails = (Test.EnumPrintResultDetails)(int)row["printResultDetails"];
                    returnValue.ResultCalculationMode = (Test.TestResultCalulcationMode)(int)row["resultCalculationMode"];
                    returnValue.SaveStatisticalInformations = IntToBool((int)row["saveStatisticalInformations"]);
                    returnValue.ShowProgressBar = IntToBool((int)row["showProgressBar"]);
                    returnValue.ShowResultBulb = IntToBool((int)row["showResultBulb"]);
                    returnValue.ShowResults = IntToBool((int)row["showResults"]);
                    returnValue.ShowRevision = IntToBool((int)row["showRevision"]);
                    returnValue.ShowSolution = IntToBool((int)row["showSolution"]);
                    returnValue.SummaryPassingThreshold = (int)row["summaryPassingThreshold"];
                    returnValue.UseGrading = IntToBool((int)row["useGrading"]);
                    // The "as int?" form gives null both for DBNull and for a value that is not an
                    // int.
                    returnValue.StatusOverrideInitialSpanMonths = row["overrideInitialMonths"] as int?;
                    returnValue.StatusOverrideSpanMonths = row["overrideSpanMonths"] as int?;
                    returnValue.StatusOverrideAlertSpanMonths = row["overrideAlertSpanMonths"] as int?;
                    // Both lists come from the same lookup keyed on the row id, with 0 as the
                    // second argument. This gives the working value and the Original property
                    // their own results.
                    returnValue.RecertificationExcludedTargetGroups = BOItems.GetRecertificationExcludedTargetGroups(CommonHelper.GetGuid(row["id"]), 0);
                    returnValue.RecertificationExcludedTargetGroupsOriginal = BOItems.GetRecertificationExcludedTargetGroups(CommonHelper.GetGuid(row["id"]), 0);
                    returnValue.RequalificationPeriodType = row["requalificationPeriodType"] as int?;
                    returnValue.RequalificationSpanMonths = row["newCreditPointsSpanMonths"] as int?;

                    if (row["timeLimit"].ToString() == "")
                        returnValue.TimeLimit = null;
                    else
                        returnValue.TimeLimit = (int?)row["timeLimit"];

                    // Each nullable column goes through o. A NULL leaves the property at its
                    // default, except NavigationLanguageId, which falls back to -1.
                    object o = row["generateLearnwayRecommendations"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.GenerateLearnwayRecommendations = Convert.ToBoolean(o);
                    }

                    returnValue.PlayerId = (TasPlayer)(int)row["player_id"];
                    o = row["navigationLanguageId"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.NavigationLanguageId = Convert.ToInt32(o);
                    }
                    else
                    {
                        returnValue.NavigationLanguageId = -1;
                    }

                    // The start and result page texts are never left null. A NULL column becomes
                    // an empty string.
                    o = row["startPageText"];
                    if (o == null || o == DBNull.Value)
                    {
                        o = String.Empty;
                    }
                    returnValue.StartPageText = o.ToString();

                    o = row["resultPageText"];
                    if (o == null || o == DBNull.Value)
                    {
                        o = "";
                    }
                    returnValue.ResultPageText = o.ToString();

                    o = row["useStandardStartPage"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.UseStandardStartPageText = Convert.ToBoolean(o);
                    }

                    o = row["useStandardResultPage"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.UseStandardResultPageText = Convert.ToBoolean(o);
                    }

                    o = row["checkLRbeforeExecution"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.CheckLRbeforeExecution = Convert.ToInt32(o);
                    }

                    o = row["showWrongQuestions"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.ShowWrongQuestions = Convert.ToBoolean(o);
                    }

                    o = row["resetScormData"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.ResetScormData = Convert.ToBoolean(o);
                    }

                    o = row["trainerInfo"];
                    if (o != null && o != DBNull.Value)
                    {
                        returnValue.TrainerInfo = o.ToString();
                    }

                    // The frozen session is loaded only when content is wanted. It can come from
                    // inline XML or from a separate id, and when both are present the id-based
                    // load runs later and replaces the XML result.
                    if (!options.WithoutContent)
                    {
                        //new version of FrozenTestSessions
                        string xml = row["frozenTestSessionXml"].ToString();
                        if (!String.IsNullOrEmpty(xml))
                        {
                            XmlTextReader xmlTextReader = new XmlTextReader(new System.IO.StringReader(xml));
                            // TestSession.NewFromXml parses the XML held in the
                            // frozenTestSessionXml column through an XmlTextReader.
                            returnValue.FrozenTestSession = TestSession.NewFromXml(xmlTextReader, options);
                        }

                        //load FrozenTestSession from a separated reference to the table "vcard_tas_tests_frozen_test_session"
                        xml = row["frozenTestSessionId"].ToString();
                        if (!String.IsNullOrEmpty(xml))
                        {
                            Guid frozenTestSessionId = Guid.Empty;
                            // A malformed id is logged as a warning and left as Guid.Empty, so the
                            // lookup is skipped and the test still loads.
                            try
                            {
                                frozenTestSessionId = new Guid(xml);
                            }
                            catch (Exception ex)
                            {
                                log.Warn(String.Format("frozenTestSessionId '{0}' is not a Guid for test {1}!", xml, returnValue.Id), ex);
                            }
                            if (frozenTestSessionId != Guid.Empty)
                                returnValue.FrozenTestSession = GetTestSession(frozenTestSessionId, options);
                        }
                    }
                    // Permissions are fetched per organisation unit for this exact version.
                    Result<Dictionary<Guid, Right>> authorizationResult = BOItems.GetAssignedItemOrganisationUnitsPermissions(test_id, returnValue.Version);
                    if (authorizationResult.Success)
                    {
                        // Enum.Parse reads RightGlobal by name or numeric string, and OwnerId must
                        // parse as an int or this line throws.
                        returnValue.Authorization = new Authorization.Authorization((Right)Enum.Parse(typeof(Right), row["RightGlobal"].ToString()), int.Parse(row["OwnerId"].ToString()), authorizationResult.Value);
                    }
                    else
                    {
                        // When the permission lookup fails, initial authorization for the current
                        // user is applied only when no specific version was requested. For an
                        // explicit version, Authorization is left unset.
                        if (version < 0)
                            Authorization.Authorization.SetInitialAuthorizationValues(returnValue, AppUser.Get(current_user_id, false));
                    }
                    returnValue.IsLinkGenerated = (bool)(row["isLinkGenerated"] ?? false);
                    returnValue.IsInfoLinkGenerated = (bool)(row["isInfoLinkGenerated"] ?? false);
                }
            }
            finally
            {
                // The connection is closed even when mapping throws, which lets the same db
                // instance be used again for the grades query.
                db.CloseConnection();
            }

            // Grades and parts are loaded only when the main row produced a test.
            if (returnValue != null)
            {
                //Grades
                prms = new List<SqlParameter>();
                prms.Add(new SqlParameter("@test_id", test_id));
                try
                {
                    SqlDataReader reader = db.GetDataRows("sp_GetTasTestGrades", prms);
                    // Each grade row gives an inclusive-range pair of thresholds and a name
                    // resource, which is resolved to text before the grade is added to the test.
                    while (reader.Read())
                    {
                        int lowerThreshold = (int)reader["lowerThreshold"];
                        int upperThreshold = (int)reader["upperThreshold"];
                        Guid resource_id = new Guid(reader["name_resource_id"].ToString());

                        PlainMultilingualText name = GetResources(resource_id);

                        TestGrade grade = TestGrade.New(lowerThreshold, upperThreshold, name);

                        returnValue.AddGrade(grade);
                    }
                }
                finally
                {
                    db.CloseConnection();
                }
                // Parts are loaded when Recursive is set or Depth is nonzero. The flag passed in
                // is true for modes at or above EducationalTest.
                if (options.Recursive || options.Depth != 0)
                {
                    returnValue.TestParts = GetTestParts(returnValue.Id.Value, returnValue.Mode >= Test.TestMode.EducationalTest);
                }
                // Gives the test a reference to this data layer so it can fetch question content
                // later.
                returnValue.SetQuestionSource(this);
            }

            // EndTick returns the elapsed-time message, which is prefixed with the call
            // description and written to the debug log.
            string str = sw.EndTick("DataLayerDb.GetTest(" + test_id.ToString() + ") took:");
            log.Debug(str);

            // Only default-option loads are cached, so that partial or content-free objects do not
            // replace full cache entries. The third argument records whether the latest version
            // was requested.
            if(options.Equals(SerializeOptions.Default))
            {
                DataLayerCache.Instance.UpdateTest(returnValue, options, version == -1, false);
            }

            return returnValue;
        }

        #endregion
    }
}
