using System;
using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// An organisation unit a user is assigned to and the user's position in it.
    /// </summary>
    public class UserOrgUnitPosition
    {
        public Guid OrganisationUnitId { get; set; }
        public OrganisationUnitPosition Position { get; set; }
    }
}
