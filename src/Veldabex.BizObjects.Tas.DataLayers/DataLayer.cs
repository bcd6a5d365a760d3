using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// used to implement a layer which encapsulates all access to the underlying persistence mechanism
    /// </summary>
    public abstract class DataLayer
    {
        #region Questions

        /// <summary>
        /// Gets the Question from the backend
        /// </summary>
        /// <param name="questionId"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public abstract Question GetQuestion(Guid questionId, SerializeOptions options);

        /// <summary>
        /// stores a question in the Backend datastore (assuming that all referenced images are already copied to the backend-system!)
        /// </summary>
        /// <param name="q"></param>
        /// <param name="options"></param>
        public abstract void SaveQuestion(Question q, SerializeOptions options, int? currentUserId);

        /// <summary>
        /// deletes the question from the backend
        /// </summary>
        /// <param name="question_id"></param>
        public abstract void DeleteQuestion(Guid question_id);

        /// <summary>
        /// Get a list of all locked question IDs of the given mandator. Questions are locked if there is a minimum of one tas_answers record.
        /// </summary>
        /// <param name="mandator_id">The mandator whichs locked questions </param>
        public abstract List<Guid> GetLockedQuestionIds(Guid mandator_id);

        /// <summary>
        ///  Get the number of correct and wrong question answers from the last 31 days
        /// </summary>
        /// <param name="questionId">The question to get statistics for</param>
        public abstract void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers);

        #endregion

        #region Tests

        #region GetTest

        /// <summary>
        /// retrieves a Test from the backend
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public abstract Test GetTest(Guid test_id, SerializeOptions options);

        /// <summary>
        /// retrieves a Test from the backend
        /// </summary>
        /// <param name="testSession"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public abstract Test GetTest(TestSession testSession, SerializeOptions options);

        /// <summary>
        /// Retrieves a Test from the backend, but only if the specified user has read permissions for it.
        /// </summary>
        /// <param name="test_id">Unique identifier of the test</param>
        /// <param name="version">Version of the Test to be loaded. -1 if the latest version should be loaded.</param>
        /// <param name="options">flags for serialization</param>
        /// <param name="currentUser">The user requesting the test (for permission checks)</param>
        /// <exception cref="UnauthorizedAccessException">Thrown if test cannot be loaded due to insufficient permissions of the user</exception>
        /// <exception cref="ObjectNotFoundException">Thrown when the test can not be found at all.</exception>
        /// <returns></returns>
        public abstract Test GetTestByUser(Guid test_id, int version, SerializeOptions options, AppUser currentUser);

        #endregion

        /// <summary>
        /// saves a test to the backend
        /// </summary>
        /// <param name="t"></param>
        /// <param name="options"></param>
        /// <param name="currentUserId"></param>
        public abstract void SaveTest(Test t, SerializeOptions options, int? currentUserId);

        /// <summary>
        /// deletes the test (marking it deleted) in the backend
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="currentUserId"></param>
        public abstract void DeleteTest(Guid test_id, int currentUserId);

        /// <summary>
        /// get test but only if the user have access to the test.
        /// If user doesnt have access null is returned even if the test exists.
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="test_id"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public abstract Test GetTestForPlayer(int user_id, Guid test_id, SerializeOptions options);

        /// <summary>
        /// Get the tests available to a learner
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public abstract DataTableTests GetTestsByLearner(int user_id);

        /// <summary>
        /// Get the tests available to a learner
        /// Tests that are not available due to MaximumExecutions are still returned when setting ignoreMaximumTestExecutions
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="ignoreMaximumTestExecutions"></param>
        /// <returns></returns>
        public abstract DataTableTests GetTestsByLearner(int user_id, bool ignoreMaximumTestExecutions);

        /// <summary>
        /// Computes the learning recommendations for a given test session and user.
        /// Only is user_id is supplied AND test generates learning recommendations.
        /// </summary>
        /// <param name="testSession_id"></param>
        /// <param name="user_id"></param>
        /// <returns>A dictionary that maps wbt_id to a list with sco_ids</returns>
        public abstract Dictionary<Guid, List<string>> GetLearningRecommendations(Guid testSession_id, int? user_id);

        #endregion

        #region TestSessions

        /// <summary>
        /// retrieves a TestSession from the backend
        /// </summary>
        /// <param name="_testsession_id"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public abstract TestSession GetTestSession(Guid _testsession_id, SerializeOptions options);

        /// <summary>
        /// stores a TestSession into the backend
        /// </summary>
        /// <param name="ts"></param>
        /// <param name="options"></param>
        public abstract void SaveTestSession(TestSession ts, SerializeOptions options);

        /// <summary>
        /// deletes the TestSession (completey removing it) from the backend
        /// </summary>
        /// <param name="testsession_id"></param>
        public abstract void DeleteTasTestSessionPhysical(Guid testsession_id);

        /// <summary>
        /// retrieves all TestSessions matching a certain TestID
        /// </summary>
        /// <param name="testSession_id">The testsessions_id of the desired testsession</param>
        public abstract DataTable GetStatsTestSessions(Guid? testSession_id);

        #endregion

        #region QuestionCategories

        /// <summary>
        /// retrieves a QuestionCategory from the backend without any children or questions. (Method is used only for security checks)
        /// </summary>
        /// <param name="categoryId"></param>
        public abstract QuestionCategory GetSingleQuestionCategory(Guid categoryId);

        /// <summary>
        /// retrieves a QuestionCategory from the backend
        /// </summary>
        /// <param name="categoryId"></param>
        /// <param name="options"></param>
        public abstract QuestionCategory GetQuestionCategory(Guid categoryId, SerializeOptions options);

        /// <summary>
        /// stores a QuestionCategory in the Backend datastore
        /// </summary>
        /// <param name="cat"></param>
        /// <param name="options"></param>
        public abstract void SaveQuestionCategory(QuestionCategory cat, SerializeOptions options, int? userId);

        /// <summary>
        /// deletes the QuestionCategory (completely removing it) from the backend
        /// </summary>
        /// <param name="category_id"></param>
        /// <param name="currentUserId"></param>
        public abstract void DeleteTasQuestionCategoryPhysical(Guid category_id, int currentUserId);

        /// <summary>
        /// retrieves the parent QuestionCategory of a Question from the backend
        /// </summary>
        /// <param name="question_id"></param>
        public abstract QuestionCategory GetQuestionParentCategory(Guid question_id);

        /// <summary>
        /// retrieves the id of the question category that has the given special purpose for the mandator.
        /// </summary>
        /// <returns></returns>
        public abstract Guid GetSpecialQuestionCategoryId(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId);

        /// <summary>
        /// retrieves the question category that has the given special purpose for the mandator.
        /// </summary>
        public abstract QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId);

        #endregion

        #region Permissions
        /// <summary>
        /// Mirrors the arguments of SavePermission. Allowed applies to the object itself, and
        /// AllowedAtChildren to whether the permission reaches into its hierarchy.
        /// </summary>
        public class PermissionInfo
        {
            /// <summary>
            /// These public fields are plain mutable values with no validation. Changing one does
            /// not persist anything until SavePermission is called.
            /// </summary>
            public int UserId;
            public bool Allowed;
            public bool AllowedAtChildren;

            /// <summary>
            /// The values are stored exactly as given.
            /// </summary>
            public PermissionInfo(int userId, bool allowed, bool allowedAtChildren)
            {
                UserId = userId;
                Allowed = allowed;
                AllowedAtChildren = allowedAtChildren;
            }
        }

        /// <summary>
        /// retrieve all permissions for a certain object
        /// </summary>
        /// <param name="objectId"></param>
        public abstract List<PermissionInfo> GetPermissions(Guid objectId);

        /// <summary>
        /// retrieve all permissions for a user and all of its ancestors as far as OnChildren is true in its hierarchy
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="userId"></param>
        public abstract PermissionInfo GetPermission(Guid objectId, int userId);

        /// <summary>
        /// save a permission
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="userId"></param>
        /// <param name="permitted"></param>
        /// <param name="permitted_at_children"></param>
        public abstract void SavePermission(Guid objectId, int userId, bool permitted, bool permitted_at_children);

        /// <summary>
        /// delete all permissions of the object  
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="userId"></param>
        public abstract bool DeleteTasPermissionPhysical(Guid objectId, int userId);

        #endregion

        #region Misc stuff

        /// <summary>
        /// Every read calls Database.GetDatabaseTime anew and nothing is cached, so two reads can
        /// differ. Keep the value in a local when one consistent timestamp is needed.
        /// </summary>
        public static DateTime DatabaseTime
        {
            get { return Database.GetDatabaseTime(); }
        }

        #endregion
    }
}
