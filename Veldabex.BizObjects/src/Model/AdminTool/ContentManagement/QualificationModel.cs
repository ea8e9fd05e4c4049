using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Admin model of a qualification: an object (tblObjects) with the education time its holders
    /// must reach per period, the items that count towards it and the target groups it applies to.
    /// </summary>
    [Serializable]
    public class QualificationModel : ObjectModel
    {
        public QualificationModel()
        {
            Type = BOObjects.ObjectType.Qualification;
        }

        public string CodeKey { get; set; }

        /// <summary>
        /// Education time (minutes) a holder must reach in a qualification period.
        /// </summary>
        public int? MinTime { get; set; }

        /// <summary>
        /// Education time (minutes) a holder must reach each year.
        /// </summary>
        public int? MinTimeYearly { get; set; }

        public int? QualificationPeriodMonths { get; set; }

        /// <summary>
        /// When a qualification period begins, as stored (tinyint).
        /// </summary>
        public int QualificationPeriodBeginning { get; set; }

        public bool UserQualificationPeriodsStarted { get; set; }

        public int? RollingPeriodMonths { get; set; }

        public bool SaveEducationTimeFromTransitionalYear { get; set; }

        public List<int> AssignedTargetGroups { get; set; } = new List<int>();

        /// <summary>
        /// The items that count towards the qualification: id and title.
        /// </summary>
        public Dictionary<Guid, string> ItemsAssigned { get; set; } = new Dictionary<Guid, string>();

        public List<string> Exchangers { get; set; } = new List<string>();
    }
}
