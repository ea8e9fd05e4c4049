using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Authorization;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Xunit;
using Auth = Veldabex.BizObjects.Authorization.Authorization;

namespace Veldabex.BizObjects.Tests
{
    public class ItemsTests
    {
        private static readonly Guid MyUnit = Guid.NewGuid();
        private static readonly Guid MyOtherUnit = Guid.NewGuid();
        private static readonly Guid ForeignUnit = Guid.NewGuid();

        private static AppUser UserInUnits(params Function[] functions)
        {
            return TestData.User(TestData.Mandator(), new[] { MyUnit, MyOtherUnit }, Gender.Female, functions);
        }

        [Fact]
        public void OwnerGetsFullAccessWhateverTheOtherRights()
        {
            var user = UserInUnits();
            var authorization = new Auth(Right.View, user.UserId, new Dictionary<Guid, Right> { { MyUnit, Right.View } });

            Assert.Equal(Right.FullAccess, ItemOuAuthorizationChecker.GetUserRight(user, authorization));
        }

        [Fact]
        public void FullDataAccessFunctionGivesFullAccess()
        {
            var user = UserInUnits(CB.FunctionFullDataAccess);
            var authorization = new Auth(Right.None, 99, new Dictionary<Guid, Right>());

            Assert.Equal(Right.FullAccess, ItemOuAuthorizationChecker.GetUserRight(user, authorization));
        }

        [Fact]
        public void GlobalRightAppliesWhenNoneOfTheUsersUnitsIsPermitted()
        {
            var authorization = new Auth(Right.Edit, 99, new Dictionary<Guid, Right> { { ForeignUnit, Right.FullAccess } });

            Assert.Equal(Right.Edit, ItemOuAuthorizationChecker.GetUserRight(UserInUnits(), authorization));
        }

        [Fact]
        public void HighestRightOfTheUsersUnitsWins()
        {
            var authorization = new Auth(Right.View, 99, new Dictionary<Guid, Right>
            {
                { MyUnit, Right.View },
                { MyOtherUnit, Right.Edit },
                { ForeignUnit, Right.FullAccess }
            });

            Assert.Equal(Right.Edit, ItemOuAuthorizationChecker.GetUserRight(UserInUnits(), authorization));
        }

        [Fact]
        public void GivenMaximumUnitRightIsTakenBeforeTheItemsUnits()
        {
            var authorization = new Auth(Right.None, 99, new Dictionary<Guid, Right> { { MyUnit, Right.Edit } });

            Assert.Equal(Right.View, ItemOuAuthorizationChecker.GetUserRight(UserInUnits(), authorization, Right.View));
        }

        [Fact]
        public void RequiredFunctionGivesFullAccess()
        {
            var user = UserInUnits(Function.ReportFunctions);
            var authorization = new Auth(Right.None, 99, new Dictionary<Guid, Right>());

            Assert.Equal(Right.FullAccess, ItemOuAuthorizationChecker.GetUserRight(user, authorization, new List<Function> { Function.ReportFunctions }));
            Assert.Equal(Right.None, ItemOuAuthorizationChecker.GetUserRight(UserInUnits(), authorization, new List<Function> { Function.ReportFunctions }));
        }

        [Fact]
        public void MissingUserOrAuthorizationIsRefused()
        {
            Assert.Throws<ArgumentNullException>(() => ItemOuAuthorizationChecker.GetUserRight(null, new Auth(Right.View, 1, new Dictionary<Guid, Right>())));
            Assert.Throws<ArgumentNullException>(() => ItemOuAuthorizationChecker.GetUserRight(UserInUnits(), null));
        }

        [Theory]
        [InlineData("3", ItemType.Training)]
        [InlineData("150", ItemType.Course)]
        [InlineData("Theme", ItemType.Theme)]
        [InlineData("999", (ItemType)999)]
        public void ItemTypeIsParsedFromItsNumberOrName(string text, ItemType expected)
        {
            Assert.Equal(expected, BOItems.ParseItemType(text));
        }

        [Theory]
        [InlineData("theme")]
        [InlineData("NoSuchType")]
        public void ItemTypeNameMustMatchExactly(string text)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => BOItems.ParseItemType(text));
        }

        [Theory]
        [InlineData(ItemType.Training, true)]
        [InlineData(ItemType.Course, true)]
        [InlineData(ItemType.E_LEARNING, true)]
        [InlineData(ItemType.EXAM, true)]
        [InlineData(ItemType.SURVEY, true)]
        [InlineData(ItemType.Theme, false)]
        [InlineData(ItemType.Document, false)]
        [InlineData(ItemType.Unknown, false)]
        public void OnlyTheLearningTypesCarryAStatusAndDependencies(ItemType type, bool expected)
        {
            Assert.Equal(expected, BOItems.IsItemTypeWithStatus(type));
            Assert.Equal(expected, BOItems.IsItemTypeWithDependencies(type));
        }

        private static DataTable HistoryTable()
        {
            var history = new DataTable();
            foreach (var column in new[] { "type", "title", "assigned" })
                history.Columns.Add(column, typeof(string));
            foreach (var column in new[] { "version", "expired", "deleted", "supplement", "status", "complete", "passed" })
                history.Columns.Add(column, typeof(int));
            foreach (var column in new[] { "item_id", "status_id", "userItemCertificate_id", "externalCertificateFile_id", "itemCertificate_id" })
                history.Columns.Add(column, typeof(Guid));
            history.Columns.Add("startdate", typeof(DateTime));
            history.Columns.Add("enddate", typeof(DateTime));
            return history;
        }

        private static DataRow AddHistoryRow(DataTable history, ItemType type, string title, ProgressState status, string assigned,
            int expired = 0, int supplement = 0, Guid? itemCertificate = null, Guid? userCertificate = null)
        {
            var row = history.NewRow();
            row["type"] = ((int)type).ToString();
            row["title"] = title;
            row["assigned"] = assigned;
            row["version"] = 2;
            row["expired"] = expired;
            row["deleted"] = 0;
            row["supplement"] = supplement;
            row["status"] = (int)status;
            row["complete"] = 42;
            row["item_id"] = Guid.NewGuid();
            row["status_id"] = Guid.NewGuid();
            row["userItemCertificate_id"] = (object)userCertificate ?? DBNull.Value;
            row["externalCertificateFile_id"] = DBNull.Value;
            row["itemCertificate_id"] = (object)itemCertificate ?? DBNull.Value;
            row["startdate"] = new DateTime(2026, 3, 1);
            row["enddate"] = new DateTime(2026, 3, 2);
            history.Rows.Add(row);
            return row;
        }

        [Fact]
        public void EducationCardSortsHistoryRowsIntoTheTablesOfTheirTypes()
        {
            var mandator = TestData.Mandator();
            var user = TestData.User(mandator);
            var themes = BOEducationCard.CreateThemesTable(user, false);
            var tests = BOEducationCard.CreateTestTable(user, false);
            var trainings = BOEducationCard.CreateSeminarTable(user, false);
            var library = BOEducationCard.CreateLibraryTable(user, false);
            var modules = BOEducationCard.CreateModuleTable(user, false);
            var videos = BOEducationCard.CreateVideoTable(user, false);

            var history = HistoryTable();
            AddHistoryRow(history, ItemType.Theme, "Safety", ProgressState.InProgress, "Recommended", expired: 1, itemCertificate: Guid.NewGuid());
            AddHistoryRow(history, ItemType.Module, "Untouched module", ProgressState.Untouched, "Compulsory");
            AddHistoryRow(history, ItemType.Question, "A question", ProgressState.Passed, "Compulsory");
            foreach (DataRow row in history.Rows)
                BOEducationCard.HandleRow(mandator, user, row, themes, tests, trainings, library, modules, videos);

            var theme = Assert.Single(themes.Rows.Cast<DataRow>());
            Assert.Equal("Safety (AdminSelectTargetGroupsForExport.Expired)", theme["LernProgramm"]);
            Assert.Equal("AdminTool.AdminEvaluationCurriculum.Status.InProgress.Tooltip", theme["Status"]);
            Assert.Equal("42.00%", theme["Bearbeitungsstand"]);
            Assert.Equal("AdminSelectTargetGroupsForExport.DirectAssigned", theme["Zuweisungen"]);
            Assert.Equal("AdminTool.Stats.EducationCard.User.List.CertificateFilter.NotReceived", theme["CertificatePrintText"]);
            Assert.Equal(2, theme["item_version"]);
            Assert.Equal(true, theme["enabled_version"]);
            Assert.Equal(true, theme["enabled_status"]);
            Assert.Empty(modules.Rows);
            Assert.Empty(tests.Rows);
        }

        [Fact]
        public void SupplementRowsShowAsAdditionalWithoutVersionAndWithTheirCertificate()
        {
            var mandator = TestData.Mandator();
            var user = TestData.User(mandator);
            var videos = BOEducationCard.CreateVideoTable(user, false);
            var history = HistoryTable();
            var userCertificate = Guid.NewGuid();
            AddHistoryRow(history, ItemType.Video, "Clip", ProgressState.Passed, "Compulsory", supplement: 1, userCertificate: userCertificate);

            BOEducationCard.HandleRow(mandator, user, history.Rows[0], null, null, null, null, null, videos);

            var video = Assert.Single(videos.Rows.Cast<DataRow>());
            Assert.Equal("Clip (AdminSelectTargetGroupsForExport.Additional)", video["Video"]);
            Assert.Equal("AdminSelectTargetGroupsForExport.Additional", video["Zuweisungen"]);
            Assert.Equal(false, video["enabled_version"]);
            Assert.Equal(DBNull.Value, video["Certificate"]);
            Assert.Equal("AdminTool.Stats.EducationCard.User.List.CertificateFilter.Received", video["CertificatePrintText"]);
        }

        [Theory]
        [InlineData(ItemType.Html, 2, "AdminTool.State.Correct")]
        [InlineData(ItemType.Html, 1, "")]
        [InlineData(ItemType.MultimediaObject, 7, "AdminTool.State.Incomplete")]
        [InlineData(ItemType.Task, 0, "AdminTool.State.NotCalled")]
        [InlineData(ItemType.SCORM, 0, "AdminTool.State.NotAttempted")]
        [InlineData(ItemType.DynamicTest, 0, "AdminTool.State.Incomplete")]
        [InlineData(ItemType.Training, 1, "")]
        [InlineData(ItemType.Link, 2, "")]
        public void StatusMessageDependsOnTheItemType(ItemType type, int status, string expected)
        {
            Assert.Equal(expected, BOItems.GetStatusMessage(status, type, key => key));
        }

        [Theory]
        [InlineData(true, false, true, true, VoluntaryOverrideTrigger.OverrideEmailInPast_And_ReadyForNewScore)]
        [InlineData(true, false, true, false, VoluntaryOverrideTrigger.OverrideEmailInPast)]
        [InlineData(true, false, false, true, VoluntaryOverrideTrigger.ReadyForNewScore)]
        [InlineData(true, true, true, true, VoluntaryOverrideTrigger.None)]
        [InlineData(false, false, true, true, VoluntaryOverrideTrigger.None)]
        public void VoluntaryOverrideNeedsAPassedItemWithoutOverride(bool passed, bool overridden, bool alertSent, bool ready, VoluntaryOverrideTrigger expected)
        {
            Assert.Equal(expected, BOExpiredItems.GetOverrideTriggerForItemState(passed, overridden, alertSent, ready));
        }

        [Theory]
        [InlineData(null, null, Veldabex.Core.Enums.Sorting.EducationCard.ByTitle)]
        [InlineData("title", "desc", Veldabex.Core.Enums.Sorting.EducationCard.ByTitleDesc)]
        [InlineData("fulldate", "asc", Veldabex.Core.Enums.Sorting.EducationCard.ByDate)]
        [InlineData("fulldate", "desc", Veldabex.Core.Enums.Sorting.EducationCard.ByDateDesc)]
        public void EducationCardSortFollowsFieldAndDirection(string field, string direction, Veldabex.Core.Enums.Sorting.EducationCard expected)
        {
            Assert.Equal(expected, BOEducationCard.DetermineSortSpec(field, direction));
        }
    }
}
