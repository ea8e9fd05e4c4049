using System;
using System.Linq;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    [Collection("Database")]
    public class FaqTests
    {
        [Fact]
        public void FaqEntryIsSavedReadListedAndDeleted()
        {
            var mandator = TestData.Mandator();
            var user = TestData.User(mandator);

            Guid id = BOFAQEntries.Update(mandator.Id, user, null, null, 1031, "Opening hours", "Mondays to Fridays");
            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(id, BOFAQEntries.Update(mandator.Id, user, id, null, 1031, "Opening hours", "Every day"));

            var entry = BOFAQEntries.Select(id, 1031);
            Assert.Equal("Every day", entry["body"]);
            Assert.Equal(id, Assert.Single(BOFAQEntries.Select(mandator.Id, user).Rows.Cast<System.Data.DataRow>())["id"]);

            Assert.True(BOFAQEntries.DeleteFAQEntryPhysical(id));
            Assert.Null(BOFAQEntries.Select(id, 1031));
        }
    }
}
