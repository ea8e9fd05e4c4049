/*
 * Lists the role functions as an enum without explicit values, so each member's number is its
 * position, counting from 0. Inserting or reordering members shifts the numbers of those after it.
 */
namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Functions that a role may be granted; the names are the functions' shortcuts.
    /// </summary>
    public enum Function
    {
        ADMINTOOL_INHALTE_TRAININGS_LIST_CANCELPARTICIPATION,
        AdminTooLTraining_Bookings,
        CanManageQuestionCategoryPermissionsAtQuestionPool,
        ContentManagement,
        HideUnassignedItemsForTGM,
        OUItems,
        PFUSelection,
        ProcessBookingConfirmPending,
        RecertificationMenuEditPopup_UserComboBox,
        RecertificationStatus_ColumnHeaderLinkButton,
        RecertificationsFromWithinAReminderPeriod_FilterButton,
        RecertificationsNotSuccessfull_FilterButton,
        ReportFunctions,
        SHOW_ITEMS_FULL,
        SeeAllTrainingsWithLimitedView,
        SysAdminFunctions,
        SysAdmin_LmsContentManagement_EducationalOfferPlanning,
        VIEW_EDUCATION_ADMIN_CONTENT,
        WaitingListManagement_Participants_Delete,
        loAdminCanSeeAllItems,
        /// <summary>
        /// This member is numbered 20, the last of 21. A member appended after it takes 21 and
        /// leaves the others unchanged.
        /// </summary>
        loAdminCanSeeAllOrgUnits,
    }
}
