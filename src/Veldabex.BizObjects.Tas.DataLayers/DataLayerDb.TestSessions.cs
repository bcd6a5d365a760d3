/*
 * Reads single test sessions and their questions from the database through stored procedures,
 * saves one question, and deletes a session. GetTestSession asks DataLayerCache first and only
 * queries on a miss. It takes the session XML from the compressed column when that gives text,
 * else from the plain column. It then either loads each incomplete part's questions, or, when
 * options ask for no questions, sets per-part counts from a second result table, and caches the
 * finished session. Every method creates its own DbAccess and closes its connection in a finally
 * block, so each query is its own round trip.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// reading and deleting test sessions and their questions (the saving is in SaveTestSession)
    /// </summary>
    public partial class DataLayerDb
    {
        /// <summary>
        /// the test session xml is stored compressed (column testSessionXmlBytes) unless the setting CompressTestSessionXML is false
        /// </summary>
        protected bool CompressTestSessionXML
        {
            // The setting is parsed once and kept in a nullable field. A missing or unparsable
            // value counts as true, and only a parsable "false" turns compression off: "False"
            // gives !true || false = false, while "yes" fails TryParse and gives true.
            get
            {
                if (_compressTestSession == null)
                {
                    bool compress;
                    _compressTestSession = !bool.TryParse(ConfigurationManager.AppSettings["CompressTestSessionXML"], out compress) || compress;
                }
                return _compressTestSession.Value;
            }
        }

        public byte[] CompressField(string field)
        {
            return Compression.Compress(field);
        }

        /// <summary>
        /// Returns null when Compression.Decompress returns null, so GetTestSession can fall back
        /// to the plain XML column.
        /// </summary>
        string DecompressField(byte[] field)
        {
            byte[] decompressed = Compression.Decompress(field);
            return decompressed != null ? Encoding.Default.GetString(decompressed) : null;
        }

        public override TestSession GetTestSession(Guid _testsession_id, SerializeOptions options)
        {
            // A cache hit returns at once, skipping the database and the timing log.
            TestSession ts = DataLayerCache.Instance.GetTestSession(_testsession_id, options);
            if (ts != null)
                return ts;

            log.Debug("DataLayerDb.GetTestSession(" + _testsession_id.ToString() + ") started...");
            StopWatch sw = new StopWatch();

            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", _testsession_id));

            try
            {
                DataSet dataset = null;
                // The session is built only when the procedure returns status 0 and the first
                // table has a row; otherwise ts stays null and the method returns null without
                // loading questions or touching the cache.
                if (db.GetDataSetRows(out dataset, "sp_GetTasTestSession", parameterList) == 0 && dataset.Tables[0].Rows.Count > 0)
                {
                    DataRow row = dataset.Tables[0].Rows[0];
                    string xml = null;
                    // The compressed column is optional in the result set; checking Contains lets
                    // a result without it still load.
                    if (row.Table.Columns.Contains("testSessionXmlBytes") && row["testSessionXmlBytes"] != DBNull.Value)
                        xml = DecompressField((byte[])row["testSessionXmlBytes"]);
                    // Falls back to the plain column when the bytes column is null or absent, or
                    // when decompression gives null or empty text.
                    if (string.IsNullOrEmpty(xml))
                        xml = row["testSessionXml"] as string;

                    // When neither column holds text, xml is null and the StringReader constructor
                    // throws ArgumentNullException; the finally block still closes the connection.
                    ts = TestSession.NewFromXml(new XmlTextReader(new StringReader(xml)), options);

                    // the counts of the parts, as the questions themselves are not loaded
                    if (options.WithoutQuestions && dataset.Tables.Count > 1)
                    {
                        // Count rows are matched by testPart_id; a row whose part is not in the
                        // session is ignored.
                        foreach (DataRow r in dataset.Tables[1].Rows)
                        {
                            TestSessionPart tsp = ts.GetTestSessionPartById((Guid)r["testPart_id"]);
                            if (tsp != null)
                            {
                                tsp.SetSessionQuestionsCount(CommonHelper.GetInt(r["questionCount"], 0));
                                tsp.SetAnsweredQuestionCount(CommonHelper.GetInt(r["answeredCount"], 0));
                                tsp.SetCorrectQuestionCount(CommonHelper.GetInt(r["correctCount"], 0));
                                tsp.SetIncorrectQuestionCount(CommonHelper.GetInt(r["incorrectCount"], 0));
                            }
                        }
                    }
                }
            }
            finally
            {
                // Closed here, before the per-part question queries below, which each open their
                // own connection.
                db.CloseConnection();
            }

            if (ts != null && !options.WithoutQuestions)
            {
                foreach (TestSessionPart tsp in ts.Parts)
                {
                    // Only parts whose question list is not already complete are queried, one
                    // round trip each: with three parts of which one is complete, two queries run.
                    if (!tsp.SessionQuestionsComplete)
                        tsp.SessionQuestions = GetTestSessionQuestions(ts.Id, tsp.Id, options);
                }
            }

            // A null result is not cached, so the next call for the same id queries the database
            // again.
            if (ts != null)
                DataLayerCache.Instance.UpdateTestSession(ts, options);

            log.Debug(sw.EndTick("DataLayerDb.GetTestSession(" + _testsession_id.ToString() + ") took: "));
            return ts;
        }

        /// <summary>
        /// Returns an empty list when the procedure returns a non-zero status; otherwise one
        /// question per row, in the order the procedure returns them.
        /// </summary>
        List<TestSessionQuestion> GetTestSessionQuestions(Guid testSession_id, Guid testPart_id, SerializeOptions options)
        {
            List<TestSessionQuestion> list = new List<TestSessionQuestion>();
            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", testSession_id));
            parameterList.Add(new SqlParameter("@testPart_id", testPart_id));

            try
            {
                DataSet dataset = null;
                if (db.GetDataSetRows(out dataset, "sp_GetTasTestSessionQuestions", parameterList) == 0)
                {
                    foreach (DataRow row in dataset.Tables[0].Rows)
                    {
                        list.Add(TestSessionQuestionFromRow(row, options));
                    }
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return list;
        }

        /// <summary>
        /// Builds the parameters for a lookup by question id and shares the reading with
        /// GetSingleTestSessionQuestion.
        /// </summary>
        public TestSessionQuestion GetTestSessionQuestion(Guid testSession_id, Guid question_id, SerializeOptions options)
        {
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", testSession_id));
            parameterList.Add(new SqlParameter("@question_id", question_id));
            return GetSingleTestSessionQuestion("sp_GetTasTestSessionQuestion", parameterList, options);
        }

        /// <summary>
        /// Same as GetTestSessionQuestion, but the question is picked by its position inside the
        /// given part.
        /// </summary>
        public TestSessionQuestion GetTestSessionQuestionByIndexWithinPart(Guid testSession_id, Guid testPart_id, int indexWithinPart, SerializeOptions options)
        {
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", testSession_id));
            parameterList.Add(new SqlParameter("@testPart_id", testPart_id));
            parameterList.Add(new SqlParameter("@indexWithinPart", indexWithinPart));
            return GetSingleTestSessionQuestion("sp_GetTasTestSessionQuestionByIndexWithinPart", parameterList, options);
        }

        /// <summary>
        /// Returns the question from the first row, or null when the status is non-zero or there
        /// are no rows; any further rows are ignored.
        /// </summary>
        TestSessionQuestion GetSingleTestSessionQuestion(string storedProcedure, List<SqlParameter> parameterList, SerializeOptions options)
        {
            DbAccess db = new DbAccess();
            try
            {
                DataSet dataset = null;
                if (db.GetDataSetRows(out dataset, storedProcedure, parameterList) == 0 && dataset.Tables[0].Rows.Count > 0)
                {
                    return TestSessionQuestionFromRow(dataset.Tables[0].Rows[0], options);
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// The question itself comes from its XML column; the two index columns overwrite what the
        /// XML set only when they are not null, while testPart_id is cast directly and must be
        /// present.
        /// </summary>
        TestSessionQuestion TestSessionQuestionFromRow(DataRow row, SerializeOptions options)
        {
            TestSessionQuestion tsq = TestSessionQuestion.NewFromXml(new XmlTextReader(new StringReader(row["testSessionQuestionXml"] as string)), options);
            if (row["indexWithinPart"] != DBNull.Value)
                tsq.IndexWithinPart = (int)row["indexWithinPart"];
            if (row["unsortedQuestionIndexWithinPart"] != DBNull.Value)
                tsq.UnsortedQuestionIndexWithinPart = (int)row["unsortedQuestionIndexWithinPart"];
            tsq.TestPartId = (Guid)row["testPart_id"];
            return tsq;
        }

        public bool SaveTestSessionQuestion(TestSessionQuestion tsq, Guid testSession_id, Guid testPart_id)
        {
            // Saves with SerializeOptions.NoContent.
            return SaveTestSessionQuestion(tsq, testSession_id, testPart_id, SerializeOptions.NoContent);
        }

        public bool SaveTestSessionQuestion(TestSessionQuestion tsq, Guid testSession_id, Guid testPart_id, SerializeOptions options)
        {
            // The XML is produced before any database work. The string is taken from sw1 before tw
            // is closed, so closing the writer does not affect the saved value.
            StringWriter sw1 = new StringWriter();
            XmlTextWriter tw = new XmlTextWriter(sw1);
            tsq.ToXml(tw, options);
            tw.Flush();

            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", testSession_id));
            parameterList.Add(new SqlParameter("@testPart_id", testPart_id));
            parameterList.Add(new SqlParameter("@question_id", tsq.Id));
            // Reads tsq.Question, so a question without one throws NullReferenceException before
            // the database is reached.
            parameterList.Add(new SqlParameter("@question_version", tsq.Question.Version));
            parameterList.Add(new SqlParameter("@indexWithinPart", tsq.IndexWithinPart));
            parameterList.Add(new SqlParameter("@unsortedQuestionIndexWithinPart", tsq.UnsortedQuestionIndexWithinPart));
            parameterList.Add(new SqlParameter("@questionState", (int)tsq.State));
            parameterList.Add(new SqlParameter("@score", tsq.Score));
            parameterList.Add(new SqlParameter("@isCorrectlyAnswered", tsq.IsCorrectlyAnswered));
            parameterList.Add(new SqlParameter("@marked", tsq.Marked));
            parameterList.Add(new SqlParameter("@testSessionQuestionXml", sw1.ToString()));
            tw.Close();

            try
            {
                // Returns true only for status 0. Unlike the read methods, which let exceptions
                // propagate, a failure here is logged with both ids and reported as false.
                return db.Execute("sp_SaveTasTestSessionQuestion", parameterList) == 0;
            }
            catch (Exception e)
            {
                log.Error(string.Format("SaveTestSessionQuestion failed! testSessionId={0}, questionId={1}", testSession_id, tsq.Id), e);
                return false;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Deletes the rows first and then evicts the cache entry; if Execute throws, the finally
        /// block closes the connection and the cache removal is never reached.
        /// </summary>
        public override void DeleteTasTestSessionPhysical(Guid testsession_id)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", testsession_id));
            try
            {
                db.Execute("sp_DeleteTasTestSessionPhysical", parameterList);
            }
            finally
            {
                db.CloseConnection();
            }
            DataLayerCache.Instance.RemoveTestSession(testsession_id);
        }
    }
}
