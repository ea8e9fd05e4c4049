namespace Veldabex.BizObjects
{
    public sealed class BODocuments : DataAccess.IDocumentData
    {
        public Veldabex.Core.Result<Core.DTO.Document> CreateTempVersion(Core.DTO.Document document) => null;
        public bool RemoveTempVersion(System.Guid id, int version) => false;
    }
    public class ZZDoc { public string EmailAddresses; }
    public static class ZZExt { public static ZZDoc GetDocument(this DataAccess.IDocumentData d, System.Guid? a, System.Guid b, int c) => null; }
}
