/*
 * Tests the Teams chat and online meeting managers, and the Azure AD user sync, against an
 * InMemoryTenant reached through a Graph base URL that holds a fresh Guid, so tenants never share
 * data. MsTeamsTests builds MSTeamsSettings from a dictionary that points at the tenant and its
 * technical user, calls ChatManager and OnlineMeetingManager, and then checks both the returned
 * Result and the tenant's own state. AzureSyncTests joins the "Database" collection and so shares
 * one DatabaseFixture database. Its tests insert rows with DatabaseTests.Sql and Scalar, run the
 * sync or the meeting calls, and read the outcome back through the business objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.MsTeams;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    using User = Microsoft.Graph.User;

    /// <summary>
    /// MS Teams chats and meetings against an in-memory Microsoft 365 tenant that each test fills.
    /// </summary>
    public class MsTeamsTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every fact gets an empty tenant of
        /// its own, and the Guid keeps the base URLs of tenants that exist at the same time apart.
        /// </summary>
        private readonly InMemoryTenant _tenant = new InMemoryTenant($"https://graph.test/{Guid.NewGuid():N}/v1.0");
        /// <summary>
        /// Its id is passed as TechnicalUserId. The meeting checks read _tenant.Meetings under this
        /// id, and the chat test expects this user to stay in the chat with the owner role.
        /// </summary>
        private readonly User _technicalUser;

        public MsTeamsTests()
        {
            _technicalUser = _tenant.AddUser(new User { DisplayName = "Teams Service", UserPrincipalName = "teams@acme.test" });
        }

        /// <summary>
        /// Settings are read through a lookup function, and a key missing from the dictionary
        /// yields null. The optional extra pairs add keys or override the base ones, as
        /// WithoutTenantSettingsThereIsNoClient does when it blanks TenantId.
        /// </summary>
        private MSTeamsSettings Settings(Dictionary<string, string> extra = null)
        {
            var values = new Dictionary<string, string>
            {
                ["AdminTool.MSTeams.GraphBaseUrl"] = _tenant.BaseUrl,
                ["AdminTool.MSTeams.TenantId"] = _tenant.TenantId,
                ["AdminTool.MSTeams.ClientId"] = "veldabex-app",
                ["AdminTool.MSTeams.TechnicalUserId"] = _technicalUser.Id
            };
            // Entries are applied after the base values, so an extra key that repeats a base key
            // wins.
            foreach (var pair in extra ?? new Dictionary<string, string>()) values[pair.Key] = pair.Value;
            return new MSTeamsSettings(key => values.TryGetValue(key, out var value) ? value : null);
        }

        private User AddUser(string name)
        {
            // The UPN and Mail are the lower-cased name plus the test domain, so "Ada" and "ada"
            // would clash on the same principal name.
            return _tenant.AddUser(new User { DisplayName = name, UserPrincipalName = name.ToLower() + "@acme.test", Mail = name.ToLower() + "@acme.test" });
        }

        private static AadUserConversationMember Member(User user)
        {
            // Guid.Parse throws unless the tenant hands out user ids in Guid form. The member is
            // built through ChatAttendee, the same path the application uses to turn attendees
            // into Graph conversation members.
            return new MsTeams.Chat.ChatAttendee { AzureAdId = Guid.Parse(user.Id), UserPrincipalName = user.UserPrincipalName }.GetChatParticipantInfo();
        }

        [Fact]
        public async Task ChatMembersAreAddedAndRemovedAndTheOwnerStays()
        {
            var settings = Settings();
            var ada = AddUser("Ada");
            var bob = AddUser("Bob");
            var cyd = AddUser("Cyd");
            // The chat is created empty. The first change therefore only adds members, and the
            // second shows the difference against the current members.
            var chat = await ChatManager.CreateChat(settings, "Safety briefing");

            var first = await ChatManager.ChangeChatParticipants(settings, chat.Id, new[] { Member(ada), Member(bob) });
            Assert.True(first.Success);
            // The order of AddedParticipants is not asserted, so the ids are sorted with ada first
            // before they are compared.
            Assert.Equal(new[] { ada.Id, bob.Id }, first.Value.AddedParticipants.Select(m => m.UserId).OrderBy(i => i == ada.Id ? 0 : 1));
            Assert.Empty(first.Value.RemovedParticipants);

            // The wanted set bob+cyd against the current set ada+bob should add only cyd and
            // remove only ada, and bob counts as neither.
            var second = await ChatManager.ChangeChatParticipants(settings, chat.Id, new[] { Member(bob), Member(cyd) });
            Assert.True(second.Success);
            Assert.Equal(new[] { cyd.Id }, second.Value.AddedParticipants.Select(m => m.UserId));
            Assert.Equal(new[] { ada.Id }, second.Value.RemovedParticipants.Select(m => m.UserId));
            // The technical user is not in the requested list, yet it is still among the current
            // members, so the owner is kept out of the removals. Both sides are sorted because the
            // order is not part of the contract.
            Assert.Equal(new[] { bob.Id, cyd.Id, _technicalUser.Id }.OrderBy(i => i), second.Value.CurrentParticipants.Select(m => m.UserId).OrderBy(i => i));
            // The tenant's own member list is checked as well, so a result that merely reports a
            // change cannot pass.
            Assert.Equal(new[] { bob.Id, cyd.Id, _technicalUser.Id }.OrderBy(i => i), _tenant.ChatMembers(chat.Id).Select(m => m.UserId).OrderBy(i => i));
            Assert.Contains("owner", _tenant.ChatMembers(chat.Id).Single(m => m.UserId == _technicalUser.Id).Roles);
        }

        [Fact]
        public async Task ChangingTheMembersOfAnUnknownChatFailsWithoutChange()
        {
            // The chat id matches no chat in the tenant, so the manager must fail while reading
            // the members, before it adds anyone.
            var result = await ChatManager.ChangeChatParticipants(Settings(), "19:unknown@thread.v2", new[] { Member(AddUser("Ada")) });

            Assert.True(result.Failure);
            Assert.Contains("Failed to retrieve chat members", result.Error);
        }

        [Fact]
        public async Task WithoutTenantSettingsThereIsNoClient()
        {
            // An empty TenantId overrides the real one. Error is then compared exactly, and the
            // empty member array shows that the failure comes before any member work.
            var settings = Settings(new Dictionary<string, string> { ["AdminTool.MSTeams.TenantId"] = "" });

            var result = await ChatManager.ChangeChatParticipants(settings, "19:any@thread.v2", new AadUserConversationMember[0]);

            Assert.True(result.Failure);
            Assert.Equal("Failed to retrieve GraphServiceClient", result.Error);
        }

        private OnlineMeeting MeetingInTenant(params MeetingParticipantInfo[] attendees)
        {
            // The meeting is created straight through the Graph SDK, with no auth provider, under
            // the technical user, so OnlineMeetingManager first meets it through its JoinWebUrl.
            // .Result blocks until AddAsync finishes.
            var client = new GraphServiceClient(_tenant.BaseUrl, null);
            return client.Users[_technicalUser.Id].OnlineMeetings.Request()
                .AddAsync(new OnlineMeeting { Subject = "Forklift licence", Participants = new MeetingParticipants { Attendees = attendees } }).Result;
        }

        private static MeetingParticipantInfo Attendee(User user, OnlineMeetingRole role = OnlineMeetingRole.Attendee)
        {
            // Any role other than Attendee sets IsTrainer. The meeting test passes Presenter here
            // and then expects the stored role Coorganizer.
            return new OnlineMeetingAttendee { AzureAdId = Guid.Parse(user.Id), UserPrincipalName = user.UserPrincipalName, IsTrainer = role != OnlineMeetingRole.Attendee }.GetMeetingParticipantInfo();
        }

        [Fact]
        public void MeetingDefaultsAreTakenFromTheTrainingEventAndTheSettings()
        {
            // No tenant call is made here. With includeAttendees false the meeting is built only
            // from the event and the defaults.
            var start = new DateTime(2027, 3, 1, 9, 0, 0);
            var trainingEvent = new Veldabex.Web.Model.AdminTool.ContentManagement.TrainingEventModel { Title = "Forklift licence", StartDate = start, EndDate = start.AddHours(3) };
            var settings = Settings(new Dictionary<string, string>
            {
                ["AdminTool.MSTeams.OnlineMeetingsDefaults.AllowMeetingChat"] = "disabled",
                ["AdminTool.MSTeams.OnlineMeetingsDefaults.LobbyBypassScope"] = "Everyone",
                ["AdminTool.MSTeams.OnlineMeetingsDefaults.RecordAutomatically"] = "true"
            });

            // The three setting strings are parsed case-insensitively. For example, "disabled"
            // becomes MeetingChatMode.Disabled, and "true" becomes RecordAutomatically.
            var meeting = OnlineMeetingManager.CreateMeetingFromTrainingEvent(trainingEvent, settings.OnlineMeetingDefaults, includeAttendees: false);

            Assert.Equal("Forklift licence", meeting.Subject);
            // start has DateTimeKind.Unspecified, so new DateTimeOffset(start) takes the local
            // offset, and the manager must convert the event times the same way.
            Assert.Equal(new DateTimeOffset(start), meeting.StartDateTime);
            Assert.Equal(new DateTimeOffset(start.AddHours(3)), meeting.EndDateTime);
            // No setting here sets presenters, camera or entry announcements, so these asserts pin
            // the values the manager uses when those keys are absent.
            Assert.Equal(OnlineMeetingPresenters.Organizer, meeting.AllowedPresenters);
            Assert.Equal(MeetingChatMode.Disabled, meeting.AllowMeetingChat);
            Assert.Equal(LobbyBypassScope.Everyone, meeting.LobbyBypassSettings.Scope);
            Assert.True(meeting.RecordAutomatically);
            Assert.True(meeting.AllowAttendeeToEnableCamera);
            Assert.False(meeting.IsEntryExitAnnounced);
        }

        [Fact]
        public async Task MeetingAttendeesAreAddedAndRemovedThenTheMeetingIsDeleted()
        {
            var settings = Settings();
            var ada = AddUser("Ada");
            var bob = AddUser("Bob");
            // The meeting already holds ada, so adding ada again checks that an existing attendee
            // is not doubled.
            var meeting = MeetingInTenant(Attendee(ada));

            var added = await OnlineMeetingManager.AddMeetingParticipants(settings, meeting.JoinWebUrl, new[] { Attendee(ada), Attendee(bob, OnlineMeetingRole.Presenter) });
            Assert.True(added.Success);
            var stored = _tenant.Meetings(_technicalUser.Id).Single().Participants.Attendees.ToList();
            // The stored attendees are compared in order, ada then bob, with one entry each after
            // the add.
            Assert.Equal(new[] { ada.Id, bob.Id }, stored.Select(a => a.Identity.User.Id));
            Assert.Equal(OnlineMeetingRole.Coorganizer, stored.Single(a => a.Identity.User.Id == bob.Id).Role);
            // The returned list has two entries, the same as the stored attendees, and not three.
            Assert.Equal(2, added.Value.Count);

            var removed = await OnlineMeetingManager.RemoveMeetingParticipants(settings, meeting.JoinWebUrl, new[] { Attendee(ada) });
            Assert.True(removed.Success);
            // Both the returned list and the tenant show that only bob remains once ada is
            // removed.
            Assert.Equal(new[] { bob.Id }, removed.Value.Select(a => a.Identity.User.Id));
            Assert.Equal(new[] { bob.Id }, _tenant.Meetings(_technicalUser.Id).Single().Participants.Attendees.Select(a => a.Identity.User.Id));

            Assert.True(await OnlineMeetingManager.DeleteOnlineMeeting(settings, meeting.JoinWebUrl));
            Assert.Empty(_tenant.Meetings(_technicalUser.Id));
            // A second delete of the same URL finds no meeting and returns false instead of
            // throwing.
            Assert.False(await OnlineMeetingManager.DeleteOnlineMeeting(settings, meeting.JoinWebUrl));
        }

        [Fact]
        public async Task ChangingTheAttendeesOfAnUnknownMeetingFails()
        {
            // The join URL matches no meeting of the technical user, so adding attendees fails.
            var result = await OnlineMeetingManager.AddMeetingParticipants(Settings(), "https://teams.microsoft.com/l/meetup-join/none/0", new[] { Attendee(AddUser("Ada")) });

            Assert.True(result.Failure);
        }
    }
}

namespace Veldabex.BizObjects.Tests
{
    using Veldabex.BizObjects.Model.AdminTool;
    using Veldabex.BizObjects.MsTeams;
    using Veldabex.BizObjects.MsTeams.SyncUsers;
    using static Veldabex.BizObjects.Tests.DatabaseTests;
    using User = Microsoft.Graph.User;

    /// <summary>
    /// The Azure AD sync from an in-memory tenant into the database, and a training event's Teams meeting stored with it.
    /// </summary>
    [Collection("Database")]
    public class AzureSyncTests
    {
        /// <summary>
        /// Sync mapping. Members of the Azure group "Trainers" get role id 3, five claims map Azure
        /// user fields onto user fields, and the country "Germany" maps to code DE. The sync test
        /// checks each mapping.
        /// </summary>
        private const string SyncConfig = @"<AzureSync>
  <RoleMapping azureGroup=""Trainers"" veldabexRoleId=""3"" />
  <ClaimMapping veldabexClaim=""Logon"" azureClaim=""UserPrincipalName"" />
  <ClaimMapping veldabexClaim=""FirstName"" azureClaim=""GivenName"" />
  <ClaimMapping veldabexClaim=""LastName"" azureClaim=""Surname"" />
  <ClaimMapping veldabexClaim=""BusinessContact.Town"" azureClaim=""City"" />
  <ClaimMapping veldabexClaim=""BusinessContact.CountryValue"" azureClaim=""Country"" />
  <CountryMapping azureCountry=""Germany"" veldabexCountryCode=""DE"" />
</AzureSync>";

        [Fact]
        public async System.Threading.Tasks.Task TrainingEventMeetingIsCreatedUpdatedAndDeleted()
        {
            // This test builds its own tenant and settings the same way MsTeamsTests does, since
            // the class has no shared tenant.
            var tenant = new InMemoryTenant($"https://graph.test/{Guid.NewGuid():N}/v1.0");
            var technical = tenant.AddUser(new User { DisplayName = "Teams", UserPrincipalName = "teams@acme.test" });
            var ada = tenant.AddUser(new User { DisplayName = "Ada", UserPrincipalName = "ada@acme.test" });
            var tom = tenant.AddUser(new User { DisplayName = "Tom", UserPrincipalName = "tom@acme.test" });
            var values = new Dictionary<string, string>
            {
                ["AdminTool.MSTeams.GraphBaseUrl"] = tenant.BaseUrl,
                ["AdminTool.MSTeams.TenantId"] = tenant.TenantId,
                ["AdminTool.MSTeams.ClientId"] = "veldabex-app",
                ["AdminTool.MSTeams.TechnicalUserId"] = technical.Id
            };
            var settings = new Veldabex.BizObjects.Configuration.MSTeamsSettings(key => values.TryGetValue(key, out var value) ? value : null);

            var mandatorId = Guid.NewGuid();
            var trainingId = Guid.NewGuid();
            var trainerId = Guid.NewGuid();
            // Inserts a user of the test mandator, reads back its generated id by mandator and
            // login, stores a contact of type 1 whose email is login plus the test domain, and
            // links the directory id only when one is given.
            int NewUser(string login, string azureId)
            {
                Sql("INSERT INTO tblUsers (mandator_id, descUserCn, Language_ID) VALUES (@mandatorId, @login, 1031)", new { mandatorId, login });
                int id = Scalar<int>("SELECT user_id FROM tblUsers WHERE mandator_id = @mandatorId AND descUserCn = @login", new { mandatorId, login });
                Sql("INSERT INTO tblUsersContacts (user_id, contactType_id, email) VALUES (@id, 1, @email)", new { id, email = login + "@acme.test" });
                if (azureId != null)
                    Sql("INSERT INTO tblUserExternalReferences (user_id, azureAD_id) VALUES (@id, @azureId)", new { id, azureId });
                return id;
            }
            int adaId = NewUser("ada", ada.Id);
            // bob has no directory id and no tenant user. The test expects him to show up by the
            // email stored for him.
            int bobId = NewUser("bob", null);
            int tomId = NewUser("tom", tom.Id);
            // Linking tom as a trainer of the training is what later makes him a coorganizer.
            Sql("INSERT INTO tblTrainers (id, user_id) VALUES (@trainerId, @tomId)", new { trainerId, tomId });
            Sql("INSERT INTO tblTrainingsTrainers (training_id, trainer_id) VALUES (@trainingId, @trainerId)", new { trainingId, trainerId });
            // Each learner has a status row for the training. ada has hybridParticipation NULL and
            // bob has 1, and only ada is expected among the first attendees.
            Sql("INSERT INTO tblUserTrainingStatus (user_id, training_id, actionclass_id, hybridParticipation) VALUES (@adaId, @trainingId, 20, NULL), (@bobId, @trainingId, 30, 1)", new { adaId, bobId, trainingId });

            // The start is ten days ahead at 9:00 and the end two hours later, so the meeting
            // always lies in the future.
            var start = DateTime.Today.AddDays(10).AddHours(9);
            var trainingEvent = new Veldabex.Web.Model.AdminTool.ContentManagement.TrainingEventModel
            {
                Id = trainingId, Title = "Forklift licence", StartDate = start, EndDate = start.AddHours(2), Trainers = new List<Guid> { trainerId }
            };

            // CreateOnlineMeeting gathers attendees and trainers from the database rows above and
            // returns the new meeting's join URL.
            string joinUrl = await OnlineMeetingManager.CreateOnlineMeeting(settings, trainingEvent);

            var meeting = Assert.Single(tenant.Meetings(technical.Id));
            Assert.Equal(meeting.JoinWebUrl, joinUrl);
            Assert.Equal("Forklift licence", meeting.Subject);
            // With a trainer present, presenters are limited to roles, whereas the defaults test
            // with no attendees gets Organizer.
            Assert.Equal(OnlineMeetingPresenters.RoleIsPresenter, meeting.AllowedPresenters);
            // Each entry is the UPN and the lower-cased role, sorted so that the order of
            // attendees does not matter.
            Assert.Equal(new[] { "ada@acme.test|attendee", "tom@acme.test|coorganizer" },
                meeting.Participants.Attendees.Select(a => a.Upn + "|" + a.Role.ToString().ToLower()).OrderBy(a => a));

            // Bob now takes part online, and the title changed.
            Sql("UPDATE tblUserTrainingStatus SET hybridParticipation = 2 WHERE user_id = @bobId", new { bobId });
            // Together with bob's status change, the new title gives the update two differences to
            // apply.
            trainingEvent.Title = "Forklift licence (refresher)";
            // UpdateOnlineMeeting finds the meeting to change through the event's ExternalLink, so
            // the join URL must be set first.
            trainingEvent.ExternalLink = joinUrl;
            Assert.True((await OnlineMeetingManager.UpdateOnlineMeeting(settings, trainingEvent)).Success);

            meeting = Assert.Single(tenant.Meetings(technical.Id));
            Assert.Equal("Forklift licence (refresher)", meeting.Subject);
            // bob now appears with a UPN equal to the email inserted for him, although the tenant
            // has no user of his.
            Assert.Equal(new[] { "ada@acme.test", "bob@acme.test", "tom@acme.test" }, meeting.Participants.Attendees.Select(a => a.Upn).OrderBy(a => a));

            var unchanged = await OnlineMeetingManager.UpdateOnlineMeeting(settings, trainingEvent);
            // Nothing changed since the last update, so the call still returns a Result<string>,
            // and its value holds "skipped" instead of reporting a change.
            Assert.Contains("skipped", Assert.IsType<Veldabex.Core.Result<string>>(unchanged).Value);

            Assert.True(await OnlineMeetingManager.DeleteOnlineMeeting(settings, joinUrl));
            Assert.Empty(tenant.Meetings(technical.Id));
        }

        [Fact]
        public void TenantUsersAndTheirGroupsAreMappedOntoUserRecords()
        {
            // The tenant has a technical user and three users whose given name, surname, UPN and,
            // for ada, city and country feed the claim mappings.
            var tenant = new InMemoryTenant($"https://graph.test/{Guid.NewGuid():N}/v1.0");
            var technical = tenant.AddUser(new User { DisplayName = "Sync", UserPrincipalName = "sync@acme.test" });
            var ada = tenant.AddUser(new User { GivenName = "Ada", Surname = "Lovelace", UserPrincipalName = "ada@acme.test", City = "Bonn", Country = "Germany", JobTitle = "Engineer" });
            var bob = tenant.AddUser(new User { GivenName = "Bob", Surname = "Baker", UserPrincipalName = "bob@acme.test" });
            var carol = tenant.AddUser(new User { GivenName = "Carol", Surname = "Clark", UserPrincipalName = "carol@acme.test" });
            // A nested group is a member too, ahead of Ada; Ada also holds a directory role.
            var visitors = tenant.AddGroup(new Group { DisplayName = "Visitors" }, bob.Id);
            // ada is a direct member of Trainers. bob is only in Visitors, which is itself a
            // member of Trainers.
            var trainers = tenant.AddGroup(new Group { DisplayName = "Trainers" }, visitors.Id, ada.Id);
            tenant.AddDirectoryRoleMember("Global Reader", ada.Id);

            var mandatorId = Guid.NewGuid();
            var rootOu = Guid.NewGuid();
            // The mandator name is "az" plus the first 12 hex digits of its Guid, which keeps it
            // unique across runs on the shared database.
            Sql("INSERT INTO tblMandators (id, name, root_ou_id) VALUES (@mandatorId, @name, @rootOu)", new { mandatorId, name = "az" + mandatorId.ToString("N").Substring(0, 12), rootOu });
            Sql("INSERT INTO tblMandatorLanguages (mandator_id, language_id, sortOrder) VALUES (@mandatorId, 1031, 0)", new { mandatorId });
            var settings = new Dictionary<string, string>
            {
                ["AzureSync"] = SyncConfig,
                ["DefaultOrganisationUnit"] = "root",
                ["AdminTool.MSTeams.GraphBaseUrl"] = tenant.BaseUrl,
                ["AdminTool.MSTeams.TenantId"] = tenant.TenantId,
                ["AdminTool.MSTeams.ClientId"] = "veldabex-sync",
                ["AdminTool.MSTeams.TechnicalUserId"] = technical.Id
            };
            // The sync reads its configuration from these mandator settings: the XML mapping, the
            // default unit "root", and the Graph values.
            foreach (var setting in settings)
                Sql("INSERT INTO tblMandatorSettings (mandator_id, codekey, value) VALUES (@mandatorId, @key, @value)", new { mandatorId, key = setting.Key, value = setting.Value });
            // The mandator's auto-script user. Its ScriptUser is passed to InitPageData when the
            // synced users are read back.
            Sql("INSERT INTO tblUsers (mandator_id, descUserCn, Language_ID, isAutoScriptUser) VALUES (@mandatorId, 'script', 1031, 1)", new { mandatorId });
            // Carol has an account by her logon already, with the names the tenant has: it is linked to her directory id.
            Sql("INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, Language_ID) VALUES (@mandatorId, 'carol@acme.test', 'Carol', 'Clark', 1031)", new { mandatorId });
            int carolId = Scalar<int>("SELECT user_id FROM tblUsers WHERE mandator_id = @mandatorId AND descUserCn = 'carol@acme.test'", new { mandatorId });
            Sql("INSERT INTO tblUserOrganisationUnits (user_id, organisationUnit_id) VALUES (@carolId, @rootOu)", new { carolId, rootOu });

            // The client id passed here matches the ClientId setting stored above.
            AzureManager.SyncUsers(mandatorId, "veldabex-sync");

            // The sync stores ada's directory id as an external id, through which her new user id
            // is found.
            int? adaId = BOUser.GetUserIdByExternalId(Guid.Parse(ada.Id));
            Assert.True(adaId.HasValue);
            var user = new UserModel { UserID = adaId.Value };
            user.InitPageData(BOMandator.GetMandator(mandatorId).ScriptUser, true);
            Assert.Equal("ada@acme.test", user.Logon);
            Assert.Equal("Ada", user.FirstName);
            Assert.Equal("Lovelace", user.LastName);
            Assert.Equal("Bonn", user.BusinessContact.Town);
            Assert.Equal(BOUser.ContactData.Country.DE, user.BusinessContact.CountryValue);
            // DefaultOrganisationUnit "root" resolved to the mandator's root unit, the only unit
            // ada holds.
            Assert.Equal(new[] { rootOu }, user.OrganisationUnits.Keys);
            Assert.Equal(Veldabex.Core.Enums.TgAssignmentType.AzureSync, user.TgAssignmentType);
            // SecurityID 3 comes from the Trainers role mapping.
            Assert.Equal(3, Convert.ToInt32(BOUser.Select(adaId.Value)["SecurityID"]));
            int? bobId = BOUser.GetUserIdByExternalId(Guid.Parse(bob.Id));
            // bob gets 0 on the first run: his membership through the nested Visitors group did
            // not give him the role.
            Assert.Equal(0, Convert.ToInt32(BOUser.Select(bobId.Value)["SecurityID"]));
            // carol was not created again. Her existing account, found by logon, now carries her
            // directory id.
            Assert.Equal(carolId, BOUser.GetUserIdByExternalId(Guid.Parse(carol.Id)));

            // The next run reads only what changed: Ada left her only mapped group, then a group and Bob joined it.
            tenant.RemoveGroupMember(trainers.Id, ada.Id);
            // The new Auditors group is made a member of Trainers, so the second run also reads a
            // group member that is not a user.
            tenant.AddGroupMember(trainers.Id, tenant.AddGroup(new Group { DisplayName = "Auditors" }).Id);
            tenant.AddGroupMember(trainers.Id, bob.Id);
            // On this second run ada has no mapped group left, and bob is now a direct member of
            // Trainers.
            AzureManager.SyncUsers(mandatorId, "veldabex-sync");

            user = new UserModel { UserID = adaId.Value };
            user.InitPageData(BOMandator.GetMandator(mandatorId).ScriptUser, true);
            // Losing her only mapped group puts ada in status resign with a start date set. bob
            // gains role 3.
            Assert.Equal(AppUser.UserStatus.resign, user.UserStatus);
            Assert.NotNull(user.UserStatusStart);
            Assert.Equal(3, Convert.ToInt32(BOUser.Select(bobId.Value)["SecurityID"]));

            // A stored users' token that the tenant no longer takes makes the run read all users again.
            BOConfiguration.Instance.SetConfiguration("AzureUsersDeltaToken", "999999", mandatorId);
            // Only bob's city changes. After the full read it shows up as his business town.
            tenant.UpdateUser(bob.Id, u => u.City = "Cologne");
            AzureManager.SyncUsers(mandatorId, "veldabex-sync");
            user = new UserModel { UserID = bobId.Value };
            user.InitPageData(BOMandator.GetMandator(mandatorId).ScriptUser, true);
            Assert.Equal("Cologne", user.BusinessContact.Town);
        }

        [Fact]
        public void TeamsMeetingCreatedForATrainingEventIsStoredAsItsLink()
        {
            var tenant = new InMemoryTenant($"https://graph.test/{Guid.NewGuid():N}/v1.0");
            var technical = tenant.AddUser(new User { DisplayName = "Teams Service", UserPrincipalName = "teams@acme.test" });
            // NewMandator takes key/value pairs that become the mandator's MS Teams settings, the
            // same four keys the other tests build by hand.
            var mandator = DatabaseTests.NewMandator("AdminTool.MSTeams.GraphBaseUrl", tenant.BaseUrl, "AdminTool.MSTeams.TenantId", tenant.TenantId,
                "AdminTool.MSTeams.ClientId", "veldabex-app", "AdminTool.MSTeams.TechnicalUserId", technical.Id);
            var admin = AppUser.Get(DatabaseTests.NewUser(mandator, "admin"), false);
            // INSERT IGNORE leaves any template row already stored under this codekey in place.
            Sql("INSERT IGNORE INTO tblMailTemplates (id, mandator_id, codekey, category_id) VALUES (UUID(), @m, 'AdminTool.Inhalt.Trainings.TrainingTitle.CREATE', 1)", new { m = mandator.Id });
            var title = new Veldabex.Web.Model.AdminTool.ContentManagement.TrainingTitleModel { Title = "Forklift", TitleForLearners = "Forklift", CurrentWorkflow = BOTraining.WorkflowType.Pull };
            title.Save(admin);
            var start = DateTime.Today.AddDays(30).AddHours(9);
            var training = new Veldabex.Web.Model.AdminTool.ContentManagement.TrainingEventModel { TrainingTitleID = title.Id.Value, Title = "Forklift licence",
                TitleForLearners = "Forklift", IsMsTeams = true, StartDate = start, EndDate = start.AddHours(3) };
            // These settings are read from the mandator the admin belongs to, not built from a
            // dictionary.
            var settings = admin.VeldabexSettings.Features.MSTeams;
            // The training is saved once without a link, then saved again after the meeting's join
            // URL is stored in ExternalLink.
            training.Save(admin);

            training.ExternalLink = OnlineMeetingManager.CreateOnlineMeeting(settings, training).Result;
            training.Save(admin);

            // A new model that only has the Id loads the saved event from the database, so the
            // link must survive the round trip.
            var read = new Veldabex.Web.Model.AdminTool.ContentManagement.TrainingEventModel { Id = training.Id };
            read.InitPageData(admin);
            Assert.False(string.IsNullOrEmpty(read.ExternalLink));
            Assert.Equal(training.ExternalLink, read.ExternalLink);
            // The stored link is resolved back to the tenant's meeting, whose subject is the event
            // title.
            var meeting = OnlineMeetingManager.GetMeetingForJoinWebUrlSync(settings, read.ExternalLink);
            Assert.True(meeting.Success);
            Assert.Equal("Forklift licence", meeting.Value.Subject);
        }
    }
}
