/*
 * Builds the URL for a video. Info opens the VideoInfo page and Direct opens the same page with
 * AutoStart=1. Execute and ExecuteNew open Lightbox.aspx in the Curriculum room with the
 * VideoPlayer or VideoPlayerNew sub-room respectively. GenerateLink(out) sets IsOverlay from
 * whether Execute appears anywhere in the requested list, not from which type produced the URL.
 * For example, [Info, Execute] returns the info link with IsOverlay true.
 */
using System;
using System.Collections.Generic;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.Core.Enums;
using Veldabex.Web.UI;
using System.Web;
using System.Linq;

namespace Veldabex.BizObjects.Linker.Generators
{
	public class VideoLinkGenerator : BaseLinkGenerator
	{
		private readonly Guid _videoId;

		private readonly IReadOnlyList<ItemLinkType> _linkTypes;

		private readonly Mandator _mandator;

		private readonly Uri _requestUri;

		private readonly string _applicationPath;

		private static readonly ILog Log = LogManager.GetLogger(typeof(VideoLinkGenerator));
		private readonly string _eduOffer_id;
		private readonly string _module_id;

		/// <summary>
		/// Rejects null arguments other than applicationPath, and rejects a linked object id that
		/// does not parse to a non-empty GUID.
		/// </summary>
		public VideoLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath)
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

			_videoId = CommonHelper.GetGuid(linkSpec.LinkedObjectId);

			if (_videoId == Guid.Empty)
			{
				throw new ArgumentOutOfRangeException("linkSpec", "Expected object ID to be a non empty GUID");
			}

			_linkTypes = linkSpec.LinkTypes;
			_mandator = mandator;
			_requestUri = requestUri;
			_applicationPath = applicationPath;

			// The two query values are read from the request URI once, at construction, and are
			// null when the key is absent.
			var queryValues = HttpUtility.ParseQueryString(_requestUri.Query);

			_eduOffer_id = queryValues["eduOffer_id"];
			_module_id = queryValues["module_id"];
		}

		public override string GenerateLink()
		{
			foreach (var linkType in _linkTypes)
			{
				if (linkType == ItemLinkType.Info)
				{
					return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
				}
				if (linkType == ItemLinkType.Direct)
				{
					return InfoLinkHelper.GetLink(_mandator, LinkBuilder.AddQueryParam(BaseUrl, UrlParams.AutoStart, "1", true), _requestUri, _applicationPath);
				}
				if (linkType == ItemLinkType.Execute)
				{
					// The lightbox URL ignores the room from GetRoom and always uses Curriculum,
					// with the video id under UrlParams.Id.
					string url = LinkBuilder.AddQueryParam(LinkBuilder.AddQueryParam(
															LinkBuilder.AddQueryParam("~/Lightbox.aspx", UrlParams.Room, "Curriculum", true), "SubRoom", "VideoPlayer", true), UrlParams.Id,
														_videoId, true);

					var curriculumMenuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey("Curriculum");

					// The menu id is added only when the Curriculum room has a menu entry;
					// otherwise the URL is resolved without one.
					if (curriculumMenuEntry != null)
					{
						url = LinkBuilder.AddQueryParam(url, UrlParams.Menu, curriculumMenuEntry.Id, true);
					}

					return InfoLinkHelper.GetLink(_mandator, url, _requestUri, _applicationPath);
				}
				if (linkType == ItemLinkType.ExecuteNew)
				{
					string url = LinkBuilder.AddQueryParam(LinkBuilder.AddQueryParam(
															LinkBuilder.AddQueryParam("~/Lightbox.aspx", UrlParams.Room, "Curriculum", true), "SubRoom", "VideoPlayerNew", true), UrlParams.Id,
														_videoId, true);

					var curriculumMenuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey("Curriculum");

					if (curriculumMenuEntry != null)
					{
						url = LinkBuilder.AddQueryParam(url, UrlParams.Menu, curriculumMenuEntry.Id, true);
					}

					return InfoLinkHelper.GetLink(_mandator, url, _requestUri, _applicationPath);
				}
			}

			throw new NotImplementedException(string.Format("None of the requested ItemLinkTypes '{0}' are supported.", string.Join(", ", _linkTypes)));
		}

		public override string GenerateLink(out LinkOptions linkOptions)
		{
			linkOptions = new LinkOptions
			{
				IsOverlay = _linkTypes.Contains(ItemLinkType.Execute)
			};

			return GenerateLink();
		}

		/// <summary>
		/// Recomputed on every read, so Direct gets a fresh copy before AutoStart=1 is appended.
		/// Module and edu offer ids are copied from the request and the room's menu id is added
		/// after the item parameters.
		/// </summary>
		private string BaseUrl
		{
			get
			{
				string room = GetRoom();

				string url = LinkBuilder.AddQueryParam(LinkBuilder.AddQueryParam(
														LinkBuilder.AddQueryParam(
															LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, room, true), UrlParams.SubRoom, "VideoInfo",
															true), UrlParams.Item, _videoId, true), UrlParams.ItemType, ItemType.Video.GetHashCode(), true);

				copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);

				var menuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room);

				url = addMenuParam(url, menuEntry?.Id);

				return url;
			}
		}
	}
}
