/*
 * Data model of a training title, extending ItemModel with seminar descriptions, scheduling
 * limits, feedback and reminder settings, and mandator and topic lists. It only holds properties.
 * Loading, change tracking and validation come from ItemModel.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>A training title (the seminar its training events are held of).</summary>
    [Serializable]
    public class TrainingTitleModel : ItemModel
    {
        public string Contents { get; set; }
        public string Target { get; set; }
        public string Approach { get; set; }
        public string Area { get; set; }
        public string Participants { get; set; }
        /// <summary>
        /// Stored as free text, unlike the numeric MaximumParticipants on ItemModel.
        /// </summary>
        public string ParticipantCount { get; set; }
        /// <summary>
        /// Duration is display text, while DurationMinutes is the optional numeric value.
        /// </summary>
        public string Duration { get; set; }
        public int? DurationMinutes { get; set; }
        public string Trainers { get; set; }
        public int? MaxEventDurationDays { get; set; }
        /// <summary>
        /// System.Drawing.Color is a struct, so an unset title has the default (empty) color rather
        /// than null.
        /// </summary>
        public System.Drawing.Color CalendarColor { get; set; }
        public Guid? FeedbackId { get; set; }
        /// <summary>
        /// This is not nullable, unlike the other Guid references, so an unset template is
        /// Guid.Empty.
        /// </summary>
        public Guid InvitationMailTemplateId { get; set; }
        public Guid? ProtocolTypeId { get; set; }
        public string Department { get; set; }
        public int? TypeId { get; set; }
        /// <summary>
        /// These lists, like Annotations below, start empty, so readers can enumerate them without
        /// a null check.
        /// </summary>
        public List<int> MainFocusIds { get; set; } = new List<int>();
        public List<int> SubjectIds { get; set; } = new List<int>();
        public List<Guid> AssignedMandators { get; set; } = new List<Guid>();
        public string Objective { get; set; }
        public string MailAddresses { get; set; }
        public bool OnlyQualifiedTrainersAllowed { get; set; }
        public bool IsWaitingListAutomaticallyAdvanced { get; set; }
        public int? EndFeedbackReminderMonths { get; set; }
        public bool AllowReservation { get; set; }
        public Guid? EventFeedbackId { get; set; }
        public int? EventFeedbackStartWeeks { get; set; }
        public int? EventFeedbackRepeatWeeks { get; set; }
        public int? EventFeedbackEndMonths { get; set; }
        public List<string> Annotations { get; set; } = new List<string>();
    }
}
