/*
 * Decides whether one training title model is a copy of another. The shared ItemModel copy
 * comparison checks the common fields first. Then each training-title field is compared with the
 * ValueEquality helpers, and the annotations go through the annotation view comparer. GetHashCode
 * combines the base copy hash with one hash per training-title field, and ModelCopyComparer
 * exposes a single shared instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using System.Security.AccessControl;
using WELRODOR.Utils;
using BOTraining = Veldabex.BizObjects.Training;
using static WELRODOR.Utils.ValueEquality;
using static WELRODOR.Utils.HashUtilities;
using BOAnnotations = Veldabex.BizObjects.Annotations;

namespace Veldabex.BizObjects.Comparers
{
    [ComVisible(true)]
    public class TrainingTitleModelCopyComparer : IEqualityComparer<TrainingTitleModel>
    {
        /// <summary>
        /// Filled by the static constructor as a new list holding the same names as the item-level
        /// copy ignore list, so changing one list does not change the other.
        /// </summary>
        public static IReadOnlyList<string> PropertiesToIgnore;
        static TrainingTitleModelCopyComparer()
        {
            PropertiesToIgnore = new List<string>(ItemComparer.ItemModelCopyComparer.PropertiesToIgnore);
        }

        public bool Equals(TrainingTitleModel x, TrainingTitleModel y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            // The exact same runtime type is required, so an instance of a type derived from
            // TrainingTitleModel never equals a plain TrainingTitleModel.
            if (x.GetType() != y.GetType()) return false;
            // The reflective base comparison runs first, and && stops at the first mismatch, so
            // the field checks below run only for models whose common ItemModel properties already
            // match. Strings use AreStringsEqual, nullable numbers and ids use the nullable
            // helpers, and the id lists use AreListsEqual.
            return ItemComparer.ModelCopyComparer.Equals(x, y)
                && AreStringsEqual(x.Contents, y.Contents)
                && AreStringsEqual(x.Target, y.Target)
                && AreStringsEqual(x.Approach, y.Approach)
                && AreStringsEqual(x.Area, y.Area)
                && AreStringsEqual(x.Participants, y.Participants)
                && AreStringsEqual(x.ParticipantCount, y.ParticipantCount)
                && AreStringsEqual(x.Duration, y.Duration)
                && x.DurationMinutes == y.DurationMinutes
                && AreStringsEqual(x.Trainers, y.Trainers)
                && AreNullableIntsEqual(x.MaxEventDurationDays, y.MaxEventDurationDays)
                && x.CalendarColor == y.CalendarColor
                && AreNullableGuidsEqual(x.FeedbackId, y.FeedbackId)
                && x.InvitationMailTemplateId == y.InvitationMailTemplateId
                && AreNullableGuidsEqual(x.ProtocolTypeId, y.ProtocolTypeId)
                && AreStringsEqual(x.Department, y.Department)
                && AreNullableIntsEqual(x.TypeId, y.TypeId)
                && x.CanRescore == y.CanRescore
                && AreListsEqual(x.MainFocusIds, y.MainFocusIds)
                && BOAnnotations.ViewComparer.Equals(x, y)
                && AreListsEqual(x.SubjectIds, y.SubjectIds)
                && AreListsEqual(x.AssignedMandators, y.AssignedMandators)
                && AreStringsEqual(x.Objective, y.Objective)
                && AreStringsEqual(x.MailAddresses, y.MailAddresses)
                && x.OnlyQualifiedTrainersAllowed == y.OnlyQualifiedTrainersAllowed
                && x.IsWaitingListAutomaticallyAdvanced == y.IsWaitingListAutomaticallyAdvanced
                && AreNullableIntsEqual(x.EndFeedbackReminderMonths, y.EndFeedbackReminderMonths)
                && x.AllowReservation == y.AllowReservation
                && AreNullableGuidsEqual(x.EventFeedbackId, y.EventFeedbackId)
                && AreNullableIntsEqual(x.EventFeedbackStartWeeks, y.EventFeedbackStartWeeks)
                && AreNullableIntsEqual(x.EventFeedbackRepeatWeeks, y.EventFeedbackRepeatWeeks)
                && AreNullableIntsEqual(x.EventFeedbackEndMonths, y.EventFeedbackEndMonths)
                && AreStringsEqual(x.InfoUrl, y.InfoUrl);
        }

        public int GetHashCode(TrainingTitleModel obj)
        {
            // Empty nullable fields hash to 0 and strings go through HashString, while bool fields
            // are passed as they are to CombineHashCodes. For example, DurationMinutes null and 0
            // both contribute 0; that is allowed, because unequal models may share a hash.
            return CombineHashCodes(
                ItemComparer.ModelCopyComparer.GetHashCode(obj),
                HashString(obj.Contents),
                HashString(obj.Target),
                HashString(obj.Approach),
                HashString(obj.Area),
                HashString(obj.Participants),
                HashString(obj.ParticipantCount),
                HashString(obj.Duration),
                obj.DurationMinutes ?? 0,
                HashString(obj.Trainers),
                obj.MaxEventDurationDays ?? 0,
                obj.CalendarColor.GetHashCode(),
                obj.FeedbackId?.GetHashCode() ?? 0,
                obj.InvitationMailTemplateId.GetHashCode(),
                obj.ProtocolTypeId?.GetHashCode() ?? 0,
                HashString(obj.Department),
                obj.TypeId?.GetHashCode() ?? 0,
                obj.CanRescore,
                HashEnumerableValues(obj.MainFocusIds),
                BOAnnotations.ViewComparer.GetHashCode(),
                HashEnumerableValues(obj.SubjectIds),
                HashEnumerableValues(obj.AssignedMandators),
                HashString(obj.Objective),
                HashString(obj.MailAddresses),
                obj.IsWaitingListAutomaticallyAdvanced,
                obj.EndFeedbackReminderMonths?.GetHashCode() ?? 0,
                obj.AllowReservation,
                obj.EventFeedbackId?.GetHashCode() ?? 0,
                obj.EventFeedbackStartWeeks?.GetHashCode() ?? 0,
                obj.EventFeedbackRepeatWeeks?.GetHashCode() ?? 0,
                obj.EventFeedbackEndMonths?.GetHashCode() ?? 0,
                HashString(obj.InfoUrl));
        }

        /// <summary>
        /// The comparer has no instance fields, so one shared instance serves every caller.
        /// </summary>
        private static readonly IEqualityComparer<TrainingTitleModel> ModelCopyComparerInstance =
            new TrainingTitleModelCopyComparer();
        public static IEqualityComparer<TrainingTitleModel> ModelCopyComparer => ModelCopyComparerInstance;
    }
}
