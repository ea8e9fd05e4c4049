/*
 * Checks two parts of status cleanup: the DELETE statement DeleteTableEntryAction builds from a
 * table, optional join clauses and conditions, and the filter that keeps only those retention
 * periods in years that are longer than the recertification, requalification or
 * yearly-requalification span.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Deletion.EntryActions;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class StatusMaintenanceTests
    {
        [Fact]
        public void DeleteTableEntryActionDeletesOnlyRowsMeetingEveryCondition()
        {
            var id = new Guid("5b7c2f1e-0d1a-4c55-9a51-3e8d0f6b2a11");
            // The Guid is formatted into the condition text, so the action carries no parameters;
            // one condition gives a single parenthesised WHERE clause.
            var action = new DeleteTableEntryAction("tblActionLog", null, new List<string> { string.Format("id='{0}'", id) });

            Assert.Equal("DELETE FROM tblActionLog WHERE (id='5b7c2f1e-0d1a-4c55-9a51-3e8d0f6b2a11')", action.Command);
            Assert.Empty(action.Parameters);

            // With joins the statement names its target table before FROM, as T-SQL needs to
            // delete from a join, and each condition is parenthesised and joined with AND.
            var joined = new DeleteTableEntryAction("tblFiles", new[] { "JOIN tblActionLog a ON a.file_id = tblFiles.id" }, new[] { "a.user_id = 7", "tblFiles.size > 0" });
            Assert.Equal("DELETE tblFiles FROM tblFiles JOIN tblActionLog a ON a.file_id = tblFiles.id WHERE (a.user_id = 7) AND (tblFiles.size > 0)", joined.Command);

            // Without a condition the whole table would go, so such an entry is refused.
            Assert.Throws<ArgumentException>(() => new DeleteTableEntryAction("tblFiles", null, new List<string>()));
        }

        [Fact]
        public void StatusRetentionMustOutlastRecertificationAndRequalification()
        {
            var years = new List<int> { 1, 2, 3, 5 };

            // With no periods and no requalification every offered year is kept.
            Assert.Equal(years, BOStatusMaintenance.AllowedStatusDeleteAfterYears(years, null, null, BOCreditPoints.RequalificationType.None));
            // A yearly requalification counts as 23 months: 1 year is too short, 2 years are enough.
            Assert.Equal(new[] { 2, 3, 5 }, BOStatusMaintenance.AllowedStatusDeleteAfterYears(years, null, null, BOCreditPoints.RequalificationType.Yearly));
            // The longer span decides, and a period equal to it is not enough.
            Assert.Equal(new[] { 3, 5 }, BOStatusMaintenance.AllowedStatusDeleteAfterYears(years, 24, 12, BOCreditPoints.RequalificationType.None));
            // Here 36 months decides: 1, 2 and 3 years are not longer than that, so only 5
            // remains.
            Assert.Equal(new[] { 5 }, BOStatusMaintenance.AllowedStatusDeleteAfterYears(years, 12, 36, BOCreditPoints.RequalificationType.None));
            // A null list of years throws.
            Assert.Throws<ArgumentNullException>(() => BOStatusMaintenance.AllowedStatusDeleteAfterYears(null, 12, null, BOCreditPoints.RequalificationType.None));
        }
    }
}
