namespace Veldabex.Web.ViewModel.DTO.React.Enums
{
    /// <summary>
    /// The sprite icons of the tiles; the name is the icon's CSS class.
    /// </summary>
    public enum SpriteIconName
    {
        calendar,
        Date_ClassRoom
    }
}
