/*
 * Synchronises one mandator's directory users and group memberships from Microsoft Graph into
 * Veldabex accounts and roles. SyncUsers turns the mandator's XML AzureSync configuration into
 * role, country and claim mappings and reads changed users through the users delta query, saving
 * each one with SaveAzureUser. It then reads groups through the groups delta query and raises,
 * keeps or lowers the roles of members of mapped groups. Delta tokens for users and groups are
 * stored per mandator in configuration and passed back on the next run. Graph calls are async but
 * are waited on with Task.Run(...).Result, and a rejected stored token makes the helpers read
 * everything again without a token.
 */
using log4net;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Collections.Specialized;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Data;
using WELRODOR.Utils;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Configuration;

namespace Veldabex.BizObjects.MsTeams.SyncUsers
{
    using User = Microsoft.Graph.User;

    /// <summary>
    /// Holds only static members; the logger is the only shared field, so runs for different
    /// mandators share no sync state.
    /// </summary>
    public class AzureManager
    {
        /// <summary>
        /// Key in the last delta page's AdditionalData that holds the delta link; SaveDeltaToken
        /// takes the token out of that link's query string.
        /// </summary>
        public const string DeltaLinkKey = "@odata.deltaLink";
        /// <summary>
        /// Query parameter name, used both to read the token out of a delta link and to send a
        /// stored token back in LoadDeltaToken.
        /// </summary>
        public const string DeltaTokenKey = "$deltatoken";
        public const string DeltaTokenLatest = "latest";

        public const string DeltaGroupMembers = "members@delta";

        /// <summary>
        /// Marker on removed delta entries; group members are checked for a first value of
        /// "deleted", users for a "reason" property.
        /// </summary>
        public const string UserRemovedKey = "@removed";

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Element names read directly under the root of the mandator's AzureSync XML
        /// configuration.
        /// </summary>
        public const string RoleMappingTag = "RoleMapping";
        public const string ClaimMappingTag = "ClaimMapping";
        public const string CountryMappingTag = "CountryMapping";

        /// <summary>
        /// Attribute names on those elements: role mappings pair azureGroup with a numeric
        /// veldabexRoleId, country mappings pair azureCountry with veldabexCountryCode, and claim
        /// mappings pair veldabexClaim with azureClaim.
        /// </summary>
        public const string VeldabexRoleAttribute = "veldabexRole";
        public const string VeldabexRoleIdAttribute = "veldabexRoleId";
        public const string AzureGroupAttribute = "azureGroup";

        public const string VeldabexClaimAttribute = "veldabexClaim";
        public const string AzureClaimAttribute = "azureClaim";
        public const string AzureCountryAttribute = "azureCountry";
        public const string VeldabexCountryCodeAttribute = "veldabexCountryCode";

        /// <summary>
        /// Runs one full sync pass for a mandator: mappings, then users, then groups, then the
        /// saved groups token. Duplicate keys in any mapping, missing attributes or a non-numeric
        /// role id throw before any Graph call and end the pass in the catch below.
        /// </summary>
        public static void SyncUsers(Guid mandator_id, string clientId)
        {
            try
            {
                var mandator = BOMandator.GetMandator(mandator_id);
                log.DebugFormat("Using configuration of mandator {0}, BaseVeldabexUrl={1}", mandator.Name, mandator.BaseVeldabexUrl);
                var azureSyncConfig = mandator.AzureSync;

                Dictionary<string, int> roleMapping = new Dictionary<string, int>();
                Dictionary<string, string> countryMapping = new Dictionary<string, string>();

                foreach (var mapping in azureSyncConfig.Root.Elements(RoleMappingTag))
                {
                    // Keyed by group display name, so a group is matched by its name and not its
                    // id; two elements naming the same group make Add throw.
                    roleMapping.Add(mapping.Attribute(AzureGroupAttribute).Value, int.Parse(mapping.Attribute(VeldabexRoleIdAttribute).Value));
                }
                foreach (var mapping in azureSyncConfig.Root.Elements(CountryMappingTag))
                {
                    // Translates a directory country value into a Veldabex country code that
                    // SaveAzureUser later parses into the Country enum.
                    countryMapping.Add(mapping.Attribute(AzureCountryAttribute).Value, mapping.Attribute(VeldabexCountryCodeAttribute).Value);
                }

                // Becomes the $select list for users and group members; it starts with id so the
                // directory id is always returned.
                string azureUserPropertyList = "id";
                Dictionary<string, string> claimsMapping = new Dictionary<string, string>();
                foreach (var mapping in azureSyncConfig.Root.Elements(ClaimMappingTag))
                {
                    claimsMapping.Add(mapping.Attribute(VeldabexClaimAttribute).Value, mapping.Attribute(AzureClaimAttribute).Value);
                    var val = mapping.Attribute(AzureClaimAttribute).Value;
                    // Graph $select expects camelCase names while the SDK's User properties are
                    // PascalCase, so the first letter is lowered: an azureClaim of
                    // "UserPrincipalName" appends ",userPrincipalName". The unchanged value is
                    // what GetAzureObjectPropertyValue later looks up by reflection, so claims
                    // must be written in SDK casing.
                    azureUserPropertyList += ("," + val.ToLower()[0].ToString() + val.Substring(1));
                }

                var thumbprint = BOConfiguration.Instance.GetConfiguration("AzureSigningCertificate");
                log.DebugFormat("Thumbprint config loaded {0}", thumbprint);

                var tenantId = BOConfiguration.Instance.GetConfiguration("AzureTenantId", mandator_id);
                log.DebugFormat("TenantId config loaded {0}", tenantId);

                var settings = new MSTeamsSettings(mandator.GetSetting);
                // The Graph client is built from the mandator's MS Teams feature settings.
                var graphClient = GetAppClient(mandator.VeldabexSettings.Features.MSTeams);

                // Because this is a delta read, after the first run only users changed since the
                // stored token arrive, and removed users come back with only an id and an @removed
                // entry.
                List<User> users = GetUsers(graphClient, mandator.Id, azureUserPropertyList);
                Console.WriteLine($"Get users count: {users.Count}");
                log.DebugFormat("Get users count: {0}", users.Count);

                foreach (var user in users)
                {
                    // SaveAzureUser catches its own errors, so one failing user does not stop the
                    // others.
                    SaveAzureUser(mandator, user, claimsMapping, countryMapping);
                }

                // add or remove group members to role
                bool statefulDeltaImport = (LoadDeltaToken("AzureGroupsDeltaToken", mandator_id) != null);
                // The flag is set from whether a token is stored before GetGroups runs; if a
                // stored token is rejected and GetGroups falls back to a full read, the flag still
                // stays true.
                var (groups, groupsDeltaLink) = GetGroups(graphClient, mandator_id);
                Console.WriteLine($"Get groups count: {groups.Count}");
                log.DebugFormat("Get groups count: {0}", groups.Count);
                // Only groups whose display name appears in the role mapping take part, and they
                // are processed in ascending role id order. Because AssignUserToVeldabexRole only
                // ever raises a role, a user in several mapped groups ends with the highest mapped
                // role whatever order the members arrive in.
                groups = groups.Where(g => !string.IsNullOrEmpty(g.DisplayName) && roleMapping.ContainsKey(g.DisplayName)).OrderBy(g => roleMapping[g.DisplayName]).ToList();
                foreach (var g in groups)
                {
                    int roleId = roleMapping[g.DisplayName];
                    // In stateful mode a group returned without member changes falls through to
                    // the full membership listing further down.
                    if (statefulDeltaImport && g.AdditionalData.ContainsKey(DeltaGroupMembers))
                    {
                        foreach (var m in g.AdditionalData[DeltaGroupMembers] as JArray)
                        {
                            JObject member = (JObject)m;
                            Guid? azureUserId = member.GetValue("id").GetGuidNullable();
                            // The account is looked up before the id check, so a member without a
                            // usable id is still looked up with a null id.
                            int? veldabexUserId = BOUser.GetUserIdByExternalId(azureUserId);
                            if (azureUserId.HasValue)
                            {
                                var removed = member.GetValue(UserRemovedKey);
                                // Only an @removed whose first value is "deleted" counts as
                                // leaving the group; any other @removed value is handled like an
                                // added member in the else branch.
                                if (removed != null && removed.Values().First()?.ToString() == "deleted")
                                {
                                    if (veldabexUserId.HasValue)
                                    {
                                        var dr = BOUser.Select(veldabexUserId.Value);
                                        if (dr != null)
                                        {
                                            // Asks Graph which groups and directory roles the user
                                            // is still in, to decide whether another mapped group
                                            // still grants a role.
                                            var userGroups = GetUserGroups(graphClient, azureUserId.Value);
                                            int maxUserRoleId = 0;
                                            if (userGroups != null && userGroups.Count > 0)
                                            {
                                                // The user's remaining group memberships are mapped
                                                // to role ids, with 0 for unmapped groups, and the
                                                // largest is taken. For example, memberships in
                                                // groups mapped to 2 and 5 plus one unmapped group
                                                // give 5. Memberships that are no group (directory
                                                // roles) count 0. A result of 0 means no mapped
                                                // group is left.
                                                maxUserRoleId = userGroups.Max(userGroup => userGroup is Group group && roleMapping.ContainsKey(group.DisplayName) ? roleMapping[group.DisplayName] : 0);
                                            }
                                            // BOUser.AssignRole sets the role directly, so unlike
                                            // AssignUserToVeldabexRole it can lower a user to the
                                            // highest role still mapped.
                                            if (maxUserRoleId > 0)
                                            {
                                                // keep user and assign highest available role
                                                BOUser.AssignRole(veldabexUserId.Value, maxUserRoleId);
                                                log.DebugFormat("User '{0}' removed from role '{1}', keep in role {2}", veldabexUserId, dr["SecurityID"], maxUserRoleId);
                                            }
                                            else if (userGroups != null)
                                            {
                                                // set user to status 'Resign'
                                                SetUserStatus(veldabexUserId.Value, AppUser.UserStatus.resign, mandator.ScriptUser);
                                                log.DebugFormat("User '{0}' removed from role '{1}', set to status 'resign'", veldabexUserId, dr["SecurityID"]);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // An added member is read again with the full property list
                                    // and saved, which may create the Veldabex account; if GetUser
                                    // returns null, SaveAzureUser logs the failure and the lookup
                                    // below stays empty.
                                    var user = GetUser(graphClient, azureUserId.Value, azureUserPropertyList);
                                    SaveAzureUser(mandator, user, claimsMapping, countryMapping);
                                    if (!veldabexUserId.HasValue)
                                    {
                                        // user has been created -> try again to get user id
                                        veldabexUserId = BOUser.GetUserIdByExternalId(azureUserId);
                                    }

                                    if (veldabexUserId.HasValue)
                                    {
                                        // Only raises the role, so membership in a lower mapped
                                        // group never demotes a user.
                                        AssignUserToVeldabexRole(veldabexUserId.Value, roleId);
                                        log.DebugFormat("Add user ({0}) to role ({1}).", veldabexUserId, roleId, removed?.ToString());
                                    }
                                    else
                                    {
                                        log.ErrorFormat("Error during importing of user with azureId '{0}'.", azureUserId);
                                    }
                                }
                            }
                            else
                            {
                                log.Error("No azureUserId provided in deltaGroupMembers.");
                            }
                        }
                        // Skips the full membership listing, which would repeat the same group
                        // without the delta information.
                        continue;
                    }

                    // Full path, used without a stored token or when a group brings no member
                    // changes: every current member is listed and only User objects are kept, so
                    // nested groups and devices are ignored. Members who left are not seen here,
                    // so this path only raises roles.
                    var groupMembers = GetGroupMembers(graphClient, g, azureUserPropertyList);
                    foreach (var member in groupMembers.OfType<User>())
                    {
                        var user = (User)member;
                        SaveAzureUser(mandator, user, claimsMapping, countryMapping);

                        // The lookup runs after saving, so a user created by SaveAzureUser just
                        // above is found here.
                        int? userId = BOUser.GetUserIdByExternalId(user.Id.GetGuidNullable());
                        if (userId.HasValue)
                        {
                            AssignUserToVeldabexRole(userId.Value, roleId);
                        }
                        else
                        {
                            log.ErrorFormat("User '{0}' with id '{1}' not imported to veldabex.", user.DisplayName, user.Id);
                        }
                    }
                }
                // Reached only when every group was processed; an exception above skips it, so the
                // same group changes are read again next run.
                SaveDeltaToken("AzureGroupsDeltaToken", groupsDeltaLink, mandator_id);
            }
            catch (Exception e)
            {
                // Any error ends the sync for this mandator without being rethrown. The users'
                // delta token already saved in this run stays stored; the groups' is saved only
                // once all groups are processed.
                log.Error(string.Format("Error in SyncUsers for mandatorId = {0}", mandator_id), e);
            }
        }

        /// <summary>
        /// Reads a public property by its exact .NET name through reflection; an unknown name makes
        /// GetProperty return null and the GetValue call throw. A null value gives null, a
        /// List&lt;string&gt; gives its first element or null when empty (["123","456"] gives
        /// "123"), and anything else gives its ToString().
        /// </summary>
        private static string GetAzureObjectPropertyValue(object azureObject, string azureProperty)
        {
            var res = azureObject.GetType().GetProperty(azureProperty).GetValue(azureObject);
            if (res != null)
            {
                if (res is List<string>)
                {
                    if ((res as List<string>).Count > 0)
                    {
                        return (res as List<string>)[0];
                    }
                }
                else
                {
                    return res.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Compares the account's current SecurityID with the mapped role id and only assigns when
        /// the mapped id is larger: current 3 and group 5 assigns 5, current 5 and group 3 changes
        /// nothing. A missing account is only logged, and a non-numeric SecurityID throws.
        /// </summary>
        private static void AssignUserToVeldabexRole(int userId, int azureRoleId)
        {
            var dr = BOUser.Select(userId);
            if (dr != null)
            {
                int veldabexRoleId = int.Parse(dr["SecurityID"].ToString());
                if (azureRoleId > veldabexRoleId)
                {
                    BOUser.AssignRole(userId, azureRoleId);
                    log.DebugFormat("Role '{0}' assigned to user '{1}'", azureRoleId, userId);
                }
            }
            else
            {
                log.WarnFormat("Missing user logon '{0}'.", userId);
            }
        }

        /// <summary>
        /// Creates, updates or resigns the Veldabex account for one directory user. claimsMapping
        /// must contain a "Logon" key; without it the lookup throws and the outer catch skips the
        /// user. An empty logon value is read as a removed user, since removed delta entries carry
        /// only an id.
        /// </summary>
        private static void SaveAzureUser(Mandator mandator, User azureUser, Dictionary<string, string> claimsMapping, Dictionary<string, string> countryMapping)
        {
            try
            {
                // check if user has login (skip if not)
                string azureLogon = GetAzureObjectPropertyValue(azureUser, claimsMapping["Logon"]);

                // check, if user already exists, if not create a new one
                int? veldabexUserId = BOUser.GetUserIdByExternalId(azureUser.Id.GetGuidNullable());

                if (string.IsNullOrEmpty(azureLogon))
                {
                    // user has been deleted
                    if (azureUser.AdditionalData != null && azureUser.AdditionalData.ContainsKey(UserRemovedKey))
                    {
                        var val = azureUser.AdditionalData[UserRemovedKey] as JObject;
                        if (veldabexUserId.HasValue)
                        {
                            var reason = val.GetValue("reason");
                            // Only removal reasons "changed" and "deleted" resign the account; any
                            // other reason leaves it untouched.
                            if (reason != null && (reason.ToString() == "changed" || reason.ToString() == "deleted"))
                            {
                                SetUserStatus(veldabexUserId.Value, AppUser.UserStatus.resign, mandator.ScriptUser);
                            };
                        }
                        else
                        {
                            log.WarnFormat("Deleted Azure user ({0}) with no action at veldabex. (not exists in veldabex)", azureUser.Id);
                        }
                    }
                    else
                    {
                        log.WarnFormat("Deleted Azure user ({0}) with no action at veldabex.", azureUser.Id);
                    }
                }
                else
                {
                    UserModel u = new UserModel();
                    // When no account is linked to the directory id, the logon is matched against
                    // existing usernames of the mandator, so an existing account gets linked
                    // instead of a duplicate being created.
                    if (!veldabexUserId.HasValue && !string.IsNullOrEmpty(azureLogon))
                    {
                        veldabexUserId = BOUser.GetUserIdFromUsername(azureLogon, mandator.Id, false);
                    }

                    // If still no account is found, u stays a new model and the Save below creates
                    // it.
                    if (veldabexUserId.HasValue)
                    {
                        u.UserID = veldabexUserId.Value;
                        u.InitPageData(mandator.ScriptUser, true);
                    }

                    // Type objects used to set mapped claims by property name on the user and on
                    // its business contact.
                    var t = u.GetType();
                    var btype = u.BusinessContact.GetType();

                    // The snapshot is taken after the account is loaded and before AzureId is set,
                    // so the comparison below sees a new link to the directory id, changes from
                    // mapped claims and the default organisation unit. Nothing is saved when
                    // nothing changed.
                    var original = DeepCopy.Clone(u);

                    // new Guid throws for an id that is not a GUID, which ends this user in the
                    // outer catch.
                    u.AzureId = new Guid(azureUser.Id);

                    // Each mapped claim is copied in turn; a failure inside the try below skips
                    // only that one property.
                    foreach (var veldabexProperty in claimsMapping.Keys)
                    {
                        var azureProperty = claimsMapping[veldabexProperty];

                        var val = GetAzureObjectPropertyValue(azureUser, azureProperty);

                        // Empty or missing directory values are skipped, so they never clear a
                        // value already stored in Veldabex.
                        if (!string.IsNullOrEmpty(val))
                        {
                            try
                            {
                                if (veldabexProperty.StartsWith("BusinessContact."))
                                {
                                    // Splitting into at most two parts turns
                                    // "BusinessContact.CountryValue" into "BusinessContact" and
                                    // "CountryValue"; the second part names the contact property.
                                    var split = veldabexProperty.Split(new char[] { '.' }, 2);
                                    var val2 = btype.GetProperty(split[1]);
                                    if (split[1] == "CountryValue")
                                    {
                                        // The directory value goes through countryMapping and the
                                        // mapped code is parsed as a name or number of
                                        // BOUser.ContactData.Country; a country missing from the
                                        // mapping throws KeyNotFoundException and only this
                                        // property is skipped.
                                        val2.SetValue(u.BusinessContact, Enum.Parse(typeof(BOUser.ContactData.Country), countryMapping[val]));
                                    }
                                    else
                                    {
                                        // Values are set as strings, so a mapped target property
                                        // of another type makes SetValue throw and is skipped by
                                        // the catch below.
                                        val2.SetValue(u.BusinessContact, val);
                                    }
                                }
                                else
                                {
                                    var val2 = t.GetProperty(veldabexProperty);
                                    val2.SetValue(u, val);
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error(string.Format("Error in ImportAzureUser mapping azure user property {3}='{2}' from azure for mandatorId = {0} and user {1}", mandator.Id, azureUser.UserPrincipalName, val, veldabexProperty), e);
                            }
                        }
                    }
                    // An account without organisation units gets the mandator's default unit with
                    // position 0, so it is never saved without a unit.
                    if (u.OrganisationUnits.Count == 0)
                    {
                        u.OrganisationUnits = new Dictionary<Guid, Core.Enums.OrganisationUnitPosition>() { { mandator.DefaultOrganisationUnit, 0 } };
                    }
                    if (!BOUser.UserViewComparer.Equals(original, u))
                    {
                        // Marks the assignment as made by the directory sync before saving.
                        u.TgAssignmentType = Core.Enums.TgAssignmentType.AzureSync;
                        u.Save(mandator.ScriptUser);
                        // veldabexUserId being empty here means this Save just created the
                        // account.
                        if (!veldabexUserId.HasValue)
                        {
                            log.DebugFormat("User {0} successfully imported.", u.Logon);
                            if (!string.IsNullOrEmpty(u.BusinessContact.EMail))
                            {
                                // Only newly created accounts with an email address get a password
                                // reset link; updates send no mail.
                                new BizObjects.User.PasswordManager().SendUserPasswordResetLink(u, mandator, "Services.CreateUser.AzureSync");
                            }
                        }
                        else
                        {
                            log.DebugFormat("User {0} successfully updated.", u.Logon);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Error in ImportAzureUser for mandatorId = {0} and user {1}", mandator.Id, azureUser?.UserPrincipalName), e);
            }
        }

        /// <summary>
        /// Loads the account and sets resign with the current time as start only when it is not
        /// already resigned, so repeated removals neither move the start time forward nor save
        /// again.
        /// </summary>
        private static void SetUserStatus(int userId, AppUser.UserStatus status, AppUser currentUser)
        {
            UserModel u = new UserModel();
            u.UserID = userId;
            u.InitPageData(currentUser, true);

            if (u.UserStatus != AppUser.UserStatus.resign)
            {
                u.UserStatus = AppUser.UserStatus.resign;
                u.UserStatusStart = DateTime.Now;
                u.Save(currentUser);
                log.DebugFormat("User {0} set to status resign.", u.Logon);
            }
        }

        /// <summary>
        /// Returns null when no token is stored for the key and mandator, which the callers treat
        /// as a first run that reads everything.
        /// </summary>
        private static QueryOption LoadDeltaToken(string configurationKey, Guid mandator_id)
        {
            var config = BOConfiguration.Instance.GetConfiguration(configurationKey, mandator_id);
            if (string.IsNullOrEmpty(config))
            {
                return null;
            }
            return new QueryOption(DeltaTokenKey, config);
        }

        /// <summary>
        /// Keeps only the token from the delta link's query, for example a link ending in
        /// "?$deltatoken=abc" stores "abc"; a link without the parameter stores null.
        /// </summary>
        private static void SaveDeltaToken(string configurationKey, Uri deltaUri, Guid mandator_id)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(deltaUri.Query);
            BOConfiguration.Instance.SetConfiguration(configurationKey, query.Get(DeltaTokenKey), mandator_id);
        }

        /// <summary>
        /// Reads one user with the given $select list; any failure is logged and returns null.
        /// </summary>
        private static User GetUser(GraphServiceClient graphClient, Guid id, string azureUserPropertyList)
        {
            User user = null;
            try
            {
                user = Task.Run(async () =>
                {
                    return await graphClient.Users[id.ToString()].Request().Select(azureUserPropertyList).GetAsync();
                }).Result;
            }
            catch (Exception e)
            {
                log.Error("Failed to get user via id=" + id.ToString(), e);
            }
            return user;
        }

        /// <summary>
        /// Reads only the first page of the user's memberships, which can contain groups and
        /// directory roles.
        /// </summary>
        private static List<DirectoryObject> GetUserGroups(GraphServiceClient graphClient, Guid id)
        {
            List<DirectoryObject> res = null;
            try
            {
                res = Task.Run(async () =>
                {
                    var ret = await graphClient.Users[id.ToString()].MemberOf.Request().GetAsync();
                    return ret;
                }).Result.ToList();
            }
            catch (Exception e)
            {
                log.Error("Failed to get user via id=" + id.ToString(), e);
            }
            // Null on failure. The caller then leaves the user's role and status as they are.
            return res;
        }

        /// <summary>
        /// Reads changed users with the stored token, falling back to a full read when that call
        /// throws.
        /// </summary>
        private static List<User> GetUsers(GraphServiceClient graphClient, Guid mandator_id, string azureUserPropertyList)
        {
            try
            {
                return Task.Run(async () =>
                {
                    return await GetUsersAsync(graphClient, mandator_id, LoadDeltaToken("AzureUsersDeltaToken", mandator_id), azureUserPropertyList);
                }).Result;
            }
            catch (Exception e)
            {
                log.Error("Failed to get users via deltatoken stored in db", e);
                // When the stored token fails, the sync reads all users again, as a first run
                // does, so no change made since the failed token is lost. An error here is not
                // caught and reaches the caller's catch.
                return Task.Run(async () =>
                {
                    return await GetUsersAsync(graphClient, mandator_id, null, azureUserPropertyList);
                }).Result;
            }
        }

        /// <summary>
        /// Follows NextPageRequest until the last page, which carries the delta link. The users'
        /// token is saved here, before any of these users are processed.
        /// </summary>
        private static async Task<List<User>> GetUsersAsync(GraphServiceClient graphClient, Guid mandator_id, QueryOption deltaToken, string azureUserPropertyList)
        {
            // With no stored token the option is null and Graph starts a new delta round returning
            // all users.
            var response = await graphClient.Users.Delta().Request(new QueryOption[] { deltaToken }).Select(azureUserPropertyList).GetAsync();
            List<User> usersList = response.CurrentPage.ToList();
            while (response.NextPageRequest != null)
            {
                response = await response.NextPageRequest.GetAsync();
                usersList.AddRange(response.CurrentPage.ToList());
            }
            SaveDeltaToken("AzureUsersDeltaToken", new Uri(response.AdditionalData[DeltaLinkKey].ToString()), mandator_id);
            return usersList;
        }

        /// <summary>
        /// Same pattern as GetUsers: stored token first, full read after a failure, and an error in
        /// the full read reaches SyncUsers' catch.
        /// </summary>
        private static (List<Group>, Uri) GetGroups(GraphServiceClient graphClient, Guid mandator_id)
        {
            try
            {
                return Task.Run(async () =>
                {
                    return await GetGroupsAsync(graphClient, mandator_id, LoadDeltaToken("AzureGroupsDeltaToken", mandator_id));
                }).Result;
            }
            catch (Exception e)
            {
                log.Error("Failed to get groups via deltatoken stored in db", e);
                // As for users, all groups and their members are read again.
                return Task.Run(async () =>
                {
                    return await GetGroupsAsync(graphClient, mandator_id, null);
                }).Result;
            }
        }

        /// <summary>
        /// Groups are requested without a $select list, so they come back with Graph's default
        /// properties, display name and member changes included.
        /// </summary>
        private static async Task<(List<Group>, Uri)> GetGroupsAsync(GraphServiceClient graphClient, Guid mandator_id, QueryOption deltaToken)
        {
            var response = await graphClient.Groups.Delta().Request(new QueryOption[] { deltaToken }).GetAsync();
            List<Group> groupsList = response.CurrentPage.ToList();
            while (response.NextPageRequest != null)
            {
                response = await response.NextPageRequest.GetAsync();
                groupsList.AddRange(response.CurrentPage.ToList());
            }
            // The groups' delta link goes back to the caller, which saves its token once the
            // groups are processed, so changes of an aborted run are read again.
            return (groupsList, new Uri(response.AdditionalData[DeltaLinkKey].ToString()));
        }

        /// <summary>
        /// Blocks until every page of the group's members has been read.
        /// </summary>
        private static List<DirectoryObject> GetGroupMembers(GraphServiceClient graphClient, Group group, string azureUserPropertyList)
        {
            return Task.Run(async () =>
            {
                return await GetGroupMembersAsync(graphClient, group, azureUserPropertyList);
            }).Result;
        }

        /// <summary>
        /// The first page is waited on synchronously inside the async method and later pages are
        /// awaited; each page's items are added in order.
        /// </summary>
        private static async Task<List<DirectoryObject>> GetGroupMembersAsync(GraphServiceClient graphClient, Group group, string azureUserPropertyList)
        {
            var response = Task.Run(async () =>
            {
                return await graphClient.Groups[group.Id].Members.Request().Select(azureUserPropertyList).GetAsync();
            }).Result;
            List<DirectoryObject> usersList = response.CurrentPage.ToList();
            while (response.NextPageRequest != null)
            {
                response = await response.NextPageRequest.GetAsync();
                usersList.AddRange(response.CurrentPage.ToList());
            }
            return usersList;
        }

        /// <summary>
        /// Lists the owners of an application object from Graph, only the first page.
        /// </summary>
        private static List<DirectoryObject> GetAppUsers(GraphServiceClient graphClient, string appId)
        {
            appId = "00000000-0000-0000-0000-000000000000";
            return Task.Run(async () =>
            {
                return await graphClient.Applications[appId].Owners.Request().GetAsync();
            }).Result.ToList();
        }

        /// <summary>
        /// Wraps the Graph client factory built from the MS Teams settings in a caching factory and
        /// returns its client.
        /// </summary>
        private static GraphServiceClient GetAppClient(MSTeamsSettings settings)
        {
            CachedGraphServiceClientFactory authProvider = new CachedGraphServiceClientFactory(new GraphServiceClientFactory(settings));
            return authProvider.GetGraphServiceClient();
        }

        /// <summary>
        /// Looks for the thumbprint in the local machine's personal store first, then in the
        /// current user's, accepting certificates that are not valid. When neither has it, the
        /// thrown error is logged and null is returned; finally closes whichever store was opened
        /// last.
        /// </summary>
        private static X509Certificate2 GetCertificate(string thumbprint)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certificates.Count == 0)
                {
                    store.Close();
                    store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                }

                if (certificates.Count == 0)
                {
                    throw new Exception($"Cert with thumbprint: '{thumbprint}' not found in local machine nor current user certificate store.");
                }

                return certificates[0];
            }
            catch (Exception e)
            {
                log.Error("Error in GetCertificate by thumbprint", e);
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
