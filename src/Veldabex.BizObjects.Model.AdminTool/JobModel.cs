/*
 * Holds the editable settings of a job as plain properties with no logic. They cover its name and
 * description, whether it is enabled, its BOJobs job type with a type name and parameter string,
 * and a schedule of BOJobs repeat type with optional seconds, day of month, time, and warning and
 * error spans.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Model.AdminTool
{
    /// <summary>a job as the admin tool lists and edits it</summary>
    [ComVisible(true)]
    public class JobModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public string ImageName { get; set; }
        public BOJobs.JobType JobType { get; set; }
        public string TypeName { get; set; }
        public string Parameters { get; set; }
        public BOJobs.RepeatType RepeatType { get; set; }
        public int? RepeatSeconds { get; set; }
        public int? RepeatDayOfMonth { get; set; }
        public TimeSpan? RepeatTime { get; set; }
        public int? WarningTimeSpan { get; set; }
        public int? ErrorTimeSpan { get; set; }
    }
}
