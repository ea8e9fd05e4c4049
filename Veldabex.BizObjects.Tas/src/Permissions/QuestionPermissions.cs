/*
 * Declares a serializable QuestionPermissions class that, unlike QuestionCategoryPermissions, does
 * not derive from Permissions and holds no state.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.Permissions
{
    [Serializable]
    public class QuestionPermissions
    {
        public QuestionPermissions()
        { }
    }
}
