/*
 * Parses an ORDER BY style text such as "Name, Date DESC" into one entry per comma-separated
 * field, each holding its trimmed expression and a descending flag taken from a trailing ASC or
 * DESC word.
 */
using System;

namespace App.Reporting.Values
{
    internal struct OrderByItem
    {
        internal string Expression;
        internal bool Descending;

        public static OrderByItem[] Parse(string order)
        {
            // A null order gives null, not an empty array; an empty string still gives one entry
            // with an empty expression.
            if (order == null) return null;
            string[] fields = order.Split(',');
            OrderByItem[] Result = new OrderByItem[fields.Length];
            for (int i = 0; i < Result.Length; i++)
            {
                Result[i] = new OrderByItem();
                string s = fields[i].Trim();
                int space = s.LastIndexOf(' ');
                Result[i].Expression = s;
                // Keyword checks are skipped when there is no inner space or the last word has one
                // character, e.g. "a b" (space 1, length 3); any other last word stays part of the
                // expression.
                if (space <= 0 || space >= s.Length - 2) continue;
                string orderby = s.Substring(space + 1).Trim();
                if (string.Equals(orderby, "DESC", StringComparison.InvariantCultureIgnoreCase))
                {
                    Result[i].Descending = true;
                    Result[i].Expression = s.Substring(0, space).Trim();
                    continue;
                }
                if (string.Equals(orderby, "ASC", StringComparison.InvariantCultureIgnoreCase))
                {
                    Result[i].Expression = s.Substring(0, space).Trim();
                    continue;
                }
            }
            return Result;
        }
    }
}
