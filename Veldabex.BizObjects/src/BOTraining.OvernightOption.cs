namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// Overnight stay offered with a training; the numbers are the ones the
        /// "AdminTool.Inhalt.Trainings.OvernightOptions" setting lists.
        /// </summary>
        public enum OvernightOption
        {
            NotSpecified = 0,
            NoOvernight = 1,
            ViaDate = 2,
            DayBefore = 3,
            FollowingDay = 4,
            DayBeforeAndFollowingDay = 5,
            /// <summary>A stay is asked for, on the dates given with it.</summary>
            Overnight_StayRequested = ViaDate
        }
    }
}
