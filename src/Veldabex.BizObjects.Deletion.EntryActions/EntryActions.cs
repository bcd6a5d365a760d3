using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Deletion.Interfaces;

namespace Veldabex.BizObjects.Deletion.EntryActions
{
    /// <summary>deletes the entries of a table whose columns equal the parameters (column → @parameter) and that meet the conditions</summary>
    [ComVisible(true)]
    public class DeleteTableEntryAction : IEntryAction<string>
    {
        public DeleteTableEntryAction(string table, Dictionary<string, string> keys, List<string> conditions = null)
        {
            // Table, columns and values go into the text as given. For example, keys {user_id:
            // @uid} on table t give "DELETE FROM t WHERE user_id = @uid;".
            Command = string.Format("DELETE FROM {0} WHERE {1};", table, Where(keys, conditions));
        }

        public string Command { get; }

        internal static string Where(Dictionary<string, string> keys, List<string> conditions)
        {
            // Null keys or conditions count as empty. Key comparisons come first, then the
            // conditions, all joined by AND.
            IEnumerable<string> parts = (keys ?? new Dictionary<string, string>()).Select(key => key.Key + " = " + key.Value).Concat(conditions ?? new List<string>());
            string where = string.Join(" AND ", parts);
            // With no keys and no conditions the filter is "1 = 0", so the command matches no rows
            // instead of every row.
            return where.Length == 0 ? "1 = 0" : where;
        }
    }

    /// <summary>hands the entries of a table over (column := @parameter) before the deletion, or back when restoring</summary>
    [ComVisible(true)]
    public class PreDeleteTableEntryAction : IEntryAction<string>
    {
        public PreDeleteTableEntryAction(string table, string column, string value, Dictionary<string, string> keys, List<string> conditions = null)
        {
            // Uses the same filter as the delete, so an empty filter updates no rows.
            Command = string.Format("UPDATE {0} SET {1} = {2} WHERE {3};", table, column, value, DeleteTableEntryAction.Where(keys, conditions));
        }

        public string Command { get; }
    }

    /// <summary>SQL of its own</summary>
    [ComVisible(true)]
    public class CustomSqlEntryAction : IEntryAction<string>
    {
        public CustomSqlEntryAction(string sql)
        {
            Command = sql;
        }

        public CustomSqlEntryAction(List<string> sql)
        {
            // The statements are joined with newlines into one command text.
            Command = string.Join("\n", sql);
        }

        public string Command { get; }
    }
}
