using System;
using System.Globalization;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using log4net;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.Core.Configuration;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A tenant of the platform with its languages, settings and resource strings. A setting or
    /// resource string that the mandator does not define is taken from the default mandator.
    /// </summary>
    public class Mandator
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Mandator));

        public const string DefaultMandatorName = "default";

        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, Dictionary<string, string>> _resources = new Dictionary<int, Dictionary<string, string>>();
        private readonly Mandator _defaultMandator;
        private readonly IWbtWebPlayerConfig _wbtPlayerConfig;
        private readonly Guid _rootOrganisationUnit;
        private readonly Guid _notAssignedOrganisationUnit;
        private Dictionary<string, AdminControl> _adminControls = new Dictionary<string, AdminControl>();
        private RoleFunctionGrid _roleFunctionGrid;

        /// <summary>
        /// Builds a mandator from the tables of sp_GetMandator: the mandator (id, name,
        /// root_ou_id, notassigned_ou_id), its languages (language_id, in order, the first being
        /// the default), its settings (codekey, value) and its resource strings (language_id,
        /// codekey, text).
        /// </summary>
        public Mandator(DataRow mandatorRow, DataTable languages, DataTable settings, DataTable resources, Mandator defaultMandator, IWbtWebPlayerConfig wbtPlayerConfig)
        {
            Id = CommonHelper.GetGuid(mandatorRow["id"]);
            Name = mandatorRow["name"].ToString();
            _rootOrganisationUnit = CommonHelper.GetGuid(mandatorRow["root_ou_id"]);
            _notAssignedOrganisationUnit = CommonHelper.GetGuid(mandatorRow["notassigned_ou_id"]);
            _defaultMandator = defaultMandator;
            _wbtPlayerConfig = wbtPlayerConfig ?? new WbtWebPlayerEmptyConfigProvider();
            Languages = languages.Rows.Cast<DataRow>().Select(row => (int)row["language_id"]).ToArray();
            foreach (DataRow row in settings.Rows)
            {
                _settings[row["codekey"].ToString()] = row["value"] == DBNull.Value ? null : row["value"].ToString();
            }
            foreach (DataRow row in resources.Rows)
            {
                var languageId = (int)row["language_id"];
                if (!_resources.ContainsKey(languageId))
                {
                    _resources[languageId] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                _resources[languageId][row["codekey"].ToString()] = row["text"].ToString();
            }
        }

        public Guid Id { get; }

        public string Name { get; }

        public bool IsDefault => IsDefaultName(Name);

        internal static bool IsDefaultName(string name)
        {
            return string.Equals(name, DefaultMandatorName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The mandator's language ids; the first one is its default language.</summary>
        public int[] Languages { get; }

        /// <summary>The language of test content that names no language (German).</summary>
        public const int TasContentDefaultLanguageId = 1031;

        public int DefaultLanguageId => Languages.Length > 0 ? Languages[0] : _defaultMandator?.DefaultLanguageId ?? 0;

        /// <summary>
        /// The mandator's value of a setting, else the default mandator's; null where neither has one.
        /// </summary>
        public string GetSetting(string key)
        {
            string value;
            if (_settings.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
            return _defaultMandator?.GetSetting(key);
        }

        public VeldabexSettings VeldabexSettings => new VeldabexSettings(GetSetting);

        /// <summary>
        /// Whether a new module is visible in the education card unless the editor says otherwise.
        /// </summary>
        public bool IsModuleVisibleInEducationCardDefault => CommonHelper.GetBool(GetSetting("IsModuleVisibleInEducationCardDefault"), false);

        /// <summary>
        /// Whether a module's status counts all training titles of its trainings.
        /// </summary>
        public bool CountAllTrainingTitlesForStatus => CommonHelper.GetBool(GetSetting("CountAllTrainingTitlesForStatus"), false);

        /// <summary>
        /// Whether education offers may be optional for their learners.
        /// </summary>
        public bool FeatureOptionalEduOffers => CommonHelper.GetBool(GetSetting("FeatureOptionalEduOffers"), false);

        /// <summary>
        /// Per custom user attribute (in order, "1" or "0"): whether it holds a yes/no value.
        /// </summary>
        public List<string> CustomExtendedUserDataIsBoolean => CommonHelper.GetSettingStringList("CustomExtendedUserDataIsBoolean", GetSetting);

        /// <summary>
        /// Per custom user attribute (in order, "1" or "0"): whether it holds a date.
        /// </summary>
        public List<string> CustomExtendedUserDataIsDate => CommonHelper.GetSettingStringList("CustomExtendedUserDataIsDate", GetSetting);

        /// <summary>
        /// Per custom user attribute (in order, "1" or "0"): whether it holds a number.
        /// </summary>
        public List<string> CustomExtendedUserDataIsNumeric => CommonHelper.GetSettingStringList("CustomExtendedUserDataIsNumeric", GetSetting);

        /// <summary>
        /// Per custom user attribute (in order, "1" or "0"): whether it is shown.
        /// </summary>
        public List<string> CustomExtendedUserDataIsVisible => CommonHelper.GetSettingStringList("CustomExtendedUserDataIsVisible", GetSetting);

        public string ResourceString(string key)
        {
            return ResourceString(key, DefaultLanguageId);
        }

        /// <summary>
        /// The text of a resource key in a language, else in the mandator's default language, else
        /// the default mandator's; the key itself where none has a text.
        /// </summary>
        public string ResourceString(string key, int languageId)
        {
            var text = FindResource(key, languageId) ?? FindResource(key, DefaultLanguageId) ?? _defaultMandator?.FindResource(key, languageId) ?? _defaultMandator?.FindResource(key, _defaultMandator.DefaultLanguageId);
            if (text == null)
            {
                log.DebugFormat("Resource '{0}' not found for mandator '{1}' and language {2}", key, Name, languageId);
                return key;
            }
            return text;
        }

        public string ResourceString(int languageId, string key)
        {
            return ResourceString(key, languageId);
        }

        /// <summary>
        /// A resource text of the mandator's default language with the arguments put in.
        /// </summary>
        public string ResourceStringFormat(string key, params object[] args)
        {
            return string.Format(DefaultLanguageId > 0 ? CultureInfo.GetCultureInfo(DefaultLanguageId) : CultureInfo.InvariantCulture, ResourceString(key), args);
        }

        private string FindResource(string key, int languageId)
        {
            Dictionary<string, string> texts;
            string text;
            return _resources.TryGetValue(languageId, out texts) && texts.TryGetValue(key, out text) ? text : null;
        }

        public string BaseVeldabexUrl => GetSetting("BaseVeldabexUrl");

        /// <summary>The application's base URL as seen from outside the company network; empty: none.</summary>
        public string BaseExternalUrl => GetSetting("BaseExternalUrl");

        /// <summary>The host name the mandator's links are built with.</summary>
        public string Host => GetSetting("Host");

        /// <summary>The protocol ("https") of the mandator's links, over the one the base URL names.</summary>
        public string ProtocolAfterLogin => GetSetting("ProtocolAfterLogin");

        /// <summary>Links are built without a host (root-relative) where no external base URL is set.</summary>
        public bool IgnoreLinkHost => CommonHelper.GetBool(GetSetting("IgnoreLinkHost"), false);

        /// <summary>
        /// The pattern of the tags given to new items ({currentYear}, {itemType}, {itemTitleMax24},
        /// {nnnn}); none where empty.
        /// </summary>
        public string ItemAutoTagPattern => GetSetting("ItemAutoTagPattern");

        /// <summary>
        /// The Azure AD sync's mappings (RoleMapping, ClaimMapping and CountryMapping elements under
        /// the root), from the XML of the setting "AzureSync"; without it, no mappings.
        /// </summary>
        public XDocument AzureSync => XDocument.Parse(string.IsNullOrWhiteSpace(GetSetting("AzureSync")) ? "<AzureSync />" : GetSetting("AzureSync"));

        public string CssStyle => GetSetting("CssStyle");

        /// <summary>The SOAP address of the virtual classroom service; empty: the mandator has none.</summary>
        public string NetucateAPIUrl => GetSetting("NetucateAPIUrl");

        public string NetucateRegistrarName => GetSetting("NetucateRegistrarName");

        public string NetucateRegistrarPassword => GetSetting("NetucateRegistrarPassword");

        /// <summary>The mandator's customer on the virtual classroom service.</summary>
        public string NetucateCustomerId => GetSetting("NetucateCustomerId");

        /// <summary>The virtual classroom's client page that session links open; empty: the service's own.</summary>
        public string VirtualSessionUrlClient => GetSetting("VirtualSessionUrlClient");

        /// <summary>
        /// The learning contents that course packages name, each to the learning content of the
        /// mandator's list it stands for: the setting "LearningContentMapping" holds the pairs
        /// "listKey=packageValue", separated by ";".
        /// </summary>
        public Dictionary<string, string> ReverseLearningContentMapping
        {
            get
            {
                var mapping = new Dictionary<string, string>();
                foreach (var pair in (GetSetting("LearningContentMapping") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                        mapping[parts[1].Trim()] = parts[0].Trim();
                }
                return mapping;
            }
        }

        /// <summary>Where a user goes after signing out; empty: the sign-in page.</summary>
        public string LogoutRedirectLink => GetSetting("LogoutRedirectLink");

        public int DeleteStatusPhysicalAfterDays => CommonHelper.GetInt(GetSetting("DeleteStatusPhysicalAfterDays"), 0);

        public int DeleteAfterYearsDefault => CommonHelper.GetInt(GetSetting("DeleteAfterYearsDefault"), 0);

        /// <summary>Whether imported users see the door page on their first login.</summary>
        public bool ViewDoorpage => CommonHelper.GetBool(GetSetting("ViewDoorpage"), false);

        /// <summary>
        /// Days a password stays valid: 0 never checks expiry, -1 expires only a password that was
        /// never changed.
        /// </summary>
        public int PasswordExpiryDays => CommonHelper.GetInt(GetSetting("PasswordExpiryDays"), 0);

        /// <summary>The mandator uses the test engine only (no WBT content).</summary>
        public bool TasOnly => CommonHelper.GetBool(GetSetting("TasOnly"), false);

        /// <summary>Learning recommendations leave out tests the learner has passed.</summary>
        public bool ExcludePassedTests => CommonHelper.GetBool(GetSetting("ExcludePassedTests"), false);

        /// <summary>How often a poll may be taken at most; null when the mandator sets no limit.</summary>
        public int? MaximumPollExecutions => string.IsNullOrEmpty(GetSetting("MaximumPollExecutions")) ? (int?)null : CommonHelper.GetInt(GetSetting("MaximumPollExecutions"), 0);

        /// <summary>The question numbers kept free of new questions, the setting written as "100-199;500-599".</summary>
        public List<IntRange> ReservedRanges => IntRange.ParseList(GetSetting("ReservedRanges"));

        /// <summary>
        /// Whether the managers of the next higher organisation unit are notified too where the
        /// affected user is a manager.
        /// </summary>
        public bool MailNotificationManagersOfHigherOu => CommonHelper.GetBool(GetSetting("MailNotificationManagersOfHigherOu"), false);

        /// <summary>
        /// The names of the mail templates in a language (default: the mandator's), by code key,
        /// from the resources "MailTemplate.{codekey}.Name".
        /// </summary>
        public Dictionary<string, string> MailTemplateCodeKeys(int? languageId)
        {
            const string prefix = "MailTemplate.", suffix = ".Name";
            var result = new Dictionary<string, string>();
            foreach (var key in ResourceKeys().Where(k => k.StartsWith(prefix) && k.EndsWith(suffix) && k.Length > prefix.Length + suffix.Length))
            {
                result[key.Substring(prefix.Length, key.Length - prefix.Length - suffix.Length)] = ResourceString(key, languageId ?? DefaultLanguageId);
            }
            return result;
        }

        /// <summary>
        /// The subjects of the mail templates in a language, by code key, from the resources
        /// "{codekey}.Subject"; templates without a subject are left out.
        /// </summary>
        public Dictionary<string, string> MailTemplateSubjects(int? languageId)
        {
            var keys = new HashSet<string>(ResourceKeys());
            return MailTemplateCodeKeys(languageId).Keys.Where(codekey => keys.Contains(codekey + ".Subject"))
                .ToDictionary(codekey => codekey, codekey => ResourceString(codekey + ".Subject", languageId ?? DefaultLanguageId));
        }

        private IEnumerable<string> ResourceKeys()
        {
            var own = _resources.Values.SelectMany(texts => texts.Keys);
            return (_defaultMandator == null ? own : own.Concat(_defaultMandator.ResourceKeys())).Distinct();
        }

        /// <summary>
        /// The e-mail address of one of the mandator's training organizers; null where there is none.
        /// </summary>
        public string GetOrganizerEmail(Guid organizerId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", Id),
                new SqlParameter("@organizer_id", organizerId)
            };
            DbAccess db = new DbAccess();
            try
            {
                object email = db.ExecuteScalar("sp_GetOrganizerEmail", parameters);
                return email == null || email == DBNull.Value ? null : email.ToString();
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Base URL of the external test system for a page requested on host: the setting
        /// "TestsystemUrl" may name the host as {0}.
        /// </summary>
        public string TestsystemUrl(string host) => string.Format(GetSetting("TestsystemUrl") ?? string.Empty, host);

        /// <summary>The test installation of the external test system, as <see cref="TestsystemUrl"/>.</summary>
        public string TestTestsystemUrl(string host) => string.Format(GetSetting("TestTestsystemUrl") ?? string.Empty, host);

        /// <summary>Base URL of the external test system as this server reaches it.</summary>
        public string TestsystemUrlInternal => GetSetting("TestsystemUrlInternal");

        /// <summary>Path templates of the external test system's pages; {0} is the user's login.</summary>
        public string TestsystemWiederholungsliste => GetSetting("TestsystemWiederholungsliste");
        public string TestsystemTestausfuehrung => GetSetting("TestsystemTestausfuehrung");
        public string TestsystemTestergebnis => GetSetting("TestsystemTestergebnis");
        public string TestsystemAdministration => GetSetting("TestsystemAdministration");

        public bool TestsystemWiederholungslisteShowTitleFromTAS => CommonHelper.GetBool(GetSetting("TestsystemWiederholungslisteShowTitleFromTAS"), false);

        /// <summary>Whether a test's results link each wrongly answered question to its details.</summary>
        public bool TestsystemTestergebnisLinkFalscheAntworten => CommonHelper.GetBool(GetSetting("TestsystemTestergebnisLinkFalscheAntworten"), false);
        public string TestsystemCredentialsUser => GetSetting("TestsystemCredentialsUser");
        public string TestsystemCredentialsPassword => GetSetting("TestsystemCredentialsPassword");
        public string TestsystemCredentialsDomain => GetSetting("TestsystemCredentialsDomain");

        /// <summary>The program that imports the users into the external test system.</summary>
        public string TestsystemUserImport => GetSetting("TestsystemUserImport");

        /// <summary>
        /// The user that the mandator's automatic jobs act as; null where the mandator has none.
        /// </summary>
        public AppUser ScriptUser
        {
            get
            {
                int? userId = BOUser.GetAutoScriptUser(Id);
                return userId.HasValue ? AppUser.Get(userId.Value) : null;
            }
        }

        /// <summary>
        /// Which of the mandator's roles are granted which functions; read on first use.
        /// </summary>
        public RoleFunctionGrid RoleFunctionGrid => _roleFunctionGrid ?? (_roleFunctionGrid = BORole.GetRoleFunctionGrid(Id));

        /// <summary>
        /// The organisation unit of new users: the setting "DefaultOrganisationUnit" names either
        /// the mandator's "root" or its "notassigned" unit; any other value gives Guid.Empty.
        /// </summary>
        public Guid DefaultOrganisationUnit
        {
            get
            {
                switch ((GetSetting("DefaultOrganisationUnit") ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "root":
                        return _rootOrganisationUnit;
                    case "notassigned":
                        return _notAssignedOrganisationUnit;
                    default:
                        return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// The configured players whose ids the setting "WbtPlayers" lists; all players where the
        /// setting is empty.
        /// </summary>
        public List<WbtPlayer> WbtPlayers
        {
            get
            {
                var ids = CommonHelper.GetSettingStringList("WbtPlayers", GetSetting);
                return _wbtPlayerConfig.WbtPlayers.Where(player => ids.Count == 0 || ids.Contains(player.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>The mandator's learner desktop menu.</summary>
        public MenuManager MenuManager
        {
            get { return _menuManager ?? (_menuManager = new MenuManager(Id)); }
            set { _menuManager = value; }
        }
        private MenuManager _menuManager;

        /// <summary>
        /// The window options (window.open features) the test player opens with.
        /// </summary>
        public string TestStartOptions => GetSetting("TestStartOptions");

        /// <summary>
        /// The administration menu's controls by name.
        /// </summary>
        public Dictionary<string, AdminControl> AdminControls => _adminControls;

        /// <summary>
        /// Reads the administration menu: every AdminControl element below the root.
        /// </summary>
        public void LoadAdminControls(XElement menu)
        {
            var controls = new Dictionary<string, AdminControl>();
            foreach (var element in menu.Descendants("AdminControl"))
            {
                var control = new AdminControl(element);
                controls[control.Name] = control;
            }
            _adminControls = controls;
        }

        /// <summary>
        /// Whether trainings of other mandators are shared with this one.
        /// </summary>
        public bool TrainingsMultiMandator => CommonHelper.GetBool(GetSetting("TrainingsMultiMandator"), false);

        /// <summary>Whether learners may not book, cancel or wait for trainings themselves.</summary>
        public bool DisableTrainingsLearnerInteraction => CommonHelper.GetBool(GetSetting("DisableTrainingsLearnerInteraction"), false);

        /// <summary>
        /// The hours before a training's start at which its calendar entries remind; null for no reminder.
        /// </summary>
        public int? TrainingNotificationsEmailICSReminderHoursBeforeStart => CommonHelper.GetInt(GetSetting("TrainingNotificationsEmailICSReminderHoursBeforeStart"));

        /// <summary>The sender of the training mails where the organizer unit has none.</summary>
        public string MailDefaultOrganizerAddress => GetSetting("MailDefaultOrganizerAddress");

        public string MailDefaultOrganizerFriendlyName => GetSetting("MailDefaultOrganizerFriendlyName");

        /// <summary>The organizer of the trainings' calendar items where the organizer unit has none.</summary>
        public string MailDefaultOrganizerAddressICS => GetSetting("MailDefaultOrganizerAddressICS");

        public string MailDefaultOrganizerICSFriendlyName => GetSetting("MailDefaultOrganizerICSFriendlyName");

        /// <summary>How many empty columns the overnight list adds for notes.</summary>
        public int UseNonDataColumnsOvernight => CommonHelper.GetInt(GetSetting("UseNonDataColumnsOvernight"), 0);

        /// <summary>The columns the night management's lists leave out.</summary>
        public List<string> RemoveResultColumnsNightManagement => CommonHelper.GetSettingStringList("RemoveResultColumnsNightManagement", GetSetting);

        /// <summary>Whether the overnight list also lists the training's trainers.</summary>
        public bool TrainingsShowTrainersInOvernightList => CommonHelper.GetBool(GetSetting("TrainingsShowTrainersInOvernightList"), false);

        /// <summary>
        /// Whether a learner's training feedbacks are due only once the learner took part.
        /// </summary>
        public bool TrainingsRequireParticipationForPoll => CommonHelper.GetBool(GetSetting("TrainingsRequireParticipationForPoll"), false);

        /// <summary>
        /// The time of day at which a new training agenda day starts (setting "hh:mm"); 08:00 where it is not set.
        /// </summary>
        public TimeSpan TrainingAgendaDayDefaultStartTime => TimeSpan.TryParse(GetSetting("TrainingAgendaDayDefaultStartTime"), CultureInfo.InvariantCulture, out var time) ? time : new TimeSpan(8, 0, 0);

        /// <summary>
        /// The minutes of a new training agenda entry.
        /// </summary>
        public int TrainingAgendaDefaultDuration => CommonHelper.GetInt(GetSetting("TrainingAgendaDefaultDuration"), 60);

        /// <summary>
        /// The pattern of a new training event's tag; empty where tags are not suggested.
        /// </summary>
        public string TrainingAutoTagPattern => GetSetting("TrainingAutoTagPattern");

        /// <summary>
        /// The pattern of a virtual classroom booking's title ({title}, {startdate}, {starttime}, {enddate}, {endtime}).
        /// </summary>
        public string AutoBookingTitlePattern => GetSetting("AutoBookingTitlePattern");

        /// <summary>
        /// The user that the mandator's system mails name as their author.
        /// </summary>
        public AppUser SystemUser => ScriptUser;

        /// <summary>
        /// Whether the learner's education history shows dates without their time.
        /// </summary>
        public bool RemoveTimeFromDatesInEducationHistory => CommonHelper.GetBool(GetSetting("RemoveTimeFromDatesInEducationHistory"), false);

        /// <summary>
        /// How the administration's education card shows a result: 0 shows passed, not passed and
        /// not processed.
        /// </summary>
        public int AdminToolEducationCardMode => CommonHelper.GetInt(GetSetting("AdminToolEducationCardMode"), 0);

        /// <summary>
        /// Whether modules are combined into one curriculum; an item is then deleted from all of them.
        /// </summary>
        public bool CombineModules => CommonHelper.GetBool(GetSetting("CombineModules"), false);

        public bool EducationCardDisplayHistoryOfLearningPrograms => CommonHelper.GetBool(GetSetting("EducationCardDisplayHistoryOfLearningPrograms"), true);

        public bool EducationCardDisplayHistoryOfTest => CommonHelper.GetBool(GetSetting("EducationCardDisplayHistoryOfTest"), true);

        public bool EducationCardDisplayHistoryOfTrainings => CommonHelper.GetBool(GetSetting("EducationCardDisplayHistoryOfTrainings"), true);

        public bool EducationCardDisplayHistoryOfDocuments => CommonHelper.GetBool(GetSetting("EducationCardDisplayHistoryOfDocuments"), true);

        public bool EducationCardDisplayHistoryOfModules => CommonHelper.GetBool(GetSetting("EducationCardDisplayHistoryOfModules"), true);

        /// <summary>
        /// The language of texts that have none of their own (an external item without a language).
        /// </summary>
        public int FallbackLanguage => CommonHelper.GetInt(GetSetting("FallbackLanguage"), DefaultLanguageId);

        /// <summary>
        /// Whether the mandator works without the test system.
        /// </summary>
        public bool NoTas => CommonHelper.GetBool(GetSetting("NoTas"), false);

        /// <summary>
        /// Whether the mandator uses credit points.
        /// </summary>
        public bool FeatureCreditPoints => CommonHelper.GetBool(GetSetting("FeatureCreditPoints"), false);

        /// <summary>
        /// The item types the mandator works with (a list of item type ids).
        /// </summary>
        public List<ItemType> AvailableItemTypes =>
            CommonHelper.GetSettingIntList("AvailableItemTypes", new List<int>(), GetSetting).Select(t => (ItemType)t).ToList();

        /// <summary>
        /// The kinds of external items the mandator offers (a list of item type ids).
        /// </summary>
        public List<ItemType> AvailableExternalItemTypes =>
            CommonHelper.GetSettingIntList("AvailableExternalItemTypes", new List<int>(), GetSetting).Select(t => (ItemType)t).ToList();

        /// <summary>
        /// The mandator's exchange rules for credit points.
        /// </summary>
        public Model.Exchangers.ExchangeManager ExchangeManager => new Model.Exchangers.ExchangeManager(GetSetting);

        /// <summary>
        /// The item types that can be part of a qualification (a list of item type ids).
        /// </summary>
        public List<ItemType> AvailableItemTypesForQualifications =>
            CommonHelper.GetSettingIntList("AvailableItemTypesForQualifications", new List<int>(), GetSetting).Select(t => (ItemType)t).ToList();
    }
}
