namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Sort order of the data exchange area list, sent to sp_GetDataExchangeAreasEx as its number;
    /// the list has the columns of the forum list.
    /// </summary>
    public enum DataExchangeSortSpec
    {
        CREATED_ASC,
        CREATED_DESC,
        TITLE_ASC,
        TITLE_DESC,
        TITLEFORLEARNERS_ASC,
        TITLEFORLEARNERS_DESC,
        CREATEDBY_ASC,
        CREATEDBY_DESC,
        MODIFIEDBY_ASC,
        MODIFIEDBY_DESC,
        MODIFIED_ASC,
        MODIFIED_DESC,
    }
}
