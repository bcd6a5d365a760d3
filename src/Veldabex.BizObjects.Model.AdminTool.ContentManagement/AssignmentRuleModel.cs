/*
 * Holds a target group assignment rule as a tree of queries, each query holding user conditions.
 * LoadRuleFromDataSet builds the tree from three tables, linking queries through their parent ids.
 * Save and CheckQuery both flatten the tree with AddQuery into two table parameters before calling
 * their procedure. A private flag tracks changes: Update and ChangeDetected set it, while loading
 * and a successful Save clear it. Save writes nothing while the flag is clear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>the type of a user field a condition of an assignment rule compares</summary>
    public enum FieldType
    {
        /// <summary>
        /// The type is stored as its number in the fieldType column and read back by casting, so
        /// these numbers must stay stable; Unknown marks a field with no known type.
        /// </summary>
        Unknown = 0,
        Text,
        Number,
        Date,
        Boolean
    }

    /// <summary>a condition on a user field ("department = Sales")</summary>
    [Serializable]
    public class UserCondition
    {
        public string FieldName { get; set; }
        public FieldType FieldType { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }

    /// <summary>conditions and sub queries joined by one operator (AND, OR)</summary>
    [Serializable]
    public class QueryTree
    {
        public string Operator { get; set; }
        /// <summary>
        /// Both lists start out empty, so AddQuery can walk a new node without null checks.
        /// </summary>
        public List<UserCondition> Conditions { get; set; } = new List<UserCondition>();
        public List<QueryTree> Children { get; set; } = new List<QueryTree>();
    }

    /// <summary>a target group assignment rule: the users its query selects are assigned to the target group.
    /// Its data set (sp_GetTargetGroupAssignmentRule, also the export format): the rule (id, title, targetGroup_id),
    /// its queries (id, parent_id, operator) and their conditions (query_id, fieldName, fieldType, operator, value).</summary>
    [Serializable]
    public class AssignmentRuleModel : ICloneable
    {
        /// <summary>the user fields every mandator has; others come from the mandator's setting TargetGroupAssignmentRule.Field.&lt;name&gt;.Type</summary>
        private static readonly Dictionary<string, FieldType> UserFields = new Dictionary<string, FieldType>(StringComparer.OrdinalIgnoreCase)
        {
            { "loginName", FieldType.Text }, { "firstName", FieldType.Text }, { "lastName", FieldType.Text }, { "email", FieldType.Text }, { "department", FieldType.Text }
        };

        /// <summary>
        /// Setting the properties directly does not set this flag; callers must use Update or
        /// ChangeDetected, otherwise Save skips the rule.
        /// </summary>
        private bool _changed;

        public Guid? Id { get; set; }
        public string Title { get; set; }
        public int? TargetGroupId { get; set; }
        public QueryTree RootQuery { get; set; }
        public bool HasChanged => _changed;

        /// <summary>
        /// Built-in fields are matched ignoring case, so "Department" gives Text. Any other name
        /// reads a mandator setting, such as TargetGroupAssignmentRule.Field.costCenter.Type; the
        /// value "number" parses, ignoring case, to Number, and a missing or unparsable setting
        /// gives Unknown.
        /// </summary>
        public static FieldType GetFieldType(Mandator mandator, string fieldName)
        {
            FieldType type;
            if (fieldName != null && UserFields.TryGetValue(fieldName, out type))
                return type;
            string setting = mandator.GetSetting(string.Format("TargetGroupAssignmentRule.Field.{0}.Type", fieldName));
            return Enum.TryParse(setting, true, out type) ? type : FieldType.Unknown;
        }

        /// <summary>reads the rule from its data set; a rule not in the data set leaves the model empty (Id null)</summary>
        public void LoadRuleFromDataSet(DataSet ds, int? version)
        {
            // On too few tables or no rule row, the method returns before touching any property or
            // the change flag.
            if (ds == null || ds.Tables.Count < 3 || ds.Tables[0].Rows.Count == 0)
                return;
            DataRow rule = ds.Tables[0].Rows[0];
            Id = CommonHelper.GetGuid(rule["id"]);
            Title = rule["title"].ToString();
            TargetGroupId = rule["targetGroup_id"] == DBNull.Value ? null : Convert.ToInt32(rule["targetGroup_id"]);

            // The first pass creates every node keyed by its id as text, so the second pass can
            // link a child even when its row comes before its parent's row.
            var queries = new Dictionary<string, QueryTree>();
            foreach (DataRow row in ds.Tables[1].Rows)
                queries[row["id"].ToString()] = new QueryTree { Operator = row["operator"].ToString() };
            RootQuery = null;
            foreach (DataRow row in ds.Tables[1].Rows)
            {
                QueryTree query = queries[row["id"].ToString()];
                QueryTree parent;
                // A row whose parent_id matches no query, such as DBNull read as "", becomes the
                // root; if several rows do, the last one wins.
                if (queries.TryGetValue(row["parent_id"].ToString(), out parent))
                    parent.Children.Add(query);
                else
                    RootQuery = query;
            }
            foreach (DataRow row in ds.Tables[2].Rows)
            {
                // A condition whose query_id matches no query row makes the dictionary indexer
                // throw.
                queries[row["query_id"].ToString()].Conditions.Add(new UserCondition
                {
                    FieldName = row["fieldName"].ToString(),
                    FieldType = (FieldType)Convert.ToInt32(row["fieldType"]),
                    Operator = row["operator"].ToString(),
                    Value = row["value"].ToString()
                });
            }
            _changed = false;
        }

        /// <summary>takes the title, target group and query of the other rule</summary>
        public void Update(AssignmentRuleModel source)
        {
            // The tree is deep-copied, so later edits to the source leave this rule alone; the Id
            // is not taken over.
            Title = source.Title;
            TargetGroupId = source.TargetGroupId;
            RootQuery = DeepCopy.Clone(source.RootQuery);
            _changed = true;
        }

        public object Clone()
        {
            return DeepCopy.Clone(this);
        }

        public void ChangeDetected()
        {
            _changed = true;
        }

        /// <returns>whether the query runs in the mandator's database (sp_CheckTargetGroupAssignmentRuleQuery)</returns>
        public bool CheckQuery(Guid mandatorId)
        {
            // This sends the same two tables as Save plus the mandator. Return 0 gives true, and
            // any other code gives false rather than an exception.
            var parameters = QueryParameters();
            parameters.Add(new SqlParameter("@mandator_id", mandatorId));
            using (var dbAccess = new DbAccess())
            {
                return dbAccess.Execute("sp_CheckTargetGroupAssignmentRuleQuery", parameters) == 0;
            }
        }

        public bool IsTargetGroupValid()
        {
            // Both a value and an existing target group for that id are needed.
            return TargetGroupId.HasValue && BOTargetGroup.SelectByID(TargetGroupId.Value.ToString()) != null;
        }

        /// <summary>saves a changed rule with its query (sp_SaveTargetGroupAssignmentRule)</summary>
        public void Save(AppUser currentUser)
        {
            if (!_changed)
                return;
            // A new rule gets its Id before the call, so the Id stays set even when the procedure
            // then fails.
            if (!Id.HasValue)
                Id = Guid.NewGuid();
            var parameters = QueryParameters();
            parameters.Add(new SqlParameter("@targetGroupAssignmentRule_id", Id.Value));
            parameters.Add(new SqlParameter("@title", Title));
            // The parameter is typed as Int so that a DBNull value still has a SQL type.
            parameters.Add(new SqlParameter("@targetGroup_id", SqlDbType.Int) { Value = (object)TargetGroupId ?? DBNull.Value });
            parameters.Add(new SqlParameter("@mandator_id", currentUser.MandantId));
            parameters.Add(new SqlParameter("@current_user_id", currentUser.UserId));
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.Execute("sp_SaveTargetGroupAssignmentRule", parameters);
                // On failure the flag stays set, so a later Save tries again.
                if (result != 0)
                    throw new DatabaseException("sp_SaveTargetGroupAssignmentRule", result);
            }
            _changed = false;
        }

        /// <summary>the query as two table parameters: @queries (id, parent_id, operator) and @conditions (query_id, fieldName, fieldType, operator, value)</summary>
        private List<SqlParameter> QueryParameters()
        {
            // The columns are added in the same order in which AddQuery fills the rows by
            // position.
            var queries = new DataTable();
            queries.Columns.Add("id", typeof(int));
            queries.Columns.Add("parent_id", typeof(int));
            queries.Columns.Add("operator", typeof(string));
            var conditions = new DataTable();
            conditions.Columns.Add("query_id", typeof(int));
            conditions.Columns.Add("fieldName", typeof(string));
            conditions.Columns.Add("fieldType", typeof(int));
            conditions.Columns.Add("operator", typeof(string));
            conditions.Columns.Add("value", typeof(string));
            // A null RootQuery yields two empty tables.
            AddQuery(RootQuery, DBNull.Value, queries, conditions);
            return new List<SqlParameter>
            {
                new SqlParameter("@queries", SqlDbType.Structured) { Value = queries, TypeName = "dbo.typeAssignmentRuleQueryList" },
                new SqlParameter("@conditions", SqlDbType.Structured) { Value = conditions, TypeName = "dbo.typeAssignmentRuleConditionList" }
            };
        }

        /// <summary>
        /// Numbers the nodes depth-first, starting at 1. A root with children A and B, where A has
        /// one child, gets root 1 (parent DBNull), A 2 (parent 1), A's child 3 (parent 2) and B 4
        /// (parent 1).
        /// </summary>
        private static void AddQuery(QueryTree query, object parentId, DataTable queries, DataTable conditions)
        {
            if (query == null)
                return;
            // This works because each node adds exactly one query row before its children are
            // added.
            int id = queries.Rows.Count + 1;
            queries.Rows.Add(id, parentId, query.Operator);
            foreach (UserCondition condition in query.Conditions)
                conditions.Rows.Add(id, condition.FieldName, (int)condition.FieldType, condition.Operator, condition.Value);
            foreach (QueryTree child in query.Children)
                AddQuery(child, id, queries, conditions);
        }
    }
}
