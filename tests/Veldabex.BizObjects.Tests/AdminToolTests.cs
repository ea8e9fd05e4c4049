using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Veldabex.Core.Enums;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class AdminToolTests
    {
        private const string Menu =
            "<AdminMenu>" +
            "<AdminControl name=\"Items\" src=\"AdminTool/Items.aspx\" title=\":AdminTool.Menu.Items\" rightPanelUrl=\"admintool/Help.aspx\">" +
            "  <Functions><Function name=\"ouitems\" /></Functions>" +
            "  <QuickLink><Link name=\"Reports\" /><Link name=\"Wizard\" /><Link name=\"Missing\" /></QuickLink>" +
            "</AdminControl>" +
            "<AdminControl name=\"Reports\" src=\"http://reports/\" isReport=\"true\">" +
            "  <Functions><Function name=\"ReportFunctions\" /><Function name=\"OUItems\" affectVisibility=\"false\" /></Functions>" +
            "</AdminControl>" +
            "<AdminControl name=\"Wizard\" isWizard=\"true\" title=\"Plain title\">" +
            "  <Params><Param name=\"mode\" value=\"new\" /></Params>" +
            "  <Panels><Panel name=\"Step1\" title=\":AdminTool.Wizard.Step1\" /><Panel name=\"Step2\" visible=\"false\" /></Panels>" +
            "</AdminControl>" +
            "<AdminControl name=\"RecertificationList\"><Functions><Function name=\"RecertificationStatus_ColumnHeaderLinkButton\" /></Functions></AdminControl>" +
            "</AdminMenu>";

        private static Mandator MandatorWithMenu(Dictionary<string, string> settings = null)
        {
            var mandator = TestData.Mandator(settings, new Dictionary<string, string> { ["AdminTool.Menu.Items"] = "Learning items", ["AdminTool.Wizard.Step1"] = "First step" });
            mandator.LoadAdminControls(XElement.Parse(Menu));
            return mandator;
        }

        [Fact]
        public void MenuIsReadFromXml()
        {
            var mandator = MandatorWithMenu();
            var user = TestData.User(mandator);
            var items = mandator.AdminControls["Items"];
            var wizard = mandator.AdminControls["Wizard"];

            Assert.Equal("~/AdminTool/Items.aspx", items.Src);
            Assert.Equal("http://reports/", mandator.AdminControls["Reports"].Src);
            Assert.Equal("Learning items", items.GetTitle(user));
            Assert.True(wizard.IsWizard);
            Assert.Equal(new[] { "Step1", "Step2" }, wizard.Panels.Select(p => p.Name));
            Assert.Equal("First step", wizard.Panels[0].GetTitle(user));
            Assert.False(wizard.Panels[1].Visible);
            Assert.Equal("new", wizard.Params.Single().Value);
            Assert.Equal("Plain title", wizard.GetTitle(user));
        }

        [Fact]
        public void EntryIsHiddenFromUserWithoutItsFunction()
        {
            var mandator = MandatorWithMenu();
            var learner = TestData.User(mandator);
            var editor = TestData.User(mandator, Gender.Male, Function.OUItems);

            Assert.False(mandator.AdminControls["Items"].AllowedForUser(learner));
            Assert.True(mandator.AdminControls["Items"].AllowedForUser(editor));
            Assert.True(mandator.AdminControls["Wizard"].AllowedForUser(learner));
            // OUItems does not make the reports visible, and unknown quick links are dropped.
            Assert.False(mandator.AdminControls["Reports"].AllowedForUser(editor));
            Assert.Equal(new[] { "Wizard" }, mandator.AdminControls["Items"].QuickLinks(editor).Select(c => c.Name));
        }

        [Fact]
        public void RecertificationFunctionsCountOnlyWithTheFeatureOn()
        {
            var control = "RecertificationList";
            var off = MandatorWithMenu();
            var on = MandatorWithMenu(new Dictionary<string, string> { ["Feature.Recertification.Enabled"] = "true" });

            Assert.False(off.AdminControls[control].AllowedForUser(TestData.User(off, Gender.Female, Function.RecertificationStatus_ColumnHeaderLinkButton)));
            Assert.True(on.AdminControls[control].AllowedForUser(TestData.User(on, Gender.Female, Function.RecertificationStatus_ColumnHeaderLinkButton)));
        }

        [Fact]
        public void UnknownFunctionInMenuThrows()
        {
            Assert.ThrowsAny<ArgumentException>(() => new AdminControl(XElement.Parse("<AdminControl name=\"x\"><Functions><Function name=\"NoSuchFunction\" /></Functions></AdminControl>")));
        }
    }
}
