using System;
using System.Collections.Generic;
using Veldabex.Web.ViewModel.DTO.React.Enums;

namespace Veldabex.Web.ViewModel.DTO.React
{
    /// <summary>A training event of an extended curriculum as the learner desktop (React) shows it.</summary>
    [Serializable]
    public class ExtendedCurriculumTrainingEventReactData
    {
        public Guid id { get; set; }
        public string title { get; set; }
        public string datesAndPlacesText { get; set; }
        public string locationText { get; set; }
        public string educationTimeText { get; set; }
        public CircleType circleType { get; set; }
        public string infoText { get; set; }
        public bool disabled { get; set; }
        public DateTime? startDate { get; set; }
        public DateTime? endDate { get; set; }
        public bool isExpectationMandatory { get; set; }
        public bool? isAccommodationRequested { get; set; }
        public bool cancellationPolicy { get; set; }
        public bool requirements { get; set; }
        public bool isBooked { get; set; }
        public string expectations { get; set; }
    }

    /// <summary>A training title tab of an extended curriculum module (sp_GetTrainingTitleTabsForXtcModule).</summary>
    [Serializable]
    public class XtcTrainingTitleTab
    {
    }

    /// <summary>A notification of the notification center (sp_GetNotificationsForUser).</summary>
    [Serializable]
    public class NotificationData
    {
    }

    /// <summary>A sent mail with its attachments, as the notification center shows it.</summary>
    [Serializable]
    public class MailDTO
    {
        public List<AttachmentDTO> Attachments { get; set; }
        public MailDetails MailDetails { get; set; }
    }

    [Serializable]
    public class AttachmentDTO
    {
        public Guid? id { get; set; }
        public string fileName { get; set; }
        public string alternateViewContents { get; set; }
        public string alternateViewMIME { get; set; }
    }

    [Serializable]
    public class MailDetails
    {
        public string alternateViewContents { get; set; }
        public string alternateViewMIME { get; set; }
    }
}

namespace Veldabex.Web.ViewModel.DTO.React.Enums
{
    /// <summary>The seat state circle of a training event.</summary>
    public enum CircleType
    {
        FREE,
        WAITLIST,
        FULL
    }
}
