using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// An object whose rights follow a related item, as a training event follows its course.
    /// </summary>
    public interface IRelatedAuthorization
    {
        Authorization Authorization { get; }

        /// <summary>The global right of the related item.</summary>
        Right GetRelatedGlobalRight(AppUser appUser);

        /// <summary>Takes over the related item's rights.</summary>
        void TakeAuthorizationOfRelatedItem(AppUser appUser);
    }
}
