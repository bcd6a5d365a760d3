/*
 * Checks two helpers of the feedback evaluation: Roman numerals for topic numbers, from 0 up to a
 * limit below 4000, and counting the distinct participants in a session table.
 */
using System;
using System.Data;
using Veldabex.BizObjects.Tas.Export;
using Xunit;

namespace Program.Tests.Part6;

public class FeedbackEvaluationTests
{
    [Fact]
    public void TopicsAreNumberedRomanAndParticipantsCountedOnce()
    {
        Assert.Equal("N", FeedbackEvaluation.NumberToRoman(0));
        Assert.Equal("IV", FeedbackEvaluation.NumberToRoman(4));
        Assert.Equal("MCMXCIV", FeedbackEvaluation.NumberToRoman(1994));
        Assert.Throws<ArgumentException>(() => FeedbackEvaluation.NumberToRoman(4000));

        var sessions = new DataTable();
        sessions.Columns.Add("user_id", typeof(int));
        foreach (int user in new[] { 7, 8, 7, 0 })
            sessions.Rows.Add(user);
        // User ids 7, 8, 7 and 0 count as 2: the repeated 7 counts once and user 0 is left out.
        Assert.Equal(2, FeedbackEvaluation.DistinctUserCount(sessions));
    }
}
