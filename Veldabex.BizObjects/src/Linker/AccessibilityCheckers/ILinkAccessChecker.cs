namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    /// <summary>
    /// Decides whether a requested link may be opened by the user.
    /// </summary>
    public interface ILinkAccessChecker
    {
        bool IsLinkAccessible();
    }
}
