/*
 * A target group entry of an assignment rule: an id plus an ordered list of conditions, which
 * AssignmentRuleModel saves in that order. Copies made by Clone get new ids for the group and for
 * each of its conditions.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class TargetGroup : ICloneable
    {
        #region members
        private Guid _id;
        public Guid Id
        {
            get
            {
                return _id;
            }
        }

        private List<TargetGroupCondition> _conditions;
        public List<TargetGroupCondition> Conditions
        {
            get
            {
                return _conditions;
            }
        }
        #endregion members

        #region ctor
        /// <summary>
        /// Keeps the given list itself rather than a copy.
        /// </summary>
        public TargetGroup(List<TargetGroupCondition> conditions, Guid id)
        {
            _conditions = conditions;
            _id = id;
        }
        #endregion ctor

        /// <summary>
        /// Linear search that returns null when no condition has the id.
        /// </summary>
        public TargetGroupCondition GetConditionById(Guid conditionId)
        {
            foreach (TargetGroupCondition condition in Conditions)
            {
                if (condition.Id == conditionId)
                {
                    return condition;
                }
            }
            return null;
        }
        
        public TargetGroup(TargetGroup that)
        {
            _id = Guid.NewGuid();
            _conditions = new List<TargetGroupCondition>();
            foreach (TargetGroupCondition condition in that.Conditions)
            {
                _conditions.Add(condition.Clone() as TargetGroupCondition);
            }
        }

        public object Clone()
        {
            return new TargetGroup(this);
        }
    }
}
