/*
 * Checks how database rows become content object models. ObjectRow builds a one-row table with the
 * shared object columns, plus any extra columns a test names. Each test passes that row to a
 * mapper and compares the model with the seeded values. After mapping, a model is expected to
 * report no change until a property is set afterwards. Protocol-type mapping reads its own setting
 * columns on top of the shared ones, and an admin learner-title column overrides the ordinary one.
 */
using System;
using System.Data;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class ObjectMappingTests
    {
        private static readonly Guid ObjectId = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        private static readonly Guid MandatorId = new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7");

        /// <summary>
        /// Each call builds a new table, so extra columns added for one test never appear in
        /// another. Extra columns are added by name only, which gives them string type, and they
        /// hold DBNull until a test sets them.
        /// </summary>
        private static DataRow ObjectRow(params string[] extraColumns)
        {
            var table = new DataTable();
            table.Columns.Add("id", typeof(Guid));
            table.Columns.Add("mandator_id", typeof(Guid));
            table.Columns.Add("title", typeof(string));
            table.Columns.Add("titleForLearners", typeof(string));
            table.Columns.Add("description", typeof(string));
            table.Columns.Add("version", typeof(int));
            table.Columns.Add("createdBy", typeof(string));
            table.Columns.Add("created", typeof(DateTime));
            table.Columns.Add("modifiedBy", typeof(string));
            table.Columns.Add("modified", typeof(DateTime));
            foreach (var column in extraColumns)
                table.Columns.Add(column);
            var row = table.NewRow();
            row["id"] = ObjectId;
            row["mandator_id"] = MandatorId;
            row["title"] = "Seminar report";
            row["titleForLearners"] = "Report";
            row["description"] = "Daily report of a seminar";
            row["version"] = 4;
            row["createdBy"] = "Anna Berg";
            row["created"] = new DateTime(2024, 3, 1, 9, 30, 0);
            row["modifiedBy"] = "Jan Kurz";
            row["modified"] = new DateTime(2024, 5, 2, 14, 0, 0);
            table.Rows.Add(row);
            return row;
        }

        [Fact]
        public void ObjectRowIsMappedOntoTheModelWithoutCountingAsChange()
        {
            // The row has no deleted-date or deleted-by column; the mapper is expected to accept
            // that and leave both values null.
            var model = BOObjects.MapRowToObject(ObjectRow());

            Assert.Equal(ObjectId, model.Id);
            Assert.Equal(MandatorId, model.MandatorId);
            Assert.Equal("Seminar report", model.Title);
            Assert.Equal("Report", model.TitleForLearners);
            Assert.Equal("Daily report of a seminar", model.Description);
            Assert.Equal(4, model.Version);
            Assert.Equal("Anna Berg", model.ModifiedData.CreatedBy);
            Assert.Equal(new DateTime(2024, 5, 2, 14, 0, 0), model.ModifiedData.Modified);
            Assert.Equal("Jan Kurz", model.ModifiedData.ModifiedBy);
            Assert.Null(model.DeletedDate);
            Assert.Null(model.DeletedByUserId);
            // Loading values does not count as editing, whereas the Title assignment below sets
            // HasChanged.
            Assert.False(model.HasChanged);

            model.Title = "Seminar protocol";
            Assert.True(model.HasChanged);
        }

        [Fact]
        public void ProtocolTypeRowMapsItsSettingsAndTheObjectColumns()
        {
            var row = ObjectRow("displayCompetencies", "mediaEntryRequired", "pattern", "agendaRequired");
            row["displayCompetencies"] = true;
            row["mediaEntryRequired"] = true;
            row["pattern"] = "{date} {title}";
            // DBNull here, and the settings with no column at all such as MethodEntryRequired, are
            // all expected to map to false.
            row["agendaRequired"] = DBNull.Value;

            var model = BOProtocolTypes.MapDataRowToObject(row);

            Assert.True(model.DisplayCompetencies);
            Assert.True(model.MediaEntryRequired);
            Assert.False(model.MethodEntryRequired);
            Assert.False(model.ManualAgendaPointScorable);
            Assert.False(model.MandatoryMainFocus);
            Assert.False(model.AgendaRequired);
            Assert.Equal("{date} {title}", model.Pattern);
            Assert.Equal(ObjectId, model.Id);
            Assert.Equal("Seminar report", model.Title);
            // The shared version column appears on a protocol type as MainVersion, and the mapper
            // sets Type itself.
            Assert.Equal(4, model.MainVersion);
            Assert.Equal(BOObjects.ObjectType.ProtocolType, model.Type);
            Assert.False(model.HasChanged);
        }

        [Fact]
        public void AdminTitleForLearnersTakesPrecedenceEvenWhenNull()
        {
            var row = ObjectRow(BOObjects.Columns.TitleForLearnersAdmin);
            row[BOObjects.Columns.TitleForLearnersAdmin] = "Report (admin)";
            var existing = new ProtocolTypeModel { Pattern = "kept" };

            // Mapping into an existing model returns that same instance and overwrites its fields:
            // Pattern has no column in this row, so the old value is replaced by an empty string.
            var model = BOProtocolTypes.MapDataRowToObject(row, existing);

            Assert.Same(existing, model);
            Assert.Equal("Report (admin)", model.TitleForLearners);
            Assert.Equal(string.Empty, model.Pattern);

            // Once the admin column exists it wins even when it holds DBNull: the ordinary title
            // column still holds its text, yet the mapped title is null.
            row[BOObjects.Columns.TitleForLearnersAdmin] = DBNull.Value;
            Assert.Null(BOObjects.MapRowToObject(row).TitleForLearners);
        }
    }
}
