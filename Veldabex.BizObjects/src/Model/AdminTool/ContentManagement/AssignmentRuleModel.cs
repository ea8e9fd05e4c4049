/*
 * Holds one target group assignment rule: its title, description, enabled and exclusive flags, a
 * tree of user conditions in RootQuery and a list of target groups with their own conditions.
 * LoadRuleFromDataSet rebuilds the whole object graph from a five-table DataSet.
 * SaveDataToDatabase writes it back in one transaction: query nodes first, then the rule row with
 * the SQL text that QueryTree.GetSql produces for the root, then the target groups and their
 * conditions. The scalar setters report an edit through ChangeDetected only when the value really
 * differs, while the query tree and the target group list are changed in place without that call.
 * Clone and Update make deep copies whose nested nodes, groups and conditions get new ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class AssignmentRuleModel : AbstractModelBase<Guid>, ICloneable, ITitledModel
    {
        /// <summary>
        /// Public entry point to the base change notification. Edits to RootQuery's nodes or to the
        /// TargetGroups list do not call it by themselves, so code that changes those in place has
        /// to call this to mark the rule as changed.
        /// </summary>
        public void ChangeDetected()
        {
            base.ChangeDetected();
        }

        #region crosscuttingproperties

        private string _title;
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                // ChangeDetected runs only when the value differs, and it runs before the field is
                // written, so assigning the same title again is not reported as a change; the
                // other setters follow the same pattern.
                if (_title != value)
                {
                    ChangeDetected();
                    _title = value;
                }
            }
        }

        private string _description;
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    ChangeDetected();
                    _description = value;
                }
            }
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled != value)
                {
                    ChangeDetected();
                    _isEnabled = value;
                }
            }
        }

        private bool _exclusive;
        public bool Exclusive
        {
            get
            {
                return _exclusive;
            }
            set
            {
                if (_exclusive != value)
                {
                    ChangeDetected();
                    _exclusive = value;
                }
            }
        }

        private QueryTree _rootQuery;
        public QueryTree RootQuery
        {
            get
            {
                return _rootQuery;
            }
            set
            {
                // The comparison is by reference, since QueryTree does not override equality, so
                // assigning a clone of the current tree counts as a change.
                if (_rootQuery != value)
                {
                    ChangeDetected();
                    _rootQuery = value;
                }
            }
        }

        /// <summary>
        /// There is no setter, but the list itself can be changed: LoadRuleFromDataSet clears and
        /// refills it, and Update replaces it with a new list of clones.
        /// </summary>
        private List<TargetGroup> _targetGroups = new List<TargetGroup>();
        public List<TargetGroup> TargetGroups
        {
            get
            {
                return this._targetGroups;
            }
        }

        /// <summary>
        /// Linear search by id that returns null when no group matches; LoadRuleFromDataSet relies
        /// on that null to drop condition rows whose group is missing.
        /// </summary>
        public TargetGroup GetTargetGroupById(Guid id)
        {
            foreach (TargetGroup targetGroup in TargetGroups)
            {
                if (targetGroup.Id == id)
                {
                    return targetGroup;
                }
            }
            return null;
        }

        public string ModelTitle
        {
            get
            {
                return Title;
            }
        }

        #endregion crosscuttingproperties


        #region ctor
        public AssignmentRuleModel() { }
        #endregion ctor

        #region DataAccess
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // A rule without an id is treated as new, the same test SaveDataToDatabase uses, so
            // nothing is read. It starts with empty texts and both flags off, set through the
            // setters so that each differing value is reported.
            if (Id.HasValue)
            {
                DataSet assignmentRuleData = BOTargetGroup.GetTargetGroupAssignmentRule(Id.Value);
                LoadRuleFromDataSet(assignmentRuleData, currentUser);
            }
            else
            {
                Title = string.Empty;
                Description = string.Empty;
                IsEnabled = false;
                Exclusive = false;
            }
        }

        public void LoadRuleFromDataSet(DataSet assignmentRuleData, AppUser currentUser = null)
        {
            // Any other table count leaves the object untouched. Table 0 holds the rule row, table
            // 1 the target groups, table 2 their conditions keyed by group_id, table 3 the query
            // nodes keyed by parent_id, and table 4 the user conditions keyed by query_id.
            if (assignmentRuleData != null && assignmentRuleData.Tables.Count == 5)
            {
                // The rule's own fields are read only when table 0 has exactly one row; the lists
                // below are rebuilt either way.
                if (assignmentRuleData.Tables[0].Rows.Count == 1)
                {
                    //assignmentRule
                    this.Id = CommonHelper.GetGuidNullable(assignmentRuleData.Tables[0].Rows[0]["id"]);
                    this.Title = assignmentRuleData.Tables[0].Rows[0]["title"].ToString();
                    this.Description = assignmentRuleData.Tables[0].Rows[0]["description"].ToString();
                    this.IsEnabled = CommonHelper.GetBool(assignmentRuleData.Tables[0].Rows[0]["isEnabled"], false);
                    this.Exclusive = CommonHelper.GetBool(assignmentRuleData.Tables[0].Rows[0]["exclusive"], false);
                }

                //targetGroups
                TargetGroups.Clear();
                foreach (DataRow dr in assignmentRuleData.Tables[1].Rows)
                {
                    //ctGroup (targetGroup)
                    List<TargetGroupCondition> conditions = new List<TargetGroupCondition>();
                    // Each group starts with an empty condition list, which the next loop fills.
                    TargetGroup tGtmp = new TargetGroup(conditions, CommonHelper.GetGuid(dr["id"]));
                    TargetGroups.Add(tGtmp);
                }
                //assignmentTargetGroupCondition (targetGroupCondition)
                foreach (DataRow dr in assignmentRuleData.Tables[2].Rows)
                {
                    // Condition rows are attached to their group by group_id, so table 1 has to be
                    // read first; a row whose group is not in the list is skipped.
                    Guid id = CommonHelper.GetGuid(dr["group_id"]);
                    TargetGroupCondition tmpTargetGroupCondition = new TargetGroupCondition(
                        CommonHelper.GetGuid(dr["id"]),
                        dr["title"].ToString(),
                        dr["fieldName"] == DBNull.Value ? null : dr["fieldName"].ToString(),
                        CommonHelper.GetInt(dr["fieldStart"]),
                        CommonHelper.GetInt(dr["fieldEnd"]));
                    TargetGroup tmpTargetGroup = this.GetTargetGroupById(id);
                    if (tmpTargetGroup != null)
                        tmpTargetGroup.Conditions.Add(tmpTargetGroupCondition);
                }

                //assignmentQuery (queryTree)
                QueryTree queryTreeRoot = null;
                // Only the text "and", in any case, gives LogicOperator.and; every other value,
                // including an empty one, gives or. A row whose parent_id equals Guid.Empty
                // becomes the root, and a later row of that kind would replace it.
                foreach (DataRow dr in assignmentRuleData.Tables[3].Rows)
                {
                    //queryTree
                    LogicOperator lop = (dr["logicalOperator"].ToString().ToLower() == "and") ? LogicOperator.and : LogicOperator.or;


                    QueryTree tmpQueryTree = new QueryTree(new List<UserCondition>(), CommonHelper.GetGuid(dr["id"]), lop);
                    Guid parentId = CommonHelper.GetGuid(dr["parent_id"]);

                    if (parentId == Guid.Empty)
                    {
                        queryTreeRoot = tmpQueryTree;
                    }
                    else
                    {
                        // Nodes must arrive parent before child, because a child is attached by
                        // searching the tree built so far. Rows R (root), A (parent R) and B
                        // (parent A) build R, then A, then B, but listing B before A loses B, and
                        // any row read before the root is dropped.
                        if (queryTreeRoot != null)
                        {
                            QueryTree tmpQueryTreeParent = queryTreeRoot.GetNodeById(parentId);
                            if (tmpQueryTreeParent != null)
                                tmpQueryTreeParent.AddChildNode(new List<UserCondition>(), CommonHelper.GetGuid(dr["id"]), lop);
                        }
                    }

                }
                if (queryTreeRoot != null)
                {
                    // Each user condition goes onto the node named by query_id, wherever it sits
                    // in the tree. Rows for unknown nodes are skipped, and without a root the
                    // whole of table 4 is ignored.
                    foreach (DataRow dr in assignmentRuleData.Tables[4].Rows)
                    {
                        Guid queryId = CommonHelper.GetGuid(dr["query_id"]);
                        QueryTree tmpQueryTreeParent = queryTreeRoot.GetNodeById(queryId);
                        // The date style comes from currentUser's settings when a user is given;
                        // otherwise it stays null and FieldTypeCastQuery uses CONVERT's default.
                        if (tmpQueryTreeParent != null)
                            tmpQueryTreeParent.Conditions.Add(
                                new UserCondition(CommonHelper.GetGuid(dr["id"]), dr["fieldName"].ToString(), (FieldType)CommonHelper.GetInt(dr["fieldType"], 0), dr["operator"].ToString(), dr["value"].ToString(), CommonHelper.GetInt(dr["fieldStart"]), CommonHelper.GetInt(dr["fieldEnd"]), (currentUser == null) ? null : currentUser.VeldabexSettings.AdminTool.UserProperties.CustomDateAttribute.ConvertSqlDateFormatOption()));
                    }
                }

                // Writing the field rather than the property means replacing the tree during a
                // load does not call ChangeDetected, and a DataSet with no root row leaves
                // RootQuery null.
                this._rootQuery = queryTreeRoot;
            }
        }

        /// <summary>
        /// currentUser must not be null, because its MandantId is used both for the rule row and
        /// for the generated SQL.
        /// </summary>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // save all elements of this assignment rule transactional
            SqlConnection connection = Database.CreateConnection();
            connection.Open();
            // One ReadCommitted transaction covers every write below, so a failure at any step
            // rolls back the query nodes, the rule row and the target group rows together.
            SqlTransaction sqlTransaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            // Query nodes are written before the rule row, which refers to the root node by id.
            try
            {
                //save ruleNodes
                SaveQuery(this.RootQuery, sqlTransaction);

                //save rule
                int sort;
                // Captured before the save, because the save assigns Id; the value selects which
                // action is logged below.
                bool newlyCreated = !Id.HasValue;
                // The rule row stores the root node id and the SQL from RootQuery.GetSql, and both
                // stay null when there is no root query. GetSql throws ArgumentException on an
                // unsupported operator, which ends in the rollback below.
                this.Id = BOTargetGroup.SaveTargetGroupAssignmentRule(
                    currentUser, currentUser.MandantId,
                    this.Id, this.Title, this.Description, this.IsEnabled, this.Exclusive, (RootQuery == null) ? null : (Guid?)RootQuery.Id, (RootQuery != null) ? RootQuery.GetSql(currentUser.MandantId) : null,
                    sqlTransaction);
                if (newlyCreated)
                {
                    currentUser.LogAction(EnumAction.ActNewTargetGroupAssignmentRule, string.Format("Target group assignment rule '{0}' has been created.", Title), 0, Id);
                }
                else
                {
                    currentUser.LogAction(EnumAction.ActEditTargetGroupAssignmentRule, string.Format("Target group assignment rule '{0}' has been edited.", Title), 0, Id);
                }
                // Sort positions are 1-based and follow list order: groups A (two conditions) and
                // B (one condition) are saved as A sort 1 with conditions 1 and 2, then B sort 2
                // with condition 1.
                sort = 1;
                foreach (TargetGroup targetGroup in this.TargetGroups)
                {
                    // Id.Value requires the rule save above to have returned an id.
                    BOTargetGroup.SaveTargetGroupAssignmentTargetGroup(
                        targetGroup.Id, this.Id.Value, sort,
                        sqlTransaction);

                    int subSort = 1;
                    foreach (TargetGroupCondition targetGroupCondition in targetGroup.Conditions)
                    {
                        BOTargetGroup.SaveTargetGroupAssignmentTargetGroupCondition(
                            targetGroup.Id, targetGroupCondition, subSort,
                            sqlTransaction);
                        subSort++;
                    }

                    sort++;
                }

                sqlTransaction.Commit();
            }
            catch (Exception ex)
            {
                // The transaction is rolled back first, then the error is logged with the rule's
                // title and id, and the exception is thrown again to the caller.
                sqlTransaction.Rollback();
                string message = string.Format("Exception during TG rule '{0}', id='{1}' save transaction.", this.Title, this.Id);
                log.Error(message, ex);
                throw ex;
            }
            finally
            {
                // Runs on success and on failure alike, releasing the transaction and the
                // connection opened above.
                sqlTransaction.Dispose();
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Writes one node and then its subtree depth first, so every parent row is saved before
        /// its children. The parent id is looked up from RootQuery on each call, so query must
        /// belong to that tree; for the root itself the parent id stays null.
        /// </summary>
        private void SaveQuery(QueryTree query, SqlTransaction sqlTransaction)
        {
            if (query == null) return;
            var parentNode = query.GetParentNode(this.RootQuery);
            Guid? parentId = null;
            if (parentNode!=null)
            {
                parentId = parentNode.Id;
            }

            BOTargetGroup.SaveTargetGroupAssignmentQuery(
                query.Id, parentId, query.LogicOperator.ToString(),
                sqlTransaction);
            // Conditions get 1-based sort positions in list order within their node.
            int sort = 1;
            foreach (UserCondition userCondition in query.Conditions)
            {
                BOTargetGroup.SaveTargetGroupAssignmentUserCondition(
                    query.Id, userCondition, sort,
                    sqlTransaction);
                sort++;
            }

            foreach (QueryTree subQuery in query.Children)
            {
                SaveQuery(subQuery, sqlTransaction);
            }

        }
        #endregion DataAccess

        /// <summary>
        /// Maps a user field name, in any case, to a FieldType. Names that are not listed, and
        /// custom attributes that none of the mandator's lists cover, give Unknown. fieldName must
        /// not be null.
        /// </summary>
        public static FieldType GetFieldType(Mandator mandator, string fieldName)
        {
            switch (fieldName.ToLower())
            {
                case "vorname":
                    return FieldType.String;
                case "nachname":
                    return FieldType.String;
                case "descusercn":
                    return FieldType.String;
                case "division":
                    return FieldType.String;
                case "office":
                    return FieldType.String;
                case "email":
                    return FieldType.String;
                case "companyad":
                    return FieldType.String;
                case "region":
                    return FieldType.String;
                case "businessunit":
                    return FieldType.String;
                case "registernumber":
                    return FieldType.String;
                case "employeeid":
                    return FieldType.String;
                case "accountexpireson":
                    return FieldType.Date;
                case "userstatusstart":
                    return FieldType.Date;
                case "securityid":
                    return FieldType.Number;
                case "organisationunitrole":
                    return FieldType.Number;
                case "userstatus":
                    return FieldType.Number;
                case "gender":
                    return FieldType.Number;
                case "blocked":
                    return FieldType.Boolean;
                case "hasiddinitialqualification":
                    return FieldType.Boolean;
                case "targetgroup":
                    return FieldType.Assignment;
                case "codekey":
                    return FieldType.String;
                default:
                    // For a name like customAttribute3, the number after the prefix selects entry
                    // 3 - 1 = 2 in each of the mandator's flag lists. The lists are checked in the
                    // order Boolean, Date, Number, and the first one holding "1" wins; a number
                    // within the visible list's length with no flag set gives String.
                    if (fieldName.ToLower().StartsWith("customattribute"))
                    {
                        int attribute = CommonHelper.GetInt("" + fieldName.Substring("customattribute".Length), 0);
                       
                        if (mandator.CustomExtendedUserDataIsBoolean.Count >= attribute && mandator.CustomExtendedUserDataIsBoolean[attribute - 1] == "1")
                        {
                            return FieldType.Boolean;
                        }
                        else if (mandator.CustomExtendedUserDataIsDate.Count >= attribute && mandator.CustomExtendedUserDataIsDate[attribute - 1] == "1")
                        {
                            return FieldType.Date;
                        }
                        else if (mandator.CustomExtendedUserDataIsNumeric.Count >= attribute && mandator.CustomExtendedUserDataIsNumeric[attribute - 1] == "1")
                        {
                            return FieldType.Number;
                        }
                        else if (mandator.CustomExtendedUserDataIsVisible.Count >= attribute)
                        {
                            return FieldType.String;
                        }
                    }
                    break;
            }
            return FieldType.Unknown;
        }

        /// <summary>
        /// Tests the root query by running the preview call with its generated SQL. Any exception,
        /// including one from GetSql or from a null RootQuery, is logged at debug level and turned
        /// into false.
        /// </summary>
        public bool CheckQuery(Guid mandatorId)
        {
            try
            {
                int availableCount = 0;
                var users = BOTargetGroup.GetTargetGroupAssignmentRulePreview(mandatorId, RootQuery.GetSql(mandatorId), null, null, null, null, null, true, 1, 1, out availableCount);
                return true;
            }
            catch (Exception ex)
            {
                log.Debug(ex);
                return false;
            }
        }

        /// <summary>
        /// The target groups are valid only if there is at least one group, every group has at
        /// least one condition, and no condition has both a blank title and a blank field name.
        /// </summary>
        public bool IsTargetGroupValid()
        {
            if (TargetGroups.Count == 0) return false;

            foreach (var targetGroup in TargetGroups)
            {
                if (targetGroup.Conditions.Count == 0) return false;
                foreach (var condition in targetGroup.Conditions)
                {
                    if (string.IsNullOrWhiteSpace(condition.Title) && string.IsNullOrWhiteSpace(condition.FieldName)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shared logger for save failures and CheckQuery exceptions.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AssignmentRuleModel));

        /// <summary>
        /// Copy constructor that delegates to Update, which leaves Id alone.
        /// </summary>
        public AssignmentRuleModel(AssignmentRuleModel that)
        {
            Update(that);
        }

        /// <summary>
        /// Copies the fields directly, so ChangeDetected is not called. The root query and the
        /// target groups are deep-cloned with new ids, so the copy shares no node, group or
        /// condition object or id with the source; when the source has no root query, the current
        /// root is kept.
        /// </summary>
        public void Update(AssignmentRuleModel that)
        {
            this._title = that.Title;
            this._description = that.Description;
            this._isEnabled = that.IsEnabled;
            this._exclusive = that.Exclusive;
            if (that.RootQuery != null)
            {
                this._rootQuery = that.RootQuery.Clone() as QueryTree;
            }

            this._targetGroups = new List<TargetGroup>();
            foreach (var tg in that.TargetGroups)
            {
                this._targetGroups.Add(tg.Clone() as TargetGroup);
            }
        }

        /// <summary>
        /// Returns a deep copy built by the copy constructor.
        /// </summary>
        public object Clone()
        {
            return new AssignmentRuleModel(this);
        }
    }
}
