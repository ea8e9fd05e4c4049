namespace Veldabex.Core.DTO
{
    /// <summary>
    /// A user's state on a document (a row of sp_GetDocumentStatusAndReadConfirmation): the
    /// user's status of the item and whether the user has to confirm having read it.
    /// </summary>
    public class DocumentStatusAndReadConfirmationData
    {
        public int ItemStatus { get; set; }

        public int ReadConfirmation { get; set; }
    }
}
