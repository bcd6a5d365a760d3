/*
 * Permanently deletes every question the data layer returns as deleted for the current user's
 * mandator, and reports progress through a feedback delegate. Another thread can ask it to stop.
 * The Run override resets the cancel flag, runs the deletion loop, then sends one final feedback
 * call with the result. CancelAction sets the flag under a lock, and the loop reads it only at the
 * points where it reports progress.
 */
using System;
using System.Data;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.Questions {
    public class QuestionDeletingProgress : LongTermOperationBase
    {
        private AppUser _appUser = null;
        private DataLayerDb _dl = new DataLayerDb();
        public QuestionDeletingProgress(AppUser appUser)
        {
            _appUser = appUser;
        }
        
        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            // The flag is static and shared by all instances, so this reset also clears any cancel
            // request made before the run started.
            _cancelAction = false;
            var ret = Run(_dl, feedback);

            
            if (feedback != null)
            {
                feedback(this, true, 100, null, ret);
            }
        }

        public bool Run(DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress)
        {
            var startTimespan = DateTime.Now;

            if (OnProgress != null) OnProgress(this, false, 0, _appUser.ResourceString("AdminQuestionDeletingProgress.Preparing"), null);

            DataTable content = _dl.GetDeletedQuestions(_appUser.Mandator.Id);

            int lastProgress = 0;
            int count = 1;
            int rowCount = content.Rows.Count;

            DateTime lastEventData = DateTime.Now;
            foreach (DataRow row in content.Rows)
            {
                // Integer percentage for the row about to be deleted; with 25 rows, the third row
                // gives 100*3/25 = 12. An empty table skips the loop, so this division never runs
                // with zero.
                var progress = (100 * count / rowCount);

                // Reports on the first row, after a jump of at least 10 points, or after more than
                // 10 seconds (rounded) since the last report; cancellation is checked only at
                // these points.
                if (count == 1 || progress - lastProgress > 9 || Convert.ToInt32(DateTime.Now.Subtract(lastEventData).TotalSeconds) > 10)
                {
                    lock (_locker)
                    {
                        if (_cancelAction)
                        {
                            break;
                        }
                    }

                    // The count shown is 1-based and is taken before the row is deleted, e.g.
                    // "3/25" while the third question is removed.
                    if (OnProgress != null) OnProgress(this, false, progress, _appUser.ResourceStringFormat("AdminQuestionDeletingProgress.DeletingQuestion", count.ToString() + "/" + rowCount.ToString()), null);
                    lastProgress = progress;
                    lastEventData = DateTime.Now;
                }
                
                {
                    Guid Id = CommonHelper.GetGuid(row["question_id"]);

                    _dl.DeleteQuestionPermanent(Id);

                    count++;
                }

            }

            _appUser.LogAction(EnumAction.ActDeleteQuestion, string.Format("{0} questions were deleted permanently from db.", rowCount), Convert.ToInt32(DateTime.Now.Subtract(startTimespan).TotalMilliseconds));

            return true;
        }

        public void CancelAction()
        {
            lock (_locker)
            {
                _cancelAction = true;
            }
        }

        private static bool _cancelAction = false;

        private static readonly object _locker = new object();
    }
}
