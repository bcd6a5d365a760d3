using System;
using System.Data;
using System.Data.SqlClient;
using log4net;
using System.Web;
using System.Web.SessionState;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;
using WELRODOR.Utils;


namespace Veldabex.BizObjects.Tas.DataLayers;

/// <summary>
/// Cache node that checks other nodes' invalidations before serving a cached category, question or
/// test, at most once per distinct clock reading.
/// </summary>
public class DataLayerCacheNLBTimeStamp : DataLayerCacheNLBbase
{
    private static readonly ILog log = LogManager.GetLogger(typeof(DataLayerCacheNLBTimeStamp));

    private static DateTime _timeStamp = DateTime.Now;
    static object _timeStampLock = new object();

    // one time - never closed
    static SqlConnection _connection = Database.CreateConnection();

	protected override int InvalidateCache()
	{
		DateTime now = DateTime.Now;

		lock (_timeStampLock)
		{
			// A check runs only when the clock has moved past the previous check. Calls with the
			// same clock reading return 0 without a query.
			if (now > _timeStamp)
			{
				// Wenn DataLayer Änderungen durchgeführt wurden
				int objectMax = 0;

				// Counting first means the full row fetch in base.InvalidateCache runs only when
				// other nodes have written rows above the watermark.
				using (SqlCommand sqlCommand = new SqlCommand("SELECT count(Id) FROM dbo.tblDataLayerCacheInvalidObjects where NodeId <> @NodeId and Id > @ObjectMaxId", _connection))
				{
					sqlCommand.Parameters.AddWithValue("@NodeId", _nodeId);
					sqlCommand.Parameters.AddWithValue("@ObjectMaxId", _objectMaxId);
					try
					{
						if (_connection.State != ConnectionState.Open)
						{
							_connection.Open();
						}

						// If the query throws, objectMax stays 0 and the error is only logged. The
						// timestamp still advances, so a retry waits for the next clock tick.
						int.TryParse(sqlCommand.ExecuteScalar().ToString(), out objectMax);

						if (objectMax > 0)
						{
							objectMax = base.InvalidateCache();
						}
					}
					catch (Exception ex)
					{
						log.Error(ex);
					}
				}

				_timeStamp = DateTime.Now;

				return objectMax;
			}
		}

		// Wenn es keine Änderungen gibt
		return 0;
	}

	// always return soft copy, no copy is made !!!
	public override QuestionCategory GetSingleCategory(Guid categoryId)
	{
		// Only objects already held trigger a check for invalidations. The second lookup reads
		// again because InvalidateCache may have removed the entry.
		if (base.GetSingleCategory(categoryId) != null)
		{
			InvalidateCache();

			// categories are cached on demand
			return base.GetSingleCategory(categoryId);
		}

		return null;
	}

	public override Question GetQuestion(Guid questionId, Int32 version, SerializeOptions options)
	{
		// check whether the entry is in the cache
		if (base.GetQuestion(questionId, version, options) != null)
		{
			InvalidateCache();

			// questions are cached on demand
			return base.GetQuestion(questionId, version, options);
		}

		return null;
	}

	public override Test GetTest(Guid testId, Int32 version, SerializeOptions options)
	{
		// check whether the entry is in the cache
		if (base.GetTest(testId, version, options) != null)
		{
			InvalidateCache();

			// tests are cached on demand
			return base.GetTest(testId, version, options);
		}

		return null;
	}
}
