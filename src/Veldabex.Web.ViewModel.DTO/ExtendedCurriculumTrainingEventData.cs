/*
 * Serializable record of one bookable training event of a training title in an extended
 * curriculum, tying it to its module and item together with dates, location, seat and waiting-list
 * counts, deadlines and booking flags. It has no logic.
 */
using System;

namespace Veldabex.Web.ViewModel.DTO
{
    /// <summary>A training event of a training title of an extended curriculum, as the learner may book it.</summary>
    [Serializable]
    public class ExtendedCurriculumTrainingEventData
    {
        /// <summary>
        /// The event's own id, lowercase unlike the other properties. ModuleId and ItemId point to
        /// its module and training title.
        /// </summary>
        public Guid id { get; set; }
        public Guid ModuleId { get; set; }
        public Guid ItemId { get; set; }
        public string Title { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Location { get; set; }
        public string Hotel { get; set; }
        public int? EducationTime { get; set; }
        public string TrainingEventUserStatus { get; set; }
        /// <summary>
        /// These three counts are nullable, so a missing count is not read as zero seats.
        /// </summary>
        public int? FreeSeatsCount { get; set; }
        public int? WaitListCount { get; set; }
        public int? FreeWaitListCount { get; set; }
        public DateTime? LatestCancelation { get; set; }
        public DateTime? LatestBookingDate { get; set; }
        /// <summary>
        /// This nullable flag and OvernightOption stay null when no overnight data is present.
        /// </summary>
        public bool? HasOvernightInformation { get; set; }
        public int? OvernightOption { get; set; }
        public bool CancellationPolicy { get; set; }
        public bool Requirements { get; set; }
        public bool IsExpectationMandatory { get; set; }
        public string Expectations { get; set; }
        /// <summary>
        /// A plain bool, separate from the status text above.
        /// </summary>
        public bool isBlocked { get; set; }
    }
}
