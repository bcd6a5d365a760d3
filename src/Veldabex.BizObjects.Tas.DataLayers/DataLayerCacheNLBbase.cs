/*
 * Keeps the single-machine cache of categories, questions and tests in step across several servers
 * through the table dbo.tblDataLayerCacheInvalidObjects. When this process changes or removes an
 * object, it drops its own copy and inserts a row tagged with its node id. InvalidateCache reads
 * the rows that other nodes wrote after the highest Id seen so far and evicts those objects
 * locally. The node id and that high-water mark are static, so all instances in the process share
 * them. Test sessions bypass the shared cache and are kept in the ASP.NET session state.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.SessionState;
using log4net;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.DataLayers;

public abstract class DataLayerCacheNLBbase : DataLayerCacheSingleMachine
{
	private static readonly ILog log = LogManager.GetLogger(typeof(DataLayerCacheNLBbase));

	/// <summary>
	/// Highest Id in tblDataLayerCacheInvalidObjects already processed. Only rows above it are
	/// read, so each invalidation is applied once.
	/// </summary>
	protected static long _objectMaxId = 1L;

	/// <summary>
	/// Written with every invalidation row and excluded when reading, so a node never evicts
	/// because of its own changes.
	/// </summary>
	protected static string _nodeId = "Node1";

	private const string KEY_TEST_SESSION_ID = "UserLastTestSessionId";

	private const string KEY_TEST_SESSION = "UserLastTestSession";

	private const string KEY_TEST_SESSION_OPTIONS = "UserLastTestSessionOptions";

	/// <summary>
	/// Because the fields are static, each new instance gives the whole process a fresh node id and
	/// re-reads the current maximum Id. Rows written before that point are then never applied.
	/// </summary>
	protected DataLayerCacheNLBbase()
	{
		DataLayerCacheNLBbase.Initialisation();
	}

	protected static void Initialisation()
	{
		_nodeId = Guid.NewGuid().ToString();

		// Derzeit MaxObjektId der Tabelle DataLayerCacheInvalidObjects ermitteln
		using (SqlConnection connection = Database.CreateConnection())
		{
			using (SqlCommand sqlCommand = new SqlCommand("SELECT max(Id) AS Id FROM dbo.tblDataLayerCacheInvalidObjects", connection))
			{
				SqlDataReader sqlDataReader = null;
				try
				{
					connection.Open();
					sqlDataReader = sqlCommand.ExecuteReader();
					// Errors on opening or reading are only logged, and the existing _objectMaxId
					// is kept. Unreadable values fall back to 1.
					if (sqlDataReader != null && sqlDataReader.Read())
					{
						try
						{
							if (sqlDataReader["Id"] != null)
							{
								Int64.TryParse(sqlDataReader["Id"].ToString(), out _objectMaxId);
							}
							else
							{
								_objectMaxId = 1;
							}
						}
						catch
						{
							_objectMaxId = 1;
						}
					}
				}
				catch (Exception ex)
				{
					log.Error("ObjectMaxId initialisation failed!", ex);
				}
				finally
				{
					if (sqlDataReader != null)
					{
						sqlDataReader.Close();
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the number of rows applied. If the query fails, the table stays empty and the result
	/// is 0.
	/// </summary>
	protected virtual int InvalidateCache() 
	{
		DataTable dt = new DataTable();

		using (SqlConnection connection = Database.CreateConnection())
		{
			using (SqlCommand sqlCommand = new SqlCommand("SELECT * FROM dbo.tblDataLayerCacheInvalidObjects where NodeId <> @NodeId and Id > @ObjectMaxId", connection))
			{
				sqlCommand.Parameters.AddWithValue("@NodeId", _nodeId);
				sqlCommand.Parameters.AddWithValue("@ObjectMaxId", _objectMaxId);
				try
				{
					SqlDataAdapter da = new SqlDataAdapter(sqlCommand);
					connection.Open();
					da.Fill(dt);
					connection.Close();
				}
				catch (Exception e)
				{
					log.Error("DataLayerCacheNLBSqlNotification.CachedObjectOnChanged failed!", e);
				}
			}
		}

		foreach (DataRow dr in dt.Rows)
		{
			// The insert below stores the enum as a number, and Enum.Parse accepts that numeric
			// string as well as a member name.
			DataLayerCache.ObjectType objectType = (DataLayerCache.ObjectType) Enum.Parse(typeof (DataLayerCache.ObjectType), dr["ObjectType"].ToString());
			Guid objectId = new Guid(dr["ObjectId"].ToString());

            log.Debug(string.Format("{0} with id = '{1}' invalidated!", objectType, objectId));
			switch (objectType)
			{
				case DataLayerCache.ObjectType.Category:
					// Calls the single-machine base directly and not this class's overrides. The
					// overrides would insert a new invalidation row, which would echo the change
					// back to every node.
					base.RemoveSingleCategory(objectId);
					break;
				case DataLayerCache.ObjectType.Question:
					base.RemoveQuestion(objectId);
					break;
				case DataLayerCache.ObjectType.Test:
					base.RemoveTest(objectId);
					break;
			}

			// Rows come back unordered, so each Id is compared with the current maximum instead of
			// taking the last row. The column is cast to long, so it has to be read as a bigint.
			if ((long)dr["Id"] > _objectMaxId)
			{
				_objectMaxId = (long)dr["Id"];
			}
		}

		return dt.Rows.Count;
	}

    /// <summary>
    /// Guid.Empty is ignored. Database errors are logged and not rethrown, so a failed insert
    /// leaves other nodes stale without the caller knowing.
    /// </summary>
    public override void InvalidateObject(Guid objectId, DataLayerCache.ObjectType objectType)
	{
		if (objectId == Guid.Empty)
		{
			return;
		}

        using (SqlConnection connection = Database.CreateConnection())
        {
            // update DB
            using (SqlCommand sqlCommand = new SqlCommand("INSERT INTO dbo.tblDataLayerCacheInvalidObjects (ObjectId, ObjectType, NodeId) values (@ObjectId, @ObjectType, @NodeId)", connection))
            {
                sqlCommand.Parameters.AddWithValue("@ObjectId", objectId.ToString());
                sqlCommand.Parameters.AddWithValue("@ObjectType", Convert.ToInt16(objectType));
                sqlCommand.Parameters.AddWithValue("@NodeId", _nodeId);
                try
                {
                    connection.Open();
                    sqlCommand.ExecuteNonQuery();
                    connection.Close(); 
                }
                catch (Exception e)
                {
                    log.Error("InvalidateObject() failed!", e);
                }
            }
        }
	}

	#region Category functions

	/// <summary>
	/// The local copy is dropped first, and then the other nodes are told to drop theirs.
	/// </summary>
	public override void RemoveSingleCategory(Guid categoryId)
	{
		base.RemoveSingleCategory(categoryId);
		InvalidateObject(categoryId, DataLayerCache.ObjectType.Category);
	}

	public override void UpdateSingleCategory(QuestionCategory category, bool invalidate)
	{
		if (category == null)
		{
			return;
		}

		base.UpdateSingleCategory(category, invalidate);
		
		// When invalidate is false, only this node's cache is updated and other nodes keep their
		// copies.
		if (invalidate)
		{
			InvalidateObject(category.Id, DataLayerCache.ObjectType.Category);
		}
	}

	#endregion

	#region Question functions

	public override void RemoveQuestion(Guid questionId)
	{
		base.RemoveQuestion(questionId);
		InvalidateObject(questionId, DataLayerCache.ObjectType.Question);
	}

	public override void UpdateQuestion(Question question, SerializeOptions options, bool currentVersion, bool invalidate)
	{
		if (question == null)
		{
			return;
		}
			
		base.UpdateQuestion(question, options, currentVersion, invalidate);
		
		if (invalidate)
		{
			InvalidateObject(question.Id, DataLayerCache.ObjectType.Question);
		}
	}

	#endregion

	#region Test functions

	public override void RemoveTest(Guid testId)
	{
		base.RemoveTest(testId);
		InvalidateObject(testId, DataLayerCache.ObjectType.Test);
	}

	public override void UpdateTest(Test test, SerializeOptions options, bool currentVersion, bool invalidate)
	{
		if (test == null)
		{
			return;
		}
			
		base.UpdateTest(test, options, currentVersion, invalidate);
		
		if (invalidate)
		{
			// Test.Id is nullable here, and .Value throws if it is unset.
			InvalidateObject(test.Id.Value, DataLayerCache.ObjectType.Test);
		}
	}

	#endregion

	#region TestSession funtions

	// wird nun in der session gehalten
	public override TestSession GetTestSession(Guid testSessionId, SerializeOptions options)
	{
		// Only the user's last test session is held. A hit requires both the stored id and the
		// stored options to match the request, for example the same id with different options
		// returns null.
		TestSession testSession = null;

		// Outside an HTTP request, or with session state disabled, Get returns null and Update and
		// Remove do nothing.
		HttpSessionState session = (HttpContext.Current != null) ? HttpContext.Current.Session : null;

		if (session != null)
		{
			lock (session)
			{
				try
				{
					if (session[KEY_TEST_SESSION_ID] != null && session[KEY_TEST_SESSION_ID].ToString() == testSessionId.ToString() && session[KEY_TEST_SESSION_OPTIONS] != null && session[KEY_TEST_SESSION_OPTIONS].Equals(options))
					{
						testSession = session[KEY_TEST_SESSION] as TestSession;
					}
				}
				catch (Exception e)
				{
					log.Error(string.Format("GetTestSession failed! testSessionId={0}", testSessionId), e);
				}
			}
		}

		return testSession;
	}

	/// <summary>
	/// Clears the stored session whatever testSessionId is passed.
	/// </summary>
	public override void RemoveTestSession(Guid testSessionId)
	{
		HttpSessionState session = (HttpContext.Current != null) ? HttpContext.Current.Session : null;

		if (session != null)
		{
			lock (session)
			{
				session[KEY_TEST_SESSION_ID] = null;
				session[KEY_TEST_SESSION] = null;
				session[KEY_TEST_SESSION_OPTIONS] = null;
			}
		}
	}

	public override void UpdateTestSession(TestSession testSession, SerializeOptions options)
	{
		HttpSessionState session = (HttpContext.Current != null) ? HttpContext.Current.Session : null;

		if (testSession != null && session != null)
		{
			lock (session)
			{
				session[KEY_TEST_SESSION_ID] = testSession.Id.ToString();
				session[KEY_TEST_SESSION] = testSession;
				session[KEY_TEST_SESSION_OPTIONS] = options;
			}
		}
	}

	#endregion
}
