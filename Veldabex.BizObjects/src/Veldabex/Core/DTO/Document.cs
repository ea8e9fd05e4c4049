/*
 * Carries one versioned document row as plain properties, with no logic of its own.
 */
using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblDocuments as it is versioned.
    /// </summary>
    public class Document
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public string FolderName { get; set; }

        public string Href { get; set; }

        public int Weight { get; set; }

        public DateTime ImportedDate { get; set; }

        public int ImportedByUserId { get; set; }

        /// <summary>
        /// This flag and SendReadConfirmationMail are independent, so confirmation can be required
        /// without any mail going out.
        /// </summary>
        public bool ReadConfirmation { get; set; }

        public string EmailAddresses { get; set; }

        public bool SendReadConfirmationMail { get; set; }
    }
}
