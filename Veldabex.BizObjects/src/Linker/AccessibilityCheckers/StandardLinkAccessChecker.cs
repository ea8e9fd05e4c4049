/*
 * Combines an accessibility flag computed by the caller with the link type checker's verdict. It
 * does no lookup of its own, and a false flag skips the type check.
 */
namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    public class StandardLinkAccessChecker : ILinkAccessChecker
    {
        private readonly bool _isAccessible;
        private readonly ILinkTypeChecker _linkCheker;

        public StandardLinkAccessChecker(bool isAccessible, ILinkTypeChecker linkCheker)
        {
            _isAccessible = isAccessible;
            _linkCheker = linkCheker;
        }

        public  bool IsLinkAccessible()
        {
            return _isAccessible && _linkCheker.IsLinkTypeValid();
        }
    }
}
