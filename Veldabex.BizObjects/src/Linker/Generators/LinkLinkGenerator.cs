/*
 * Builds the URL for a stored link item. Info returns an info page for the item. Execute and
 * ExecuteNew load the link record and return a javascript: URL that opens its target in a new
 * window. Loading uses the permission-checked read unless the specification asks to skip checks.
 * Any other type, or an empty list, ends in NotImplementedException.
 */
using System;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
	public class LinkLinkGenerator : BaseLinkGenerator
	{
		private readonly Guid _linkId;

		private readonly LinkSpecification _linkSpec;

		private readonly Mandator _mandator;

		private readonly IAppUser _appUser;

		private readonly Uri _requestUri;

		private readonly string _applicationPath;

		/// <summary>
		/// Arguments are stored as given. _linkId is used only by BaseUrl, while the Execute branch
		/// reads the id again from _linkSpec.
		/// </summary>
		public LinkLinkGenerator(LinkSpecification linkSpec, Mandator mandator, IAppUser appUser, Uri requestUri, string applicationPath)
			: base(linkSpec)
		{
			_linkId = CommonHelper.GetGuid(linkSpec.LinkedObjectId);
			_linkSpec = linkSpec;
			_mandator = mandator;
			_appUser = appUser;
			_requestUri = requestUri;
			_applicationPath = applicationPath;
		}

		public override string GenerateLink()
		{
			foreach (var linkType in _linkSpec.LinkTypes)
			{
				if (linkType == ItemLinkType.Info)
				{
					return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
				}
				if (linkType == ItemLinkType.Execute || linkType == ItemLinkType.ExecuteNew)
				{
					ILinkData linkDataSvc = new BOLinks();

                    Web.Model.AdminTool.ContentManagement.LinkModel linkModel;

					// The specification's flag chooses between the two reads; both take the same
					// id and user.
					if (_linkSpec.ShouldExcludePermissionChecks)
					{
						linkModel = linkDataSvc.GetLinkWithoutPermissionCheck(CommonHelper.GetGuid(_linkSpec.LinkedObjectId), _appUser);
					}
					else
					{
						linkModel = linkDataSvc.GetLink(CommonHelper.GetGuid(_linkSpec.LinkedObjectId), _appUser);
					}

					// A missing record, for example one hidden by the permission check, gives an
					// empty string rather than an exception. void(...) discards the window-open
					// call's return value, so the current page is not replaced.
					return linkModel == null ? string.Empty : string.Format("javascript:void({0});", LinkBuilder.BuildJsWindowOpenLink(linkModel.Url, "_blank", null));
				}
			}

			throw new NotImplementedException(string.Format("None of the requested ItemLinkTypes '{0}' are supported.", string.Join(", ", _linkSpec.LinkTypes)));
		}

		/// <summary>
		/// Recomputed on every read. Parameters are added innermost first: Room, SubRoom=LinkInfo,
		/// the item id, ItemType and showLink=1. Module and edu offer ids are then copied from the
		/// request, and the room's menu id is added.
		/// </summary>
		private string BaseUrl
		{
			get
			{
				string room = GetRoom();

				string url = LinkBuilder.AddQueryParam(LinkBuilder.AddQueryParam(
														LinkBuilder.AddQueryParam(
															LinkBuilder.AddQueryParam(
																LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, room, true),
																UrlParams.SubRoom, "LinkInfo", true), UrlParams.Item, _linkId, true),
														UrlParams.ItemType, ItemType.Link.GetHashCode(), true), "showLink", "1", true);

				copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);

				var menuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room);

				url = addMenuParam(url, menuEntry?.Id);

				return url;
			}
		}
	}
}
