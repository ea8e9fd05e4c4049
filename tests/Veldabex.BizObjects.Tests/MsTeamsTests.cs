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
        private readonly InMemoryTenant _tenant = new InMemoryTenant($"https://graph.test/{Guid.NewGuid():N}/v1.0");
        private readonly User _technicalUser;

        public MsTeamsTests()
        {
            _technicalUser = _tenant.AddUser(new User { DisplayName = "Teams Service", UserPrincipalName = "teams@acme.test" });
        }

        private MSTeamsSettings Settings(Dictionary<string, string> extra = null)
        {
            var values = new Dictionary<string, string>
            {
                ["AdminTool.MSTeams.GraphBaseUrl"] = _tenant.BaseUrl,
                ["AdminTool.MSTeams.TenantId"] = _tenant.TenantId,
                ["AdminTool.MSTeams.ClientId"] = "veldabex-app",
                ["AdminTool.MSTeams.TechnicalUserId"] = _technicalUser.Id
            };
            foreach (var pair in extra ?? new Dictionary<string, string>()) values[pair.Key] = pair.Value;
            return new MSTeamsSettings(key => values.TryGetValue(key, out var value) ? value : null);
        }

        private User AddUser(string name)
        {
            return _tenant.AddUser(new User { DisplayName = name, UserPrincipalName = name.ToLower() + "@acme.test", Mail = name.ToLower() + "@acme.test" });
        }

        private static AadUserConversationMember Member(User user)
        {
            return new MsTeams.Chat.ChatAttendee { AzureAdId = Guid.Parse(user.Id), UserPrincipalName = user.UserPrincipalName }.GetChatParticipantInfo();
        }

        [Fact]
        public async Task ChatMembersAreAddedAndRemovedAndTheOwnerStays()
        {
            var settings = Settings();
            var ada = AddUser("Ada");
            var bob = AddUser("Bob");
            var cyd = AddUser("Cyd");
            var chat = await ChatManager.CreateChat(settings, "Safety briefing");

            var first = await ChatManager.ChangeChatParticipants(settings, chat.Id, new[] { Member(ada), Member(bob) });
            Assert.True(first.Success);
            Assert.Equal(new[] { ada.Id, bob.Id }, first.Value.AddedParticipants.Select(m => m.UserId).OrderBy(i => i == ada.Id ? 0 : 1));
            Assert.Empty(first.Value.RemovedParticipants);

            var second = await ChatManager.ChangeChatParticipants(settings, chat.Id, new[] { Member(bob), Member(cyd) });
            Assert.True(second.Success);
            Assert.Equal(new[] { cyd.Id }, second.Value.AddedParticipants.Select(m => m.UserId));
            Assert.Equal(new[] { ada.Id }, second.Value.RemovedParticipants.Select(m => m.UserId));
            Assert.Equal(new[] { bob.Id, cyd.Id, _technicalUser.Id }.OrderBy(i => i), second.Value.CurrentParticipants.Select(m => m.UserId).OrderBy(i => i));
            Assert.Equal(new[] { bob.Id, cyd.Id, _technicalUser.Id }.OrderBy(i => i), _tenant.ChatMembers(chat.Id).Select(m => m.UserId).OrderBy(i => i));
            Assert.Contains("owner", _tenant.ChatMembers(chat.Id).Single(m => m.UserId == _technicalUser.Id).Roles);
        }

        [Fact]
        public async Task ChangingTheMembersOfAnUnknownChatFailsWithoutChange()
        {
            var result = await ChatManager.ChangeChatParticipants(Settings(), "19:unknown@thread.v2", new[] { Member(AddUser("Ada")) });

            Assert.True(result.Failure);
            Assert.Contains("Failed to retrieve chat members", result.Error);
        }

        [Fact]
        public async Task WithoutTenantSettingsThereIsNoClient()
        {
            var settings = Settings(new Dictionary<string, string> { ["AdminTool.MSTeams.TenantId"] = "" });

            var result = await ChatManager.ChangeChatParticipants(settings, "19:any@thread.v2", new AadUserConversationMember[0]);

            Assert.True(result.Failure);
            Assert.Equal("Failed to retrieve GraphServiceClient", result.Error);
        }
    }
}
