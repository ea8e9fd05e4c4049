namespace Veldabex.Web.ViewModel.DTO.React.Enums
{
    /// <summary>
    /// The level a tile's status bar shows; stored as an int.
    /// </summary>
    public enum StatusLevel
    {
        Normal = 0,
        InfoMedium = 1,
        Success = 2
    }
}
