/*
 * Refreshes the clock of an active, non-group test session. It loads the session through a
 * database-backed TestSessionContext, then charges the time elapsed since the current part's start
 * date against the remaining time limits. Finally it saves the session back through the same
 * context. A session that cannot be loaded is logged and skipped, and group tests, inactive
 * sessions and sessions without a current part are left untouched.
 */
using System;
using WELRODOR;
using WELRODOR.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Orders;
using Veldabex.BizObjects.Tas.TestExecution;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
	public class TestAnalytics
	{
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public void TouchTestSession(Guid testSessionId)
        {
            // Each call builds a fresh context on a new DataLayerDb, so nothing is cached between
            // calls.
            TestSessionContext context = new TestSessionContext(new Veldabex.BizObjects.Tas.DataLayers.DataLayerDb(),
                testSessionId);
            if (context.TestSession == null)
            {
                Log.ErrorFormat("No TestSession loaded via TestSessionContext for test session ID: '{0}'", testSessionId);
                return;
            }

            if (!context.TestSession.GroupTest)
            {
                if (context.TestSession.State == TestSession.TestSessionState.Active)
                {
                    if (context.TestSession.CurrentPart != null)
                    {
                        TestSession testSession = context.TestSession;

                        // Database time is used both for measuring the elapsed span and for the
                        // new start date, so the next call measures only from this moment and no
                        // interval is charged twice. Example: a part started at 10:00:00 and
                        // touched at 10:02:30 gives 150 seconds, the start date moves to 10:02:30,
                        // and a 1800-second limit drops to 1650.
                        DateTime serverTime = Veldabex.BizObjects.Tas.DataLayers.DataLayer.DatabaseTime;
                        // StartDate.Value requires the current part to already have a start date.
                        var elapsedTime = serverTime.Subtract(testSession.CurrentPart.StartDate.Value).TotalSeconds;
                        testSession.CurrentPart.StartDate = serverTime;

                        // Modify timers:
                        if (testSession.TimeLimit.HasValue)
                        {
                            // The session-wide limit and the part limit are reduced independently,
                            // and only when each one is set.
                            testSession.TimeLimit = testSession.TimeLimit - elapsedTime;
                        }
                        if (testSession.CurrentPart.TimeLimit.HasValue)
                        {
                            testSession.CurrentPart.TimeLimit = testSession.CurrentPart.TimeLimit - elapsedTime;
                        }

                        TestSessionQuestion question = testSession.CurrentPart.CurrentQuestion;
                        if (question != null)
                        {
                            // Records the part's current question index on the question if it has
                            // none yet, before the question is passed to the save.
                            if (!question.IndexWithinPart.HasValue)
                            {
                                question.IndexWithinPart = testSession.CurrentPart.CurrentQuestionIndex;
                            }
                        }

                        context.SaveCurrentTestSession(question, false);
                    }
                }
            }
        }
	}
}
