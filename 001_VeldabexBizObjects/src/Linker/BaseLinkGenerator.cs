using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// Base of the generators that build the link of one kind of object.
    /// </summary>
    public abstract class BaseLinkGenerator
    {
        protected BaseLinkGenerator(LinkSpecification linkSpec)
        {
            LinkSpecification = linkSpec;
        }

        protected LinkSpecification LinkSpecification { get; }

        public abstract string GenerateLink();

        /// <summary>
        /// Adds the menu entry the page opens under; without an entry the URL stays as it is.
        /// </summary>
        protected string addMenuParam(string url, object menuEntryId)
        {
            return menuEntryId == null ? url : LinkBuilder.AddQueryParam(url, UrlParams.Menu, menuEntryId, true);
        }
    }
}
