using System;

namespace Veldabex.Core.Enums.Filtering
{
    /// <summary>How an item is assigned to a user; a user's assignments combine as flags.</summary>
    [Flags]
    public enum UserItemAssignmentMode
    {
        None = 0,
        Compulsory = 1,
        Recommended = 2,
        Voluntary = 4
    }
}
