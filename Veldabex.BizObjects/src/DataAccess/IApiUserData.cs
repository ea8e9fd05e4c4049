using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// User data operations offered to the API.
    /// </summary>
    public interface IApiUserData
    {
        /// <summary>Deletes a user on behalf of another user.</summary>
        Result Delete(int userId, int currentUserId);
    }
}
