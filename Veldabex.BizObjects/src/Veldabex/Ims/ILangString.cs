namespace Veldabex.Ims
{
    /// <summary>A text of a manifest's metadata in one language.</summary>
    public interface ILangString
    {
        string Lang { get; }

        string Text { get; }
    }
}
