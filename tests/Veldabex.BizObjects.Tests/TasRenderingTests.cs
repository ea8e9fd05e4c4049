using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The test engine's exports, searches and renderings.
    /// </summary>
    [Collection("Database")]
    public class TasRenderingTests
    {
        [Fact]
        public void ManagerUsersListIsWrittenAsXlsxOnceForTheSameUsers()
        {
            Mandator mandator = DatabaseTests.NewMandator();
            int scriptUser = DatabaseTests.NewUser(mandator, "script");
            DatabaseTests.Sql("UPDATE tblUsers SET isAutoScriptUser = 1 WHERE user_id = @scriptUser", new { scriptUser });
            int first = DatabaseTests.NewUser(mandator, "zeta");
            int second = DatabaseTests.NewUser(mandator, "alpha");
            Guid itemId = Guid.NewGuid();
            var notifications = new List<CalendarYearlyCertificationNotification>
            {
                Notification(itemId, first, "Zeta", ProgressState.Passed),
                Notification(Guid.NewGuid(), second, "Alpha", ProgressState.Failed),
                Notification(itemId, second, "Alpha", ProgressState.InProgress),
                Notification(itemId, first, "Zeta", ProgressState.Passed)
            };
            var parameters = new ManagerUsersExcelListParameters
            {
                userIds = new List<int> { first, second },
                notifications = notifications,
                mandator = mandator,
                itemId = itemId,
                fileIds = new Dictionary<List<int>, Guid>()
            };
            var generator = new ManagerUsersRecertificationNotificationGenerator(parameters);

            Guid fileId = generator.GenerateUsersExcelFile();

            byte[] data = (byte[])BOFiles.SelectFile(fileId)["data"];
            using (var workbook = new XLWorkbook(new MemoryStream(data)))
            {
                IXLWorksheet sheet = workbook.Worksheet(1);
                Assert.Equal("Fire safety", sheet.Cell(1, 2).GetString());
                Assert.Equal(DateTime.Today, sheet.Cell(2, 2).GetDateTime());
                Assert.True(sheet.Cell(3, 1).IsEmpty());
                Assert.Equal(new[] { "Zeta", "Alpha" }, new[] { sheet.Cell(5, 1).GetString(), sheet.Cell(6, 1).GetString() });
                Assert.Equal("login" + second, sheet.Cell(6, 3).GetString());
                Assert.EndsWith("." + ProgressState.InProgress, sheet.Cell(6, 4).GetString());
                Assert.Equal("31.12." + DateTime.Now.Year, sheet.Cell(5, 5).GetString());
                Assert.True(sheet.Cell(7, 1).IsEmpty());
            }
            Assert.Equal(fileId, generator.GenerateUsersExcelFile());
            parameters.userIds = new List<int> { second, first };
            Assert.NotEqual(fileId, generator.GenerateUsersExcelFile());
        }

        private static CalendarYearlyCertificationNotification Notification(Guid itemId, int userId, string lastName, ProgressState state)
        {
            return new CalendarYearlyCertificationNotification
            {
                ItemId = itemId,
                ItemTitle = "Fire safety",
                User = new UserBasicDetails { UserId = userId, LastName = lastName, FirstName = "Ada", Logon = "login" + userId },
                ProgressStatus = state
            };
        }
    }
}
