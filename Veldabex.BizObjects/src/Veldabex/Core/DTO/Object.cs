using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblObjects (qualifications, main focuses, protocol types, agenda entries,
    /// chats ...) as it is versioned; ObjectType holds the BOObjects.ObjectType value.
    /// </summary>
    public class Object
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int ObjectType { get; set; }

        public string Title { get; set; }

        public string TitleForLearners { get; set; }

        public string Description { get; set; }

        public int Version { get; set; }
    }
}
