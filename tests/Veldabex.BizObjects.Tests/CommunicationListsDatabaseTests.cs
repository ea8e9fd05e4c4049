/*
 * xUnit tests that seed rows with raw SQL through the statically imported Sql and Scalar helpers,
 * call the business objects, and check the tables, mail addresses and row counts they return.
 * Every test starts from its own mandator made by NewMandator and adds users with NewUser. Most
 * calls pass that mandator's id, so rows left by other tests stay out of the results. Lists are
 * compared through Column, so many assertions fix the sort order as well as the values. The tests
 * share one database, and the "Database" collection keeps xUnit from running them in parallel with
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.Core.Enums;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The lists of forums, data-exchange areas and news, mail bursts and recipients, organisation units' senders, mandators,
    /// trainers' accounts, users' contacts and admin favourites, run through the business objects against the database.
    /// </summary>
    [Collection("Database")]
    public class CommunicationListsDatabaseTests
    {
        /// <summary>
        /// Reads one column from every row in the table's row order and formats each value with
        /// ToString, so DBNull becomes "" and a Guid its standard string form; an array assertion
        /// on the result checks order as well as content.
        /// </summary>
        private static string[] Column(DataTable table, string column) => table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

        [Fact]
        public void AUsersForumsAndLatestPostingsAreThoseOfHisForums()
        {
            var mandator = NewMandator();
            // Three users of one mandator: author creates everything, member joins target group
            // 2801 below, and outsider belongs to no group.
            int author = NewUser(mandator, "author"), member = NewUser(mandator, "member"), outsider = NewUser(mandator, "outsider");
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (2801, @member)", new { member });
            // "Everyone" has no dependency and is visible to every user of the mandator; "Team"
            // depends on a target group and, once bound to 2801, is visible only to the group's
            // members.
            BOForums.New(mandator.Id, Guid.Empty, "Everyone", 1031, "Everyone", BODependencies.DependencyTypeId.None, 0, null, null, author);
            var team = BOForums.New(mandator.Id, Guid.Empty, "Team", 1031, "Team", BODependencies.DependencyTypeId.TargetGroup, 0, null, null, author);
            BOForums.ApplyToTargetGroup(team, 2801);
            Assert.True(BOForums.NewThread_New(team, author, "Kick-off", "Monday.", null, null, out Guid threadId, out Guid firstId));
            // The reply goes into the thread created above, so the thread holds two messages, the
            // opening posting first.
            BOForums.NewMessage_New(threadId, Guid.Empty, author, "Re: Kick-off", "Room 4.", null, null);

            // With a null group filter, member gets both forums, ordered by title.
            Assert.Equal(new[] { "Everyone", "Team" }, Column(BOForums.GetForumsForUser(member, mandator.Id, null), "title"));
            // Passing 2801 narrows the list to forums bound to that group. Both the opening
            // posting and the reply count in messageCount, and both still count as new for member.
            var forum = BOForums.GetForumsForUser(member, mandator.Id, 2801).Rows.Cast<DataRow>().Single();
            Assert.Equal(team, (Guid)forum["id"]);
            Assert.Equal(2, Convert.ToInt32(forum["messageCount"]));
            Assert.Equal(2, Convert.ToInt32(forum["newMessageCount"]));
            Assert.Equal(new[] { "Everyone" }, Column(BOForums.GetForumsForUser(outsider, mandator.Id, null), "title"));

            // Newest first, with the last argument capping the rows: a limit of 5 returns both
            // postings, and a limit of 1 leaves only the reply.
            Assert.Equal(new[] { "Re: Kick-off", "Kick-off" }, Column(BOForums.SelectLatestMessages(member, mandator.Id, 5), "title"));
            Assert.Equal(new[] { "Re: Kick-off" }, Column(BOForums.SelectLatestMessages(member, mandator.Id, 1), "title"));
            // One row for the only thread, titled after its newest posting and carrying the
            // thread's two messages.
            var posting = BOForums.GetLatestForumPosts(member, mandator.Id, 5).Rows.Cast<DataRow>().Single();
            Assert.Equal("Re: Kick-off", posting["title"]);
            Assert.Equal(2, Convert.ToInt32(posting["messageCount"]));
            // outsider cannot see Team, and Everyone has no postings, so nothing comes back.
            Assert.Empty(BOForums.GetLatestForumPosts(outsider, mandator.Id, 5).Rows);
            // Across the whole mandator since an hour ago, this lists oldest first, the reverse of
            // SelectLatestMessages.
            Assert.Equal(new[] { "Kick-off", "Re: Kick-off" }, Column(BOForums.SelectForumsThreadsMessages(mandator.Id, DateTime.Now.AddHours(-1), null, true), "title"));
        }

        [Fact]
        public void ForumListOfATargetGroupManagerShowsHisForumsWithTheirTargetGroupsAndThemes()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            // Three groups of the mandator, of which admin manages only Sales (2802).
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (2802, UUID(), @m, 'Sales'), (2803, UUID(), @m, 'Service'), (2804, UUID(), @m, 'Admin')",
                new { m = mandator.Id });
            Sql("INSERT INTO tblTargetGroupManagers (targetGroup_id, user_id) VALUES (2802, @u)", new { u = admin.UserId });
            Guid welding = Guid.NewGuid(), safety = Guid.NewGuid();
            Sql("INSERT INTO tblThemes (id, mandator_id, title) VALUES (@welding, @m, 'Welding'), (@safety, @m, 'Safety')", new { welding, safety, m = mandator.Id });
            var team = BOForums.New(mandator.Id, Guid.Empty, "Team", 1031, "Team", BODependencies.DependencyTypeId.TargetGroup, 0, null, null, admin.UserId);
            var quiet = BOForums.New(mandator.Id, Guid.Empty, "Quiet", 1031, "Quiet", BODependencies.DependencyTypeId.TargetGroup, 0, null, null, admin.UserId);
            // team is bound to all three groups, while quiet is bound only to Admin (2804), which
            // admin does not manage.
            foreach (int group in new[] { 2802, 2803, 2804 })
                BOForums.ApplyToTargetGroup(team, group);
            BOForums.ApplyToTargetGroup(quiet, 2804);
            BOForums.ApplyToTheme(team, welding);

            int total = 0;
            // With the TargetGroup dependency, only forums bound to a group the admin manages are
            // listed: team through Sales, but not quiet. The ref argument receives the total, here
            // 1.
            var row = BOForums.Select(mandator.Id, admin, null, null, BODependencies.DependencyTypeId.TargetGroup, BOForums.ForumSortOrder.TITLE_ASC, 0, null, ref total, 1031)
                .Rows.Cast<DataRow>().Single();
            Assert.Equal(1, total);
            Assert.Equal(team, (Guid)row["id"]);
            // TargetGroups joins all the forum's group titles alphabetically, not just the managed
            // ones; FirstTwoTargetGroups keeps the first two of that order.
            Assert.Equal("Admin, Sales, Service", row[BOForums.Columns.TargetGroups]);
            Assert.Equal("Admin, Sales", row[BOForums.Columns.FirstTwoTargetGroups]);
            Assert.Equal("Welding", row[BOForums.Columns.Themes]);

            // Given the admin, GetTargetGroups narrows the forum's three groups to the one he
            // manages.
            Assert.Equal(new[] { "Sales" }, Column(BOForums.GetTargetGroups(team, false, admin), "title"));
            Assert.Equal(new[] { "Welding" }, Column(BOForums.GetThemes(team, mandator.Id), "title"));
            // Guid.Empty as the forum returns every theme of the mandator, sorted by title, rather
            // than the themes of a single forum.
            Assert.Equal(new[] { "Safety", "Welding" }, Column(BOForums.GetThemes(Guid.Empty, mandator.Id), "title"));
        }

        [Fact]
        public void DataExchangeAreasAreListedSearchedAndChangedForTheirMembers()
        {
            var mandator = NewMandator();
            int author = NewUser(mandator, "author"), member = NewUser(mandator, "member"), outsider = NewUser(mandator, "outsider");
            // Group 2805 has member as a member and author as its manager.
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (2805, UUID(), @m, 'Project group')", new { m = mandator.Id });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (2805, @member)", new { member });
            Sql("INSERT INTO tblTargetGroupManagers (targetGroup_id, user_id) VALUES (2805, @author)", new { author });
            var groupArea = BODataExchangeAreas.New(mandator.Id, Guid.Empty, "Project", 1031, "Project", false, BODependencies.DependencyTypeId.TargetGroup, author);
            var openArea = BODataExchangeAreas.New(mandator.Id, Guid.Empty, "Everyone", 1031, "Everyone", false, BODependencies.DependencyTypeId.None, author);
            BODataExchangeAreas.ApplyToTargetGroup(groupArea, 2805);
            // UploadNewFile returns the new file's id; plan goes into the group area, and menu,
            // uploaded later, into the open area.
            var plan = BODataExchangeAreas.UploadNewFile(mandator.Id, groupArea, "plan.txt", "Plan", "The plan", "text/plain", new byte[] { 1 }, null, author);
            var menu = BODataExchangeAreas.UploadNewFile(mandator.Id, openArea, "menu.txt", "Menu", "Lunch", "text/plain", new byte[] { 2 }, null, author);

            // member reaches both areas through his group; outsider reaches only the area without
            // a dependency.
            Assert.Equal(new[] { "Everyone", "Project" }, Column(BODataExchangeAreas.SelectAll(mandator.Id, member, true), "title"));
            Assert.Equal(new[] { "Everyone" }, Column(BODataExchangeAreas.SelectAll(mandator.Id, outsider, true), "title"));
            // groupArea is moved under openArea, learner upload is switched on, and the learners'
            // title becomes "Project team", as the admin list shows below.
            Assert.True(BODataExchangeAreas.Update(groupArea, openArea, "Project", 1031, "Project team", true, mandator.Id, author));
            var changed = BODataExchangeAreas.Select(groupArea);
            Assert.True((bool)changed["enableLearnerUpload"]);
            Assert.Equal(openArea, (Guid)changed["parent_id"]);

            int total = 0;
            // The admin overload with the TargetGroup dependency lists only groupArea, whose group
            // author manages, and puts its learners' title and group titles in separate columns.
            var adminRow = BODataExchangeAreas.SelectAll(mandator.Id, AppUser.Get(author, false), null, null, DataExchangeSortSpec.TITLE_ASC, 0, null, ref total,
                BODependencies.DependencyTypeId.TargetGroup).Rows.Cast<DataRow>().Single();
            Assert.Equal("Project team", adminRow["titleForLearners"]);
            Assert.Equal("Project group", adminRow[BODataExchangeAreas.Columns.TargetGroups]);
            // The same call with the None dependency lists only the area that has no dependency.
            Assert.Equal(new[] { "Everyone" }, Column(BODataExchangeAreas.SelectAll(mandator.Id, AppUser.Get(author, false), null, null, DataExchangeSortSpec.TITLE_ASC, 0,
                null, ref total, BODependencies.DependencyTypeId.None), "title"));
            // For member, the area's single group is returned with isMember set to 1.
            var group = BODataExchangeAreas.SelectTargetGroups(mandator.Id, groupArea, true, true, member, null).Rows.Cast<DataRow>().Single();
            Assert.Equal(2805, Convert.ToInt32(group["TargetGroupID"]));
            Assert.Equal(1, Convert.ToInt32(group["isMember"]));

            // SearchFile by title finds plan for member and sets total to 1; outsider gets no rows
            // because groupArea is closed to him.
            Assert.Equal(new[] { plan.ToString() }, Column(BODataExchangeAreas.SearchFile(mandator.Id, member, "plan", 0, 10, ref total, ""), "id"));
            Assert.Equal(1, total);
            Assert.Empty(BODataExchangeAreas.SearchFile(mandator.Id, outsider, "plan", 0, 10, ref total, "").Rows);
            // A limit of 1 keeps only the newest posting, menu, which was uploaded after plan.
            Assert.Equal(new[] { menu.ToString() }, Column(BODataExchangeAreas.GetLatestDataExchangePostings(member, mandator.Id, 1), "id"));
            // Once member historizes menu, it drops out of the latest postings, and plan is the
            // only one left even with a limit of 5.
            BODataExchangeAreas.HistorizeFile(member, menu);
            Assert.Equal(new[] { plan.ToString() }, Column(BODataExchangeAreas.GetLatestDataExchangePostings(member, mandator.Id, 5), "id"));
        }

        [Fact]
        public void NewsListIsPagedFilteredAndTellsWhichNewsHaveEveryLanguage()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            // Three news items, valid from yesterday to tomorrow, each with content in language
            // 1031 only; the dictionary maps each title to the id that New returns.
            var ids = new[] { "Canteen", "Beach party", "Annual report" }.ToDictionary(t => t, t => BOMessages.New(BOMessages.MessageTypeId.News,
                BODependencies.DependencyTypeId.None, author.UserId, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), "Headline", t, "Text", 1031));
            // A second-language content row is added for Canteen only.
            Sql("INSERT INTO tblMessageContents (message_id, language_id, title) VALUES (@id, 1033, 'Canteen')", new { id = ids["Canteen"] });
            var languages = new List<int> { 1031, 1033 };

            int total = 0;
            // Sorted ascending by title, the order is Annual report, Beach party, Canteen. Page 1
            // with a page size of 1 yields Beach party, so pages count from zero here, while total
            // still counts all three items.
            var page = BOMessages.Select(mandator.Id, author, BOMessages.MessageTypeId.News, BODependencies.DependencyTypeId.None, "title", true, null, null, languages, 1, 1, ref total);
            Assert.Equal(3, total);
            Assert.Equal(new[] { "Beach party" }, Column(page, BOMessages.Columns.Title));
            // A null page size returns every row, here in descending title order.
            page = BOMessages.Select(mandator.Id, author, BOMessages.MessageTypeId.News, BODependencies.DependencyTypeId.None, "title", false, null, null, languages, 0, null, ref total);
            Assert.Equal(new[] { "Canteen", "Beach party", "Annual report" }, Column(page, BOMessages.Columns.Title));
            // Only Canteen has content in both languages of the list, so only its flag is 1.
            Assert.Equal(new[] { "1", "0", "0" }, Column(page, BOMessages.Columns.AllLanguagesAvailable));
            // The title filter "report" narrows the rows, and total follows the filter rather than
            // the unfiltered count.
            page = BOMessages.Select(mandator.Id, author, BOMessages.MessageTypeId.News, BODependencies.DependencyTypeId.None, "title", true, "report", null, languages, 0, 10, ref total);
            Assert.Equal(1, total);
            Assert.Equal(ids["Annual report"], (Guid)page.Rows[0][BOMessages.Columns.Id]);
        }

        [Fact]
        public void MailBurstIsRegisteredWithTheAddressesItWentTo()
        {
            var mandator = NewMandator();
            Guid context = Guid.NewGuid();
            // Registering returns the burst's new id, which must not be Guid.Empty.
            var burst = BOMailBurst.RegisterMailBurst(mandator.Id, null, "TrainingInfo", "Rooms", "<p>Room 4</p>", "plan.pdf", DateTime.Now, true, context);
            Assert.NotEqual(Guid.Empty, burst);
            // ada's address is added twice, yet the count below is 2, so a repeated address is
            // stored once per burst.
            foreach (var address in new[] { "ada@acme.invalid", "bob@acme.invalid", "ada@acme.invalid" })
                BOMailBurst.AddMailBurstRecipient(burst, address);
            Assert.Equal(2, Scalar<int>("SELECT COUNT(*) FROM tblMailBurstRecipients WHERE mailBurst_id = @burst", new { burst }));
            // The row keeps the subject and the context id it was registered with.
            Assert.Equal("Rooms", Scalar<string>("SELECT subject FROM tblMailBursts WHERE id = @burst AND context_id = @context", new { burst, context }));

            var unsent = BOMailBurst.RegisterMailBurst(mandator.Id, null, "News", "Later", "", null, DateTime.Now, true, context);
            // Both bursts share the context, but afterwards only the first one's row still exists;
            // the filter keeps the ids that are still found in tblMailBursts.
            BOMessages.RemoveUnsentReminderEmails(context);
            Assert.Equal(new[] { burst }, new[] { burst, unsent }.Where(id => Scalar<int>("SELECT COUNT(*) FROM tblMailBursts WHERE id = @id", new { id }) == 1));
        }

        [Fact]
        public void EachRecipientSourceOfATemplateFindsItsTwoUsers()
        {
            var mandator = NewMandator();
            // Twelve users keyed by login. Each recipient source below must find exactly its two
            // intended users and leave out the others, such as other.
            var users = new[] { "learner", "reg1", "reg2", "boss", "dele1", "dele2", "tgm1", "tgm2", "trainer", "boss2", "boss3", "other" }
                .ToDictionary(login => login, login => NewUser(mandator, login));
            // The local part of every address is the user's descUserCn, and the assertions below
            // compare it with the logins.
            Sql("UPDATE tblUsers SET email = CONCAT(descUserCn, '@acme.invalid') WHERE mandator_id = @id", new { id = mandator.Id });
            Guid link = Guid.NewGuid(), unit = Guid.NewGuid(), trainerUnit = Guid.NewGuid(), training = Guid.NewGuid(), internalTrainer = Guid.NewGuid(), externalTrainer = Guid.NewGuid();
            // reg1 and reg2 share one self-registration link, whose id is later passed as the
            // item.
            Sql("UPDATE tblUsers SET selfRegistrationLink_id = @link WHERE user_id IN @ids", new { link, ids = new[] { users["reg1"], users["reg2"] } });
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, name, manager_user_id) VALUES (@unit, @m, 'Sales', @boss), (@trainerUnit, @m, 'Academy', @boss2)",
                new { unit, trainerUnit, m = mandator.Id, boss = users["boss"], boss2 = users["boss2"] });
            // learner and other sit in Sales at position 0, dele1 and dele2 at position 2, and
            // trainer sits in Academy.
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id, position) VALUES (@learner, @unit, 0), (@other, @unit, 0), (@dele1, @unit, 2), (@dele2, @unit, 2), (@trainer, @trainerUnit, 0)",
                new { unit, trainerUnit, learner = users["learner"], other = users["other"], dele1 = users["dele1"], dele2 = users["dele2"], trainer = users["trainer"] });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (2806, @learner)", new { learner = users["learner"] });
            // tgm1 and tgm2 manage the learner's group 2806; other manages 2807, which learner is
            // not in, so other must not appear.
            Sql("INSERT INTO tblTargetGroupManagers (targetGroup_id, user_id) VALUES (2806, @tgm1), (2806, @tgm2), (2807, @other)", new { tgm1 = users["tgm1"], tgm2 = users["tgm2"], other = users["other"] });
            Sql("INSERT INTO tblTrainers (id, mandator_id, user_id) VALUES (@internalTrainer, @m, @trainer)", new { internalTrainer, m = mandator.Id, trainer = users["trainer"] });
            // The external trainer has no user and carries his own address and boss3 as contact
            // person.
            Sql("INSERT INTO tblTrainers (id, mandator_id, lastName, email, contactPersonID) VALUES (@externalTrainer, @m, 'Extern', 'extern@acme.invalid', @boss3)",
                new { externalTrainer, m = mandator.Id, boss3 = users["boss3"] });
            Sql("INSERT INTO tblTrainingsTrainers (training_id, trainer_id, sortOrder) VALUES (@training, @internalTrainer, 0), (@training, @externalTrainer, 1)",
                new { training, internalTrainer, externalTrainer });

            // Builds one generator per template with both flags set, gathers the To addresses of
            // every generated mail, and joins their local parts sorted, so the result does not
            // depend on how the addresses are split into mails.
            string To(MailTemplate template, int? affected, Guid? item)
            {
                template.SupportsRecipientAssignment = template.IsMessageForAffectedUser = true;
                return string.Join(" ", new StandardRecipientGenerator(template, "AdminTool.Test", key => mandator.ResourceString(key), mandator,
                    new MailAddress("lms@acme.invalid"), affected, item).GenerateAddressedMails().SelectMany(m => m.To).Select(a => a.User).OrderBy(a => a));
            }
            Assert.Equal("reg1 reg2", To(new MailTemplate { UsersBySelfRegistrationLinkReceive = MailRecipientType.To }, null, link));
            // Organisation roles of the learner's unit give its manager boss plus the position-2
            // delegates, but not other, who sits at position 0.
            Assert.Equal("boss dele1 dele2", To(new MailTemplate { OrganisationRolesReceive = MailRecipientType.To }, users["learner"], null));
            Assert.Equal("dele1 dele2", To(new MailTemplate { OrganisationUnitDelegatesReceive = MailRecipientType.To }, users["learner"], null));
            Assert.Equal("tgm1 tgm2", To(new MailTemplate { TargetGroupManagersReceive = MailRecipientType.To }, users["learner"], null));
            // The training's trainers are reached through the internal trainer's user address and
            // through the external trainer's own address.
            Assert.Equal("extern trainer", To(new MailTemplate { TrainersReceive = MailRecipientType.To }, null, training));
            // Trainer bosses are the manager of the internal trainer's unit (boss2) and the
            // external trainer's contact person (boss3).
            Assert.Equal("boss2 boss3", To(new MailTemplate { TrainerBossesReceive = MailRecipientType.To }, null, training));

            // GetNotificationMailAddresses takes a DataRow, so a one-row table with just an id
            // column carries the training.
            var trainingRow = new DataTable();
            trainingRow.Columns.Add("id", typeof(Guid));
            trainingRow.Rows.Add(training);
            // With these flags, the result joins the trainer bosses and the learner's unit manager
            // with ", " in the order asserted.
            Assert.Equal("boss2@acme.invalid, boss3@acme.invalid, boss@acme.invalid", RefactoredVeldabexMailMessage.GetNotificationMailAddresses(mandator, trainingRow.Rows[0],
                users["learner"], false, true, false, false, false, false, true));
        }

        [Fact]
        public void OrganisationUnitSendsFromItsNearestSenderAddressAndAddressesAreLoaded()
        {
            var mandator = NewMandator();
            Guid root = Guid.NewGuid(), team = Guid.NewGuid(), other = Guid.NewGuid(), address = Guid.NewGuid();
            // Only root has a sender address; team hangs below root, and other has neither a
            // parent nor an address.
            Sql("INSERT INTO tblOrganisationUnits (id, mandator_id, parent_id, name, senderMailAddress, senderFriendlyName) VALUES " +
                "(@root, @m, NULL, 'Academy', 'academy@acme.invalid', 'Academy'), (@team, @m, @root, 'Team', NULL, NULL), (@other, @m, NULL, 'Other', NULL, NULL)",
                new { root, team, other, m = mandator.Id });
            // team has no sender of its own, so it takes the address and display name of its
            // nearest ancestor that has one.
            var sender = BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(mandator.Id, team, "lms@acme.invalid", "LMS").OUMailAddress;
            Assert.Equal("academy@acme.invalid", sender.Address);
            Assert.Equal("Academy", sender.DisplayName);
            // With no sender anywhere up its chain, other falls back to the default address passed
            // in.
            Assert.Equal("lms@acme.invalid", BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(mandator.Id, other, "lms@acme.invalid", "LMS").OUMailAddress.Address);

            Sql("INSERT INTO tblAddresses (id, title, streetname, streetnumber, zipcode, town, country) VALUES (@address, 'Parking', 'Hauptstr.', '1', '53111', 'Bonn', 'DE')", new { address });
            // Only the Id is set; LoadDataFromDatabase fills the other fields from tblAddresses,
            // after which IsEmpty is false.
            var loaded = new BOOrganisationUnits.Address { Id = address };
            loaded.LoadDataFromDatabase();
            Assert.Equal("Bonn", loaded.Town);
            Assert.Equal("Parking", loaded.Title);
            Assert.False(loaded.IsEmpty);
        }

        [Fact]
        public void ActiveMandatorsLeaveOutTheInactive()
        {
            var active = NewMandator();
            var inactive = NewMandator();
            Sql("UPDATE tblMandators SET isActive = 0 WHERE id = @id", new { id = inactive.Id });
            // Other tests' mandators may also be active, so the test checks membership rather than
            // the whole list.
            var ids = BOMandator.GetActiveMandators().Rows.Cast<DataRow>().Select(r => (Guid)r["id"]).ToList();
            Assert.Contains(active.Id, ids);
            Assert.DoesNotContain(inactive.Id, ids);
        }

        [Fact]
        public void TrainersUserDataCarriesTheBusinessContact()
        {
            var mandator = NewMandator();
            int tom = NewUser(mandator, "tom");
            Guid trainer = Guid.NewGuid(), external = Guid.NewGuid();
            // tom has two contact rows, of types 1 and 2.
            Sql("INSERT INTO tblUsersContacts (user_id, contactType_id, town, phone) VALUES (@tom, 1, 'Bonn', '0228 1'), (@tom, 2, 'Köln', '0221 2')", new { tom });
            Sql("INSERT INTO tblTrainers (id, mandator_id, user_id) VALUES (@trainer, @m, @tom), (@external, @m, NULL)", new { trainer, external, tom, m = mandator.Id });
            // Looked up by trainer id, the row holds tom's user data together with the values of
            // his type 1 contact, and vitero_id is null.
            var row = BOUser.SelectUserDataRow(trainer);
            Assert.Equal(tom, Convert.ToInt32(row["intUserCn"]));
            Assert.Equal("tom", row["Nachname"]);
            Assert.Equal("Bonn", row["town"]);
            Assert.Equal("0228 1", row["phone"]);
            Assert.True(row.IsNull("vitero_id"));
            // A trainer without a user yields null rather than an empty row.
            Assert.Null(BOUser.SelectUserDataRow(external));
        }

        [Fact]
        public void UsersContactsSavedByTheModelAreListedAndDeletedWithTheUser()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var model = new UserModel { Mandator_Id = mandator.Id, Logon = "ada", FirstName = "Ada", LastName = "Lovelace" };
            model.BusinessContact.Phone = "0228 1";
            model.BusinessContact.Town = "Bonn";
            model.PrivateContact.Phone = "0221 2";
            model.PrivateContact.Town = "Köln";
            // Save writes the user and both contacts and sets model.UserID, which the rest of the
            // test uses.
            model.Save(admin);
            int ada = model.UserID;

            var reloaded = new UserModel { UserID = ada };
            // InitPageData reloads the two contacts into their separate properties without mixing
            // them up.
            reloaded.InitPageData(admin, true);
            Assert.Equal("Bonn", reloaded.BusinessContact.Town);
            Assert.Equal("Köln", reloaded.PrivateContact.Town);
            int total;
            // With the "%" filter, total counts both users of the mandator. Page 1 with a page
            // size of 1 gives ada, so pages count from 1 here, unlike BOMessages.Select. The phone
            // and town come from the business contact.
            var first = BOUser.GetUsersData(mandator.Id, admin, BOUser.SortSpec.CodeNameAsc, 1, 1, "%", null, null, null, out total, null).Rows.Cast<DataRow>().Single();
            Assert.Equal(2, total);
            Assert.Equal("ada", first["loginName"]);
            Assert.Equal("0228 1", first["phone"]);
            Assert.Equal("Bonn", first["town"]);
            // Page 2 holds admin, and page 0 yields no rows at all.
            Assert.Equal(new[] { "admin" }, Column(BOUser.GetUsersData(mandator.Id, admin, BOUser.SortSpec.CodeNameAsc, 2, 1, "%", null, null, null, out total, null), "loginName"));
            Assert.Empty(BOUser.GetUsersData(mandator.Id, admin, BOUser.SortSpec.CodeNameAsc, 0, 1, "%", null, null, null, out total, null).Rows);
            int count = 0;
            var listed = BOUser.GetUsers(mandator.Id, admin, BOUser.SortSpec.LastNameAsc, 1, int.MaxValue, "%", null, 0, null, ref count);
            // admin has no phone, which Column renders as an empty string; the rows come in the
            // LastNameAsc order asserted below.
            Assert.Equal(new[] { "", "0228 1" }, Column(listed, "telephoneNumber"));
            Assert.Equal(new[] { "admin", "ada" }, Column(listed, "loginName"));

            // Deleting returns 0 and also removes the user's contact rows.
            Assert.Equal(0, BOUser.DeleteUserPhysical(ada, admin.UserId));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM tblUsersContacts WHERE user_id = @ada", new { ada }));
        }

        [Fact]
        public void BusinessEMailSavedByTheModelAddressesTheUsersTemplateMail()
        {
            var mandator = NewMandator();
            var admin = AppUser.Get(NewUser(mandator, "admin"), false);
            var model = new UserModel { Mandator_Id = mandator.Id, Logon = "anna", FirstName = "Anna", LastName = "Berg" };
            model.BusinessContact.EMail = "anna@vf.example";
            model.PrivateContact.EMail = "anna@home.example";
            model.Save(admin);
            // The business address, not the private one, becomes the user's Email.
            Assert.Equal("anna@vf.example", AppUser.Get(model.UserID, false).Email);

            const string codekey = "AdminTool.Test.Welcome";
            // A template row for the mandator that is flagged as a message for the affected user,
            // which the generator below relies on.
            Sql("INSERT INTO tblMailTemplates (id, mandator_id, codekey, category_id, isMessageForAffectedUser) VALUES (@id, @m, @codekey, 1, 1)",
                new { id = Guid.NewGuid(), m = mandator.Id, codekey });
            // UpdateContents returns 0 after storing a subject and a body for language 1031 that
            // contains the USER_FIRSTNAME placeholder.
            Assert.Equal(0, BOMailTemplates.UpdateContents(mandator.Id, codekey, 1031, "Welcome", "<p>Hello {USER_FIRSTNAME}</p>", admin.UserId));
            // Placeholders are looked up by name without braces; the near-miss name with an x in
            // place of the underscore is not found, so the match is exact.
            Assert.True(BOMailTemplates.DoesBaseTemplateOrOUVariantsContainsPlaceholder(mandator, codekey, "USER_FIRSTNAME"));
            Assert.False(BOMailTemplates.DoesBaseTemplateOrOUVariantsContainsPlaceholder(mandator, codekey, "USERxFIRSTNAME"));
            var generator = new StandardRecipientGenerator(BOMailTemplates.GetMailTemplate(mandator.Id, codekey), codekey, key => mandator.ResourceString(key),
                mandator, new MailAddress("lms@acme.invalid"), affectedUserId: model.UserID);
            // For the affected user the generator makes a single mail, addressed to the business
            // email only.
            var mail = Assert.Single(generator.GenerateAddressedMails());
            Assert.Equal(new[] { "anna@vf.example" }, mail.To.Select(a => a.Address));
        }

        [Fact]
        public void NewsTitleFilterTakesAnUnderscoreAsItself()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            // Two titles that differ only in the character after "50".
            foreach (var title in new[] { "50_off", "50xoff" })
                BOMessages.New(BOMessages.MessageTypeId.News, BODependencies.DependencyTypeId.None, author.UserId, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1),
                    "Headline", title, "Text", 1031);

            int total = 0;
            // The filter "50_off" matches only the title with a literal underscore, so the
            // underscore does not act as the single-character wildcard it is in SQL LIKE.
            var page = BOMessages.Select(mandator.Id, author, BOMessages.MessageTypeId.News, BODependencies.DependencyTypeId.None, "title", true, "50_off", null,
                new List<int> { 1031 }, 0, 10, ref total);
            Assert.Equal(new[] { "50_off" }, Column(page, BOMessages.Columns.Title));
        }

        [Fact]
        public void AdminFavouriteIsToggledOnAndOff()
        {
            var mandator = NewMandator();
            var user = AppUser.Get(NewUser(mandator, "admin"), false);
            // An admin control named "Items"; Favorites is indexed by this name.
            var control = new AdminControl(XElement.Parse("<AdminControl name=\"Items\" />"));

            // A new Favorites instance is made for every step, so each check reads the stored
            // state. The first toggle adds the favourite and reports Add.
            Assert.True(new Favorites(user).ToggleFavorite(user, control, out VisitedRoom.Action action));
            Assert.Equal(VisitedRoom.Action.Add, action);
            Assert.NotNull(new Favorites(user)["Items"]);
            Assert.True(new Favorites(user).ToggleFavorite(user, control, out action));
            Assert.Equal(VisitedRoom.Action.Remove, action);
            Assert.Null(new Favorites(user)["Items"]);
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM tblUserFavorites WHERE user_id = @id", new { id = user.UserId }));
        }
    }
}
