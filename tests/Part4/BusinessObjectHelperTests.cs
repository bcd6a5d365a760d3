/*
 * Covers helpers for database queries and several business objects. The tests turn search text
 * into SQL LIKE patterns and table-valued parameters, compare jobs by the values a view shows, and
 * check the qualification status codes. They also load an assignment rule from a DataSet, then
 * clone and update it.
 */
using System;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using Xunit;

namespace Program.Tests.Part4;

public class BusinessObjectHelperTests
{
    [Fact]
    public void SearchPatternsBecomeLikePatterns()
    {
        // The input is trimmed, the underscore is bracketed so LIKE matches it literally, and % is
        // added at both ends with all three flags set.
        Assert.Equal("%a[_]b%", DbUtil.WildcardSearch(" a_b ", true, true, true));
        // A trailing * becomes %.
        Assert.Equal("Mül%", DbUtil.WildcardSearch("Mül*", true));
        // Input of only whitespace gives null.
        Assert.Null(DbUtil.WildcardSearch("  "));
        // Muster, Max splits at the comma into two wrapped patterns, with the part after the comma
        // first.
        Assert.Equal(Tuple.Create("%Max%", "%Muster%"), DbUtil.SplitSeachPattern("Muster, Max", true));
        // A single word fills only the first item.
        Assert.Equal(Tuple.Create("%Max%", (string)null), DbUtil.SplitSeachPattern("Max"));

        // Each int becomes a row in a column named value.
        DataTable ids = DbUtil.ConvertToDataTable(new[] { 3, 5 }, "value");
        Assert.Equal(5, ids.Rows[1]["value"]);
        // A Guid array becomes a structured parameter of the table type dbo.typeGuidList.
        Assert.Equal(SqlDbType.Structured, DbUtil.Param("@ids", new[] { Guid.NewGuid() }).SqlDbType);
        Assert.Equal("dbo.typeGuidList", DbUtil.Param("@ids", new[] { Guid.NewGuid() }).TypeName);
        // Asking for a missing column returns the default that was passed in.
        Assert.Equal(7, DbUtil.GetColumnValue(ids.Rows[0], "missing", 7));
    }

    [Fact]
    public void JobsCompareByTheirDisplayedValues()
    {
        var job = new Veldabex.BizObjects.Model.AdminTool.JobModel { Name = "Cleanup", Description = null, RepeatTime = TimeSpan.FromHours(2), RepeatType = BOJobs.RepeatType.EveryDaySpecificTime };
        var same = new Veldabex.BizObjects.Model.AdminTool.JobModel { Name = "Cleanup", Description = "", RepeatTime = TimeSpan.FromHours(2), RepeatType = BOJobs.RepeatType.EveryDaySpecificTime };
        var later = new Veldabex.BizObjects.Model.AdminTool.JobModel { Name = "Cleanup", RepeatTime = TimeSpan.FromHours(3), RepeatType = BOJobs.RepeatType.EveryDaySpecificTime };

        // A null and an empty description compare equal and hash alike, a different repeat time
        // makes the jobs differ, and a job differs from null.
        Assert.True(BOJobs.ViewComparer.Equals(job, same));
        Assert.Equal(BOJobs.ViewComparer.GetHashCode(job), BOJobs.ViewComparer.GetHashCode(same));
        Assert.False(BOJobs.ViewComparer.Equals(job, later));
        Assert.False(BOJobs.ViewComparer.Equals(job, null));
    }

    [Fact]
    public void QualificationsAreGreenWhenReachedYellowWhileTheirPeriodRunsRedAfterIt()
    {
        DateTime twoYearsAgo = DateTime.Today.AddYears(-2);
        // Starting two years ago, reaching 900 of 900 gives 1. With 100 of 900, a second argument
        // of 3 gives 2 and a second argument of 2 gives 3.
        Assert.Equal(1, BOQualifications.CalculateUserQualificationStatus(twoYearsAgo, 1, 900, 900, null));
        Assert.Equal(2, BOQualifications.CalculateUserQualificationStatus(twoYearsAgo, 3, 100, 900, null));
        Assert.Equal(3, BOQualifications.CalculateUserQualificationStatus(twoYearsAgo, 2, 100, 900, null));
        // A start date of tomorrow gives 0.
        Assert.Equal(0, BOQualifications.CalculateUserQualificationStatus(DateTime.Today.AddDays(1), 1, 0, 900, null));
    }

    [Fact]
    public void AssignmentRulesReadTheirQueryTreeFromTheirDataSetAndCopyIt()
    {
        var ds = new DataSet();
        // Three tables read by name: the rule, the query tree and the conditions.
        DataTable rule = ds.Tables.Add("rule"), queries = ds.Tables.Add("query"), conditions = ds.Tables.Add("condition");
        rule.Columns.AddRange(new[] { new DataColumn("id"), new DataColumn("title"), new DataColumn("targetGroup_id", typeof(int)) });
        queries.Columns.AddRange(new[] { new DataColumn("id"), new DataColumn("parent_id"), new DataColumn("operator") });
        conditions.Columns.AddRange(new[] { new DataColumn("query_id"), new DataColumn("fieldName"), new DataColumn("fieldType", typeof(int)), new DataColumn("operator"), new DataColumn("value") });
        Guid id = Guid.NewGuid();
        rule.Rows.Add(id.ToString(), "Sales", 7);
        // Query 2 names query 1 as its parent, and query 1 has none, so it is the root even though
        // it is added second.
        queries.Rows.Add("2", "1", "AND");
        queries.Rows.Add("1", null, "OR");
        // The single condition belongs to query 2, the root's child.
        conditions.Rows.Add("2", "department", (int)FieldType.Text, "=", "Sales");

        var model = new AssignmentRuleModel();
        model.LoadRuleFromDataSet(ds, null);

        // The rule id is parsed from its string form.
        Assert.Equal(id, model.Id);
        Assert.Equal(7, model.TargetGroupId);
        Assert.Equal("OR", model.RootQuery.Operator);
        Assert.Equal("department", Assert.Single(Assert.Single(model.RootQuery.Children).Conditions).FieldName);
        // The clone has its own query tree, so clearing the copy's children leaves the model's
        // child in place.
        var copy = (AssignmentRuleModel)model.Clone();
        copy.RootQuery.Children.Clear();
        Assert.Single(model.RootQuery.Children);
        // Update takes over the copy's tree and marks the model as changed.
        model.Update(copy);
        Assert.True(model.HasChanged);
        Assert.Empty(model.RootQuery.Children);

        var empty = new AssignmentRuleModel();
        // A DataSet with no tables leaves Id null.
        empty.LoadRuleFromDataSet(new DataSet(), null);
        Assert.Null(empty.Id);
    }
}
