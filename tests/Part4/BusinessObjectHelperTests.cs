using System;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.BizObjects.DRO;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using Xunit;

namespace Program.Tests.Part4;

public class BusinessObjectHelperTests
{
    [Fact]
    public void SearchPatternsBecomeLikePatterns()
    {
        Assert.Equal("%a[_]b%", DbUtil.WildcardSearch(" a_b ", true, true, true));
        Assert.Equal("Mül%", DbUtil.WildcardSearch("Mül*", true));
        Assert.Null(DbUtil.WildcardSearch("  "));
        Assert.Equal(Tuple.Create("%Max%", "%Muster%"), DbUtil.SplitSeachPattern("Muster, Max", true));
        Assert.Equal(Tuple.Create("%Max%", (string)null), DbUtil.SplitSeachPattern("Max"));

        DataTable ids = DbUtil.ConvertToDataTable(new[] { 3, 5 }, "value");
        Assert.Equal(5, ids.Rows[1]["value"]);
        Assert.Equal(SqlDbType.Structured, DbUtil.Param("@ids", new[] { Guid.NewGuid() }).SqlDbType);
        Assert.Equal("dbo.typeGuidList", DbUtil.Param("@ids", new[] { Guid.NewGuid() }).TypeName);
        Assert.Equal(7, DbUtil.GetColumnValue(ids.Rows[0], "missing", 7));
    }

    [Fact]
    public void LinksGetTheirQueryParameters()
    {
        Assert.Equal("/login.aspx?mandator_id=a%26b", LinkBuilder.AddQueryParam("/login.aspx", UrlParams.MandatorId, "a&b"));
        Assert.Equal("/p.aspx?x=1&y=2#top", LinkBuilder.AddQueryParam("/p.aspx?x=1#top", "y", 2));
    }

    [Fact]
    public void ReportSettingsParseFromTheirNames()
    {
        Assert.Equal(BOReports.ParameterType.GuidDDL, BOReports.ParseParameterType("guidddl"));
        Assert.Equal(BOReports.ResultFormat.Undefined, BOReports.ParseResultFormat(""));
        Assert.Equal(BOReports.MandatorMode.ExcludeMandators, BOReports.ParseMandatorMode("ExcludeMandators"));
        Assert.Throws<ArgumentException>(() => BOReports.ParseCommandType("Shell"));
    }

    [Fact]
    public void QueryResultsGiveTheirTablesAndCounts()
    {
        var table = new DataTable();
        table.Columns.Add("name", typeof(string));
        table.Columns.Add("count", typeof(int));
        table.Rows.Add("a", DBNull.Value);
        var set = new DataSet();
        set.Tables.Add(table);

        var result = new QueryResult<ItemsMapping>(set);
        Assert.Equal(1, result.TotalRecords);
        Assert.Same(table, result.Result);
        Assert.Equal(1, result.TableName.Items);
        Assert.Equal(25, new QueryResult<ItemsMapping>(set, 25).TotalRecords);

    }

    [Fact]
    public void JobsCompareByTheirDisplayedValues()
    {
        var job = new Veldabex.BizObjects.Model.AdminTool.JobModel { Name = "Cleanup", Description = null, RepeatTime = TimeSpan.FromHours(2), RepeatType = BOJobs.RepeatType.EveryDaySpecificTime };
        var same = new Veldabex.BizObjects.Model.AdminTool.JobModel { Name = "Cleanup", Description = "", RepeatTime = TimeSpan.FromHours(2), RepeatType = BOJobs.RepeatType.EveryDaySpecificTime };
        var later = new Veldabex.BizObjects.Model.AdminTool.JobModel { Name = "Cleanup", RepeatTime = TimeSpan.FromHours(3), RepeatType = BOJobs.RepeatType.EveryDaySpecificTime };

        Assert.True(BOJobs.ViewComparer.Equals(job, same));
        Assert.Equal(BOJobs.ViewComparer.GetHashCode(job), BOJobs.ViewComparer.GetHashCode(same));
        Assert.False(BOJobs.ViewComparer.Equals(job, later));
        Assert.False(BOJobs.ViewComparer.Equals(job, null));
    }

    [Fact]
    public void QualificationsAreGreenWhenReachedYellowWhileTheirPeriodRunsRedAfterIt()
    {
        DateTime twoYearsAgo = DateTime.Today.AddYears(-2);
        Assert.Equal(1, BOQualifications.CalculateUserQualificationStatus(twoYearsAgo, 1, 900, 900, null));
        Assert.Equal(2, BOQualifications.CalculateUserQualificationStatus(twoYearsAgo, 3, 100, 900, null));
        Assert.Equal(3, BOQualifications.CalculateUserQualificationStatus(twoYearsAgo, 2, 100, 900, null));
        Assert.Equal(0, BOQualifications.CalculateUserQualificationStatus(DateTime.Today.AddDays(1), 1, 0, 900, null));
    }

    [Fact]
    public void AssignmentRulesReadTheirQueryTreeFromTheirDataSetAndCopyIt()
    {
        var ds = new DataSet();
        DataTable rule = ds.Tables.Add("rule"), queries = ds.Tables.Add("query"), conditions = ds.Tables.Add("condition");
        rule.Columns.AddRange(new[] { new DataColumn("id"), new DataColumn("title"), new DataColumn("targetGroup_id", typeof(int)) });
        queries.Columns.AddRange(new[] { new DataColumn("id"), new DataColumn("parent_id"), new DataColumn("operator") });
        conditions.Columns.AddRange(new[] { new DataColumn("query_id"), new DataColumn("fieldName"), new DataColumn("fieldType", typeof(int)), new DataColumn("operator"), new DataColumn("value") });
        Guid id = Guid.NewGuid();
        rule.Rows.Add(id.ToString(), "Sales", 7);
        queries.Rows.Add("2", "1", "AND");
        queries.Rows.Add("1", null, "OR");
        conditions.Rows.Add("2", "department", (int)FieldType.Text, "=", "Sales");

        var model = new AssignmentRuleModel();
        model.LoadRuleFromDataSet(ds, null);

        Assert.Equal(id, model.Id);
        Assert.Equal(7, model.TargetGroupId);
        Assert.Equal("OR", model.RootQuery.Operator);
        Assert.Equal("department", Assert.Single(Assert.Single(model.RootQuery.Children).Conditions).FieldName);
        var copy = (AssignmentRuleModel)model.Clone();
        copy.RootQuery.Children.Clear();
        Assert.Single(model.RootQuery.Children);
        model.Update(copy);
        Assert.True(model.HasChanged);
        Assert.Empty(model.RootQuery.Children);

        var empty = new AssignmentRuleModel();
        empty.LoadRuleFromDataSet(new DataSet(), null);
        Assert.Null(empty.Id);
    }
}
