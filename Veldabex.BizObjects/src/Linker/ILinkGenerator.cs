/*
 * Produces a link as text, optionally also returning how to open it.
 */
namespace Veldabex.BizObjects.Linker
{
    public interface ILinkGenerator
    {
        string GenerateLink();

        string GenerateLink(out LinkOptions linkOptions);
    }
}
