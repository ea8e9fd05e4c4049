/*
 * Builds the URL for an education offer from a link specification. The requested link types are
 * walked in order, and the first supported one decides the result. Info and Direct produce the
 * same relative info-page link, which InfoLinkHelper then resolves. Execute and ExecuteNew produce
 * an absolute Default.aspx URL instead. If no requested type is supported, including an empty
 * list, a NotImplementedException names the whole list.
 */
using System;
using System.Collections.Generic;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.Core.Enums;
using Veldabex.Web.UI;

namespace Veldabex.BizObjects.Linker.Generators
{
	public class EduOfferLinkGenerator : BaseLinkGenerator
	{
		private readonly Guid _eduOfferId;

		private readonly IReadOnlyList<ItemLinkType> _linkTypes;

		private readonly Mandator _mandator;

		private readonly Uri _requestUri;

		private readonly string _applicationPath;

		private static readonly ILog Log = LogManager.GetLogger(typeof (EduOfferLinkGenerator));

		/// <summary>
		/// The linked object id must parse to a non-empty GUID, so a missing or unparsable id fails
		/// here and not later in GenerateLink. applicationPath is stored as given.
		/// </summary>
		public EduOfferLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath)
			: base(linkSpec)
		{
			if (linkSpec == null)
			{
				throw new ArgumentNullException("linkSpec");
			}
			if (mandator == null)
			{
				throw new ArgumentNullException("mandator");
			}
			if (requestUri == (Uri)null)
			{
				throw new ArgumentNullException("requestUri");
			}

			_eduOfferId = CommonHelper.GetGuid(linkSpec.LinkedObjectId);

			if (_eduOfferId == Guid.Empty)
			{
				throw new ArgumentOutOfRangeException("linkSpec", "Expected object ID to be a non empty GUID");
			}

			_linkTypes = linkSpec.LinkTypes;
			_mandator = mandator;
			_requestUri = requestUri;
			_applicationPath = applicationPath;
		}

		public override string GenerateLink()
		{
			// The room comes from the base class and is computed once, before the loop, because
			// both branches use it.
			string room = GetRoom();

			foreach (ItemLinkType linkType in _linkTypes)
			{
				if (linkType == ItemLinkType.Info || linkType == ItemLinkType.Direct)
				{
					// Direct has no separate form for edu offers; it is only logged and then built
					// exactly like Info.
					if (linkType == ItemLinkType.Direct)
					{
						Log.InfoFormat("Generating edu offer direct link as info link for edu offer '{0}'", _eduOfferId);
					}

					// Parameters are added innermost first: Room, SubRoom=EduOfferInfo, the offer
					// id, ItemType and fullSize=true. ItemType.EduOffer.GetHashCode() yields the
					// enum's underlying integer value.
					string internalUrl = LinkBuilder.AddQueryParam(LinkBuilder.AddQueryParam(
																	LinkBuilder.AddQueryParam(
																		LinkBuilder.AddQueryParam(
																			LinkBuilder.AddQueryParam("~/Default.aspx", UrlParams.Room, room, true),
																			UrlParams.SubRoom, "EduOfferInfo", true),
																		UrlParams.EduOffer, _eduOfferId, true),
																	UrlParams.ItemType, ItemType.EduOffer.GetHashCode(),
																	true), "fullSize", "true", true);

					var menuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room);

					// menuEntry?.Id is null when the room has no menu entry; that null is passed
					// on to addMenuParam.
					internalUrl = addMenuParam(internalUrl, menuEntry?.Id);

					return InfoLinkHelper.GetLink(_mandator, internalUrl, _requestUri, _applicationPath);
				}
				if (linkType == ItemLinkType.Execute || linkType == ItemLinkType.ExecuteNew)
				{
					// This branch skips both the menu lookup and InfoLinkHelper.GetLink. It maps
					// Default.aspx to a root-absolute path for this mandator, adds Room and
					// eduOfferId, and puts the offer id in the fragment as well.
					return LinkBuilder.AddFragment(LinkBuilder.AddQueryParam(
						LinkBuilder.AddQueryParam(
							InfoLinkHelper.MapPathToRootAbsolute("~/Default.aspx", _requestUri, _applicationPath, _mandator.Id),
							"Room", room, true), "eduOfferId", _eduOfferId, true), _eduOfferId.ToString(), true);
				}
			}

			throw new NotImplementedException(string.Format("None of the requested ItemLinkTypes '{0}' are supported.", string.Join(", ", _linkTypes)));
		}
	}
}
