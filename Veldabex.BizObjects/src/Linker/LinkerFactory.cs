/*
 * Central dispatch for the linker. CreateGenerator maps a link specification to the generator for
 * its linked object type. CreateLinkAccessor maps link details to an access checker paired with
 * the link type checker allowed for that type. For several item types, CreateLinkAccessor first
 * demotes a requested direct or execute link to Info when the item is blocked for the user. This
 * mutates the passed link details before the checker is built.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Linker.AccessibilityCheckers;
using Veldabex.BizObjects.Linker.Generators;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker
{
    public class LinkerFactory
    {
        /// <summary>
        /// The linked object type decides the generator, and unhandled types throw
        /// NotImplementedException. appUser is dereferenced only for Document, LearningProgram,
        /// Appointment, Announcement, News and Library, and it is handed on whole for Link.
        /// </summary>
        public static ILinkGenerator CreateGenerator(
            LinkSpecification linkSpec, Mandator mandator, IAppUser appUser, Uri requestUri, string applicationPath, 
            bool isEduCatalogItemAndUnassigned = false, Dictionary<string, string> optionalParams = null)
        {
            if (linkSpec == null)
            {
                throw new ArgumentNullException(nameof(linkSpec));
            }

            // The unassigned catalog flag is checked before the type switch, so such items always
            // get the catalog info link, whatever their type.
            if (isEduCatalogItemAndUnassigned)
            {
                return new EduCatalogItemUnassignedLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
            }

            switch (linkSpec.LinkedObjectType)
            {
                case LinkedObjectType.DataExchangeArea:
                    return new DataExchangeLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.Document:
                    return new DocumentLinkGenerator(linkSpec, mandator, appUser.UserId, requestUri, applicationPath, appUser.ResourceString);
                case LinkedObjectType.EduOffer:
                    return new EduOfferLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.Forum:
                    return new ForumLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.Link:
                    return new LinkLinkGenerator(linkSpec, mandator, appUser, requestUri, applicationPath);
                case LinkedObjectType.Module:
                    return new ModuleLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                // Test and Poll share one generator class; the ItemType passed along tells them
                // apart.
                case LinkedObjectType.Test:
                    return new TestLinkGenerator(linkSpec, mandator, requestUri, applicationPath, ItemType.Test, optionalParams);
                case LinkedObjectType.Poll:
                    return new TestLinkGenerator(linkSpec, mandator, requestUri, applicationPath, ItemType.Poll, optionalParams);
                case LinkedObjectType.LearningProgram:
                    return new ThemeLinkGenerator(linkSpec, mandator, requestUri, applicationPath, appUser.UserId);
                case LinkedObjectType.TopicArea:
                    return new TopicAreaLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.Training:
                    return new TrainingEventLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.TrainingTitle:
                    return new TrainingTitleLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.Video:
                    return new VideoLinkGenerator(linkSpec, mandator, requestUri, applicationPath);
                case LinkedObjectType.Appointment:
                    return new AppointmentLinkGenerator(linkSpec, mandator, appUser.UserId, requestUri, applicationPath);
                case LinkedObjectType.Announcement:
                    return new AnnouncementLinkGenerator(linkSpec, mandator, appUser.UserId, requestUri, applicationPath);
                case LinkedObjectType.News:
                    return new NewsLinkGenerator(linkSpec, mandator, appUser.UserId, requestUri, applicationPath);
                case LinkedObjectType.Library:
                    return new LibraryLinkGenerator(linkSpec, mandator, appUser.UserId, requestUri);
            }

            throw new NotImplementedException($"Received CreateGenerator request for unhandled link item type '{linkSpec.LinkedObjectType}'");
        }

        /// <summary>
        /// Every handled type except TopicArea reads appUser.UserId. Each case chooses which link
        /// types count as valid. DataExchangeArea and TopicArea allow direct only. Document,
        /// LearningProgram, Poll, Test and Video allow direct and info. EduOffer, Training,
        /// TrainingTitle and Module allow info only. Forum gets no type checker, and other types
        /// throw NotImplementedException.
        /// </summary>
        public static ILinkAccessChecker CreateLinkAccessor(LinkDetails linkDetails, 
            IAppUser appUser)
        {
            switch (linkDetails.LinkedObjectType)
            {
                case LinkedObjectType.DataExchangeArea:
                    return new DataExchangeLinkAccessChecker(linkDetails.LinkedObjectId.GetGuid(), appUser.UserId, new DirectOnlyLinkTypeChecker(linkDetails));

                case LinkedObjectType.Document:
                case LinkedObjectType.LearningProgram:
                case LinkedObjectType.Poll:
                case LinkedObjectType.Test:
                case LinkedObjectType.Video:
                    // Demotion runs before the checker is constructed, so the checker receives
                    // linkDetails already carrying the demoted type. The object changed is the
                    // same one the caller passed in.
                    CheckAndDemoteBlockedItemLinkRequest(linkDetails.LinkedObjectId.GetGuid(), appUser.UserId, linkDetails);
                    // Accessibility here rests on the precomputed IsAccessible flag, not on a
                    // fresh block lookup.
                    return new StandardLinkAccessChecker(linkDetails.IsAccessible, new DirectAndInfoLinkTypeChecker(linkDetails));

                case LinkedObjectType.EduOffer:
                    // The unassigned catalog flag makes EduOfferLinkAccessChecker grant access
                    // without any block check or type check.
                    return new EduOfferLinkAccessChecker(linkDetails.LinkedObjectId.GetGuid(), appUser.UserId, new InfoOnlyLinkTypeChecker(linkDetails), linkDetails.IsEduCatalogItemAndUnassigned);

                case LinkedObjectType.Forum:
                    return new ForumLinkAccessChecker(linkDetails.LinkedObjectId.GetGuid(), appUser.UserId);

                case LinkedObjectType.Training:
                case LinkedObjectType.TrainingTitle:
                case LinkedObjectType.Module:
                    CheckAndDemoteBlockedItemLinkRequest(linkDetails.LinkedObjectId.GetGuid(), appUser.UserId, linkDetails);
                    return new StandardLinkAccessChecker(linkDetails.IsAccessible, new InfoOnlyLinkTypeChecker(linkDetails));

                case LinkedObjectType.TopicArea:
                    return new StandardLinkAccessChecker(linkDetails.IsAccessible, new DirectOnlyLinkTypeChecker(linkDetails));

            }

            throw new NotImplementedException(string.Format("Received GetLinkAccessor request for unhandled link item type '{0}'", linkDetails.LinkedObjectType));
        }

        /// <summary>
        /// Used only by CheckAndDemoteBlockedItemLinkRequest, to report item types that cannot be
        /// mapped.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(LinkerFactory));

        /// <summary>
        /// Changes linkDetails.LinkType in place. Info and Auto requests are left as they are. For
        /// other requests, a type with no ItemType counterpart is logged and skipped, and a blocked
        /// item gets its request set to Info. Example: a Direct link to a Test that is blocked for
        /// user 7 leaves this method as an Info request, while the same request for an unblocked
        /// Test stays Direct.
        /// </summary>
        private static void CheckAndDemoteBlockedItemLinkRequest(Guid itemId, int userId, LinkDetails linkDetails)
        {
            // check if item is blocked when a direct or execute link is requested - if that's the case, then we need to demote the request to INFO
            if (linkDetails.LinkType == ItemLinkType.Info || linkDetails.LinkType == ItemLinkType.Auto)
            {
                return;
            }
            var itemType = LinkedObjectTypeConverter.GetItemType(linkDetails.LinkedObjectType);
            if (itemType == ItemType.Unknown)
            {
                Log.Warn(
                    $"Tried to get item type of item {itemId} with linkedObjectType {linkDetails.LinkedObjectType} but it was Unknown, skipping demotion.");
                return;
            }
            if (BOItems.IsItemBlocked(itemId, itemType, userId))
            {
                // this will force info mode
                linkDetails.LinkType = ItemLinkType.Info;
            }

        }
    }
}
