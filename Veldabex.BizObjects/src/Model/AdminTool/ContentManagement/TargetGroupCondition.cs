using System;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A condition of an assignment rule's target group: the user field (or part of it, by
    /// 1-based start and end character) whose values form the groups.
    /// </summary>
    [Serializable]
    public class TargetGroupCondition : ICloneable
    {
        public TargetGroupCondition(Guid id, string title, string fieldName, int? fieldStart, int? fieldEnd)
        {
            Id = id;
            Title = title;
            FieldName = fieldName;
            FieldStart = fieldStart;
            FieldEnd = fieldEnd;
        }

        public Guid Id { get; private set; }

        public string Title { get; set; }

        public string FieldName { get; set; }

        public int? FieldStart { get; set; }

        public int? FieldEnd { get; set; }

        public object Clone()
        {
            return new TargetGroupCondition(Guid.NewGuid(), Title, FieldName, FieldStart, FieldEnd);
        }
    }
}
