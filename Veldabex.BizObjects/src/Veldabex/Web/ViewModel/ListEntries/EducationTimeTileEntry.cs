/*
 * Holds one item of the education time overview as a settable data object. The full constructor
 * fills identity, texts, links, education time, start of validity and training count, and resolves
 * the item type's display name. Other properties, such as version, certificate state and linked
 * item, keep their defaults until a caller sets them.
 */
using System;
using Veldabex.Core.Enums;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One tile of the education time overview: an item, the learning time it counts, and the
    /// links and certificate state the learner sees on it.
    /// </summary>
    public class EducationTimeTileEntry
    {
        /// <summary>
        /// The empty constructor leaves every property at its default, so ItemTypeTitle is null and
        /// EducationTime is zero.
        /// </summary>
        public EducationTimeTileEntry()
        {
        }

        public EducationTimeTileEntry(Func<string, string> resourceString, Guid itemId, ItemType itemType, string imageUrl, string title, string description,
            string infoUrl, int educationTime, DateTime? availableFrom, int? trainingCount)
        {
            ItemId = itemId;
            ItemType = itemType;
            // The display name comes from the resource key "type" plus the enum name, so
            // ItemType.Video looks up "typeVideo".
            ItemTypeTitle = resourceString("type" + itemType.ToString().Trim());
            ImageUrl = imageUrl;
            Title = title;
            Description = description;
            DetailsUrl = infoUrl;
            EducationTime = educationTime;
            // availableFrom is stored as ValidFrom; ValidTo is not set here.
            ValidFrom = availableFrom;
            TrainingCount = trainingCount;
        }

        public Guid ItemId { get; set; }

        /// <summary>
        /// ItemVersion is not a constructor parameter and stays 0 unless set.
        /// </summary>
        public int ItemVersion { get; set; }

        public ItemType ItemType { get; set; }

        /// <summary>The item type's name in the learner's language.</summary>
        public string ItemTypeTitle { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string ImageUrl { get; set; }

        /// <summary>Learning time in minutes.</summary>
        public int EducationTime { get; set; }

        public int? TrainingCount { get; set; }

        public int? Children { get; set; }

        public string Creator { get; set; }

        public string Editor { get; set; }

        public DateTime? ValidFrom { get; set; }

        public DateTime? ValidTo { get; set; }

        public string ChangeDescription { get; set; }

        /// <summary>
        /// PresentationHours and PresentationMinutes are separate nullable values and are not
        /// derived from EducationTime here.
        /// </summary>
        public int? PresentationHours { get; set; }

        public int? PresentationMinutes { get; set; }

        public string ObjectSearchItemUrl { get; set; }

        public int ItemCreationErrors { get; set; }

        public Guid? QualificationId { get; set; }

        public bool Linked { get; set; }

        public bool IsHidden { get; set; }

        public string Comment { get; set; }

        public string GradeComment { get; set; }

        public string LObjectViewUrl { get; set; }

        public string DetailsUrl { get; set; }

        public bool HasCertificate { get; set; }

        public bool IsCertificateAvailable { get; set; }

        /// <summary>
        /// CertificateId is set independently of the two certificate flags; this class does not
        /// keep them in step.
        /// </summary>
        public Guid? CertificateId { get; set; }

        public Guid? LinkedItemId { get; set; }

        public int? LinkedItemVersion { get; set; }

        public string LinkedItemTitle { get; set; }
    }
}
