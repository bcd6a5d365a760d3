/*
 * Saves a test as a long-running operation: Run hands the caller's feedback delegate to Save
 * through SerializeOptions.OnProgress, then logs the save with the test's title, Id and elapsed
 * milliseconds.
 */
using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Tests
{
    public class TestSavingProgress : LongTermOperationBase
    {
        private Test _test;
        private AppUser _appUser;

        public TestSavingProgress(Test test, AppUser appUser)
        {
            _test = test;
            _appUser = appUser;
        }

        #region Function

        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            SerializeOptions options = new SerializeOptions();
            options.OnProgress = feedback;

            DateTime startTime = DateTime.Now;
            _test.Save(options, _appUser);
            // A Modified value after saving logs an edit, and no value logs a new test; the
            // elapsed time runs from just before Save until the log call.
            if (_test.Modified.HasValue)
                _appUser.LogAction(EnumAction.ActEditTest, String.Format("Name={0}", _test.Title), Convert.ToInt32(DateTime.Now.Subtract(startTime).TotalMilliseconds), _test.Id);
            else
                _appUser.LogAction(EnumAction.ActNewTest, String.Format("Name={0}", _test.Title), Convert.ToInt32(DateTime.Now.Subtract(startTime).TotalMilliseconds), _test.Id);

            if (feedback != null)
            {
                // The closing callback, passing 100, comes only after saving and logging, and only
                // when a delegate was given.
                feedback(this, true, 100, null, true);
            }
        }

        #endregion
    }
}
