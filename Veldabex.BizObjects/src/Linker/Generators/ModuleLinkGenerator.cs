/*
 * Builds the info-page link for a module, whichever supported link type is requested. Info,
 * Direct, Execute and ExecuteNew all take the same branch; a Direct request is only logged as
 * being served as an info link. The page's sub-room is chosen from the module's stored view mode.
 * The URL is then extended with base-class parameters and the EduOffer id from the current
 * request, and InfoLinkHelper.GetLink turns the relative default.aspx URL into the final link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for module objects
    /// </summary>
    public class ModuleLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _moduleId;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        /// <summary>
        /// Shared by all instances and used only to record Direct requests.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ModuleLinkGenerator));

        /// <summary>
        /// Initializes a new instance of the ModuleLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        public ModuleLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath) 
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));

            _moduleId = linkSpec.LinkedObjectId.GetGuid();
            if (_moduleId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a non empty GUID");
            }
            _linkTypes = linkSpec.LinkTypes;
            _mandator = mandator;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
        }

        public override string GenerateLink()
        {
            foreach (var linkType in _linkTypes)
            {
                // The first entry of any of these four types decides, and since all of them
                // produce the same URL, the order of such entries does not matter. A list with
                // none of them throws below.
                if (linkType is ItemLinkType.Info or ItemLinkType.Direct or ItemLinkType.Execute or ItemLinkType.ExecuteNew)
                {
                    if (linkType == ItemLinkType.Direct)
                    {
                        Log.InfoFormat("Generating module direct link as info link for module '{0}'", 
                            _moduleId);
                    }
                    var room = GetRoom();
                    // Looked up on every call, so a change to the view mode shows in the next
                    // generated link.
                    var viewMode = (ModuleViewMode)BOModules.GetViewMode(_moduleId).Value;
                    var subRoom = string.Empty;

                    // A view mode other than these three leaves subRoom empty, and the SubRoom
                    // parameter is still added with that empty value.
                    switch (viewMode)
                    {
                        case ModuleViewMode.List:
                            subRoom = "ModuleInfoList";
                            break;
                        case ModuleViewMode.Groupings:
                            subRoom = "ModuleInfoGrouping";
                            break;
                        case ModuleViewMode.LearningProcess:
                            subRoom = "ModuleInfoLearningPath";
                            break;
                    }
                    string url = LinkBuilder.AddQueryParam("~/default.aspx", UrlParams.Room, room, true);
                    url = LinkBuilder.AddQueryParam(url, UrlParams.SubRoom, subRoom, true);
                    url = LinkBuilder.AddQueryParam(url, UrlParams.Module, _moduleId, true);
                    url = LinkBuilder.AddQueryParam(url, UrlParams.ItemType, (int)ItemType.Module, true);

                    // _isEduHistoryRoom comes from the base class; in that room ShowItems is left
                    // out.
                    if (!_isEduHistoryRoom)
                    {
                        url = LinkBuilder.AddQueryParam(url, UrlParams.ShowItems, "1", true);
                    }
                    
                    AddParameters(ref url);
                    // Only EduOffer is copied from the request, because the module id was already
                    // set from _moduleId above.
                    copyQueryIdParams(_requestUri, new[] { UrlParams.EduOffer }, ref url);
                    url = addMenuParam(url, _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room)?.Id);

                    return InfoLinkHelper.GetLink(_mandator, url, _requestUri, _applicationPath);
                }
            }
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }
    }
}
