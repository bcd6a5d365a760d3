/*
 * Runs a one-shot cleanup of test sessions: it deletes unused sessions, then loads old open
 * sessions and closes them one by one. For each loaded session, questions that can no longer be
 * read from the database are removed, and a module reference that cannot be resolved is cleared.
 * The session is then marked finished, and both its statistics and the session itself are saved.
 * Any exception that escapes ends the whole run at the outer catch, but sessions saved before it
 * stay saved.
 */
using Ionic.Zlib;
using log4net;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web.Configuration;
using System.Web.Hosting;
using Veldabex.BizObjects;
using Veldabex.BizObjects.BOTasks;
using Veldabex.BizObjects.Commerce;
using Veldabex.BizObjects.Commerce.DataLayers;
using Veldabex.BizObjects.Lms;
using Veldabex.BizObjects.Module;
using Veldabex.BizObjects.Ssp;
using Veldabex.BizObjects.Ssp.ContentElements;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Webinar;
using Veldabex.Core;
using Veldabex.Core.Helpers;
using Veldabex.DataAccess;
using Veldabex.DataAccess.Migration;
using Veldabex.Export;
using Veldabex.Export.Helpers;
using Veldabex.Utilities;
using Module = Veldabex.BizObjects.Module.Module;

namespace DrasaNixSessions
{
    class Program
    {
        /// <summary>
        /// Static logger shared by Main; every progress and error message of the run goes through
        /// it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        static void Main(string[] args)
        {
            log.Info("DrasaNixSessions started");
            log.Info("Version is " + Assembly.GetExecutingAssembly().GetName().Version);
            log.Info("Database version is " + Database.DBVersion);

            try
            {
                // Cleanup of TAS sessions
                DataLayerDb dataLayerDb = new DataLayerDb();
                log.Info("Removing unused test sessions...");
                // The returned count is only logged; closing the open sessions below does not
                // depend on it.
                int unusedTestSessions = dataLayerDb.DeleteUnusedTestSessionsPhysical();
                log.Info(string.Format("Removed {0} unused test sessions.", unusedTestSessions));

                // The argument is passed straight to the data layer, and each returned row must
                // carry an "id" column.
                DataTable testSessions = dataLayerDb.GetOldOpenTestSessions(1);
                log.Info(string.Format("Closing of {0} old open test sessions...", testSessions.Rows.Count));
                int testSessionsClosed = 0;
                foreach (DataRow row in testSessions.Rows)
                {
                    // The direct cast needs the column to hold a Guid; DBNull or another type
                    // throws, which ends the run at the outer catch.
                    Guid testSessionId = (System.Guid)row["id"];
                    // Get TestSession
                    TestSession testSession = dataLayerDb.GetTestSession(testSessionId, SerializeOptions.Default);
                    // Sessions that cannot be loaded are skipped and not counted, so the final
                    // total can be lower than the row count logged above.
                    if (testSession != null)
                    {
                        // check if all questions still exist in db
                        foreach (TestSessionPart testSessionPart in testSession.Parts)
                        {
                            // Iterating backwards keeps indices valid across RemoveAt; a forward
                            // loop would skip the question that slides into the removed slot.
                            for (int i = testSessionPart.SessionQuestions.Count - 1; i >=0; i--)
                            {
                                TestSessionQuestion tsQuestion = testSessionPart.SessionQuestions[i];
                                Question question = dataLayerDb.GetQuestion(tsQuestion.Id, SerializeOptions.Default);
                                if (question == null)
                                {
                                    // The log text falls back to the question id when the embedded
                                    // question or its name is null.
                                    log.Info(string.Format("Old TSquestion '{0}' not found in db.", tsQuestion.Question != null && tsQuestion.Question.Name != null ? tsQuestion.Question.Name.GetText(testSession.LanguageId, true) : tsQuestion.Id.ToString()));
                                    testSessionPart.SessionQuestions.RemoveAt(i);
                                }
                            }
                        }
                        // check module
                        if (testSession.ModuleId != Guid.Empty)
                        {
                            try
                            {
                                // A null result and a DatabaseException are both treated as a
                                // missing module, and the session's reference is cleared to
                                // Guid.Empty.
                                Module course = BOModules.Instance.GetModule(testSession.ModuleId.ToString());
                                if (course == null)
                                {
                                    testSession.ModuleId = Guid.Empty;
                                }
                            }
                            catch (Veldabex.BizObjects.Exceptions.DatabaseException)
                            {
                                testSession.ModuleId = Guid.Empty;
                            }
                        }
                        // close test session
                        testSession.State = TestSession.TestSessionState.Finished;
                        // Both saves receive the already cleaned session, with missing questions
                        // removed and an unresolved module cleared.
                        dataLayerDb.SaveTestSessionStatistics(testSession);
                        dataLayerDb.SaveTestSession(testSession, SerializeOptions.Default);
                        testSessionsClosed++;
                        // Progress is logged at every tenth closed session, e.g. after 10, 20 and
                        // 30, so a run of 25 logs twice before the final total.
                        if (testSessionsClosed % 10 == 0)
                        {
                            log.Info(string.Format("Number of closed test sessions: {0}.", testSessionsClosed));
                        }
                    }
                }
                log.Info(string.Format("{0} test sessions were closed.", testSessionsClosed));
            }
            catch (Exception err)
            {
                // The error is only logged, so Main returns normally after a failure.
                log.Error(err);
            }
        }
    }
}
