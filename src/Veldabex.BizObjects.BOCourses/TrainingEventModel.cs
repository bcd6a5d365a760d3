/*
 * Holds the editable data of one training event: it is filled from its training title when created
 * and written through a stored procedure when saved. For a new event, InitializeCreation runs
 * first. It fixes the item type, the title and mandator ids, and copies the title texts and the
 * title's education time when the title row exists. Save sends every field plus the trainer id
 * list to sp_SaveTrainingEvent and turns a nonzero return code into a DatabaseException. Only
 * after that succeeds does it call the base SaveDataToDatabase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.BOCourses
{
    /// <summary>a training event of a training title as the admin tool (and the training import) creates it</summary>
    [Serializable]
    public class TrainingEventModel : ItemModel
    {
        public Guid TrainingTitleId { get; set; }
        public Guid MandatorId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Location { get; set; }
        public string CourseUnits { get; set; }
        public bool InheritEducationTime { get; set; }
        public int EducationTimeFromTitle { get; set; }
        public bool IsPublished { get; set; }
        public bool ShowInAppointmentsCalendar { get; set; }
        public List<Guid> Trainers { get; set; } = new List<Guid>();

        /// <summary>a new event of the training title: its titles and education time come from the title</summary>
        public void InitializeCreation(Guid trainingTitleId, Mandator mandator)
        {
            ItemType = ItemType.Training;
            TrainingTitleId = trainingTitleId;
            // The mandator must not be null; only its Id is kept on the model.
            MandatorId = mandator.Id;
            DataRow title = BOTraining.SelectTitle(trainingTitleId);
            // When no title row is found, Title, TitleForLearners and EducationTimeFromTitle keep
            // whatever values they had, and no error is raised.
            if (title != null)
            {
                Title = DbUtil.GetColumnValue(title, "title", (string)null);
                TitleForLearners = DbUtil.GetColumnValue(title, "titleForLearners", (string)null);
                EducationTimeFromTitle = DbUtil.GetColumnValue(title, "educationTime", 0);
            }
        }

        /// <summary>saves the event with its trainers (sp_SaveTrainingEvent)</summary>
        public void Save(AppUser currentUser)
        {
            // Null reference values become DBNull.Value so they reach the procedure as SQL NULL.
            // The nullable dates and learning type also get an explicit SqlDbType, because a
            // DBNull value alone carries no type. With InheritEducationTime set, @educationTime
            // takes the title's time instead of the event's own; for example, a title time of 90
            // and an own time of 60 send 90.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@training_id", Id),
                new SqlParameter("@trainingTitle_id", TrainingTitleId),
                new SqlParameter("@mandator_id", MandatorId),
                new SqlParameter("@title", (object)Title ?? DBNull.Value),
                new SqlParameter("@titleForLearners", (object)TitleForLearners ?? DBNull.Value),
                new SqlParameter("@startDate", SqlDbType.DateTime) { Value = (object)StartDate ?? DBNull.Value },
                new SqlParameter("@endDate", SqlDbType.DateTime) { Value = (object)EndDate ?? DBNull.Value },
                new SqlParameter("@location", (object)Location ?? DBNull.Value),
                new SqlParameter("@courseUnits", (object)CourseUnits ?? DBNull.Value),
                new SqlParameter("@educationTime", InheritEducationTime ? EducationTimeFromTitle : EducationTime),
                new SqlParameter("@inheritEducationTime", InheritEducationTime),
                new SqlParameter("@learningType_id", SqlDbType.Int) { Value = (object)LearningTypeId ?? DBNull.Value },
                new SqlParameter("@learningContent", (object)LearningContent ?? DBNull.Value),
                new SqlParameter("@isPublished", IsPublished),
                new SqlParameter("@showInAppointmentsCalendar", ShowInAppointmentsCalendar),
                DbUtil.Param("@trainer_ids", Trainers),
                new SqlParameter("@current_user_id", currentUser.UserId)
            };
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.Execute("sp_SaveTrainingEvent", parameters);
                // Zero is success. Any other value is the procedure's error code: it is thrown
                // before the base data is saved, so a failed event save never writes that data.
                if (result != 0)
                {
                    throw new DatabaseException("sp_SaveTrainingEvent", result);
                }
            }
            // Runs after the using block has disposed dbAccess and is not handed that connection.
            SaveDataToDatabase(currentUser);
        }
    }
}
