/*
 * Forms the root of the settings tree. VeldabexSettings and FeaturesSettings each hold one
 * setting-reader function and hand it to a new child settings object on every property access, so
 * nothing is cached here.
 */
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    public class FeaturesSettings
    {
        private System.Func<string, string> _setting;

        public FeaturesSettings(System.Func<string, string> setting)
        {
            this._setting = setting;
        }

        public TrainingsSettings Trainings => new TrainingsSettings(_setting);

        public MSTeamsSettings MSTeams => new MSTeamsSettings(_setting);

        public RecertificationSettings Recertification => new RecertificationSettings(_setting);

    }

    public class VeldabexSettings
    {
        private System.Func<string, string> _setting;

        public VeldabexSettings(System.Func<string, string> setting)
        {
            this._setting = setting;
        }

        /// <summary>
        /// Each section wrapper receives the same reader function this object was built with.
        /// </summary>
        public FeaturesSettings Features => new FeaturesSettings(_setting);

        public AdminToolSettings AdminTool => new AdminToolSettings(_setting);

        public LearnerDesktopSettings LearnerDesktop => new LearnerDesktopSettings(_setting);

        public ApiSettings API => new ApiSettings(_setting);

        public JobsSettings Jobs => new JobsSettings(_setting);

        public AuthenticationSettings Authentications => new AuthenticationSettings(_setting);

        public GeneralSettings General => new GeneralSettings(_setting);        
    }
}
