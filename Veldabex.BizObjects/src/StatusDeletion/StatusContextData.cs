using System;
using Veldabex.Core.Enums;
using Veldabex.Ims.Models.Sp;

namespace Veldabex.BizObjects.StatusDeletion
{
    /// <summary>
    /// A status and the rows that belong to it (session, certificate, education time), as the
    /// status deletion manager needs them to pre-delete, restore or erase it.
    /// </summary>
    public class StatusContextData
    {
        public StatusContextData(StatusDeletionInfo status)
            : this(status.StatusId, status.UserId, status.ItemId, status.IsExternal, status.ItemType, status.StartDate,
                  status.SessionId, status.CertificateId, status.EducationTimeId, status.ArchivedUserId, status.IsLatestStatusForSession)
        {
        }

        public StatusContextData(Guid statusId, int originalUserId, Guid itemId, bool isExternal, ItemType itemType, DateTime startDate,
            Guid? sessionId, Guid? certificateId, Guid? educationTimeId, int? archivedUserId, bool isLatestStatusForSession)
        {
            StatusId = statusId;
            OriginalUserId = originalUserId;
            ItemId = itemId;
            IsExternal = isExternal;
            ItemType = itemType;
            StartDate = startDate;
            SessionId = sessionId;
            CertificateId = certificateId;
            EducationTimeId = educationTimeId;
            ArchivedUserId = archivedUserId;
            IsLatestStatusForSession = isLatestStatusForSession;
        }

        public Guid StatusId { get; }

        /// <summary>The user the status was earned by, also while it belongs to the archive user.</summary>
        public int OriginalUserId { get; }

        public Guid ItemId { get; }

        public bool IsExternal { get; }

        public ItemType ItemType { get; }

        public DateTime StartDate { get; }

        public Guid? SessionId { get; }

        public Guid? CertificateId { get; }

        public Guid? EducationTimeId { get; }

        /// <summary>Null when not known yet; the manager then looks it up.</summary>
        public int? ArchivedUserId { get; }

        /// <summary>Whether no later status shares the session, so the session goes with this status.</summary>
        public bool IsLatestStatusForSession { get; }
    }
}
