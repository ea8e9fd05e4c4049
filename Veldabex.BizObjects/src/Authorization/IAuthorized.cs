using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// An object whose access is governed by an <see cref="Authorization"/>, with the rights a new
    /// object starts with.
    /// </summary>
    public interface IAuthorized
    {
        Authorization Authorization { get; set; }

        /// <summary>The right that the creator's organisation units get on a new object.</summary>
        Right OrgUnitRightDefaultValue { get; }

        /// <summary>The right that everyone gets on a new object.</summary>
        Right GlobalRightDefaultValue { get; }
    }
}
