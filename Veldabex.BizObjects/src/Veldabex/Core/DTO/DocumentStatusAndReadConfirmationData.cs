namespace Veldabex.Core.DTO
{
    /// <summary>
    /// A user's status of a document and whether the document asks for a read confirmation.
    /// </summary>
    public class DocumentStatusAndReadConfirmationData
    {
        public bool ReadConfirmation { get; set; }
        public int ItemStatus { get; set; }
    }
}
