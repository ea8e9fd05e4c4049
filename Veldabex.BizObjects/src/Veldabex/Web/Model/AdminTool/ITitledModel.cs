namespace Veldabex.Web.Model.AdminTool
{
    /// <summary>
    /// An administration model that carries a title.
    /// </summary>
    public interface ITitledModel
    {
        string ModelTitle { get; }
    }
}
