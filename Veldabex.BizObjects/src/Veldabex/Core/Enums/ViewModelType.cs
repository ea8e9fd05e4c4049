namespace Veldabex.Core.Enums
{
    /// <summary>The view an item is opened in, sent to sp_UserAuthorizedForItem as @viewModelType.</summary>
    public enum ViewModelType
    {
    }
}
