/*
 * Builds SQL filter text from user conditions through QueryTree, without a database, and compares
 * it with exact expected strings. Each condition carries a column, a field type, an operator, a
 * value and an optional substring range. A tree node joins its conditions and child nodes with its
 * logic operator. GetSql takes the mandator id, which the organisation unit conditions embed in
 * their text.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class ContentModelTests
    {
        /// <summary>
        /// A fixed mandator id, so the organisation unit tests can format it into their expected
        /// text.
        /// </summary>
        private static readonly Guid MandatorId = new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7");

        private static UserCondition Condition(string field, FieldType type, string op, string value, int? start = null, int? end = null)
        {
            return new UserCondition(Guid.NewGuid(), field, type, op, value, start, end);
        }

        /// <summary>
        /// Builds a one-node tree from the conditions and returns its SQL for the fixed mandator.
        /// </summary>
        private static string Sql(LogicOperator logicOperator, params UserCondition[] conditions)
        {
            return new QueryTree(new List<UserCondition>(conditions), Guid.NewGuid(), logicOperator).GetSql(MandatorId);
        }

        /// <summary>
        /// Operators are matched after trimming and without regard to case, as the NOT LIKE row
        /// shows. The negative forms also match null, the empty tests treat null like empty text,
        /// and like wraps the value in %.
        /// </summary>
        [Theory]
        [InlineData("=", "Anna", "([vorname] = 'Anna')")]
        [InlineData("<>", "Anna", "(([vorname] is null OR [vorname] <> 'Anna'))")]
        [InlineData("like", "an", "([vorname] like '%an%')")]
        [InlineData(" NOT LIKE ", "an", "(([vorname] is null OR [vorname] not like '%an%'))")]
        [InlineData("is empty", "", "(([vorname] is null OR [vorname] = ''))")]
        [InlineData("is not empty", "", "(([vorname] is not null AND [vorname] <> ''))")]
        public void TextConditionBecomesSqlForEachOperator(string op, string value, string expected)
        {
            Assert.Equal(expected, Sql(LogicOperator.and, Condition("vorname", FieldType.String, op, value)));
        }

        /// <summary>
        /// Only a Number field with a plain decimal value is written unquoted, so 12 and -1.5 stay
        /// bare. By contrast, 1e3, any String field value and any like value are quoted. A single
        /// quote inside a value is doubled so it stays inside the literal.
        /// </summary>
        [Theory]
        [InlineData(FieldType.Number, ">=", "12", "([securityid] >= 12)")]
        [InlineData(FieldType.Number, "<", "-1.5", "([securityid] < -1.5)")]
        [InlineData(FieldType.Number, "=", "1e3", "([securityid] = '1e3')")]
        [InlineData(FieldType.String, "=", "12", "([securityid] = '12')")]
        [InlineData(FieldType.Number, "like", "12", "([securityid] like '%12%')")]
        [InlineData(FieldType.String, "=", "O'Brien", "([securityid] = 'O''Brien')")]
        [InlineData(FieldType.String, "like", "x' or 1=1 --", "([securityid] like '%x'' or 1=1 --%')")]
        public void ValuesAreQuotedUnlessPlainNumbersOfNumericFields(FieldType type, string op, string value, string expected)
        {
            Assert.Equal(expected, Sql(LogicOperator.and, Condition("securityid", type, op, value)));
        }

        [Fact]
        public void ConditionsAndChildNodesAreJoinedByTheNodesOperator()
        {
            // Start 2 and end 3 give substring([division],2,2), a length of end minus start plus
            // one. The child node is wrapped in its own parentheses and joined by and, while the
            // root joins by or.
            var root = new QueryTree(new List<UserCondition>
            {
                Condition("office", FieldType.String, "=", "Bonn"),
                Condition("division", FieldType.String, "=", "IT", 2, 3)
            }, Guid.NewGuid(), LogicOperator.or);
            root.AddChildNode(new List<UserCondition> { Condition("gender", FieldType.Number, "=", "1"), Condition("email", FieldType.String, "is empty", null) }, Guid.NewGuid(), LogicOperator.and);

            Assert.Equal("([office] = 'Bonn' or substring([division],2,2) = 'IT' or ([gender] = 1 and ([email] is null OR [email] = '')))", root.GetSql(MandatorId));
        }

        [Fact]
        public void CustomAttributesAreCastByTheirFieldType()
        {
            // A Number custom attribute is converted to INT when ISNUMERIC is 1 and counts as 0
            // otherwise, before the comparison.
            Assert.Equal("(CASE WHEN ISNUMERIC([customattribute3]) = 1 THEN CONVERT(INT, [customattribute3]) ELSE 0 END > 4)",
                Sql(LogicOperator.and, Condition("customattribute3", FieldType.Number, ">", "4")));
        }

        /// <summary>
        /// Here like compares target group titles without adding % around the value. The is empty
        /// case means no membership other than groups whose defaultforlibrary is 1.
        /// </summary>
        [Theory]
        [InlineData("like", "Sales", "(exists(select * from tblUsersTargetGroups where intUserCn=UserCn and targetGroup_id in (select id from tblTargetGroups where title like 'Sales')))")]
        [InlineData("is empty", null, "(not exists(select * from tblUsersTargetGroups inner join tblTargetGroups ON id = targetGroup_id where intUserCn=UserCn and defaultforlibrary != 1))")]
        public void TargetGroupConditionTestsMembership(string op, string value, string expected)
        {
            Assert.Equal(expected, Sql(LogicOperator.and, Condition("TargetGroup", FieldType.Assignment, op, value)));
        }

        [Fact]
        public void OrganisationUnitConditionsUseTheUnitFunctions()
        {
            // For codekey, like calls the below-unit function with the quoted value and the
            // mandator id. The empty tests compare the organisation unit id with the not-assigned
            // unit instead.
            Assert.Equal(string.Format("(dbo.fn_BelowOrgUnitCodekey(codekey,'A''1', '{0}')=1)", MandatorId),
                Sql(LogicOperator.and, Condition("codekey", FieldType.String, "like", "A'1")));
            Assert.Equal(string.Format("((organisationunit_id is null OR organisationunit_id = dbo.fn_GetOUnotAssigned('{0}')))", MandatorId),
                Sql(LogicOperator.and, Condition("codekey", FieldType.String, "is empty", null)));
            Assert.Equal(string.Format("((organisationunit_id is not null AND organisationunit_id <> dbo.fn_GetOUnotAssigned('{0}')))", MandatorId),
                Sql(LogicOperator.and, Condition("codekey", FieldType.String, "is not empty", null)));
        }

        /// <summary>
        /// Anything outside the known operators, including plain text and an empty operator, makes
        /// the call throw ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("; drop table tblUsers --")]
        [InlineData("in")]
        [InlineData("")]
        public void UnknownOperatorsAreRefused(string op)
        {
            Assert.Throws<ArgumentException>(() => Sql(LogicOperator.and, Condition("vorname", FieldType.String, op, "x")));
        }

        [Fact]
        public void ColumnNamesAreBracketed()
        {
            // A closing bracket in the column name is doubled, so the whole name stays one
            // bracketed identifier.
            Assert.Equal("([office]] or 1=1] = 'x')",
                Sql(LogicOperator.and, Condition("office] or 1=1", FieldType.String, "=", "x")));
        }
    }
}
