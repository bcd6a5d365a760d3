/*
 * Provides a value-based equality comparer for Test objects, shared as one instance through
 * ViewComparer. Equals settles the reference and null cases first and requires the same runtime
 * type. It then hands the item-level fields to ItemComparer.ViewComparer and compares each test
 * setting in turn, returning false at the first difference. GetHashCode feeds the item-level hash
 * and the same settings into HashUtilities.CombineHashCodes, mapping nullable numbers and null
 * references to plain values first.
 */
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Tas.Tests;
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Tas;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Comparers
{
    public static class TestComparer
    {
        /// <summary>
        /// Returns the single comparer built by the static initializer below; the comparer class
        /// has no fields, so one instance serves every caller.
        /// </summary>
        public static IEqualityComparer<Test> ViewComparer => ViewModelComparerInstance;
        private static readonly IEqualityComparer<Test> ViewModelComparerInstance = new TestModelViewComparer();
        
        private sealed class TestModelViewComparer : IEqualityComparer<Test>
        {
            public bool Equals(Test x, Test y)
            {
                // This check covers the case where both arguments are null as well as the same
                // instance, so the two null checks below only see the case where exactly one
                // argument is null.
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                // Exact runtime types must match, so a Test and an instance of a subclass of Test
                // are unequal even when every compared property agrees.
                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                // The inherited item fields are judged by ItemComparer's view comparer, and a
                // mismatch there ends the comparison before any test setting is read.
                if (!ItemComparer.ViewComparer.Equals(x, y))
                {
                    return false;
                }

                if (x.Mode != y.Mode)
                {
                    return false;
                }

                if (x.ResultCalculationMode != y.ResultCalculationMode)
                {
                    return false;
                }

                if (x.UseGrading != y.UseGrading)
                {
                    return false;
                }

                // Grades go through ValueEquality.AreListsEqual with a new TestGradeComparer for
                // the elements, and the final false is passed to the helper unchanged.
                if (!WELRODOR.Utils.ValueEquality.AreListsEqual(x.Grades, y.Grades, new TestGradeComparer(), false))
                {
                    return false;
                }

                // The three thresholds are nullable and each one is checked on its own with the
                // AreNullableIntsEqual helper.
                if (!WELRODOR.Utils.ValueEquality.AreNullableIntsEqual(x.SummaryPassingThreshold, y.SummaryPassingThreshold))
                {
                    return false;
                }

                if (!WELRODOR.Utils.ValueEquality.AreNullableIntsEqual(x.MainSubjectGroupThreshold, y.MainSubjectGroupThreshold))
                {
                    return false;
                }

                if (!WELRODOR.Utils.ValueEquality.AreNullableIntsEqual(x.OtherSubjectGroupsThreshold, y.OtherSubjectGroupsThreshold))
                {
                    return false;
                }

                if (x.NavigationLanguageId != y.NavigationLanguageId)
                {
                    return false;
                }

                if (x.PlayerId != y.PlayerId)
                {
                    return false;
                }

                if (!WELRODOR.Utils.ValueEquality.AreNullableIntsEqual(x.TimeLimit, y.TimeLimit))
                {
                    return false;
                }

                if (!WELRODOR.Utils.ValueEquality.AreNullableIntsEqual(x.MaximumExecutions, y.MaximumExecutions))
                {
                    return false;
                }

                if (x.CheckLRbeforeExecution != y.CheckLRbeforeExecution)
                {
                    return false;
                }

                if (x.ResetScormData != y.ResetScormData)
                {
                    return false;
                }

                if (x.ConsiderLearningTargets != y.ConsiderLearningTargets)
                {
                    return false;
                }

                if (x.ConsiderExcludingQuestions != y.ConsiderExcludingQuestions)
                {
                    return false;
                }

                if (x.Frozen != y.Frozen)
                {
                    return false;
                }

                if (x.GenerateLearnwayRecommendations != y.GenerateLearnwayRecommendations)
                {
                    return false;
                }

                if (x.SaveStatisticalInformations != y.SaveStatisticalInformations)
                {
                    return false;
                }

                if (x.PrinterOnly != y.PrinterOnly)
                {
                    return false;
                }

                if (x.IsTemplate != y.IsTemplate)
                {
                    return false;
                }

                if (x.MixAnswerPartOrder != y.MixAnswerPartOrder)
                {
                    return false;
                }

                if (x.ManualOrdering != y.ManualOrdering)
                {
                    return false;
                }
                
                if (!WELRODOR.Utils.ValueEquality.AreNullableIntsEqual(x.MaximumAnswerAttempts, y.MaximumAnswerAttempts))
                {
                    return false;
                }

                if (x.ShowSolution != y.ShowSolution)
                {
                    return false;
                }

                if (x.ShowProgressBar != y.ShowProgressBar)
                {
                    return false;
                }

                if (x.ShowResultBulb != y.ShowResultBulb)
                {
                    return false;
                }

                if (x.EnableTestPartSelection != y.EnableTestPartSelection)
                {
                    return false;
                }

                if (x.ShowResults != y.ShowResults)
                {
                    return false;
                }

                if (x.ShowRevision != y.ShowRevision)
                {
                    return false;
                }

                if (x.EnableResultPrinting != y.EnableResultPrinting)
                {
                    return false;
                }

                if (x.PrintResultDetails != y.PrintResultDetails)
                {
                    return false;
                }

                if (x.ShowWrongQuestions != y.ShowWrongQuestions)
                {
                    return false;
                }

                if (x.ColumnsPerPrintPage != y.ColumnsPerPrintPage)
                {
                    return false;
                }

                // Footers are compared with AreObjectsEqual, while GetHashCode hashes them with
                // their own GetHashCode and maps null to 0.
                if (!WELRODOR.Utils.ValueEquality.AreObjectsEqual(x.PrintFooterLeft, y.PrintFooterLeft))
                {
                    return false;
                }

                if (!WELRODOR.Utils.ValueEquality.AreObjectsEqual(x.PrintFooterRight, y.PrintFooterRight))
                {
                    return false;
                }

                if (x.PrintPageNumbers != y.PrintPageNumbers)
                {
                    return false;
                }

                // The start and result page texts are compared even when the matching UseStandard
                // flag further down is set.
                if (!WELRODOR.Utils.ValueEquality.AreStringsEqual(x.StartPageText, y.StartPageText))
                {
                    return false;
                }

                if (!WELRODOR.Utils.ValueEquality.AreStringsEqual(x.ResultPageText, y.ResultPageText))
                {
                    return false;
                }

                if (x.UseStandardStartPageText != y.UseStandardStartPageText)
                {
                    return false;
                }

                if (x.UseStandardResultPageText != y.UseStandardResultPageText)
                {
                    return false;
                }

                // TestParts use the AreListsEqual overload that takes no element comparer, unlike
                // Grades above.
                if (!WELRODOR.Utils.ValueEquality.AreListsEqual(x.TestParts, y.TestParts, false))
                {
                    return false;
                }

                if (x.PrintCertificate != y.PrintCertificate)
                {
                    return false;
                }

                // This line is reached only when every check above has passed.
                return true;
            }

            /// <summary>
            /// Hashes the properties that Equals compares, in the same order. A property added to
            /// Equals also belongs here, because tests that are equal must produce equal hash
            /// codes.
            /// </summary>
            public int GetHashCode(Test obj)
            {
                // unchecked lets any integer overflow while the values are combined wrap around
                // instead of throwing when the build checks arithmetic.
                unchecked
                {
                    var itemHash = ItemComparer.ViewComparer.GetHashCode(obj);
                    // Nullable ints are hashed through GetValueOrDefault, so a TimeLimit of null
                    // and a TimeLimit of 0 contribute the same value. This can only make distinct
                    // tests collide; it cannot give equal tests different hashes.
                    return HashUtilities.CombineHashCodes(itemHash,obj.Mode,obj.ResultCalculationMode, obj.UseGrading, 
                                                                HashUtilities.HashEnumerableValues(obj.Grades), obj.SummaryPassingThreshold.GetValueOrDefault(),
                                                                obj.MainSubjectGroupThreshold.GetValueOrDefault(), obj.OtherSubjectGroupsThreshold.GetValueOrDefault(), 
                                                                obj.NavigationLanguageId, obj.PlayerId, obj.TimeLimit.GetValueOrDefault(), 
                                                                obj.MaximumExecutions.GetValueOrDefault(), obj.CheckLRbeforeExecution, obj.ResetScormData,
                                                                obj.ConsiderLearningTargets, obj.ConsiderExcludingQuestions, obj.Frozen, 
                                                                obj.GenerateLearnwayRecommendations, obj.SaveStatisticalInformations, obj.PrinterOnly, 
                                                                obj.IsTemplate, obj.MixAnswerPartOrder, obj.ManualOrdering, obj.MaximumAnswerAttempts.GetValueOrDefault(),
                                                                obj.ShowSolution, obj.ShowProgressBar, obj.ShowResultBulb, obj.EnableTestPartSelection,
                                                                obj.ShowResults, obj.ShowRevision, obj.EnableResultPrinting, obj.PrintResultDetails,
                                                                obj.ShowWrongQuestions, obj.ColumnsPerPrintPage, obj.PrintFooterLeft != null ? obj.PrintFooterLeft.GetHashCode() : 0,
                                                                obj.PrintFooterRight != null ? obj.PrintFooterRight.GetHashCode() : 0, 
                                                                obj.PrintPageNumbers, obj.StartPageText != null ? obj.StartPageText.GetHashCode() : 0,
                                                                obj.ResultPageText != null ? obj.ResultPageText.GetHashCode() : 0, obj.UseStandardStartPageText,
                                                                obj.UseStandardResultPageText, HashUtilities.HashEnumerableValues(obj.TestParts), obj.PrintCertificate);
                }
            }
        }
    }
}
