using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// What the link generators share: the room a link opens in, the caller's extra query
    /// parameters, the menu parameter and the query values taken over from the current request.
    /// </summary>
    public abstract class BaseLinkGenerator : ILinkGenerator
    {
        protected bool _isEduHistoryRoom;

        protected BaseLinkGenerator()
        {
        }

        protected BaseLinkGenerator(LinkSpecification linkSpec)
        {
            LinkSpecification = linkSpec;
            _isEduHistoryRoom = linkSpec is LinkRoomDetails details && details.IsEduHistory;
        }

        protected LinkSpecification LinkSpecification { get; }

        /// <summary>Query parameters the caller adds to the link; an explicit Menu wins over the generator's.</summary>
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public abstract string GenerateLink();

        public virtual string GenerateLink(out LinkOptions linkOptions)
        {
            linkOptions = new LinkOptions();
            return GenerateLink();
        }

        /// <summary>
        /// The room the object's page opens in: the education catalogue, the education history or
        /// the learner's curriculum.
        /// </summary>
        protected string GetRoom()
        {
            if (LinkSpecification != null && LinkSpecification.IsEduCatalogRoom)
            {
                return "EduOffers";
            }
            return _isEduHistoryRoom ? "EducationHistory" : "Curriculum";
        }

        /// <summary>
        /// Sets the Menu parameter: the caller's, else the given menu entry id; with neither the
        /// url stays as it is.
        /// </summary>
        protected string addMenuParam(string url, object menuId = null)
        {
            if (Parameters.TryGetValue(UrlParams.Menu, out var menu) && menu != null)
            {
                return url.AddQueryParam(UrlParams.Menu, menu, true);
            }
            return menuId == null ? url : url.AddQueryParam(UrlParams.Menu, menuId, true);
        }

        protected void AddParameters(ref string url)
        {
            foreach (var parameter in Parameters)
            {
                url = url.AddQueryParam(parameter.Key, parameter.Value, true);
            }
        }

        /// <summary>
        /// Takes over the named id parameters of the request that hold a GUID.
        /// </summary>
        protected void copyQueryIdParams(Uri requestUri, string[] names, ref string url)
        {
            var query = HttpUtility.ParseQueryString(requestUri.Query);
            foreach (var name in names)
            {
                if (Guid.TryParse(query[name], out var id))
                {
                    url = url.AddQueryParam(name, id, true);
                }
            }
        }

        /// <summary>
        /// Takes over every parameter of the request that the url does not set yet, except the
        /// named ones.
        /// </summary>
        protected void copyQueryParams(Uri requestUri, string[] nonCopyParams, ref string url)
        {
            var query = HttpUtility.ParseQueryString(requestUri.Query);
            var question = url.IndexOf('?');
            var present = HttpUtility.ParseQueryString(question < 0 ? string.Empty : url.Substring(question + 1));
            foreach (var name in query.AllKeys.Where(key => key != null))
            {
                if (nonCopyParams.Contains(name, StringComparer.OrdinalIgnoreCase) || present[name] != null)
                {
                    continue;
                }
                url = url.AddQueryParam(name, query[name], true);
            }
        }
    }
}
