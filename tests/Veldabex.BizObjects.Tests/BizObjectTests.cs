using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class BizObjectTests
    {
        private class Import : VeldabexLongTermOperationBase
        {
            public Import(Mandator mandator, AppUser user) : base(mandator, user) { }

            public override void Run(LongTermOperationFeedbackDelegate feedback)
            {
                StepCount = 2;
                DisplaySteps = true;
                OnProgress(50, ":Import.Reading", feedback);
                CurrentStep = 2;
                Maximum = 200;
                OnProgress(150, "writing", feedback);
                OnFinish(":Import.Done", null, feedback);
            }
        }

        [Fact]
        public void LongTermOperationReportsPercentAndMessages()
        {
            var mandator = TestData.Mandator(resources: new Dictionary<string, string>
            {
                ["Import.Reading"] = "Reading",
                ["Import.Done"] = "Done",
                ["AdminTool.General.VeldabexLongTermOperationBase.Step"] = "({0}/{1})"
            });
            var reports = new List<string>();
            var import = new Import(mandator, TestData.User(mandator));

            import.Run((sender, finished, percent, message, result) => reports.Add($"{finished} {percent} {message} {result}"));

            Assert.Equal(new[] { "False 50 (1/2):Reading ", "False 75 (2/2):writing ", "True 100 Done " }, reports);
        }

        [Fact]
        public void LongTermOperationErrorEndsWithTheException()
        {
            var mandator = TestData.Mandator();
            var import = new Import(mandator, TestData.User(mandator));
            var error = new InvalidOperationException("disk full");
            object reported = null;

            import.OnError("failed", error, (sender, finished, percent, message, result) => reported = result);

            Assert.Same(error, reported);
            Assert.Equal(100, import.Percent);
        }

        [Fact]
        public void UserPlaceholdersAreReplaced()
        {
            var mandator = TestData.Mandator(resources: new Dictionary<string, string> { ["LearnerDesktop.User.Gender.Female"] = "Ms" });
            var user = TestData.User(mandator);

            Assert.Equal("Hello Ms Dr. Ada Lovelace (Ada Lovelace)", BOText.ReplaceUserPlaceholders("Hello {gender} {title} {firstname} {lastname} ({fullname})", user));
            Assert.Equal("Hi <strong>Ada</strong><strong></strong>", BOText.ReplaceUserPlaceholders("Hi {firstname}{gender}", TestData.User(mandator, Gender.Undefined), true));
            Assert.Null(BOText.ReplaceUserPlaceholders(null, user));
        }

        [Fact]
        public void SitePathIsEscapedInStoredTexts()
        {
            var stored = BOText.EscapePath("<img src=\"/lms/images/a.png\"> /lms/", "/lms/");

            Assert.Equal("<img src=\"%PATH%images/a.png\"> %PATH%", stored);
            Assert.Equal("<img src=\"/portal/images/a.png\"> /portal/", BOText.DeEscapePath(stored, "/portal/"));
            Assert.Equal("images/a.png", BOText.DeEscapePath("%PATH%images/a.png", null));
        }
    }
}
