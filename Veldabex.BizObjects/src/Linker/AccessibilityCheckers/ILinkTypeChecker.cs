namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    /// <summary>
    /// Decides whether the requested link type is one that the linked object offers.
    /// </summary>
    public interface ILinkTypeChecker
    {
        bool IsLinkTypeValid();
    }
}
