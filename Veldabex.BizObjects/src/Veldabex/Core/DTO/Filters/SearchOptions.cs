using System.Collections.Generic;
using Veldabex.Core.Enums;
using Veldabex.Core.Enums.Filtering;

namespace Veldabex.Core.DTO.Filters
{
    /// <summary>
    /// Filter of an education card query: whose history (one user, or the users of organisation
    /// units and target groups), which item types, states, assignments and certificates.
    /// </summary>
    public class SearchOptions
    {
        public SearchOptions(List<System.Guid> orgUnits, List<int> targetGroups, bool qualificationsOnly)
        {
            OrgUnits = orgUnits;
            TargetGroups = targetGroups;
            OptionMode = qualificationsOnly ? OptionMode.Qualification : OptionMode.Items;
        }

        public SearchOptions(int userId, bool qualificationsOnly)
            : this(null, null, qualificationsOnly)
        {
            UserId = userId;
        }

        public int? UserId { get; set; }

        public List<System.Guid> OrgUnits { get; set; }

        public List<int> TargetGroups { get; set; }

        public string GlobalFilter { get; set; }

        public OptionMode OptionMode { get; set; }

        public EducationCardArea Area { get; set; }

        public ItemType Types { get; set; }

        public ItemsStatus Status { get; set; }

        public UserItemAssignmentMode AssignmentMode { get; set; }

        public CertificateFilter Certificate { get; set; }

        public bool OULeafManagersOnly { get; set; }

        public bool IsAuthorizedForAllTgsContent { get; set; }
    }
}
