using Veldabex.Core.Enums;
using System;
using System.Configuration;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// This configuration section handles settings related to the Learner Desktop.
    /// </summary>
    public class LearnerDesktopSettings : ConfigurationReader
    {
        /// <summary>
        /// Initializes a new object to read Learner Desktop settings with the given setting reader.
        /// </summary>
        /// <param name="settingReader">The setting reader</param>
        public LearnerDesktopSettings(Func<string, string> settingReader) : base(settingReader) { }


        /// <summary>
        /// Provides access to LearnerDesktop UI settings.
        /// </summary>
        public UISettings UI { get { return new UISettings(_settingReader); } }


        /// <summary>
        /// Determines when an itemtype manager can be an alternative manager when booking an event, This
        /// affects certain itemtypes like scorm, elearning, or field based training
        /// </summary>
        /// <param name="itemType">indicates the type of itemtype</param>
        /// <returns>allow (true) or disallow (false) using alternative manager</returns>
        public bool AllowAlternativeManagerWhenBooking(ItemType itemType)
        {
            var settingSpecificKey = new DynamicConfigurationValue() { Key = "LearnerDesktop.Booking.AllowAlternativeManagerWhenBooking.{0}", Placeholders = new object[] { itemType.ToString() } };
            // An item-type key takes precedence over AllItemTypes. Without either, alternative
            // managers are disallowed.
            var settingFallbackKey = new DynamicConfigurationValue() { Key = "LearnerDesktop.Booking.AllowAlternativeManagerWhenBooking.{0}", Placeholders = new object[] { ItemType.AllItemTypes } };
            var result = new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = settingSpecificKey,
                FallbackValue = settingFallbackKey,
                DefaultValue = false
            }.Value;
            return result;
        }

        public int? RatingAvailabilityWeeks
        {
            // Null when the setting is absent. A non-numeric value is handled however
            // CommonHelper.GetInt handles it.
            get { return CommonHelper.GetInt(_settingReader("LearnerDesktop.RatingAvailabilityWeeks")); }
        }

        public int? LoadingIndicatorWaitTimeSeconds
        {
            get { return CommonHelper.GetInt(_settingReader("LearnerDesktop.LoadingIndicatorWaitTimeSeconds")); }
        }
    }
}
