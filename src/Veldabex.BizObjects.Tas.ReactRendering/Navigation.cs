/*
 * Maps a test session's state and mode to localized button and confirmation texts for the test
 * player's navigation. Each method turns a mode, and sometimes a session state or a last-part
 * flag, into a resource key. It then looks the key up through NavigationResourceString, which
 * reads it from the AppUser passed to the constructor. The methods other than StartTestText throw
 * for any mode outside Exam, Exercise, Poll and Feedback.
 */
using System;
using WELRODOR;
using WELRODOR.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Orders;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.Core.DTO;
using Veldabex.Core.DTO.TasPlayer;
using Veldabex.Utils.String;
using Veldabex.BizObjects.Tas.Trainings;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
    public class Navigation
    {
        /// <summary>
        /// User whose ResourceString lookup supplies every text; it must be set before any text
        /// method runs, because NavigationResourceString dereferences it directly.
        /// </summary>
        private AppUser _user;
	    private int _navigationLanguageId;

	    /// <summary>
	    /// Every key below goes through this one method, so all texts come from the same user's
	    /// resources.
	    /// </summary>
	    protected string NavigationResourceString(string name_resource_id) 
	    {
	       return _user.ResourceString(name_resource_id);
	    }

	    /// <summary>
	    /// Stores both values as given; no argument is checked here.
	    /// </summary>
	    public Navigation(AppUser user, int navigationLanguageId)
	    {
	        _user = user;
	        _navigationLanguageId = navigationLanguageId;
	    }

        /// <summary>
        /// The button text is start only if the test state is ready
        /// Is continue only if te test state is paused
        /// </summary>
        public string StartTestText(TestSessionContext context)
	    {
	       // A session in Preparing gets a mode-specific start label. Exam has no case of its own,
	       // so it lands in default along with any unlisted mode and gets TasWebPlayer.StartTest.
	       if (context.State.StateType == TestSessionState.EState.Preparing)
	       {
                switch (context.TestInfo.Mode)
                {
                    // The default label comes first, but C# matches cases by value, so Exercise,
                    // Poll and Feedback still reach their own branches.
                    default:
                    {
                        return NavigationResourceString("TasWebPlayer.StartTest");
	                }
                    case Test.TestMode.Exercise:
                    {
                        return NavigationResourceString("TasWebPlayer.StartExercise");
                    }
                    case Test.TestMode.Poll:
                    {
                        return NavigationResourceString("TasWebPlayer.StartPoll");
                    }
                    case Test.TestMode.Feedback:
                    {
                            return NavigationResourceString("TasWebPlayer.StartFeedback");
                    }
                }
	       }
	       // A paused session gets the single continue label whatever its mode is.
	       if (context.State.StateType == TestSessionState.EState.Paused)
	       {
                return NavigationResourceString("TasWebPlayer.ContinueTest");
	        }
	        // Any other state yields an empty string, not null.
	        return "";
	    }

        /// <summary>
        /// Unlike StartTestText, Exam has an explicit case here, and an unknown mode throws instead
        /// of falling back to a generic label.
        /// </summary>
        public string FinishTestText(Test.TestMode mode)
        {
            switch (mode) {
                default: {
                    throw new Exception("Wrong test mode.");
                }
                case Test.TestMode.Exam: {
                    return NavigationResourceString("TasWebPlayer.EndTest");
                }
                case Test.TestMode.Exercise: {
                    return NavigationResourceString("TasWebPlayer.EndExercise");
                }
                case Test.TestMode.Poll: {
                    return NavigationResourceString("TasWebPlayer.EndPoll");
                }
                case Test.TestMode.Feedback: {
                    return NavigationResourceString("TasWebPlayer.EndFeedback");
                }
            }
	    }
	    
        /// <summary>
        /// Part-end labels use only two keys: Exam and Exercise share EndTestPart, and Poll and
        /// Feedback share EndPollPart.
        /// </summary>
        public string FinishTestPartText(Test.TestMode mode)
        {
            switch (mode)
            {
                default:
                {
                    throw new Exception("Wrong test mode.");
                }
                case Test.TestMode.Exam:
                case Test.TestMode.Exercise:
                {
                    return NavigationResourceString("TasWebPlayer.EndTestPart");
                }
                case Test.TestMode.Poll:
                case Test.TestMode.Feedback:
                {
                    return NavigationResourceString("TasWebPlayer.EndPollPart");
                }
            }
        }
	    
        /// <summary>
        /// One close-button key per mode, in the same mode-to-key pattern as FinishTestText.
        /// </summary>
        public string CloseTestText(Test.TestMode mode)
        {
            switch (mode)
            {
                default:
                    {
                        throw new Exception("Wrong test mode.");
                    }
                case Test.TestMode.Exam:
                    {
                        return NavigationResourceString("TasWebPlayer.CloseTest");
                    }
                case Test.TestMode.Exercise:
                    {
                        return NavigationResourceString("TasWebPlayer.CloseExercise");
                    }
                case Test.TestMode.Poll:
                    {
                        return NavigationResourceString("TasWebPlayer.ClosePoll");
                    }
                case Test.TestMode.Feedback:
                    {
                        return NavigationResourceString("TasWebPlayer.CloseFeedback");
                    }
            }            
        }
        
        /// <summary>
        /// isLastPart matters only for Exam and Exercise: false picks the part confirmation and
        /// true picks the whole-test one, while Poll and Feedback ignore it. For example, Exercise
        /// with isLastPart false gives TasWebPlayer.EndExercisePartConfirmation.
        /// </summary>
        public string EndTestConfirmationText(Test.TestMode mode, bool isLastPart)
        {
            switch (mode)
            {
                default:
                    {
                        throw new Exception("Wrong test mode.");
                    }
                case Test.TestMode.Exam:
                    {
                        if (!isLastPart)
                        {
                            return NavigationResourceString("TasWebPlayer.EndTestPartConfirmation");
                        }
                        return NavigationResourceString("TasWebPlayer.EndTestConfirmation"); ;
                    }
                case Test.TestMode.Exercise:
                    {
                        if (!isLastPart)
                        {
                            return NavigationResourceString("TasWebPlayer.EndExercisePartConfirmation");
                        }
                        return NavigationResourceString("TasWebPlayer.EndExerciseConfirmation");
                    }
                case Test.TestMode.Poll:
                    {
                        return NavigationResourceString("TasWebPlayer.EndPollConfirmation");
                    }
                case Test.TestMode.Feedback:
                    {
                        return NavigationResourceString("TasWebPlayer.EndFeedbackConfirmation");
                    }

            }
        }

        /// <summary>
        /// Same branching as EndTestConfirmationText but with the EndComplete key family, so a new
        /// mode has to be added to both methods in the same way.
        /// </summary>
        public string EndCompleteTestConfirmationText(Test.TestMode mode, bool isLastPart)
        {
            switch (mode)
            {
                default:
                    {
                        throw new Exception("Wrong test mode.");
                    }
                case Test.TestMode.Exam:
                    {
                        if (!isLastPart)
                        {
                            return NavigationResourceString("TasWebPlayer.EndCompleteTestPartConfirmation");
                        }
                        return NavigationResourceString("TasWebPlayer.EndCompleteTestConfirmation"); ;
                    }
                case Test.TestMode.Exercise:
                    {
                        if (!isLastPart)
                        {
                            return NavigationResourceString("TasWebPlayer.EndCompleteExercisePartConfirmation");
                        }
                        return NavigationResourceString("TasWebPlayer.EndCompleteExerciseConfirmation");
                    }
                case Test.TestMode.Poll:
                    {
                        return NavigationResourceString("TasWebPlayer.EndCompletePollConfirmation");
                    }
                case Test.TestMode.Feedback:
                    {
                        return NavigationResourceString("TasWebPlayer.EndCompleteFeedbackConfirmation");
                    }

            }
        }
        
    }
}
