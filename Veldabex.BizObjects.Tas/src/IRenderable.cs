namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Marks the element classes that the HTML rendering has a Render method for.
    /// </summary>
    public interface IRenderable
    {
    }
}
