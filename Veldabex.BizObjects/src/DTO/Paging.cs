namespace Veldabex.BizObjects.DTO
{
    /// <summary>
    /// One page of a list query: the first record's position and the page size (-1: not set);
    /// the query writes the number of all matching records into TotalRecords.
    /// </summary>
    public class Paging
    {
        public Paging(int pageSize)
            : this(0, pageSize)
        {
        }

        public Paging(int position, int pageSize)
        {
            Position = position;
            PageSize = pageSize;
        }

        public int Position { get; set; }

        public int PageSize { get; set; }

        public int TotalRecords { get; set; }
    }
}
