/*
 * Reads a stored spreadsheet and turns the fixed cells of one sheet into a single new training
 * event. ImportFromFile loads the file row through BOFiles, opens its bytes with FlexCel and hands
 * the workbook to ImportFromXlsFile. That method fills the lazily created TrainingEventModel cell
 * by cell, logs each value and collects validation failures. Helper methods resolve trainers,
 * learning types and learning contents against mandator data and report problems through
 * WriteError. The model is saved and the source file attached only when no check failed and
 * nothing threw. Every run ends with a timed action log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Mime;
using Veldabex.BizObjects;
using Veldabex.BizObjects.BOCourses;
using Veldabex.BizObjects.BOLearning;
using WELRODOR.Utils;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Microsoft.Win32.SafeHandles;
using log4net;
using FlexCel.XlsAdapter;
using Veldabex.BizObjects.BOCourses;

namespace Veldabex.Export.Trainings
{
    public class TrainingXLSImport : ImportExportBase
    {
        /// <summary>
        /// Backing field for TrainingEventModel. It is created on first access and then reused for
        /// the lifetime of this importer, so a second import on the same instance works on the same
        /// model object after InitializeCreation runs again.
        /// </summary>
        private TrainingEventModel _trainingEventModel;
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingXLSImport));

        /// <summary>
        /// Passed to InitializeCreation at the start of every import without any check, so it must
        /// be set before ImportFromFile; an unset value is Guid.Empty.
        /// </summary>
        public Guid TrainingTitleId { get; set; }

        protected TrainingEventModel TrainingEventModel
        {
            get
            {
                if (_trainingEventModel == null)
                {
                    _trainingEventModel = new TrainingEventModel();
                }
                return _trainingEventModel;
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mandatorId">Id of the current mandator </param>
        public TrainingXLSImport(Guid mandatorId, AppUser user)
          : base(mandatorId, user)
        {
            _fileClass = BOFiles.FileClasses.AnnotationFileVersioned;
        }

        #region Import Methods
        /// <summary>
        /// This class only imports, so both export entry points throw NotSupportedException.
        /// </summary>
        public override bool ExportToFile(string[] itemsToExport, string filePath)
        {
            throw new NotSupportedException();
        }

        public override bool ExportToStream(string[] itemsToExport, StreamWriter stream)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Import von Trainings
        /// Schnittstelle bei Einzelschulungsimport
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <returns></returns>
        public override bool ImportFromFile(Guid fileId, bool updateExistingEntries = false)
        {
            // Start time for the duration that LogAction records in the finally block.
            DateTime before = DateTime.Now;
            EnumAction action = EnumAction.ActImportTraining;

            MemoryStream file = null;

            try
            {
                // The row must supply filename and filedata. filedata is cast to a byte array, so
                // a database null throws and ends in the catch below.
                DataRow dr = BOFiles.SelectFile(fileId);
                filename = dr["filename"].ToString();
                ContentType fileType = new ContentType(dr["mimeType"].ToString());

                file = new MemoryStream((Byte[])dr["filedata"]);

                XlsFile xlsFile = new XlsFile();
                xlsFile.Open(file);
                // Exceptions raised inside ImportFromXlsFile, such as a non-numeric education
                // time, are caught here, written as an error and turned into false.
                return ImportFromXlsFile(xlsFile, fileId);
            }
            catch (Exception e)
            {
                WriteError("Import from file failed! fileId=" + fileId.ToString() + ": " + e.Message + " " + _logMsg);
                return false;
            }
            finally
            {
                if (file != null)
                    file.Close();
                // Runs after success, validation failure and exception alike, and logs the elapsed
                // milliseconds with whatever _logMsg holds at that point.
                _user.LogAction(action, _logMsg, Convert.ToInt32(DateTime.Now.Subtract(before).TotalMilliseconds));
            }
        }

        /// <summary>
        /// Reads fixed cells in column 2 of the sheet named Import, rows 1 to 14; row 5 is never
        /// read. Each check sets hasErrors instead of returning, so all problems in a file are
        /// reported in one pass, and the model is saved only if none was found.
        /// </summary>
        private bool ImportFromXlsFile(XlsFile xlsFile, Guid fileId)
        {
            bool hasErrors = false;
            // Called before any cell value is copied into the model, so every assignment below
            // lands on top of whatever this initializes.
            TrainingEventModel.InitializeCreation(TrainingTitleId, BOMandator.GetMandator(_mandatorId));

            xlsFile.ActiveSheet = xlsFile.GetSheetIndex("Import");

            // A cell whose text is exactly "0" counts as not filled in and leaves the model value
            // untouched. The trainer, learning type and learning content cells follow the same
            // convention.
            if (!xlsFile.GetCellValue(1,2).ToString().Equals("0"))
            {
                TrainingEventModel.Title = xlsFile.GetCellValue(1, 2).ToString();
            }
            this.WriteLog(String.Format("{0}: {1}", _user.ResourceString("AdminTool.General.Caption.Title"), TrainingEventModel.Title));

            if (!xlsFile.GetCellValue(2, 2).ToString().Equals("0"))
            {
                TrainingEventModel.TitleForLearners = xlsFile.GetCellValue(2, 2).ToString();
            }
            this.WriteLog(String.Format("{0}: {1}", _user.ResourceString("AdminTool.General.Caption.TitleForLearners"), TrainingEventModel.TitleForLearners));

            var trainer = xlsFile.GetCellValue(3, 2).ToString();
            if (!trainer.Equals("0"))
            {
                // The result is ORed into hasErrors, so a later successful lookup cannot clear an
                // earlier failure, and the second trainer is still tried when the first fails.
                hasErrors |= !FindAndAddTrainer(trainer);
            }
            var trainer2 = xlsFile.GetCellValue(4, 2).ToString();
            if (!trainer2.Equals("0"))
            {
                hasErrors |= !FindAndAddTrainer(trainer2);
            }

            // Location and course units are copied without the "0" check, so a literal 0 here is
            // stored as given.
            TrainingEventModel.Location = xlsFile.GetCellValue(6, 2).ToString();
            this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.Location"), TrainingEventModel.Location));

            // The raw texts are kept only for the error message, so the user sees what the cells
            // held when parsing fails.
            var startDateString = xlsFile.GetCellValue(7, 2).ToString();
            var endDateString = xlsFile.GetCellValue(8, 2).ToString();

           try
            {
                // If either date fails to parse, control goes to the catch, which reports both
                // cell texts. Otherwise only an end date earlier than the start date is rejected;
                // equal values pass.
                DateTime startDate = ParseCellDate(xlsFile.GetCellValue(7, 2));
                DateTime endDate = ParseCellDate(xlsFile.GetCellValue(8, 2));
                TrainingEventModel.StartDate = startDate;
                TrainingEventModel.EndDate = endDate;
                this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.StartDate"), TrainingEventModel.StartDate));
                this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.EndDate"), TrainingEventModel.EndDate));

                if (startDate > endDate)
                {
                    WriteError(_user.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.CustomEndDate"));
                    hasErrors = true;
                }
            }
            catch 
            {
                WriteError(String.Format(_user.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.Import.WrongDate"), startDateString, endDateString));
                hasErrors = true;
            }
            TrainingEventModel.CourseUnits = xlsFile.GetCellValue(9, 2).ToString();
            this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.CourseUnits"), TrainingEventModel.CourseUnits));

            // The cell is converted to an integer and multiplied by 45: 3 gives 135, and 2.5
            // rounds to even as 2, giving 90. A null cell value converts to 0.
            TrainingEventModel.EducationTime = Convert.ToInt32(xlsFile.GetCellValue(10, 2)) * 45;
            // Zero sets InheritEducationTime. The learning type and content checks below then use
            // EducationTimeFromTitle instead of the event's own value.
            TrainingEventModel.InheritEducationTime = TrainingEventModel.EducationTime == 0;
            this.WriteLog(string.Format("{0}: {1}", _user.ResourceString("AdminTool.General.Caption.EducationTime"), TrainingEventModel.EducationTime));

            var learningType = xlsFile.GetCellValue(11, 2).ToString();

            if (!xlsFile.GetCellValue(11, 2).ToString().Equals("0"))
            {
                TrainingEventModel.LearningTypeId = DetermineLearningTypeId(xlsFile.GetCellValue(11, 2).ToString());
                this.WriteLog(string.Format("{0}: {1}", _user.ResourceString("AdminTool.General.Caption.LearningType"), xlsFile.GetCellValue(11, 2).ToString()));
            }
            // A learning type is required only when some education time applies: either the
            // event's own value is positive, or it is inherited and the title's value is positive.
            // A missing or unmatched type with no education time is accepted.
            if (!TrainingEventModel.LearningTypeId.HasValue)
            {
                if (TrainingEventModel.EducationTime > 0 || (TrainingEventModel.InheritEducationTime && TrainingEventModel.EducationTimeFromTitle > 0))
                {
                    WriteError(_user.ResourceString("General.Messages.LearningType.InvalidSelection"));
                    hasErrors = true;
                }
            }


            if (!xlsFile.GetCellValue(12, 2).ToString().Equals("0"))
            {
                TrainingEventModel.LearningContent = DetermineLearningContent(xlsFile.GetCellValue(12, 2).ToString());
                this.WriteLog(String.Format("{0}: {1} ({2})", _user.ResourceString("AdminTool.General.Caption.LearningContent"), xlsFile.GetCellValue(12, 2).ToString(), TrainingEventModel.LearningContent));
            }
            // Uses the same education time condition as the learning type check; an empty or
            // unmapped content is an error only when time applies.
            if (TrainingEventModel.LearningContent == null)
            {
                if (TrainingEventModel.EducationTime > 0 || (TrainingEventModel.InheritEducationTime && TrainingEventModel.EducationTimeFromTitle > 0))
                {
                    WriteError(_user.ResourceString("AdminTool.General.LearningContent.Message.InvalidSelection"));
                    hasErrors = true;
                }
            }
            // Only the exact text ja sets the flag. Any other value, including a different
            // capitalization, gives false.
            TrainingEventModel.IsPublished = xlsFile.GetCellValue(13, 2).ToString().Equals("ja");
            this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.IsPublished"), TrainingEventModel.IsPublished));

            TrainingEventModel.ShowInAppointmentsCalendar = xlsFile.GetCellValue(14, 2).ToString().Equals("ja");
            this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.ShowInAppointments"), TrainingEventModel.ShowInAppointmentsCalendar));

            // A failed check returns before Save, so nothing is stored and no attachment is made,
            // though the model keeps the values assigned so far.
            if (hasErrors)
            {
                return false;
            }

            TrainingEventModel.Save(_user);
            // Links the source file to the saved event. Id.Value throws if Id has no value after
            // Save.
            BOFiles.ApplyAttachment(TrainingEventModel.Id.Value, fileId);

            return true;
        }

        /// <summary>
        /// A double cell value is read as an OLE Automation date. Anything else must be text in
        /// exactly the form dd.MM.yyyy HH:mm, so a date text without the time part throws
        /// FormatException.
        /// </summary>
        private static DateTime ParseCellDate(object value)
        {
            if (value is double)
                return DateTime.FromOADate((double)value);
            return DateTime.ParseExact(value.ToString(), "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Determines the LearningType referenceId from the LernForm given by the Excel-Import
        /// </summary>
        /// <param name="learningTypeName"></param>
        /// <returns></returns>
        private int? DetermineLearningTypeId(string learningTypeName)
        {
            learningTypeName = learningTypeName.ToLower();


            // Returns the ReferenceId of the first mapping entry, in dictionary enumeration order,
            // whose ExportKey matches the cell text ignoring case. Returns null when nothing
            // matches, which the caller treats as an error only if education time applies.
            foreach (KeyValuePair<string, Mandator.LearningType> kvp in _user.Mandator.LearningTypeMapping)
            {
                if (kvp.Value.ExportKey.Equals(learningTypeName, StringComparison.InvariantCultureIgnoreCase))
                    return kvp.Value.ReferenceId;
            }
            return null;
        }

        /// <summary>
        /// Determines the LearningContent in which the learningContentId from the Excel-Import is mapped to
        /// </summary>
        /// <param name="learningContent"></param>
        /// <returns></returns>
        private string DetermineLearningContent(string learningContent)
        {
            // Returns the value stored under the exact cell text in the mandator's reverse
            // learning content mapping. The caller treats a null result as no content.
            return _user.Mandator.ReverseLearningContentMapping[learningContent];
        }

        /// <summary>
        /// Find the trainer corresponding to the string civen by the excel import
        /// </summary>
        /// <param name="trainer"></param>
        /// <returns>tru if trainer was given and found, false otherwise</returns>
        private bool FindAndAddTrainer(string trainer)
        {
            // Expects last name, comma, first name: "A , B" gives last name A and first name B
            // after trimming. Text without a comma throws on the second part, which the catch
            // turns into an error and false. Parts after a second comma are ignored. The literal
            // N.N. is searched as a last name with a null first name.
            string lastName = null;
            string firstName = null;
            try
            {
                if (trainer.Equals("N.N."))
                {
                    lastName = "N.N.";
                }
                else
                {
                    String[] splittedString = trainer.Split(',');
                    lastName = splittedString[0].Trim();
                    firstName = splittedString[1].Trim();
                }

                var tr = BOTrainers.GetTrainerByName(_user.MandantId, firstName, lastName);

                // Several matches are only logged. All matching trainers are still added below,
                // and the method returns true.
                if (tr.Rows.Count > 1)
                {
                    this.WriteLog(_user.ResourceStringFormat("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.Import.MultipleTrainers", firstName, lastName, tr.Rows.Count));
                }
                if (tr.Rows.Count == 0)
                {
                    WriteError(_user.ResourceStringFormat("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.Import.TrainerNotFound", firstName, lastName, tr.Rows.Count));
                    return false;
                }
                foreach (DataRow dr in tr.Rows)
                {

                    TrainingEventModel.Trainers.Add((Guid)dr["id"]);
                    // One log line is written per added trainer, and each repeats the cell text
                    // rather than the matched record.
                    this.WriteLog(String.Format("{0} {1}", _user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.Trainer"), trainer));
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception is logged with its stack trace, reported to the user and counted
                // as a failed lookup by the caller.
                TrainingXLSImport.log.Warn("Caught exception when parsing trainers", e);
                WriteError("Caught exception when parsing trainers: " + e.Message);
                return false;
            }
        }

        #endregion

    }
}
