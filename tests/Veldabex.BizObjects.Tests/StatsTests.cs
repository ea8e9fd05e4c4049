/*
 * Checks VCommand, which sets statistics filter values on the parameters of a stored-procedure
 * SqlCommand and reads output parameters with defaults, and the rule that mandator-scoped
 * statistics need a mandator. StatsCommand gives each named input an Int parameter and adds an
 * @durationAvg output, and the tests read parameter values directly without running the command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Stats;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class StatsTests
    {
        /// <summary>
        /// The command has no connection; only its parameter collection is inspected.
        /// </summary>
        private static SqlCommand StatsCommand(params string[] inputs)
        {
            var cmd = new SqlCommand("dbo.[sp_StatsThemeGetInvocationsStats]") { CommandType = CommandType.StoredProcedure };
            foreach (var name in inputs)
                cmd.Parameters.Add(new SqlParameter(name, SqlDbType.Int));
            cmd.Parameters.Add(new SqlParameter("@durationAvg", SqlDbType.Int) { Direction = ParameterDirection.Output });
            return cmd;
        }

        [Fact]
        public void VCommandBindsStatisticsFiltersAndReadsOutputsWithDefaults()
        {
            var cmd = StatsCommand("@targetGroup_id", "@timespanStart", "@timespanEnd", "@timespanAwareTargetGroups", "@user_id");
            // VCommand works on the same SqlCommand, so every setter call shows up in
            // cmd.Parameters.
            var vcmd = new VCommand(cmd);

            vcmd.SetTargetGroup(null);
            vcmd.SetTimespan(DateTime.MinValue, DateTime.MaxValue);
            vcmd.SetTimespanAwareTargetGroups(true);
            vcmd.SetUser(new VOUser(7));

            Assert.Equal(DBNull.Value, cmd.Parameters["@targetGroup_id"].Value);
            // Open bounds become the limits of SQL datetime, which cannot hold DateTime.MinValue.
            Assert.Equal(SqlDateTime.MinValue.Value, cmd.Parameters["@timespanStart"].Value);
            Assert.Equal(SqlDateTime.MaxValue.Value, cmd.Parameters["@timespanEnd"].Value);
            // Booleans are written as 1 or 0, and the user as its numeric id.
            Assert.Equal(1, cmd.Parameters["@timespanAwareTargetGroups"].Value);
            Assert.Equal(7, cmd.Parameters["@user_id"].Value);

            // Setters can run again on the same command and replace the earlier values, including
            // the earlier null target group.
            vcmd.SetTargetGroup(new VOTargetGroup(12));
            vcmd.SetTimespanAwareTargetGroups(false);
            Assert.Equal(12, cmd.Parameters["@targetGroup_id"].Value);
            Assert.Equal(0, cmd.Parameters["@timespanAwareTargetGroups"].Value);

            // A NULL output gives the caller's default; BOThemes turns -60 seconds into -1 minute.
            cmd.Parameters["@durationAvg"].Value = DBNull.Value;
            Assert.Equal(-1, vcmd.GetInt("@durationAvg", -60) / 60);
            cmd.Parameters["@durationAvg"].Value = 150;
            // 150 seconds divided by 60 gives 2, since integer division drops the remainder.
            Assert.Equal(2, vcmd.GetInt("@durationAvg", -60) / 60);
            // GetDateTime follows the same rule as GetInt: DBNull yields the given default,
            // otherwise the stored value is returned.
            var lastImport = cmd.Parameters.Add(new SqlParameter("@lastImport", SqlDbType.DateTime) { Direction = ParameterDirection.Output, Value = DBNull.Value });
            Assert.Equal(DateTime.MinValue, vcmd.GetDateTime("@lastImport", DateTime.MinValue));
            lastImport.Value = new DateTime(2021, 3, 4);
            Assert.Equal(new DateTime(2021, 3, 4), vcmd.GetDateTime("@lastImport", DateTime.MinValue));
        }

        [Fact]
        public void MandatorScopedStatisticsNeverRunWithoutTenant()
        {
            var cmd = StatsCommand("@mandator_id");
            using (var unscoped = new BOThemes())
            {
                // Without a mandator ConfigureMandator throws; Assert.Throws needs the exact type
                // Exception, not a subclass.
                Assert.Throws<Exception>(() => unscoped.ConfigureMandator(cmd));
            }

            var mandatorId = new Guid("0c4d8a8e-3f5b-4b0e-9d7e-2a6f1c9b5e33");
            using (var themes = new BOThemes(new VOMandator(mandatorId)))
            {
                // With a mandator the call writes its Guid into @mandator_id.
                themes.ConfigureMandator(cmd);
                Assert.Equal(mandatorId, cmd.Parameters["@mandator_id"].Value);
            }
        }
    }
}
