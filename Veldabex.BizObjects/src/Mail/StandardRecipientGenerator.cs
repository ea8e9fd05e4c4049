/*
 * Builds the outgoing mails for one mail template by deciding who receives it and whether each
 * receiver gets a mail of their own. AssignRecipients checks each recipient category the template
 * turns on. It looks up addresses from user rows, stored procedures, training, document, venue and
 * hotel data and CustomRecipients, and files each one in _recipientStore by recipient type and
 * then by email address, with a localized reason. GenerateAddressedMails runs that step and then
 * calls SendIndividual for base code keys in IndividuallySentMailTemplates, or Send otherwise.
 * Both copy the store into the shared To/CC/Bcc collections, dropping from CC any address already
 * in To and from Bcc any address already in To or CC. GetAddressedMailFromProperties turns those
 * collections into an AddressedMail. SetAffectedUserAsSoleMailRecipient and CustomRecipients only
 * have an effect if they are used before GenerateAddressedMails.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using log4net;
using WELRODOR.Utils.Extensions;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Mail
{
    public class StandardRecipientGenerator
    {
        /// <summary>
        /// Column names for the DataTable that ConvertUserDataToRow builds for a single user.
        /// </summary>
        private class UserDataColumns
        {
            public static readonly string UserId = "user_id";
            public static readonly string LogonName = "login";
            public static readonly string Firstname = "firstname";
            public static readonly string Lastname = "lastname";
            public static readonly string Email = "email";
            public static readonly string LanguageId = "language_id";
            public static readonly string Gender = "gender";
        }
        private static readonly ILog log = LogManager.GetLogger(typeof(StandardRecipientGenerator));

        /// <summary>
        /// Extra recipients added by callers. AssignRecipients merges them into the store after all
        /// template-driven categories, so an address already stored under the same type keeps its
        /// earlier reason.
        /// </summary>
        private CustomMailRecipients _customRecipients = new CustomMailRecipients();
        public CustomMailRecipients CustomRecipients => _customRecipients;
        MailTemplate _template;
        Func<string, string> _resourceLookup;
        Mandator _sendingMandator;
        MailAddress _fromAddress;        
        /// <summary>
        /// Only read when the template's CurrentUserReceive is not Nothing; if it is null, that
        /// category adds no one.
        /// </summary>
        int? _currentUser_id;
        

        #region AffectedUser Filling

        /// <summary>
        /// When set, AssignRecipients prefers this over _affectedUserDetails, and the mandator used
        /// for every lookup becomes this user's mandator_id instead of _sendingMandator.Id.
        /// </summary>
        int? _affectedUserId;

        /// <summary>
        /// Used when no _affectedUserId is set, by the hotel match, and by the fallback in Send
        /// when the template does not support recipient assignment.
        /// </summary>
        UserBasicDetails _affectedUserDetails;
        /// <summary>
        /// Item the mail is about. Depending on the category it is passed as a training id,
        /// document id, venue id, training event id for hotels, self-registration link id or module
        /// item id.
        /// </summary>
        Guid? _itemId;
        Guid? _contextId;

        public StandardRecipientGenerator(MailTemplate template, string baseTemplateCodekey, Func<string, string> resourceLookup, Mandator sendingMandator, MailAddress fromAddress, int? affectedUserId = null, Guid? itemId = null, UserBasicDetails affectedUserDetails = null, int? currentUserId = null, Guid? contextId = null)
        {
            _template = template;
            _baseTemplateCodekey = baseTemplateCodekey;
            _resourceLookup = resourceLookup;
            _sendingMandator = sendingMandator;
            _fromAddress = fromAddress;
            _affectedUserId = affectedUserId;
            _itemId = itemId;
            _affectedUserDetails = affectedUserDetails;
            _currentUser_id = currentUserId;
            _contextId = contextId;
            // The resource lookup is called here already, so resourceLookup must not be null when
            // the generator is built.
            _unknownResource = resourceLookup("AdminTool.General.Unknown");
        }

        /// <summary>
        /// Sets every recipient category on the template to Nothing except AffectedUserReceive,
        /// which becomes To. The id set here also switches the mandator used by AssignRecipients to
        /// this user's mandator.
        /// </summary>
        public void SetAffectedUserAsSoleMailRecipient(int userId)
        {
            // This id wins over any details given to the constructor, because AssignRecipients
            // checks the id first.
            _affectedUserId = userId;
            _template.GroupMailboxReceive = MailRecipientType.Nothing;

            _template.AffectedUserReceive = MailRecipientType.To;
            _template.CurrentUserReceive = MailRecipientType.Nothing;
            _template.SpecificUsersReceive = MailRecipientType.Nothing;
            _template.NotificationMailAddressesReceive = MailRecipientType.Nothing;
            _template.RoleReceive = MailRecipientType.Nothing;
            _template.OrganisationRolesReceive = MailRecipientType.Nothing;
            _template.TargetGroupManagersReceive = MailRecipientType.Nothing;
            _template.UsersByItemReceive = MailRecipientType.Nothing;
            _template.UsersBySelfRegistrationLinkReceive = MailRecipientType.Nothing;
            _template.TrainingNotificationAddressesReceive = MailRecipientType.Nothing;
            _template.DocumentNotificationAddressesReceive = MailRecipientType.Nothing;
            _template.TrainersReceive = MailRecipientType.Nothing;
            _template.TrainerBossesReceive = MailRecipientType.Nothing;
            _template.TrainingOrganizerReceive = MailRecipientType.Nothing;
            _template.TrainingLocation = MailRecipientType.Nothing;
            _template.HotelReceive = MailRecipientType.Nothing;
            _template.OrganisationUnitManagersReceive = MailRecipientType.Nothing;
            _template.OrganisationUnitDelegatesReceive = MailRecipientType.Nothing;
        }
        /// <summary>
        /// Same category reset as the int overload, but it stores user details instead of an id. If
        /// the constructor already received an affected user id, AssignRecipients still uses that
        /// id and ignores these details.
        /// </summary>
        public void SetAffectedUserAsSoleMailRecipient(UserBasicDetails affectedUserDetails)
        {
            _affectedUserDetails = affectedUserDetails;
            _template.GroupMailboxReceive = MailRecipientType.Nothing;

            _template.AffectedUserReceive = MailRecipientType.To;
            _template.CurrentUserReceive = MailRecipientType.Nothing;
            _template.SpecificUsersReceive = MailRecipientType.Nothing;
            _template.NotificationMailAddressesReceive = MailRecipientType.Nothing;
            _template.RoleReceive = MailRecipientType.Nothing;
            _template.OrganisationRolesReceive = MailRecipientType.Nothing;
            _template.TargetGroupManagersReceive = MailRecipientType.Nothing;
            _template.UsersByItemReceive = MailRecipientType.Nothing;
            _template.UsersBySelfRegistrationLinkReceive = MailRecipientType.Nothing;
            _template.TrainingNotificationAddressesReceive = MailRecipientType.Nothing;
            _template.DocumentNotificationAddressesReceive = MailRecipientType.Nothing;
            _template.TrainersReceive = MailRecipientType.Nothing;
            _template.TrainerBossesReceive = MailRecipientType.Nothing;
            _template.TrainingOrganizerReceive = MailRecipientType.Nothing;
            _template.TrainingLocation = MailRecipientType.Nothing;
            _template.HotelReceive = MailRecipientType.Nothing;
            _template.OrganisationUnitManagersReceive = MailRecipientType.Nothing;
            _template.OrganisationUnitDelegatesReceive = MailRecipientType.Nothing;
        }

        #endregion
        /// <summary>
        /// Entry point. Recipients are collected again on every call; because the store keeps the
        /// first entry per address, a second call adds no duplicates to it.
        /// </summary>
        public List<AddressedMail> GenerateAddressedMails()
        {
            AssignRecipients();
            // The match uses the base template code key, not _template.CodeKey, and ignores case.
            if (IndividuallySentMailTemplates.Contains(_baseTemplateCodekey, StringComparer.InvariantCultureIgnoreCase))
            {
                return SendIndividual();
            }
            return Send();
        }

        /// <summary>
        /// Returns false, without adding anything, only when the whole string contains no "@".
        /// Otherwise it returns true even if some parts are rejected, because AddMailAddress only
        /// logs failures and its result is ignored here.
        /// </summary>
        public bool AddToMailAddressCollection(MailAddressCollection addresses, string address)
        {
            if (TryParseValidEmail(address) == null)
            {
                log.WarnFormat("AddToMailAddressCollection was called with address = {0}", address);
                return false;
            }
            // A single address is passed untrimmed to MailAddressCollection.Add. Semicolon lists
            // are split and each part is trimmed and checked for "@" first.
            if (!address.Contains(";"))
            {
                AddMailAddress(addresses, address);
            }
            else
            {
                foreach (string part in address.Split(';'))
                {
                    string validAddress = TryParseValidEmail(part);
                    if (validAddress != null)
                    {
                        AddMailAddress(addresses, validAddress);
                    }
                }
            }
            return true;
        }

        #region Variables and concepts for sending individual mails

        /// <summary>
        /// Base template code keys whose mails go out once per To recipient instead of as one
        /// shared mail. They are compared ignoring case.
        /// </summary>
        List<string> IndividuallySentMailTemplates = new List<string>
        {
            "AdminTool.Inhalt.Trainings.UserList.BOOK.Admin",
            "AdminTool.Inhalt.Trainings.UserList.CANCEL.Admin",
            "AdminTool.Inhalt.Trainings.UserList.TRAINING_CANCEL.Admin",
            "AdminTool.Inhalt.Trainings.UserList.RESET.Admin",
            "AdminTool.Inhalt.Trainings.UserList.INVITE_ACK",
            "AdminTool.Inhalt.Trainings.UserList.INVITE.AdminNotification",
            "AdminTool.Inhalt.Trainings.UserList.INVITE.TrainerNotification",
            "AdminTool.Inhalt.Trainings.UserList.UPDATE.Trainer",
            "AdminTool.Inhalt.Trainings.UserList.WAS_PRESENT.Admin",
            "AdminTool.Inhalt.Trainings.UserList.PARTICIPATED.Admin",
            "AdminTool.Inhalt.Trainings.UserList.WAIT.Add.Admin",
            "AdminTool.Rating.Notification.Admin",
            "Jobs.ProcessTrainingNotifications.AutoReleaseWarning",
            "Jobs.ProcessTrainingNotifications.PlainParticipantsList",
            "Jobs.ProcessTrainingNotifications.FeedbackCompleted",
            "Jobs.ProcessTrainingNotifications.FeedbackCompletedPerMandator",
            "Jobs.ProcessTrainingNotifications.RemainingSeatsOpen",
            "Jobs.ProcessTrainingNotifications.SeatsHost",
            "Jobs.ProcessTrainingNotifications.TestStatusParticipants",
            "Jobs.ProcessTrainingNotifications.TestStatusParticipantsForTrainer",
            "Learner.EduCatalog.Main.Admin.Command.BOOK",
            "Learner.EduCatalog.Main.User.Command.REQUEST.AdminNotification",
            "Learner.EduCatalog.Main.User.Command.REQUEST.AdminNotification.NoSeminars",
            "Learner.Trainings.Main.Command.BOOK",
            "Learner.Trainings.Main.Command.CANCEL",
            "Learner.Trainings.Main.Command.WAIT",
            "Selfregistration.AdminNotification",
            "Learner.Trainings.Main.User.Command.RESERVATION.AdminNotification",
            "AdminTool.Inhalt.Trainings.TrainingTitle.CREATE",
            "Learner.Curriculum.Admin.Notify.BOOK",
            "Leaner.Curriculum.Admin.Notify.CANCEL",
            "LearnerDesktop.Document.ReadConfirmation"
        };

        /// <summary>
        /// Holds the localized "unknown" text, resolved once in the constructor.
        /// </summary>
        string _unknownResource;

        string _baseTemplateCodekey;

        /// <summary>
        /// Pairs a recipient with the localized reason it was chosen for. SendIndividual orders
        /// mails by this reason, and GetNotificationUserList shows it.
        /// </summary>
        class RecipientEntry
        {
            public RecipientEntry(string reason, MailRecipient recipient)
            {
                Reason = reason;
                Recipient = recipient;
            }

            /// <summary>
            /// For bare addresses not tied to a user row, such as notification lists, venues,
            /// hotels and organizers. UserId is set to -1 for these.
            /// </summary>
            public RecipientEntry(string reason, string email) : this(reason, new MailRecipient { UserId = -1, Email = email })
            {
            }

            public MailRecipient Recipient { get; set; }
            public string Reason { get; set; }
            /// <summary>
            /// The JSON form is what the warning in SendIndividual logs for a failed recipient.
            /// </summary>
            public override string ToString()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        /// <summary>
        /// Recipient type, then email address mapped to its entry; address keys ignore case. Only
        /// To, CC and Bcc exist as keys, so indexing with any other MailRecipientType throws
        /// KeyNotFoundException. For each type, the first entry stored for an address is kept.
        /// </summary>
        Dictionary<MailRecipientType, Dictionary<string, RecipientEntry>> _recipientStore = new Dictionary<MailRecipientType, Dictionary<string, RecipientEntry>>()
        {
            { MailRecipientType.To, new Dictionary<string, RecipientEntry>(StringComparer.InvariantCultureIgnoreCase) },
            { MailRecipientType.CC, new Dictionary<string, RecipientEntry>(StringComparer.InvariantCultureIgnoreCase) },
            { MailRecipientType.Bcc, new Dictionary<string, RecipientEntry>(StringComparer.InvariantCultureIgnoreCase) },
        };
        /// <summary>
        /// Scratch collections shared by Send, SendIndividual, the hotel step and
        /// GetAddressedMailFromProperties. They are cleared and rebuilt before each mail is
        /// assembled.
        /// </summary>
        MailAddressCollection To = new MailAddressCollection();
        MailAddressCollection CC = new MailAddressCollection();
        MailAddressCollection Bcc = new MailAddressCollection();

        /// <summary>
        /// Builds one mail per To-store entry, in order of reason text. Every mail carries the same
        /// CC and Bcc lists.
        /// </summary>
        private List<AddressedMail> SendIndividual()
        {
            var result = new List<AddressedMail>();
            foreach (var recEntry in _recipientStore[MailRecipientType.To].Values.OrderBy(e => e.Reason))
            {
                try
                {
                    To.Clear();
                    // If MailAddressCollection rejects the address, AddMailAddress logs it and
                    // this recipient is skipped with no mail.
                    if(!AddMailAddress(To, recEntry.Recipient.Email, "TO"))
                        continue;
                    CC.Clear();
                    Bcc.Clear();

                    // Except uses the default string comparer here, so an address that differs
                    // from a To key only in case stays in CC.
                    if (_recipientStore[MailRecipientType.CC].Any())
                    {
                        CC.AddRange(
                            _recipientStore[MailRecipientType.CC].Keys.Except(_recipientStore[MailRecipientType.To].Keys).Select(a => new MailAddress(a))
                            );
                    }
                    // Bcc excludes addresses already in To or CC. Example: To {a}, CC {a,b}, Bcc
                    // {b,c} gives CC {b} and Bcc {c}.
                    if (_recipientStore[MailRecipientType.Bcc].Any())
                    {
                        Bcc.AddRange(
                            _recipientStore[MailRecipientType.Bcc].Keys.Except(_recipientStore[MailRecipientType.To].Keys).Except(_recipientStore[MailRecipientType.CC].Keys).Select(a => new MailAddress(a))
                            );
                    }

                    foreach (var a in To)
                    {
                        var Attachments = new AddressedMail
                                {
                                    From = _fromAddress
                                };

                        Attachments.To.Add(a);
                        Attachments.CC.AddRange(CC.Cast<MailAddress>());
                        Attachments.Bcc.AddRange(Bcc.Cast<MailAddress>());
                        if (_recipientStore[MailRecipientType.To].ContainsKey(a.Address))
                        {
                            Attachments.RecipientDetails[a.Address] =
                                _recipientStore[MailRecipientType.To][a.Address].Recipient;
                        }
                        // The mail added to the result comes from GetAddressedMailFromProperties
                        // with a as the single To address, carrying the current CC and Bcc
                        // collections.
                        result.Add(GetAddressedMailFromProperties(a));
                    }
                }
                catch (Exception exc)
                {
                    // Any failure while building one recipient's mail is logged with that entry's
                    // JSON, and the loop goes on with the next entry.
                    log.WarnFormat("Could not send generic confirmation mail {0} for training {1}, user {2}, data {3}; exc.Message: {4}", _template.CodeKey, _itemId, recEntry, exc.Message);
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Builds one shared mail. The To/CC/Bcc collections are rebuilt from the store only when
        /// the template supports recipient assignment and is a message for the affected user.
        /// Otherwise the mail uses whatever those collections already hold, such as hotel addresses
        /// added directly during AssignRecipients.
        /// </summary>
        private List<AddressedMail> Send()
        {
            if (_template.SupportsRecipientAssignment && _template.IsMessageForAffectedUser)
            {
                To.Clear();
                CC.Clear();
                Bcc.Clear();
                if (_recipientStore[MailRecipientType.To].Any())
                {
                    To.AddRange(_recipientStore[MailRecipientType.To].Keys.Select(a => new MailAddress(a)));
                }
                if (_recipientStore[MailRecipientType.CC].Any())
                {
                    CC.AddRange(
                        _recipientStore[MailRecipientType.CC].Keys.Except(_recipientStore[MailRecipientType.To].Keys).Select(a => new MailAddress(a))
                        );
                }
                if (_recipientStore[MailRecipientType.Bcc].Any())
                {
                    Bcc.AddRange(
                        _recipientStore[MailRecipientType.Bcc].Keys.Except(_recipientStore[MailRecipientType.To].Keys).Except(_recipientStore[MailRecipientType.CC].Keys).Select(a => new MailAddress(a))
                        );
                }

                // With no address in any of the three lists, no mail is produced at all, rather
                // than one without recipients.
                if (To.Concat(CC).Concat(Bcc).Any() == false)
                    return new List<AddressedMail>();
            }

            // Fallback for templates without recipient assignment: if To is still empty and the
            // affected user's business email contains "@", that user becomes the only To address.
            // The user is also stored, so GetAddressedMailFromProperties can attach their details.
            if (_template.SupportsRecipientAssignment == false && To.Count == 0 && _affectedUserDetails != null && !string.IsNullOrWhiteSpace(TryParseValidEmail(_affectedUserDetails.BusinessEmail)))
            {
                AddUserDetailsEntryToStore(
                                MailRecipientType.To,
                                new RecipientEntry(
                                    _resourceLookup("AdminTool.General.Lists.RecipientType.EffectedUser"),
                                    new MailRecipient
                                    {
                                        Logon = _affectedUserDetails.Logon,
                                        FirstName = _affectedUserDetails.FirstName,
                                        LastName = _affectedUserDetails.LastName,
                                        Email = _affectedUserDetails.BusinessEmail,
                                        Gender = _affectedUserDetails.Gender,
                                        LanguageId = _affectedUserDetails.LanguageId,
                                        UserId = _affectedUserDetails.UserId.GetValueOrDefault()
                                    })
                            );
                To.Add(_affectedUserDetails.BusinessEmail);
            }

            // The result always holds exactly one mail on this path, even if its To list is empty.
            return new List<AddressedMail> { GetAddressedMailFromProperties() };
        }

        /// <summary>
        /// Assembles a mail from _fromAddress and the current collections. When toAddressOverride
        /// is given, it replaces the whole To list with that one address.
        /// </summary>
        private AddressedMail GetAddressedMailFromProperties(MailAddress toAddressOverride = null)
        {
            var Attachments = new AddressedMail
                            {
                                From = _fromAddress
                            };
            Attachments.CC.AddRange(CC.Cast<MailAddress>());
            Attachments.Bcc.AddRange(Bcc.Cast<MailAddress>());

            if (toAddressOverride != null)
            {
                Attachments.To.Add(toAddressOverride);
            }
            else
            {
                Attachments.To.AddRange(To.Cast<MailAddress>());
            }

            // When the mail ends up with exactly one To address, RecipientDetails receives every
            // entry of the To store, keyed by address. With zero or two or more To addresses,
            // nothing is copied.
            if (Attachments.To.Count == 1)
            {
                Attachments.RecipientDetails.AddRange(_recipientStore[MailRecipientType.To].Select(kvp => new KeyValuePair<string, MailRecipient>(kvp.Key, kvp.Value.Recipient)));
            }
            return Attachments;
        }

        #region Recipient-contents from template
        /// <summary>
        /// Walks the template's recipient categories in a fixed order. Because the store keeps the
        /// first entry per address and type, an earlier category decides the reason shown. Example:
        /// if the current user is also the affected user and both go to To, the reason is the
        /// current-user label. Categories that need an affected user id or item id are skipped when
        /// those are null.
        /// </summary>
        private void AssignRecipients()
        {
            Guid sendingMandatorId = _sendingMandator.Id;
            if (_affectedUserId != null)
            {
                // Every lookup below uses this mandator id, except the two organisation-unit
                // manager procedures, which take only the user id.
                sendingMandatorId = (Guid)BOUser.Select(_affectedUserId.Value)["mandator_id"];
            }

            if (_template.CurrentUserReceive != MailRecipientType.Nothing && _currentUser_id != null)
            {
                AddAddressByUserID(_currentUser_id.Value, _template.CurrentUserReceive, _resourceLookup("AdminTool.General.Lists.RecipientType.CurrentUser"));
            }
            if (_template.AffectedUserReceive != MailRecipientType.Nothing)
            {
                // An id takes precedence: details are used only when no id is set.
                if (_affectedUserId != null || _affectedUserDetails != null)
                {
                    if (_affectedUserId != null)
                        AddAddressByUserID(_affectedUserId.Value, _template.AffectedUserReceive, _resourceLookup("AdminTool.General.Lists.RecipientType.EffectedUser"));
                    else if (_affectedUserDetails != null)
                        AddAffectedUser();
                }
            }

            // The group id names a target group whose members are loaded by
            // AddUsersToNotifyByTargetGroup.
            if (_template.SpecificUsersReceive != MailRecipientType.Nothing && _template.SpecificUsersGroupId != null)
            {
                AddUsersToNotifyByTargetGroup(sendingMandatorId, _template.SpecificUsersGroupId.Value);
            }

            // A semicolon-separated address list stored on the template itself.
            if (_template.NotificationMailAddressesReceive != MailRecipientType.Nothing && !string.IsNullOrEmpty(_template.NotificationMailAddresses))
            {
                AddSpecificMailAddresses(_template.NotificationMailAddressesReceive, _template.NotificationMailAddresses, _resourceLookup("AdminTool.General.Lists.RecipientType.TemplateNotification"));
            }

            // The role comes from _template.RoleId, read inside AddUsersToNotifyByRole.
            if (_template.RoleReceive != MailRecipientType.Nothing && _template.RoleId != null)
            {
                AddUsersToNotifyByRole(sendingMandatorId);
            }

            if (_template.OrganisationRolesReceive != MailRecipientType.Nothing && _affectedUserId != null)
            {
                AddUsersToNotifyByOrganisationRole(sendingMandatorId, _affectedUserId.Value);
            }

            // Unlike its neighbours, this category runs even without an affected user or item id;
            // the procedure call simply leaves out the parameters that are null.
            if (_template.TargetGroupManagersReceive != MailRecipientType.Nothing)
            {
                AddUsersToNotifyTargetGroupManagers(_template.TargetGroupManagersReceive, sendingMandatorId, _affectedUserId, _itemId, _contextId, _resourceLookup("AdminTool.General.Lists.RecipientType.TargetGroupManagers"));
            }

            // Uses the same stored procedure as the target group managers above, but with its own
            // recipient type and reason label, and only when an item id is set.
            if (_template.UsersByItemReceive != MailRecipientType.Nothing && _itemId != null)
            {
                AddUsersToNotifyTargetGroupManagers(_template.UsersByItemReceive, sendingMandatorId, _affectedUserId, _itemId, _contextId, _resourceLookup("AdminTool.General.Lists.RecipientType.UsersByItem"));
            }

            if (_template.UsersBySelfRegistrationLinkReceive != MailRecipientType.Nothing && _itemId != null)
            {
                AddUsersToNotifyBySelfRegistrationLink(sendingMandatorId, _itemId.Value);
            }

            // The item id is treated as a training id, and the training's
            // notificationMailAddresses column is read as a semicolon-separated list.
            if (_template.TrainingNotificationAddressesReceive != MailRecipientType.Nothing && _itemId != null)
            {
                DataRow trainigData = BOTraining.Select(sendingMandatorId, _itemId.Value);
                if (trainigData != null && trainigData["notificationMailAddresses"] != DBNull.Value && !string.IsNullOrEmpty(trainigData["notificationMailAddresses"].ToString()))
                {
                    AddSpecificMailAddresses(_template.TrainingNotificationAddressesReceive, trainigData["notificationMailAddresses"].ToString(), _resourceLookup("AdminTool.General.Lists.RecipientType.TrainingNotificationAddresses"));
                }
            }

            if (_template.DocumentNotificationAddressesReceive != MailRecipientType.Nothing && _itemId != null)
            {
                DataAccess.IDocumentData docuService = new BODocuments();
                // Documents are read as the mandator's automatic script user; when there is none,
                // no document addresses are added.
                int? scriptUserId = BOUser.GetAutoScriptUser(sendingMandatorId);
                var document = (scriptUserId != null) ? docuService.GetDocument(_itemId, sendingMandatorId, scriptUserId.Value) : null;
                if (document != null && !string.IsNullOrEmpty(document.EmailAddresses))
                {
                    AddSpecificMailAddresses(_template.DocumentNotificationAddressesReceive, document.EmailAddresses, _resourceLookup("AdminTool.General.Lists.RecipientType.DocumentNotificationAddresses"));
                }
            }

            if (_template.TrainersReceive != MailRecipientType.Nothing && _itemId != null)
            {
                AddUsersToNotifyTrainers(sendingMandatorId, _itemId.Value);
            }
            if (_template.TrainerBossesReceive != MailRecipientType.Nothing && _itemId != null)
            {
                AddUsersToNotifyTrainerBosses(sendingMandatorId, _itemId.Value);
            }
            if (_template.TrainingOrganizerReceive != MailRecipientType.Nothing && _itemId != null)
            {
                AddUsersToNotifyTrainingOrganizer(sendingMandatorId, _itemId.Value);
            }

            // If a training with this id exists and has a location, the location's address is
            // used. If the training exists without a location, nothing is added. If no training
            // exists, the item id is tried as a venue id.
            if (_template.TrainingLocation != MailRecipientType.Nothing && _itemId != null)
            {
                var training = BOTraining.Select(sendingMandatorId, _itemId.Value);
                if (training != null && !training.IsNull("trainingLocation_id"))
                {
                    AddAddressTrainingLocation((Guid)training["trainingLocation_id"]);
                }
                if (training == null)
                {
                    // maybe a venue
                    var venue = BOTrainingLocations.GetTrainingLocation(_itemId.Value);
                    if (!venue.IsNull("id"))
                    {
                        AddAddressTrainingLocation((Guid)venue["id"]);
                    }
                }

            }

            // Needs both an item id and affected user details. Only hotel emails that equal the
            // affected user's business email (an exact, case-sensitive match) are added.
            if (_template.HotelReceive != MailRecipientType.Nothing && _itemId != null)
            {
                var hotels = BOHotels.GetHotelsForTrainingEvent(_itemId.Value);
                if (hotels != null && _affectedUserDetails != null)
                {
                    foreach (DataRow hotel in hotels.Rows)
                    {
                        if (hotel != null && !hotel.IsNull("email"))
                        {
                            var recipientEmail = TryParseValidEmail(hotel["email"]);
                            if (recipientEmail != null && recipientEmail.Equals(_affectedUserDetails.BusinessEmail))
                            {
                                // The hotel address goes into the live collection as well as the
                                // store, so it also reaches mails from the Send path whose
                                // collections are not rebuilt from the store.
                                AddMailAddressToSpecificCollection(_template.HotelReceive, recipientEmail);
                                AddUserDetailsEntryToStore(_template.HotelReceive,
                                    new RecipientEntry(_resourceLookup("AdminTool.General.Lists.RecipientType.Hotel"), recipientEmail));
                            }
                        }
                    }
                }
            }

            if (_template.OrganisationUnitManagersReceive != MailRecipientType.Nothing && _affectedUserId != null)
            {
                // The mandator setting is passed as the exclude flag for the procedure, and it
                // also decides whether higher-unit managers are added below.
                AddUsersToNotifyOrgUnitManagers(_affectedUserId.Value, _sendingMandator.MailNotificationManagersOfHigherOu);

                // If configured manager of user also receive mail as manager of higher OU
                if (_sendingMandator.MailNotificationManagersOfHigherOu)
                {
                    var assignedOuOfAffectedUser = BOUsersOrganisations.GetUserAssignedOrgUnitsPositions(_affectedUserId.Value);
                    // Higher-unit managers are added only when the affected user holds a manager
                    // position in at least one assigned unit. They go into the same recipient type
                    // as the unit managers.
                    if (assignedOuOfAffectedUser.Any(ou => ou.Position == OrganisationUnitPosition.IsManager))
                    {
                        AddUsersToNotifyHigherOuManagers(_affectedUserId.Value);
                    }
                }
            }
            if (_template.OrganisationUnitDelegatesReceive != MailRecipientType.Nothing && _affectedUserId != null)
            {
                AddUsersToNotifyOrgUnitDelegates(sendingMandatorId, _affectedUserId.Value);
            }

            if (_template.GroupMailboxReceive != MailRecipientType.Nothing && _affectedUserId != null)
            {
                var reason = _resourceLookup("AdminTool.General.Lists.RecipientType.GroupMailbox");
                // Group mailbox entries carry only an address and the reason, with no user data.
                var groupMailboxAddresses = BOMailTemplates.GetAllUserGroupboxMailAddresses(sendingMandatorId, _affectedUserId.Value);
                AddGroupMailboxAddresses(_template.GroupMailboxReceive, groupMailboxAddresses, reason);
            }

            if (CustomRecipients.Any())
            {
                // Recipients given only by id get their details filled in first, so each has an
                // email to be keyed by.
                CustomRecipients.FillOutIdOnlyRecipientDetails();
                foreach (var reasonCollection in CustomRecipients)
                {
                    // The outer key is a resource key and is resolved to localized reason text.
                    // Each inner key is the recipient type its recipients are stored under.
                    var reason = _resourceLookup(reasonCollection.Key);
                    foreach (var recipientKVP in reasonCollection.Value)
                    {
                        foreach (var recipient in recipientKVP.Value)
                        {
                            AddUserDetailsEntryToStore(recipientKVP.Key, new RecipientEntry(reason, recipient));
                        }
                    }
                }
            }
        }
        private string TryParseValidEmail(object possiblyValidEmail)
        {
            if (possiblyValidEmail == null || possiblyValidEmail == DBNull.Value)
                return null;
            string emailAddress = possiblyValidEmail.ToString().Trim();
            if (emailAddress.Contains("@"))
                return emailAddress;
            return null;
        }

        /// <summary>
        /// True only when the group mailbox goes to To and more than one To entry has been stored.
        /// </summary>
        bool IsTemplateRecipientTypeAttributeAppropirateForIndividualSending()
        {
            if (_template.GroupMailboxReceive == MailRecipientType.To && _recipientStore[MailRecipientType.To].Count > 1)
                return true;
            return false;
        }
        /// <summary>
        /// Adds the affected user from the details object, storing the trimmed business email.
        /// Nothing is added when that email has no "@".
        /// </summary>
        private void AddAffectedUser()
        {
            string emailAddress = TryParseValidEmail(_affectedUserDetails.BusinessEmail);
            if (emailAddress == null)
            {
                // no valid email for user
                return;
            }
            AddUserDetailsEntryToStore(_template.AffectedUserReceive,
                                    new RecipientEntry(_resourceLookup("AdminTool.General.Lists.RecipientType.EffectedUser"), new MailRecipient
                                    {
                                        Logon = _affectedUserDetails.Logon,
                                        FirstName = _affectedUserDetails.FirstName,
                                        LastName = _affectedUserDetails.LastName,
                                        Email = emailAddress,
                                        Gender = _affectedUserDetails.Gender,
                                        LanguageId = _affectedUserDetails.LanguageId,
                                        UserId = _affectedUserDetails.UserId.GetValueOrDefault()
                                    }
                                ));
        }

        /// <summary>
        /// Reads the location row's email column; nothing is added when it has no "@".
        /// </summary>
        private void AddAddressTrainingLocation(Guid trainingLocation_id)
        {
            DataRow trainingLocation = BOTrainingLocations.GetTrainingLocation(trainingLocation_id);
            var emailAddress = TryParseValidEmail(trainingLocation["email"]);
            if (emailAddress != null)
            {
                AddUserDetailsEntryToStore(_template.TrainingLocation, new RecipientEntry(_resourceLookup("AdminTool.General.Lists.RecipientType.TrainingLocation"), emailAddress));
            }
        }
        /// <summary>
        /// Loads the user row and stores the user under the given type and reason. Gender and
        /// language_id are read through CommonHelper.GetInt with 0 as the fallback argument.
        /// </summary>
        private void AddAddressByUserID(int userId, MailRecipientType recipientType, string reason)
        {
            var userDataRow = BOUser.Select(userId);
            var emailAddress = TryParseValidEmail(userDataRow["email"]);
            if (emailAddress == null)
            {
                // no valid email for user
                return;
            }
            AddUserDetailsEntryToStore(recipientType, new RecipientEntry(reason, new MailRecipient
            {
                UserId = userId,
                Logon = userDataRow["descUserCn"].ToString(),
                FirstName = userDataRow["Vorname"].ToString(),
                LastName = userDataRow["Nachname"].ToString(),
                Email = emailAddress,
                Gender = (Gender)CommonHelper.GetInt(userDataRow["gender"], 0),
                LanguageId = CommonHelper.GetInt(userDataRow["language_id"], 0)
            }));
        }

        /// <summary>
        /// Keeps the first entry per address, comparing addresses without regard to case. The email
        /// is used as given, with no trimming or "@" check, so callers validate it first. A null
        /// email throws from the dictionary.
        /// </summary>
        private void AddUserDetailsEntryToStore(MailRecipientType recipientType, RecipientEntry entry)
        {
            if (_recipientStore[recipientType].ContainsKey(entry.Recipient.Email))
                return;
            _recipientStore[recipientType].Add(entry.Recipient.Email, entry);
        }

        /// <summary>
        /// Stores each mailbox's Address under the same reason. A mailbox already stored under this
        /// type keeps its earlier entry.
        /// </summary>
        private void AddGroupMailboxAddresses(MailRecipientType recipientType, List<MailAddress> groupMailboxAddresses, string reason)
        {
            foreach (MailAddress address in groupMailboxAddresses)
            {
                AddUserDetailsEntryToStore(recipientType, new RecipientEntry(reason, new MailRecipient { Email = address.Address }));
            }
        }

        /// <summary>
        /// Like AddUserDetailsEntryToStore, but it first drops entries that are null or whose email
        /// lacks "@", and it trims the email on the entry itself before using it as the key.
        /// </summary>
        private void AddUserEntry(MailRecipientType recipientType, RecipientEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Recipient.Email) || !entry.Recipient.Email.Contains("@"))
            {
                return;
            }
            entry.Recipient.Email = entry.Recipient.Email.Trim();
            if (!_recipientStore[recipientType].ContainsKey(entry.Recipient.Email))
            {
                _recipientStore[recipientType].Add(entry.Recipient.Email, entry);
            }
        }

        /// <summary>
        /// Adds straight to the live To/CC/Bcc collection. Any recipient type other than these
        /// three is ignored.
        /// </summary>
        private void AddMailAddressToSpecificCollection(MailRecipientType recipientType, string address)
        {
            switch (recipientType)
            {
                case MailRecipientType.To:
                    AddMailAddress(To, address);
                    break;
                case MailRecipientType.CC:
                    AddMailAddress(CC, address);
                    break;
                case MailRecipientType.Bcc:
                    AddMailAddress(Bcc, address);
                    break;
            }
        }

        private bool AddMailAddress(MailAddressCollection addressCollection, string address)
        {
            return AddMailAddress(addressCollection, address, null);
        }
        /// <summary>
        /// When no name is given, the name for the log message is found by comparing the collection
        /// with the three shared fields by reference. If MailAddressCollection.Add rejects the
        /// text, for example because it is malformed, the error is logged and false is returned
        /// instead of throwing.
        /// </summary>
        private bool AddMailAddress(MailAddressCollection addressCollection, string address, string collectionName)
        {
            if (collectionName == null)
            {
                if (addressCollection == To)
                    collectionName = "To";
                else if (addressCollection == CC)
                    collectionName = "CC";
                else if (addressCollection == Bcc)
                    collectionName = "BCC";
            }
            try
            {
                addressCollection.Add(address);
                return true;
            }
            catch (Exception e)
            {
                log.Warn(string.Format("Invalid {0}-address: {1} for mail-template: {2} (mandator: {3})", collectionName, address, _template.CodeKey, _sendingMandator.Name), e);
                return false;
            }
        }
        #endregion
        #region methods for getting user lists from db
        /// <summary>
        /// Maps each result row through MapUserDetailsEntry. Rows without a valid email are
        /// skipped, and for each address the first entry already stored is kept.
        /// </summary>
        private void AddNotificationUsers(MailRecipientType recipientType, DataTable table)
        {
            foreach (DataRow row in table.AsEnumerable())
            {
                var entry = MapUserDetailsEntry(row);
                if (entry != null)
                {
                    if (!_recipientStore[recipientType].ContainsKey(entry.Recipient.Email))
                    {
                        _recipientStore[recipientType].Add(entry.Recipient.Email, entry);
                    }
                }
            }
        }
        private void AddUsersToNotifyBySelfRegistrationLink(Guid mandator_id, Guid selfRegistrationLink_id)
        {
            var dba = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.UsersBySelfRegistrationLink")));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@selfRegistrationLink_id", selfRegistrationLink_id));
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyBySelfRegistrationLink", parameters).Tables[0];
                AddNotificationUsers(_template.UsersBySelfRegistrationLinkReceive, table);
            }
            finally
            {
                // The finally block closes the connection even when the call or the mapping
                // throws; the exception still propagates to the caller.
                dba.CloseConnection();
            }
        }

        private void AddUsersToNotifyByOrganisationRole(Guid mandator_id, int user_id)
        {
            var dba = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.OrganisationRoles")));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@user_id", user_id));
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyByOrganisationRole", parameters).Tables[0];
                AddNotificationUsers(_template.OrganisationRolesReceive, table);
            }
            finally
            {
                dba.CloseConnection();
            }
        }
        private void AddUsersToNotifyByRole(Guid mandator_id)
        {
            var dba = new DbAccess();
            // The reason resource is used as a format string, with the role id placed into {0}.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@reason", string.Format(_resourceLookup("AdminTool.General.Lists.RecipientType.UsersByRole"), _template.RoleId)),
                new SqlParameter("@mandator_id", mandator_id),
                new SqlParameter("@role_id", _template.RoleId)
            };
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyByRole", parameters).Tables[0];
                AddNotificationUsers(_template.RoleReceive, table);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        private void AddUsersToNotifyByTargetGroup(Guid mandator_id, int targetGroup_id)
        {
            // If the target group cannot be found, the method returns without querying any
            // members.
            DataRow targetGroup = BOTargetGroup.SelectByID(targetGroup_id.ToString());
            if (targetGroup == null)
            {
                return;
            }
            var dba = new DbAccess();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@reason", string.Format(_resourceLookup("AdminTool.General.Lists.RecipientType.SpecificUsers"), targetGroup["titleForLearners"])),
                new SqlParameter("@mandator_id", mandator_id),
                new SqlParameter("@targetGroup_id", targetGroup_id)
            };
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyByTargetGroup", parameters).Tables[0];
                AddNotificationUsers(_template.SpecificUsersReceive, table);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        private void AddUsersToNotifyTargetGroupManagers(MailRecipientType recipientType, Guid mandator_id, int? user_id, Guid? moduleItem_id, Guid? contextId, string reason)
        {
            var dba = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", reason));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            // Context id is always sent, typed as a uniqueidentifier. User and item ids are only
            // added when they have values, so the procedure gets no value for the ones left out.
            parameters.Add(new SqlParameter("@context_id", SqlDbType.UniqueIdentifier)
            {
                Value = contextId
            });
            if (user_id.HasValue)
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
            }
            if (moduleItem_id.HasValue)
            {
                parameters.Add(new SqlParameter("@moduleItem_id", moduleItem_id));
            }
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyTargetGroupManagers", parameters).Tables[0];
                AddNotificationUsers(recipientType, table);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        /// <summary>
        /// Newer style: the using block disposes the DbAccess when the block ends. Unlike the other
        /// procedures, no mandator id is passed here.
        /// </summary>
        private void AddUsersToNotifyOrgUnitManagers(int user_id, bool excludeUserWhenIsManager)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.OrgUnitManagers")));
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@exclude_user_manager", excludeUserWhenIsManager ? 1 : 0));

            using (var dba = new DbAccess())
            {
                var table = dba.GetDataSetRows("sp_GetUsersToNotifyOrganisationUnitManagers", parameters).Tables[0];
                AddNotificationUsers(_template.OrganisationUnitManagersReceive, table);
            }
        }

        private void AddUsersToNotifyOrgUnitDelegates(Guid mandator_id, int user_id)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.OrgUnitDelegates")));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@user_id", user_id));

            using (var dba = new DbAccess())
            {
                var table = dba.GetDataSetRows("sp_GetUsersToNotifyOrganisationUnitDelegates", parameters).Tables[0];
                AddNotificationUsers(_template.OrganisationUnitDelegatesReceive, table);
            }
        }

        /// <summary>
        /// Uses the organisation-unit manager reason and recipient type, so these managers look the
        /// same as direct unit managers in the store.
        /// </summary>
        private void AddUsersToNotifyHigherOuManagers(int user_id)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.OrgUnitManagers")));
            parameters.Add(new SqlParameter("@user_id", user_id));

            using (var dba = new DbAccess())
            {
                var table = dba.GetDataSetRows("sp_GetUsersToNotifyHigherOuManagers", parameters).Tables[0];
                AddNotificationUsers(_template.OrganisationUnitManagersReceive, table);
            }
        }

        private void AddUsersToNotifyTrainerBosses(Guid mandator_id, Guid training_id)
        {
            var dba = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.TrainerBosses")));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@training_id", training_id));
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyTrainerBosses", parameters).Tables[0];
                AddNotificationUsers(_template.TrainerBossesReceive, table);
            }
            finally
            {
                dba.CloseConnection();
            }
        }
        /// <summary>
        /// Any failure is logged and the organizer is skipped, so it never stops the other
        /// categories. Examples are a missing training row, a null organizer_id, or a null
        /// organizer email, which the dictionary rejects.
        /// </summary>
        private void AddUsersToNotifyTrainingOrganizer(Guid mandator_id, Guid training_id)
        {
            try
            {
                Guid organizer_id = (Guid)BOTraining.Select(mandator_id, training_id)["organizer_id"];
                var mandator = BOMandator.GetMandator(mandator_id);
                // The organizer email is stored without an "@" check, as a bare address with
                // UserId -1.
                AddUserDetailsEntryToStore(_template.TrainingOrganizerReceive, new RecipientEntry(_resourceLookup("AdminTool.General.Lists.RecipientType.TrainingOrganizer"), mandator.GetOrganizerEmail(organizer_id)));
            }
            catch (Exception ex)
            {
                log.Error("Could not add organizer to recipients", ex);
            }
        }

        private void AddUsersToNotifyTrainers(Guid mandator_id, Guid training_id)
        {
            var dba = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@reason", _resourceLookup("AdminTool.General.Lists.RecipientType.Trainers")));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@training_id", training_id));
            try
            {
                DataTable table = dba.GetDataSetRows("sp_GetUsersToNotifyTrainers", parameters).Tables[0];
                AddNotificationUsers(_template.TrainersReceive, table);
            }
            finally
            {
                dba.CloseConnection();
            }
        }

        /// <summary>
        /// Lists only the CC-store recipients, one per line, as "reason: first last", with "???"
        /// when the reason is null. Lines are joined with CRLF. Example: "Trainers: Ann
        /// Lee\r\nTrainers: Bo Kim".
        /// </summary>
        public string GetNotificationUserList()
        {
            var pieces = _recipientStore[MailRecipientType.CC].Values.Select(entry => string.Format("{0}: {1} {2}", entry.Reason ?? "???", entry.Recipient.FirstName, entry.Recipient.LastName)).ToArray();
            return String.Join("\r\n", pieces);
        }
        #endregion
        #region basic methods for mailsending
        /// <summary>
        /// Turns one row from a user procedure into an entry. The row must have email, user_id,
        /// firstname, lastname and logonname columns; reason and gender are optional, and gender
        /// defaults to Gender.None. A user_id that does not convert gives -1.
        /// </summary>
        private RecipientEntry MapUserDetailsEntry(DataRow userDetails)
        {
            string email = TryParseValidEmail(userDetails["email"]);
            if (email == null)
                return null; // exclude entries with no valid e-mail address

            string reason = string.Empty;
            if (userDetails.Table.Columns.Contains("reason"))
            {
                reason = userDetails["reason"].ToString();
            }
            var gender = (userDetails.Table.Columns.Contains("gender") && !userDetails.IsNull("gender")) ? (Gender)userDetails["gender"] : Gender.None;
            return new RecipientEntry(
                reason,
                new MailRecipient
                {
                    UserId = CommonHelper.GetInt(userDetails["user_id"], -1),
                    Email = email,
                    FirstName = userDetails["firstname"].ToString(),
                    LastName = userDetails["lastname"].ToString(),
                    Logon = userDetails["logonname"].ToString(),
                    Gender = gender
                }
            );
        }

        private void AddSpecificMailAddresses(MailRecipientType recipientType, string addressesBySemicolon, string reason)
        {
            foreach (string rawAddress in addressesBySemicolon.Split(';'))
            {
                string emailAddress = TryParseValidEmail(rawAddress);
                if (emailAddress != null && !_recipientStore[recipientType].ContainsKey(emailAddress))
                {
                    _recipientStore[recipientType].Add(emailAddress, new RecipientEntry(reason, emailAddress));
                }
            }
        }
        #endregion
        #region Conversion of UserData to be supported
        /// <summary>
        /// Builds a one-row table for a user. The row comes from table.NewRow and is never added to
        /// the table's Rows.
        /// </summary>
        private DataRow ConvertUserDataToRow(UserBasicDetails userData)
        {
            var table = new DataTable("Recipients")
            {
                Columns = {
                    {UserDataColumns.UserId, typeof (int)},
                    {UserDataColumns.LogonName, typeof (string)},
                    {UserDataColumns.Firstname, typeof (string)},
                    {UserDataColumns.Lastname, typeof (string)},
                    {UserDataColumns.Email, typeof (string)},
                    {UserDataColumns.LanguageId, typeof (int)},
                    {UserDataColumns.Gender, typeof (int)}
                }
            };
            var row = table.NewRow();
            // The user id comes from the details when set, otherwise from the affected user id. If
            // neither is set, the column stays DBNull.
            if (userData.UserId != null)
            {
                row[UserDataColumns.UserId] = userData.UserId;
            }
            else if (_affectedUserId != null)
            {
                row[UserDataColumns.UserId] = _affectedUserId;
            }
            // An empty or null business email leaves the email column as DBNull rather than an
            // empty string.
            if (!string.IsNullOrEmpty(userData.BusinessEmail))
            {
                row[UserDataColumns.Email] = userData.BusinessEmail;
            }


            // Null or empty name fields become empty strings, so only user_id and email can be
            // DBNull in this row.
            row[UserDataColumns.LogonName] = (string.IsNullOrEmpty(userData.Logon)) ? string.Empty : userData.Logon;
            row[UserDataColumns.Firstname] = (string.IsNullOrEmpty(userData.FirstName)) ? string.Empty : userData.FirstName;
            row[UserDataColumns.Lastname] = (string.IsNullOrEmpty(userData.LastName)) ? string.Empty : userData.LastName;
            row[UserDataColumns.LanguageId] = userData.LanguageId;
            row[UserDataColumns.Gender] = (int)userData.Gender;
            return row;
        }

        #endregion
    }
}
