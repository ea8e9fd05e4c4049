/*
 * Fills the video detail tab with the base item fields, the learning objective and the completion
 * threshold. When the user has a viewing status, it also sets a capped percentage and the watched
 * time as a clock string.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Core.Interfaces;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadDetailVideoInfoProperties
    {
        public static void Load(Guid itemId, int? version, IAppUser appUser, DetailVideoInfoTab.Properties props)
        {
            LoadBaseDetailItemProperties.Load(itemId, version, props);

            // GetVideoWithUser supplies the percentage through the out parameter; null means no
            // status, which leaves both status fields unset.
            double? currentStatusPercentage = null;
            var video = BOVideos.GetVideoWithUser(itemId, version, appUser, out currentStatusPercentage);
            if (video != null)
            {
                if (!string.IsNullOrEmpty(video.LearningObjective))
                {
                    props.LearningObjective.SetValue(video.LearningObjective);
                }

                props.ThresholdPercentage.SetValue(video.ThresholdPercent);
                if (currentStatusPercentage.HasValue)
                {
                    // Percentages above 100 are capped at 100 before being stored and used.
                    currentStatusPercentage = currentStatusPercentage.Value > 100.0d ? 100.0d : currentStatusPercentage.Value;
                    props.CurrentStatusPercentage.SetValue(currentStatusPercentage.Value);

                    // Watched seconds are the duration times the percentage divided by 100. For
                    // example, 600 s at 50% gives 300 s, shown as 5:00; 720 s at 100% gives 12:00;
                    // and 3700 s at 100% gives 1:01:40.
                    var timeSpan = TimeSpan.FromSeconds((video.DurationSeconds * currentStatusPercentage.Value) / 100.0d);
                    if (timeSpan.Hours > 0)
                    {
                        props.VideoSeenTime.SetValue($"{timeSpan.Hours}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}");
                    }
                    else if (timeSpan.Minutes > 9)
                    {
                        props.VideoSeenTime.SetValue($"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}");
                    }
                    else
                    {
                        props.VideoSeenTime.SetValue($"{timeSpan.Minutes:D1}:{timeSpan.Seconds:D2}");
                    }
                }
            }
        }

        internal static class Columns
        {
            public const string LEARNINGOBJECTIVE = "learningObjective";

            public const string THRESHOLDPERCENTAGE = "threSholdPercentage";

            public const string CURRENTSTATUSPERCENTAGE = "currentStatusPercentage";
        }
    }
}
