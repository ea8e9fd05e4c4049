using System;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// What a list of a user's entries is asked for: the user, the mandator and one page of the
    /// entries (PageIndex from 0).
    /// </summary>
    public class EntitySpec
    {
        public int UserId { get; set; }

        public Guid MandatorId { get; set; }

        public int PageIndex { get; set; }

        public int RecordsPerPage { get; set; } = int.MaxValue;
    }
}
