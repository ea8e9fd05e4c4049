/*
 * Builds the URL for a content theme. Info returns its info page, Direct returns the same page
 * with AutoStart=1, and Execute and ExecuteNew return a javascript: call to OpenThemeWindow.
 * ExecuteLink loads the theme row and its WBT player for the current user, then stores the start
 * URL and player options in instance fields. GenerateLink(out) passes those fields on as
 * LinkOptions.ExecParams and calls ExecuteLink itself when the chosen type did not, so a
 * generator's options reflect its most recent ExecuteLink call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WELRODOR.Utils;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.Core.Configuration;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.UI;

namespace Veldabex.BizObjects.Linker.Generators
{
	public class ThemeLinkGenerator : BaseLinkGenerator
	{
		private readonly IReadOnlyList<ItemLinkType> _linkTypes;

		private readonly Mandator _mandator;

		private readonly Uri _requestUri;

		private readonly string _applicationPath;

		private readonly Guid _themeId;

		private readonly int _current_user_id;
		/// <summary>
		/// An empty string means ExecuteLink has not run on this instance yet; both fields are
		/// written together by ExecuteLink.
		/// </summary>
		private string execUrl = "";
		private string execParams = "";


		public ThemeLinkGenerator(LinkSpecification linkSpecification, Mandator mandator, Uri requestUri, string applicationPath, int current_user_id)
			: base(linkSpecification)
		{
			if (linkSpecification == null)
			{
				throw new ArgumentNullException("linkSpecification");
			}

			if (mandator == null)
			{
				throw new ArgumentNullException("mandator");
			}
			if (requestUri == null)
			{
				throw new ArgumentNullException("requestUri");
			}

			_themeId = CommonHelper.GetGuid(linkSpecification.LinkedObjectId);
			if (_themeId == Guid.Empty)
			{
				throw new ArgumentOutOfRangeException("linkSpecification", "Expected object ID to be a GUID");
			}

			_linkTypes = linkSpecification.LinkTypes;
			_mandator = mandator;
			_requestUri = requestUri;
			_applicationPath = applicationPath;
			_current_user_id = current_user_id;

		}

		public override string GenerateLink()
		{
			foreach (var linkType in _linkTypes)
			{
				if (linkType == ItemLinkType.Info)
				{
					return InfoLinkHelper.GetLink(_mandator, BaseUrl(), _requestUri, _applicationPath);
				}
				if (linkType == ItemLinkType.Direct)
				{
					return InfoLinkHelper.GetLink(_mandator, LinkBuilder.AddQueryParam(BaseUrl(), UrlParams.AutoStart, "1", true),
							_requestUri, _applicationPath);
				}

				if (linkType == ItemLinkType.Execute || linkType == ItemLinkType.ExecuteNew)
				{
					return String.Format("javascript:void({0});void(0);", ExecuteLink(_current_user_id));
				}
			}

			throw new NotImplementedException(string.Format("None of the requested ItemLinkTypes '{0}' are supported.", string.Join(", ", _linkTypes)));
		}

		public override string GenerateLink(out LinkOptions linkOptions)
		{
			var url = GenerateLink();

			// For Info or Direct, GenerateLink never reached ExecuteLink, so it runs here only to
			// fill the options; its returned script is discarded.
			if (execUrl == "")
			{
				ExecuteLink(_current_user_id);
			}

			linkOptions = new LinkOptions()
			{
				ExecParams = new[] { execUrl, execParams }
			};

			return url;
		}

		/// <summary>
		/// The item id is the theme GUID and ItemType is ContentTheme's integer value. After this,
		/// module and edu offer ids are copied from the request and the room's menu id is added.
		/// </summary>
		private string BaseUrl()
		{
			string room = GetRoom();

			string url = LinkBuilder.AddQueryParam(
								 LinkBuilder.AddQueryParam(
										 LinkBuilder.AddQueryParam(
										 LinkBuilder.AddQueryParam("~/default.aspx", UrlParams.Room, room, true),
											 UrlParams.SubRoom, "LearningProgramInfo", true), UrlParams.Item, _themeId, true),
									 UrlParams.ItemType, ItemType.ContentTheme.GetHashCode(), true);

			copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);

			var menuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room);

			url = addMenuParam(url, menuEntry?.Id);

			return url;
		}

		/// <summary>
		/// The parameter is used for the theme row and player lookup, but the field
		/// _current_user_id is used for the start URL. Both callers pass the field, so the two
		/// values match.
		/// </summary>
		private string ExecuteLink(int current_user_id)
		{
			DataRow rowTheme = BOTheme.SelectByID(_themeId, current_user_id);

			// The player is chosen from the theme row's player_id column; themeWidth and
			// themeHeight are read as nullable, so missing sizes pass through as null.
			WbtPlayer wbtPlayer = WbtPlayerManager.GetWbtPlayerForMandatorAndTheme(_mandator, current_user_id, null, DbUtil.GetColumnValue<string>(rowTheme, "player_id"), true);

			execUrl = WbtPlayerManager.GetStartCourseURL(_mandator, _themeId, _requestUri, _applicationPath, _current_user_id);
			execParams = WbtPlayerManager.GetFormattedPlayerStartOptions(wbtPlayer, DbUtil.GetColumnValue<int?>(rowTheme, "themeWidth"), DbUtil.GetColumnValue<int?>(rowTheme, "themeHeight"));

			// Single quotes in the start URL are backslash-escaped so it stays inside the quoted
			// JavaScript argument; for example, a'b becomes a\'b.
			return String.Format("OpenThemeWindow('{0}', '{1}')", execUrl.Replace("'", "\\'"), execParams);
		}
	}
}
