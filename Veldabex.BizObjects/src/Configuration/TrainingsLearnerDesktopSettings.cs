/*
 * Stores the setting-reader function passed to its constructor for learner desktop training
 * settings.
 */
using System;

namespace Veldabex.BizObjects.Configuration
{

    public class TrainingsLearnerDesktopSettings
    {
        private Func<string, string> _setting;

        public TrainingsLearnerDesktopSettings(Func<string, string> setting)
        {
            this._setting = setting;
        }
    }
}
