using System;

namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Why a passed item may be scored again before it expires: the override alert has been sent,
    /// the item is ready for new credit points, or both.
    /// </summary>
    [Flags]
    public enum VoluntaryOverrideTrigger
    {
        None = 0,
        OverrideEmailInPast = 1,
        ReadyForNewScore = 2,
        OverrideEmailInPast_And_ReadyForNewScore = OverrideEmailInPast | ReadyForNewScore
    }
}
