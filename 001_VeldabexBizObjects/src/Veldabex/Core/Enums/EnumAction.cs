namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Actions written to the action log.
    /// </summary>
    public enum EnumAction
    {
        ActRestorePreDeletedStatuses,
        ActNewCertificate,
        ActNewMainFocus,
        ActEditMainFocus,
        TestCreated,
        TestUpdated,
        DLDBQuestionCategoryDeleted
    }
}
