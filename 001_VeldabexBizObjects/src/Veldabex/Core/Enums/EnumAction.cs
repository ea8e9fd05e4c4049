namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Actions written to the action log.
    /// </summary>
    public enum EnumAction
    {
        ActRestorePreDeletedStatuses,
        ActNewCertificate,
        ActAssignEduOfferToTargetGroup,
        ActAssignItemToModule,
        ActAssignModuleToEduOffers,
        ActEditDocument,
        ActEditEduOffer,
        ActEditLink,
        ActEditRatingCategory,
        ActEditTargetGroup,
        ActEditTargetGroupAssignmentRule,
        ActEditTopicArea,
        ActImportDocument,
        ActInsertModule,
        ActNewEduOffer,
        ActNewLink,
        ActNewRatingCategory,
        ActNewTargetGroup,
        ActNewTargetGroupAssignmentRule,
        ActNewTopicArea,
        ActRemoveItemFromModule,
        ActSetModuleItemAssignmentMode,
        ActUpdateModule,
        ActNewMainFocus,
        ActEditMainFocus,
        TestCreated,
        TestUpdated,
        DLDBQuestionCategoryDeleted,
        ActDenyItemBookingRequest,
        ActNewExternalItem,
        ActEditExternalItem,
        ActDeleteExternalItem,
        ActAssignExternalItemUser,
        DeleteQuestionsPermanentByImport,
        Import,
        ActRemoveStatus,
        UserItemBookingCancelActionStart,
        UpdateChangeStatusCancelAdmin
    }
}
