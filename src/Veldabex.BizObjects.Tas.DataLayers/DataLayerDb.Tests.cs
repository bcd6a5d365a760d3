/*
 * Loads and saves a TAS test through stored procedures, with a shared cache in front of the load
 * path. GetTestData first asks DataLayerCache for the test, then copies one row of sp_GetTasTest
 * into a Test, adds its grades from sp_GetTasTestGrades and, when the options ask for depth, its
 * test parts; only loads made with default options are written back to the cache. SaveTest
 * resolves the stored original, writes footer resources and the main row, rewrites grades only
 * when they differ, replaces the test parts, then creates or removes the frozen test session
 * before refreshing or evicting the cache entry. Progress goes to the OnProgress callback as a
 * percentage of the _testSavedCount and _testAllCount fields, which are reset for each phase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Web;
using VeldabexBusinessObjects.Tas.Answers;
using WELRODOR.Utils;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Tas.AnswerTypes;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Tas.Enums;
using Veldabex.BizObjects.Tas.Analytics.Reports.Templates;
using Veldabex.DataAccess;


namespace Veldabex.BizObjects.Tas.DataLayers
{
	/// <summary>
	/// Provides access to the PROWIS database
	/// </summary>
	public partial class DataLayerDb : DataLayer
	{
		#region Data access methods for Veldabex.BizObjects.Tas.Tests.Test

		/// <summary>
		/// Extracts a test from the data layer.
		/// </summary>
		/// <param name="test_id">Test id to retrieve</param>
		/// <param name="current_user_id">Id of the user.</param>
		/// <param name="version">An existing TAS test version or -1 to retrieve the current version.</param>
		/// <param name="options">Serialization options.</param>
		/// <returns>Corresponding Test instance or null if not found.</returns>
		public Test GetTestData(Guid test_id, int current_user_id, int version, SerializeOptions options)
		{
			// A cache hit is accepted when the caller wants the current version (-1) or when the
			// cached copy has exactly the requested version; for example, asking for version 3
			// while the cache holds version 4 falls through to the database.
			Test cachedTest = DataLayerCache.Instance.GetTest(test_id, version, options);
			if (cachedTest is not null && (version == -1 || version == cachedTest.Version))
			{
				// The object handed out by the cache is flagged and returned as is, without the
				// database being touched.
				cachedTest.IsReadFromCache = true;
				return cachedTest;
			}

			// Stays null when the procedure returns no rows, which skips grade and part loading
			// below and makes the method return null.
			Test test = null;

			log.Debug("DataLayerDb.GetTest(" + test_id.ToString() + ") started");
			StopWatch w = new StopWatch();

			DbAccess d = new DbAccess();
			var parameters = new List<SqlParameter>();
			parameters.Add(new SqlParameter("@test_id", test_id));
			parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
			// @version is sent only for a concrete version; with -1 it is omitted and the stored
			// procedure decides which version is read.
			if (version >= 0) parameters.Add(new SqlParameter("@version", version));
			// The same WithoutContent flag later decides whether the frozen session columns are
			// parsed at all.
			parameters.Add(new SqlParameter("@frozen_test_session", options.WithoutContent));
			try
			{
				// The reader runs on the connection of DbAccess d, which the finally block closes
				// once the row has been copied into a DataTable.
				SqlDataReader reader = d.GetDataRows("sp_GetTasTest", parameters);
				DataRow dr = null;
				if (reader.HasRows)
				{
					DataTable dt = new DataTable();
					// DataTable.Load consumes the whole reader, so every column can then be read
					// by name from the single row.
					dt.Load(reader);
					if (dt is not null && dt.Rows.Count == 1)
					{
						dr = dt.Rows[0];
					}
					// Test.New is keyed by creation_id; the database id and version are set
					// afterwards from test_id and the row.
					test = Test.New(new Guid(dr["creation_id"].ToString()));
					test.Id = test_id;
					test.Version = CommonHelper.GetInt(dr["version"]);
					test.VersionCreated = (DateTime)CommonHelper.GetDate(dr["versionCreated"]);
					test.Created = CommonHelper.GetDate(dr["created"]);
					test.CreatedBy = dr["createdBy"].ToString();
					test.CreatedByUserId = CommonHelper.GetInt(dr["createdBy_user_id"]);
					test.Modified = CommonHelper.GetDate(dr["modified"]);
					test.ModifiedBy = dr["modifiedBy"].ToString();
					test.ModifiedByUserId = CommonHelper.GetInt(dr["modifiedBy_user_id"]);
					test.Deleted = CommonHelper.GetDate(dr["deleted"]);
					test.DeletedBy = dr["deletedBy"].ToString();
					test.DeletedByUserId = CommonHelper.GetInt(dr["deletedBy_user_id"]);
					test.MandatorId = new Guid(dr["mandator_id"].ToString());
					test.CertificateId = CommonHelper.GetGuid(dr["certificateLayout_id"]);
					// These int flag columns are read with direct casts, so the row must hold
					// non-null values for them.
					test.PrintPageNumbers = IntToBool((int)dr["certificatePageNumbers"]);
					test.ColumnsPerPrintPage = short.Parse(dr["columnsPerPrintPage"].ToString());
					// DBNull.ToString() yields an empty string, so an empty value means the
					// resource column is NULL and the footer stays null instead of loading
					// resources.
					if (dr["certificateFooterLeft_resource_id"].ToString() == "")
					{
						test.PrintFooterLeft = null;
					}
					else
					{
						test.PrintFooterLeft = GetResources(new Guid(dr["certificateFooterLeft_resource_id"].ToString()));
					}
					if (dr["certificateFooterRight_resource_id"].ToString() == "")
					{
						test.PrintFooterRight = null;
					}
					else
					{
						test.PrintFooterRight = GetResources(new Guid(dr["certificateFooterRight_resource_id"].ToString()));
					}
					test.ConsiderExcludingQuestions = IntToBool((int)dr["considerExcludingQuestions"]);
					test.ConsiderLearningTargets = IntToBool((int)dr["considerLearningTargets"]);
					test.Title = dr["title"].ToString();
					test.TitleForLearners = dr["titleForLearners"].ToString();
					test.Description = dr["description"] != DBNull.Value ? dr["description"].ToString() : null;
					test.Tag = dr["tag"] == DBNull.Value ? null : dr["tag"].ToString();
					test.IsVisibleInEducationCard = Convert.ToInt32(dr["isVisibleInEducationCard"]) == 1;
					test.EducationTime = (int)dr["educationTime"];
					test.CanRescore = Convert.ToInt32(dr["canRescore"]) == 1;
					if (dr["learningType_id"] != DBNull.Value)
					{
						test.LearningTypeId = (int)dr["learningType_id"];
					}
					if (dr["itemType_id"] != DBNull.Value)
					{
						test.ItemType = (ItemType)dr["itemType_id"];
					}
					if (dr["learningContent"] != DBNull.Value)
					{
						test.LearningContent = (string)dr["learningContent"];
					}
					test.EnableResultPrinting = IntToBool((int)dr["enableResultPrinting"]);
					test.EnableTestPartSelection = IntToBool((int)dr["enableTestPartSelection"]);
					test.Frozen = IntToBool((int)dr["frozen"]);
					test.IsTemplate = IntToBool((int)dr["isTemplate"]);
					// Nullable numbers use the same empty-string test for NULL before the cast to
					// int?; for example, a NULL maximumExecutions yields null.
					test.MainSubjectGroupThreshold = dr["mainSubjectGroupThreshold"].ToString() == "" ? null : (int?)dr["mainSubjectGroupThreshold"];
					test.MaximumAnswerAttempts = dr["maximumAnswerAttempts"].ToString() == "" ? null : (int?)dr["maximumAnswerAttempts"];
					test.MaximumExecutions = dr["maximumExecutions"].ToString() == "" ? null : (int?)dr["maximumExecutions"];
					// One mixAnswerPartOrder value feeds two flags: On sets MixAnswerPartOrder,
					// Off sets ManualOrdering, and any other value (SaveTest writes Deactivated)
					// leaves both false. SaveTest maps them back the same way.
					test.MixAnswerPartOrder = ((int)dr["mixAnswerPartOrder"] == (int)TestMixAnswerPartOrder.On);
					test.ManualOrdering = ((int)dr["mixAnswerPartOrder"] == (int)TestMixAnswerPartOrder.Off);
					test.Mode = (Test.TestMode)(int)dr["mode"];
					test.OtherSubjectGroupsThreshold = dr["otherSubjectGroupsThreshold"].ToString() == "" ? null : (int?)dr["otherSubjectGroupsThreshold"];
					// Certificate printing holds only in Exam mode; a stored true on any other
					// mode is read as false, matching the condition SaveTest uses when writing.
					test.PrintCertificate = IntToBool((int)dr["printCertificate"]) && test.Mode == Veldabex.BizObjects.Tas.Tests.Test.TestMode.Exam;
					test.PrinterOnly = IntToBool((int)dr["printerOnly"]);
					test.PrintResultDetails = (Test.EnumPrintResultDetails)(int)dr["printResultDetails"];
					test.ResultCalculationMode = (Test.TestResultCalulcationMode)(int)dr["resultCalculationMode"];
					test.SaveStatisticalInformations = IntToBool((int)dr["saveStatisticalInformations"]);
					test.ShowProgressBar = IntToBool((int)dr["showProgressBar"]);
					test.ShowResultBulb = IntToBool((int)dr["showResultBulb"]);
					test.ShowResults = IntToBool((int)dr["showResults"]);
					test.ShowRevision = IntToBool((int)dr["showRevision"]);
					test.ShowSolution = IntToBool((int)dr["showSolution"]);
					test.SummaryPassingThreshold = (int)dr["summaryPassingThreshold"];
					test.UseGrading = IntToBool((int)dr["useGrading"]);
					// The as int? casts turn DBNull into null instead of throwing.
					test.StatusOverrideInitialSpanMonths = dr["overrideInitialMonths"] as int?;
					test.StatusOverrideSpanMonths = dr["overrideSpanMonths"] as int?;
					test.StatusOverrideAlertSpanMonths = dr["overrideAlertSpanMonths"] as int?;
					test.RecertificationExcludedTargetGroups = BOItems.GetRecertificationExcludedTargetGroups(CommonHelper.GetGuid(dr["id"]));
					test.RecertificationExcludedTargetGroupsOriginal = BOItems.GetRecertificationExcludedTargetGroups(CommonHelper.GetGuid(dr["id"]));

					test.RequalificationPeriodType = dr["requalificationPeriodType"] as int?;
					test.RequalificationSpanMonths = dr["newCreditPointsSpanMonths"] as int?;
					test.TimeLimit = dr["timeLimit"].ToString() == "" ? null : (int?)dr["timeLimit"];

					// Optional columns are checked for both null and DBNull; when a value is
					// absent the property keeps whatever Test.New gave it.
					object val = dr["generateLearnwayRecommendations"];
					if (val != null && val != DBNull.Value)
					{
						test.GenerateLearnwayRecommendations = Convert.ToBoolean(val);
					}
					test.PlayerId = (TasPlayer)(int)dr["player_id"];

					val = dr["navigationLanguageId"];
					if (val != null && val != DBNull.Value)
					{
						test.NavigationLanguageId = Convert.ToInt32(val);
					}
					else
					{
						// -1 marks that the row holds no navigation language.
						test.NavigationLanguageId = -1;
					}
					// Page texts fall back to an empty string, so StartPageText and ResultPageText
					// are never null after a database load.
					val = dr["startPageText"];
					if (val is null || val == DBNull.Value)
					{
						val = string.Empty;
					}
					test.StartPageText = val.ToString();
					val = dr["resultPageText"];
					if (val is null || val == DBNull.Value)
                    {
						val = string.Empty;
					}
					test.ResultPageText = val.ToString();
					val = dr["useStandardStartPage"];
					if (val != null && val != DBNull.Value)
					{
						test.UseStandardStartPageText = Convert.ToBoolean(val);
					}
					val = dr["useStandardResultPage"];
					if (val != null && val != DBNull.Value)
					{
						test.UseStandardResultPageText = Convert.ToBoolean(val);
					}
					val = dr["checkLRbeforeExecution"];
					if (val != null && val != DBNull.Value)
					{
						test.CheckLRbeforeExecution = Convert.ToInt32(val);
					}
					val = dr["showWrongQuestions"];
					if (val != null && val != DBNull.Value)
					{
						test.ShowWrongQuestions = Convert.ToBoolean(val);
					}
					val = dr["resetScormData"];
					if (val != null && val != DBNull.Value)
					{
						test.ResetScormData = Convert.ToBoolean(val);
					}
					val = dr["trainerInfo"];
					if (val != null && val != DBNull.Value)
					{
						test.TrainerInfo = val.ToString();
					}
					// Frozen session data is read only when content is wanted; inline
					// frozenTestSessionXml is parsed first, and a frozenTestSessionId, if present,
					// replaces it with the session loaded by that id.
					if (!options.WithoutContent)
					{
						string s = dr["frozenTestSessionXml"].ToString();
						if (!string.IsNullOrEmpty(s))
						{
							XmlTextReader xr = new XmlTextReader(new StringReader(s));
							test.FrozenTestSession = TestSession.NewFromXml(xr, options);
						}

						s = dr["frozenTestSessionId"].ToString();
						if (!string.IsNullOrEmpty(s))
						{
							// A malformed id is logged as a warning instead of failing the load;
							// Guid.Empty then skips the lookup.
							Guid tFtesId = Guid.Empty;
							try
							{
								tFtesId = new Guid(s);
							}
							catch (Exception ex)
							{
								log.Warn(string.Format("frozenTestSessionId '{0}' is not a Guid for test {1}!", s, test.Id), ex);
							}
							if (tFtesId != Guid.Empty)
							{
								//this test references a recent frozen test session
								test.FrozenTestSession = GetTestSession(tFtesId, options);
							}
						}
					}
					// Authorization is built from the row's global right and owner only when the
					// per-unit permission lookup succeeds; otherwise a current-version request
					// gets initial values for the requesting user, and a specific version keeps
					// what Test.New set.
					Result<Dictionary<Guid, Right>> globalPermissions = BOItems.GetAssignedItemOrganisationUnitsPermissions(test_id, test.Version);
					if (globalPermissions.Success)
					{
						// Enum.Parse accepts the right as an enum name or number text; OwnerId
						// must be an integer string or int.Parse throws.
						test.Authorization = new Veldabex.BizObjects.Authorization.Authorization((Right)Enum.Parse(typeof(Right), dr["RightGlobal"].ToString()), int.Parse(dr["OwnerId"].ToString()), globalPermissions.Value);
					}
					else if (version < 0)
					{
						Veldabex.BizObjects.Authorization.Authorization.SetInitialAuthorizationValues(test, AppUser.Get(current_user_id, false));
					}
					// The as bool? pattern maps NULL, or a value that is not a bool, to false.
					test.IsLinkGenerated = dr["isLinkGenerated"] as bool? ?? false;
					test.IsInfoLinkGenerated = dr["isInfoLinkGenerated"] as bool? ?? false;
				}
			}
			finally
			{
				// Closing here, even when reading the row throws, frees the connection before the
				// same DbAccess instance runs the grades query.
				d.CloseConnection();
			}

			// Grades and parts are loaded only for a found test, each in its own round trip after
			// the main row's connection is closed.
			if (test is not null)
			{
				parameters = new List<SqlParameter>();
				parameters.Add(new SqlParameter("@test_id", test_id));
				try
				{
					SqlDataReader reader = d.GetDataRows("sp_GetTasTestGrades", parameters);
					while (reader.Read())
					{
						// Each grade row gives a threshold range and a name resource id, which
						// GetResources expands into multilingual text before the grade is added.
						int lt = (int)reader["lowerThreshold"];
						int ut = (int)reader["upperThreshold"];
						Guid nrId = new Guid(reader["name_resource_id"].ToString());
						PlainMultilingualText mt = GetResources(nrId);
						TestGrade tg = TestGrade.New(lt, ut, mt);
						test.AddGrade(tg);
					}
				}
				finally
				{
					d.CloseConnection();
				}
				// Test parts are loaded when the options are recursive or have a non-zero depth;
				// the second argument is true for Poll and any mode ordered after it.
				if (options.Recursive || options.Depth != 0)
				{
					test.TestParts = GetTestParts(test.Id.Value, (test.Mode >= Veldabex.BizObjects.Tas.Tests.Test.TestMode.Poll));
				}
				test.SetQuestionSource(this);
			}

			string r = w.EndTick("DataLayerDb.GetTest(" + test_id.ToString() + ") took:");
			log.Debug(r);

			// Only loads made with default options are cached, so reduced loads such as NoContent
			// never replace a cached entry; whether the current version was requested is passed
			// along.
			if (options.Equals(SerializeOptions.Default))
			{
				DataLayerCache.Instance.UpdateTest(test, options, version == -1, false);
			}

			return test;
		}


		/// <summary>
		/// saves the specified test into the data layer.
		/// </summary>
		/// <param name="t">Test to save</param>
		/// <param name="options">Serialization options.</param>
		public override void SaveTest(Test t, SerializeOptions options, int? currentUserId)
		{

			// The callback may be null; every report below checks it and guards against a zero
			// total before dividing.
			LongTermOperationFeedbackDelegate progressFeedbackHandler = options.OnProgress;

			log.Debug("DataLayerDb.SaveTest(" + t.Id + ") started");
			StopWatch w = new StopWatch();

            var appUser = currentUserId.HasValue ? AppUser.Get(currentUserId.Value, false) : null;

			// The stored original, read without content, drives later decisions: whether grades
			// are rewritten and which test parts are deleted.
			var orgTest = appUser is null ? GetTest(t.Id.Value, SerializeOptions.NoContent) : GetTestByUser(t.Id.Value, SerializeOptions.NoContent, appUser);
			// Saving over a deleted record does not revive it: the test is redirected to the
			// record found for the same mandator and creation id, or gets a new id when none
			// exists, in which case orgTest is cleared so the save proceeds as for a new test.
			if (orgTest is not null && orgTest.Deleted is not null)
			{
				Guid? newId = GetTestIdByCreationId(t.MandatorId, t.CreationId);
				if (newId is not null)
                {
					//es liegt ein zur gleichen Creation eine gelöschte Version vor: Diese Version wird in einem neuen Datensatz gezeigt.
					orgTest = appUser is null ? GetTest(newId.Value, SerializeOptions.NoContent) : GetTestByUser(newId.Value, SerializeOptions.NoContent, appUser);
					t.Id = orgTest.Id;
				}
				else
                {
					t.Id = Guid.NewGuid();
					orgTest = null;
				}
			}

			DbAccess d = new DbAccess();

			// The first phase counts five steps; for example, after the footer resources
			// _testSavedCount is 1 and the callback gets 100 * 1 / 5 = 20 percent.
			_testSavedCount = 0;
			_testAllCount = 5;
			if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.GenerateTestData");

			// Each save creates fresh resource ids for both footers and writes the texts under
			// them; the main row below points at these new ids.
			Guid footerLeftRid = Guid.NewGuid();
			Guid footerRigthRid = Guid.NewGuid();
			CreateResources(footerLeftRid, t.PrintFooterLeft);
			CreateResources(footerRigthRid, t.PrintFooterRight);
			_testSavedCount += 1;
			if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, null);

			// A certificate id that BOCertificates no longer resolves is reset to Guid.Empty
			// before the row is written.
			if (t.CertificateId is not null && t.CertificateId != Guid.Empty)
			{
				if (BOCertificates.Select((Guid)t.CertificateId) is null)
				{
					t.CertificateId = Guid.Empty;
				}
			}

			// A pending owner change is applied only when a positive new owner id differs from the
			// current owner.
			if (t.Authorization.NewOwnerId > 0 && t.Authorization.NewOwnerId != t.Authorization.OwnerId)
			{
				t.Authorization.OwnerId = t.Authorization.NewOwnerId;
			}

			//Enure poll option of maximum amount of executions per participant
			if (t.Mode >= Veldabex.BizObjects.Tas.Tests.Test.TestMode.Poll && appUser is not null)
			{
				// For Poll and later modes with a known user, the execution limit is clamped to
				// the mandator's MaximumPollExecutions; with a maximum of 5, a null or 10 becomes
				// 5 while 3 stays 3.
				if (t.MaximumExecutions is null || t.MaximumExecutions > appUser.Mandator.MaximumPollExecutions)
				{
					t.MaximumExecutions = appUser.Mandator.MaximumPollExecutions;
				}
			}

			var parameters = new List<SqlParameter>();
			parameters.Add(new SqlParameter("@test_id", t.Id));
			parameters.Add(new SqlParameter("@creation_id", t.CreationId));
			parameters.Add(new SqlParameter("@mandator_id", t.MandatorId));
			parameters.Add(new SqlParameter("@certificateFooterLeft_resource_id", footerLeftRid));
			parameters.Add(new SqlParameter("@certificateFooterRight_resource_id", footerRigthRid));
			parameters.Add(new SqlParameter("@certificatePageNumbers", t.PrintPageNumbers));
			parameters.Add(new SqlParameter("@columnsPerPrintPage", t.ColumnsPerPrintPage));
			parameters.Add(new SqlParameter("@considerExcludingQuestions", t.ConsiderExcludingQuestions));
			parameters.Add(new SqlParameter("@considerLearningTargets", t.ConsiderLearningTargets));
			parameters.Add(new SqlParameter("@enableResultPrinting", t.EnableResultPrinting));
			parameters.Add(new SqlParameter("@enableTestPartSelection", t.EnableTestPartSelection));
			parameters.Add(new SqlParameter("@frozen", t.Frozen));
			parameters.Add(new SqlParameter("@isTemplate", t.IsTemplate));
			parameters.Add(new SqlParameter("@mainSubjectGroupThreshold", t.MainSubjectGroupThreshold));
			parameters.Add(new SqlParameter("@maximumAnswerAttempts", t.MaximumAnswerAttempts));
			parameters.Add(new SqlParameter("@maximumExecutions", t.MaximumExecutions));
			// Reverses the two flags read in GetTestData: ManualOrdering takes precedence and
			// stores Off, otherwise MixAnswerPartOrder stores On, and neither stores Deactivated.
			parameters.Add(new SqlParameter("@mixAnswerPartOrder", Convert.ToInt32(t.ManualOrdering ? (int)TestMixAnswerPartOrder.Off : (t.MixAnswerPartOrder ? (int)TestMixAnswerPartOrder.On : (int)TestMixAnswerPartOrder.Deactivated))));
			parameters.Add(new SqlParameter("@mode", Convert.ToInt32(t.Mode)));
			parameters.Add(new SqlParameter("@otherSubjectGroupsThreshold", t.OtherSubjectGroupsThreshold));
			// The certificate flag is stored as false for every mode except Exam.
			parameters.Add(new SqlParameter("@printCertificate", t.PrintCertificate && t.Mode == Veldabex.BizObjects.Tas.Tests.Test.TestMode.Exam));
			parameters.Add(new SqlParameter("@printerOnly", t.PrinterOnly));
			parameters.Add(new SqlParameter("@resultCalculationMode", (int)t.ResultCalculationMode));
			parameters.Add(new SqlParameter("@printResultDetails", (int)t.PrintResultDetails));
			parameters.Add(new SqlParameter("@saveStatisticalInformations", t.SaveStatisticalInformations));
			parameters.Add(new SqlParameter("@showProgressBar", t.ShowProgressBar));
			parameters.Add(new SqlParameter("@showResultBulb", t.ShowResultBulb));
			parameters.Add(new SqlParameter("@showResults", t.ShowResults));
			parameters.Add(new SqlParameter("@showRevision", t.ShowRevision));
			parameters.Add(new SqlParameter("@showSolution", t.ShowSolution));
			parameters.Add(new SqlParameter("@summaryPassingThreshold", t.SummaryPassingThreshold));
			parameters.Add(new SqlParameter("@useGrading", t.UseGrading));
			parameters.Add(new SqlParameter("@timeLimit", t.TimeLimit));
			parameters.Add(new SqlParameter("@generateLearnwayRecommendations", t.GenerateLearnwayRecommendations));
			parameters.Add(new SqlParameter("@playerId", (int)t.PlayerId));
			parameters.Add(new SqlParameter("@navigationLanguageId", t.NavigationLanguageId));
			parameters.Add(new SqlParameter("@startPageText", t.StartPageText));
			parameters.Add(new SqlParameter("@resultPageText", t.ResultPageText));
			parameters.Add(new SqlParameter("@useStandardStartPage", t.UseStandardStartPageText));
			parameters.Add(new SqlParameter("@useStandardResultPage", t.UseStandardResultPageText));
			parameters.Add(new SqlParameter("@showWrongQuestions", t.ShowWrongQuestions));
			parameters.Add(new SqlParameter("@checkLRbeforeExecution", t.CheckLRbeforeExecution));
			parameters.Add(new SqlParameter("@resetScormData", t.ResetScormData));
			parameters.Add(new SqlParameter("@current_user_id", currentUserId));
			// The procedure returns the new test version through this output parameter, which is
			// read in the finally block.
			SqlParameter versionParam = new SqlParameter("@version", SqlDbType.Int);
			versionParam.Direction = ParameterDirection.Output;
			parameters.Add(versionParam);
			try
			{
				d.Execute("sp_SaveTasTest", parameters);
			}
			catch (Exception ex)
			{
				log.Error($"Problem to save test '{t.Title ?? t.Id.ToString()}'.", ex);
				// When the save fails on the author foreign key, it is retried once with no
				// current user and CreatedByUserId is cleared to match; any other error is
				// rethrown after logging.
				if (ex.Message.Contains("FK_tblTasTests_tblUsers_author"))
				{
					t.CreatedByUserId = null;
					parameters.Find(p => p.ParameterName == "@current_user_id").Value = null;
					d.Execute("sp_SaveTasTest", parameters);
				}
				else
				{
					throw;
				}
			}
			finally
			{
				// Runs whether or not the procedure succeeded; the second argument to GetInt is
				// the previous version, or 0 when there was none.
				t.Version = CommonHelper.GetInt(versionParam.Value, t.Version ?? 0);
				t.MainVersion = CommonHelper.GetInt(versionParam.Value, t.Version ?? 0);
				d.CloseConnection();
			}

			_testSavedCount += 1;
			if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, null);

			// Grades are rewritten only for a new test or when CompareGrades reports a difference
			// from the stored original; otherwise the existing grade rows stay untouched.
			if (orgTest is null || orgTest.CompareGrades(t.Grades) == false)
			{
				//Delete all grades
				parameters = new List<SqlParameter>();
				parameters.Add(new SqlParameter("@test_id", t.Id));
				try
				{
					// All existing grade rows are removed first, so the loop below inserts the
					// complete set again rather than merging.
					d.Execute("sp_DeleteTasTestGradesPhysical", parameters);
				}
				finally
				{
					d.CloseConnection();
				}
				_testSavedCount += 1;
				if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.SavingTestData");
				if (t.Grades is not null && t.Grades.Count > 0)
				{
					int iGrades = t.Grades.Count;
					foreach (TestGrade tg in t.Grades)
					{
						// Each grade name gets a new resource id, written before the grade row
						// that references it.
						Guid gradeNamingResourceId = Guid.NewGuid();
						CreateResources(gradeNamingResourceId, tg.Name);
						parameters = new List<SqlParameter>();
						parameters.Add(new SqlParameter("@test_id", t.Id));
						parameters.Add(new SqlParameter("@lowerThreshold", tg.LowerThreshold));
						parameters.Add(new SqlParameter("@upperThreshold", tg.UpperThreshold));
						parameters.Add(new SqlParameter("@name_resource_id", gradeNamingResourceId));
						SqlParameter versionParamGrade = new SqlParameter("@version", 3);
						versionParamGrade.Direction = ParameterDirection.Output;
						parameters.Add(versionParamGrade);
						// iGrades counts down from the grade total, so only the last grade in the
						// loop sends @updateVersion; with three grades the values are 3, 2, 1 and
						// the third grade sends it.
						if (iGrades <= 1)
						{
							//@updateVersion of sp_SaveTasTestGrade is 1 by default => Only the last grade triggers the setting of the new test version
							parameters.Add(new SqlParameter("@updateVersion", 1));
						}
						try
						{
							d.Execute("sp_SaveTasTestGrade", parameters);
							// The version reported by each grade save overwrites t.Version, so
							// after the loop it holds the value from the last grade.
							t.Version = CommonHelper.GetInt(d.GetOutParam("@version"), 0);
						}
						finally
						{
							d.CloseConnection();
						}
						iGrades--;
					}
				}
				_testSavedCount += 1;
				if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, null);
			}

			// Parts of the original record are deleted physically before the current parts are
			// saved, so each save replaces the full set of parts.
			if (orgTest is not null)
			{
				if (orgTest.Id is not null)
				{
					DeleteAllTasTestPartsPhysical((Guid)orgTest.Id);
				}
			}
			_testSavedCount += 1;
			if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, null);

			_testSavedCount = 0;
			// For the parts phase the counter is reset and the total set to the number of question
			// category ids of the test.
			_testAllCount = t.GetQuestionCategoryIds(false).Count;
			// WeightLearningTargets runs on the whole test before any part is written; parts are
			// then saved in index order.
			WeightLearningTargets(t);
			for (int i = 0; i < t.TestParts.Count; i++)
			{
				SaveTestPart(t, i, options);
			}

			_testSavedCount = 0;
			_testAllCount = 2;
			if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.GenerateTestSession");
			// A frozen test keeps one saved session: an existing one is reused, otherwise a new
			// one is generated from the test, its settings are refreshed from the test, and its id
			// is linked to the test row. Unfreezing deletes any session physically and clears the
			// reference.
			if (t.Frozen)
			{
				if (t.FrozenTestSession is null)
				{
					t.FrozenTestSession = TestSession.New(t, this, true);
					t.SerializeXMLWithTestSessionQuestions = false;
				}
				_testSavedCount += 1;
				if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.SavingTestSession");
				t.FrozenTestSession.ImportGeneralSettings(t);
				SaveTestSession(t.FrozenTestSession, options);
				parameters = new List<SqlParameter>();
				parameters.Add(new SqlParameter("@test_id", t.Id));
				parameters.Add(new SqlParameter("@frozenTestSessionId", t.FrozenTestSession.Id));
				try
				{
					d.Execute("sp_SaveTasTestFrozenTestSession", parameters);
				}
				finally
				{
					d.CloseConnection();
				}
			}
			else
			{
				if (t.FrozenTestSession is not null)
				{
					DeleteTasTestSessionPhysical(t.FrozenTestSession.Id);
				}
				t.FrozenTestSession = null;
			}
			_testSavedCount += 1;
			if (progressFeedbackHandler is not null && _testAllCount > 0) progressFeedbackHandler(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.Finished");
			// WithoutCache evicts the test so the next read goes to the database; otherwise the
			// saved instance replaces the cache entry.
			if (options.WithoutCache)
			{
				DataLayerCache.Instance.RemoveTest((Guid)t.Id);
			}
			else
			{
				DataLayerCache.Instance.UpdateTest(t, options, true, true);
			}
			log.Debug(w.EndTick("DataLayerDb.SaveTest(" + t.Id + ") took:"));
		}
		#endregion
	}

}
