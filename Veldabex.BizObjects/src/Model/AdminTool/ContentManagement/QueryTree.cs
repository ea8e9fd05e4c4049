/*
 * Represents a condition tree in which each node holds user conditions and child nodes, joined by
 * one logical operator. GetSql turns the tree into a parenthesized SQL boolean expression over the
 * columns named in its conditions. Nodes are found by id through depth-first walks.
 * AssignmentRuleModel builds the tree from database rows, saves it node by node and stores
 * GetSql's text with the rule. Cloning copies the whole subtree with new ids for every node and
 * condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class QueryTree : ICloneable
    {
        #region members
        /// <summary>
        /// Fixed at construction; lookups, parent links and saved rows all rely on it.
        /// </summary>
        private Guid _id;
        public Guid Id
        {
            get
            {
                return _id;
            }
        }

        private LogicOperator _logicOperator;
        public LogicOperator LogicOperator
        {
            get
            {
                return _logicOperator;
            }
            set
            {
                _logicOperator = value;
            }
        }

        private List<UserCondition> _conditions;
        public List<UserCondition> Conditions
        {
            get
            {
                return _conditions;
            }
        }

        /// <summary>
        /// Kept in insertion order, and GetSql joins the children in this order after the node's
        /// own conditions.
        /// </summary>
        private LinkedList<QueryTree> _children;
        public LinkedList<QueryTree> Children
        {
            get
            {
                return _children;
            }
        }
        #endregion members

        #region ctor
        /// <summary>
        /// Creates an empty node with a new random id and the default operator value.
        /// </summary>
        private QueryTree()
        {
            _conditions = new List<UserCondition>();
            _id = Guid.NewGuid();
            _children = new LinkedList<QueryTree>();
        }

        /// <summary>
        /// Keeps the given list itself, so later changes to that list show up in this node.
        /// </summary>
        public QueryTree(List<UserCondition> conditions, Guid id, LogicOperator logicOperator)
        {
            _conditions = conditions;
            _id = id;
            _logicOperator = logicOperator;
            _children = new LinkedList<QueryTree>();
        }
        #endregion ctor

        public void AddChildNode(QueryTree node)
        {
            _children.AddLast(node);
        }

        public void AddChildNode(List<UserCondition> conditions, Guid id, LogicOperator logicOperator)
        {
            _children.AddLast(new QueryTree(conditions, id, logicOperator));
        }

        /// <summary>
        /// Pre-order search: this node first, then each child subtree in order. Returns null when
        /// no node in this subtree has the id.
        /// </summary>
        public QueryTree GetNodeById(Guid nodeId)
        {
            if (nodeId == this.Id)
            {
                return this;
            }
            foreach (QueryTree child in Children)
            {
                var tmp = child.GetNodeById(nodeId);
                if (tmp != null)
                {
                    return tmp;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks below root for the node holding this node's id, checking root's direct children
        /// before going deeper. Returns null when this node is root itself or is not in the tree;
        /// because matching is by id, a clone with its new ids is never found in the source tree.
        /// </summary>
        public QueryTree GetParentNode(QueryTree root)
        {
            if (root.Id == Id)
            {
                return null;
            }
            foreach (QueryTree child in root.Children)
            {
                if (child.Id == Id)
                {
                    return root;
                }
            }

            foreach (QueryTree child in root.Children)
            {
                var tmp = GetParentNode(child);
                if (tmp!=null)
                {
                    return tmp;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the node whose own Conditions contain the id, searching this node first and then
        /// each child subtree.
        /// </summary>
        public QueryTree GetQueryByConditionId(Guid conditionId)
        {
            foreach (var condition in Conditions)
            {
                if (condition.Id == conditionId)
                {
                    return this;
                }
            }

            foreach (QueryTree child in Children)
            {
                var tmp = child.GetQueryByConditionId(conditionId);
                if (tmp != null)
                {
                    return tmp;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a condition from this query by condition id
        /// </summary>
        /// <param name="conditionId">the requested condition id</param>
        /// <returns>the condition if found, else null</returns>
        public UserCondition GetConditionById(Guid conditionId)
        {
            // Only this node's own list is searched; its children are not.
            foreach (var condition in Conditions)
            {
                if (condition.Id == conditionId)
                {
                    return condition;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes a condition from this query by condition id
        /// </summary>
        /// <param name="conditionId">the requested condition id</param>
        /// <returns>true if removed, else false</returns>
        public bool RemoveConditionById(Guid conditionId)
        {
            // Like the lookup, this works on this node only, so a condition that sits in a child
            // node gives false.
            var condition = GetConditionById(conditionId);
            if (condition != null)
            {
                return Conditions.Remove(condition);
            }

            return false;
        }

       
        /// <summary>
        /// Builds "(", this node's conditions, its children's expressions and ")", joining each
        /// part with the node's operator name. For example, an "and" node with office = A and a
        /// Number field gender = 2 plus one child gives ([office] = 'A' and [gender] = 2 and
        /// (...)). A node with nothing in it gives (), and an unsupported operator anywhere in the
        /// subtree throws ArgumentException.
        /// </summary>
        public string GetSql(Guid mandatorId)
        {
            string query = "(";
            foreach (UserCondition condition in Conditions)
            {

                // Anything already written after the opening bracket means a separator is needed
                // before the next part.
                if (query != "(")
                {
                    query += string.Format(" {0} ", LogicOperator);
                }
                string fieldName = condition.FieldTypeCastQuery;
                string operatorLower = condition.ConditionOperator.Trim().ToLower();
                string value = EscapeSqlValue(condition.Value);
                // Quotes are left off only when the field type does not need them and the value
                // parses as a number. Number "42" gives 42, Number "abc" still gives 'abc', and a
                // String field always gets quotes.
                string quote = (condition.ValueQuotesRequired || !IsNumericLiteral(value)) ? "'" : "";
                // Target group membership is tested through subqueries on tblUsersTargetGroups
                // rather than on a column. For like and not like the value is used as the title
                // pattern as given, with no % added, and continue skips the column-based handling
                // below.
                if (condition.FieldType == FieldType.Assignment)
                {
                    if (condition.FieldName.ToLower() == "targetgroup")
                    {
                        if (operatorLower == "like")
                        {
                            query += string.Format("exists(select * from tblUsersTargetGroups where intUserCn=UserCn and targetGroup_id in (select id from tblTargetGroups where title like {1}{0}{1}))", value, quote);

                        }
                        else if (operatorLower == "not like")
                        {
                            query += string.Format("not exists(select * from tblUsersTargetGroups where intUserCn=UserCn and targetGroup_id in (select id from tblTargetGroups where title like {1}{0}{1}))", value, quote);
                        }
                        else if (operatorLower == "is empty")
                        {
                            // "is empty" and "is not empty" count only groups whose
                            // defaultforlibrary is not 1.
                            query += string.Format("not exists(select * from tblUsersTargetGroups inner join tblTargetGroups ON id = targetGroup_id where intUserCn=UserCn and defaultforlibrary != 1)");
                        }
                        else if (operatorLower == "is not empty")
                        {
                            query += string.Format("exists(select * from tblUsersTargetGroups inner join tblTargetGroups ON id = targetGroup_id where intUserCn=UserCn and defaultforlibrary != 1)");
                        }
                    }
                    continue;
                }

                // Accepted operators are like, not like, is empty, is not empty, and any non-empty
                // run of <, >, = and ! such as "<=" or "!=". Anything else, for example "in",
                // throws.
                if (!IsComparisonOperator(operatorLower))
                {
                    throw new ArgumentException(string.Format("Unsupported condition operator '{0}'.", condition.ConditionOperator));
                }

                // Also matches "not like". The value becomes a contains pattern and is always
                // quoted, so "ab" gives '%ab%'.
                if (operatorLower.Contains("like"))
                {
                    value = string.Format("%{0}%", EscapeSqlValue(condition.Value));
                    quote = "'";
                }
                // FieldStart and FieldEnd are inclusive SQL positions: start 2 and end 4 give
                // substring([office],2,3). With only a start, the value is taken from that
                // position up to its datalength.
                if (condition.FieldStart != null && condition.FieldEnd != null)
                {
                    fieldName = string.Format("substring({0},{1},{2})", fieldName, condition.FieldStart, condition.FieldEnd - condition.FieldStart + 1);
                }
                else if (condition.FieldStart != null)
                {
                    fieldName = string.Format("substring({0},{1},datalength({0}))", fieldName, condition.FieldStart);
                }
                // Both empty operators are handled here, and null counts as empty. The comparison
                // value is a call to dbo.fn_GetOUnotAssigned for codekey, Guid.Empty in quotes for
                // Guid fields and '' otherwise; for example, "is empty" on office gives ([office]
                // is null OR [office] = '').
                if (operatorLower.Contains("empty"))
                {
                    string empty;
                    if (condition.FieldName == "codekey")
                        empty = string.Format("dbo.fn_GetOUnotAssigned('{0}')", mandatorId);
                    else if (condition.FieldType == FieldType.Guid)
                        empty = "'" + Guid.Empty.ToString() + "'";
                    else
                        empty = "''";

                    // For the field named exactly codekey, the test runs on organisationunit_id
                    // instead of the field's own column.
                    if (condition.FieldName == "codekey")
                        if (condition.ConditionOperator.Trim().ToLower() == "is empty")
                            query += string.Format("(organisationunit_id is null OR organisationunit_id = {0})", empty);
                        else
                            query += string.Format("(organisationunit_id is not null AND organisationunit_id <> {0})", empty);
                    else if (condition.ConditionOperator.Trim().ToLower() == "is empty")
                        query += string.Format("({0} is null OR {0} = {1})", fieldName, empty);
                    else
                        query += string.Format("({0} is not null AND {0} <> {1})", fieldName, empty);
                }
                else
                {
                    // For codekey, like and not like both become a dbo.fn_BelowOrgUnitCodekey
                    // check on the escaped raw value, while = and <> compare the column directly.
                    // For other fields, <> and not like also match nulls, for example ([office] is
                    // null OR [office] <> 'A').
                    if (condition.FieldName == "codekey")
                        if (operatorLower.Contains("like"))
                            query += string.Format("dbo.fn_BelowOrgUnitCodekey(codekey,'{0}', '{1}')=1", EscapeSqlValue(condition.Value), mandatorId);
                        else if (operatorLower == "<>" || operatorLower == "=")
                            query += string.Format("{0} {1} {3}{2}{3}", fieldName, operatorLower, value, quote);
                        else
                        {
                        }
                    else if (operatorLower == "<>" || operatorLower == "not like")
                        query += string.Format("({0} is null OR {0} {1} {3}{2}{3})", fieldName, operatorLower, value, quote);
                    else
                        query += string.Format("{0} {1} {3}{2}{3}", fieldName, operatorLower, value, quote);
                }
            }

            // Children are appended after all the conditions, and the recursive call wraps each
            // one in its own parentheses.
            foreach (QueryTree child in Children)
            {
                if (query != "(")
                {
                    query += string.Format(" {0} ", LogicOperator);
                }
                query += child.GetSql(mandatorId);
            }

            return query + ")";
        }

        /// <summary>
        /// Doubles single quotes so the value stays one SQL string literal, turning it's into
        /// it''s; null passes through.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Uses invariant culture and allows only a leading sign and a decimal point: "-3.5"
        /// passes, while "1,5", "1e3", " 5" and null do not.
        /// </summary>
        private static bool IsNumericLiteral(string value)
        {
            decimal number;
            return value != null && decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// The four word operators must match exactly, so the caller trims and lowercases before
        /// calling.
        /// </summary>
        private static bool IsComparisonOperator(string op)
        {
            switch (op)
            {
                case "like":
                case "not like":
                case "is empty":
                case "is not empty":
                    return true;
            }
            return op.Length > 0 && op.All(c => c == '<' || c == '>' || c == '=' || c == '!');
        }

        /// <summary>
        /// Returns the balanced bracket prefix of query and assumes the first character opens it,
        /// so "(a(b))c" gives "(a(b))". The counter starts at 1 for that first character; without a
        /// closing match the whole string comes back, and an empty string throws.
        /// </summary>
        private static string GetSubQuery(string query)
        {
            string subQuery = string.Empty + query[0].ToString();
           
            int i, bracketCounter;
            for (i = 1, bracketCounter = 1; bracketCounter > 0 && i < query.Length; i++)
            {
                subQuery += query[i].ToString();
                if (query[i] == '(')
                {
                    bracketCounter++;
                }
                if (query[i] == ')')
                {
                    bracketCounter--;
                }              
            }
            return subQuery;
        }

        /// <summary>
        /// Deep copy with a new id for this node, for every child and for every condition, since
        /// UserCondition.Clone also issues new ids; only the operators, the field data and the
        /// structure carry over.
        /// </summary>
        public QueryTree(QueryTree that)
        {
            _id = Guid.NewGuid();
            _logicOperator = that.LogicOperator;
            _conditions = new List<UserCondition>();
            _children = new LinkedList<QueryTree>();

            foreach (UserCondition condition in that.Conditions)
            {
                this._conditions.Add(condition.Clone() as UserCondition);
            }
            foreach (QueryTree child in that.Children)
            {
                this._children.AddLast(child.Clone() as QueryTree);
            }
        }

        public object Clone()
        {
            return new QueryTree(this);
        }
    }
}
