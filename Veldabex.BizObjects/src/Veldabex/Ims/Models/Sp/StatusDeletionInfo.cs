using System;
using Veldabex.Core.Enums;

namespace Veldabex.Ims.Models.Sp
{
    /// <summary>
    /// One status row returned by sp_GetStatusesToBePreDeleted and
    /// sp_GetStatusesToBePhysicallyDeleted; Dapper maps the columns by these names.
    /// </summary>
    public class StatusDeletionInfo
    {
        public Guid StatusId { get; set; }

        public int UserId { get; set; }

        public string UserName { get; set; }

        /// <summary>The user's archive user; null while the user has none.</summary>
        public int? ArchivedUserId { get; set; }

        public Guid ItemId { get; set; }

        public ItemType ItemType { get; set; }

        public bool IsExternal { get; set; }

        public DateTime StartDate { get; set; }

        public Guid? SessionId { get; set; }

        public Guid? CertificateId { get; set; }

        public Guid? EducationTimeId { get; set; }

        public bool IsLatestStatusForSession { get; set; }
    }
}
