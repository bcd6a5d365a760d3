/*
 * Picks the question ids for a test session from a tree of question pools. A caller gets a
 * selector through New, which picks the subclass from the session mode and the mix setting, and
 * then calls SelectQuestions. That walks the root pool's local questions and then each subpool
 * recursively, building one child selector per pool that appends into the same result list and the
 * same excluded-id list. Locked pools with their whole subtree, questions whose assignment mode is
 * Locked or Deleted, questions the data layer cannot find, and locked questions are all skipped.
 * The base class also offers an in-place swap shuffle and a weighted random pick over a list.
 */
namespace Veldabex.BizObjects.Tas
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using WELRODOR.Utils;
    using Veldabex.BizObjects.Tas.DataLayers;
    using Veldabex.BizObjects.Tas.Questions;
    using static Veldabex.BizObjects.Tas.Tests.Test;

    #endregion

    namespace Tests
    {
        /// <summary>
        /// Holds the pool, data layer, mandator id and mix mode for subclasses. In the selectors
        /// here, the mandator id and mix mode are only handed on to the child selectors created for
        /// each subpool.
        /// </summary>
        public abstract class QuestionSelector
        {
            private QuestionPool _rootPool;
            private DataLayer _dataLayer;
            private System.Guid _mandatorId = System.Guid.Empty;
            private Test.MixQuestionsMode _mixQuestionOrder;

            public QuestionSelector(QuestionPool rootPool, DataLayer dataLayer, System.Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
            {
                _rootPool = rootPool;
                _dataLayer = dataLayer;
                _mandatorId = mandatorId;
                _mixQuestionOrder = mixQuestionOrder;
            }

            /// <summary>
            /// Read-only access for subclasses; the values are fixed by the constructor.
            /// </summary>
            protected QuestionPool Pool { get => _rootPool; }
            protected DataLayer DataLayer { get => _dataLayer; }
            protected System.Guid MandatorId { get => _mandatorId; }
            protected Test.MixQuestionsMode MixQuestionOrder { get => _mixQuestionOrder; }

            /// <summary>
            /// Seeded with only the millisecond part of the current time, a value from 0 to 999.
            /// Every selector, including each child selector made during recursion, gets its own
            /// generator.
            /// </summary>
            protected System.Random _random = new System.Random(System.DateTime.Now.Millisecond);

            /// <summary>
            /// Test and Training use the ordered selector only for OrderQuestions and
            /// QuestionSelectorTest otherwise. Poll and Exam both get the poll selector, which
            /// applies no difficulty distribution. Any other mode returns null.
            /// </summary>
            public static QuestionSelector New(TestSession.TestSessionMode mode, QuestionPool rootPool, DataLayer dataLayer, System.Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
            {
                switch (mode)
                {
                    case TestSession.TestSessionMode.Test:
                    case TestSession.TestSessionMode.Training:
                        if (mixQuestionOrder == Test.MixQuestionsMode.OrderQuestions)
                            return new QuestionSelectorOrderedTest(rootPool, dataLayer, mandatorId, mixQuestionOrder);
                        else
                            return new QuestionSelectorTest(rootPool, dataLayer, mandatorId, mixQuestionOrder);
                    case TestSession.TestSessionMode.Poll:
                        return new QuestionSelectorPoll(rootPool, dataLayer, mandatorId, mixQuestionOrder);
                    case TestSession.TestSessionMode.Exam:
                        return new QuestionSelectorPoll(rootPool, dataLayer, mandatorId, mixQuestionOrder);
                    default:
                        return null;
                }
            }
            /// <summary>
            /// Select a certain number of questions from the questions pools.
            /// </summary>
            /// <param name="number"></param>
            /// <param name="excludedQuestions"></param>
            /// <returns>A list with the ids of the selected questions</returns>
            public abstract List<System.Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<System.Guid> excludedQuestions);

            /// <summary>
            /// Shuffles in place by doing Count random swaps of two positions, which may coincide;
            /// lists with zero or one element come out unchanged.
            /// </summary>
            protected void ShuffleQuestions(List<System.Guid> selectedQuestions)
            {
                for (int i = 0; i < selectedQuestions.Count; ++i)
                {
                    // Randomly generated an the index to swap the questions.
                    int index1 = _random.Next(0, selectedQuestions.Count);
                    int index2 = _random.Next(0, selectedQuestions.Count);

                    System.Guid tempGuid = selectedQuestions[index1];
                    selectedQuestions[index1] = selectedQuestions[index2];
                    selectedQuestions[index2] = tempGuid;
                }
            }

            /// <summary>
            /// Chooses an element from an IList based on the given probability table. The probability table (probabilities) is a dictionary indexed by the object's index in the list. The value is the probability percentage that the object should be selected.
            /// </summary>
            /// <param name="objects"></param>
            /// <param name="probabilities"></param>
            /// <param name="skippedObjects"></param>
            /// <returns></returns>
            protected object choose(System.Collections.IList objects, Dictionary<int, int> probabilities, System.Collections.IList skippedObjects)
            {
                // Removes each skipped object from objects, matched by reference. For a removal at
                // position i it also drops the i-th smallest key from probabilities, so the
                // remaining weights keep pairing with the remaining objects by rank. Both
                // collections belong to the caller and are changed. With nothing skipped it goes
                // straight to the plain pick; when at least as many objects are skipped as there
                // are objects, it returns null.
                if (skippedObjects.Count == 0)
                {
                    return choose(objects, probabilities);
                }
                else if (skippedObjects.Count >= objects.Count)
                {
                    return null;
                }

                foreach (object skippedObject in skippedObjects)
                {
                    for (int i = 0; i < objects.Count; i++)
                    {
                        if (objects[i] == skippedObject)
                        {
                            objects.RemoveAt(i);
                            if (i < probabilities.Count)
                                probabilities.Remove(probabilities.Keys.OrderBy(k => k).ElementAt(i));
                            break;
                        }
                    }
                }

                return choose(objects, probabilities);
            }

            /// <summary>
            /// Weighted pick in which the object at position n gets the weight of the n-th smallest
            /// key. Weights totalling under 100 are first topped up to 100 by adding 1 to each key
            /// in turn from 0 upward, wrapping after the largest key. For {0:30, 1:50}, the total
            /// is 80 and the 20 missing points alternate, giving {0:40, 1:60}. A roll up to 40 then
            /// picks object 0, and 41 or more picks object 1. The caller's dictionary keeps this
            /// top-up.
            /// </summary>
            protected object choose(System.Collections.IList objects, Dictionary<int, int> probabilities)
            {
                if (objects.Count == 0)
                {
                    return null;
                }
                else if (objects.Count == 1)
                {
                    return objects[0];
                }

                int totalPercentage = 0;
                foreach (int v in probabilities.Values)
                {
                    totalPercentage += v;
                }

                // The largest key bounds the wrap-around in both loops below; maxIndex starts at
                // 0, so negative keys never become that bound.
                int maxIndex = 0;
                foreach (int i in probabilities.Keys)
                {
                    if (i > maxIndex)
                    {
                        maxIndex = i;
                    }
                }

                int unspecifiedCount = 0;

                for (int i = 0; unspecifiedCount < (100 - totalPercentage); i++)
                {
                    if (i > maxIndex)
                    {
                        i = 0;
                    }

                    if (probabilities.ContainsKey(i))
                    {
                        probabilities[i]++;
                        unspecifiedCount++;
                    }
                }

                // The upper bound of Next is exclusive, so the roll lies between 1 and 99.
                int choice = _random.Next(1, 100);

                object chosenObject = null;
                int sum = 0;
                int probabilityIndex = 0;
                // Walks the objects and the keys side by side, stepping over gaps in the key
                // range. If the roll exceeds the summed weights of all objects, null is returned.
                for (int idx = 0; idx < objects.Count; idx++)
                {
                    while (!probabilities.ContainsKey(probabilityIndex))
                    {
                        probabilityIndex++;
                        if (probabilityIndex > maxIndex)
                        {
                            probabilityIndex = 0;
                        }
                    }

                    sum += probabilities[probabilityIndex];
                    if (choice <= sum)
                    {
                        chosenObject = objects[idx];
                        break;
                    }
                    probabilityIndex++;
                }

                return chosenObject;
            }

        }

        /// <summary>
        /// This class handles the question selection for tests.
        /// The questions are selected depending on the number of questions per question pool and the
        /// percentage distribution as well as the question lock attribute.
        /// </summary>
        public class QuestionSelectorOrderedTest : QuestionSelector
        {
            private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QuestionSelectorOrderedTest));

            public QuestionSelectorOrderedTest(QuestionPool rootPool, DataLayer dataLayer, System.Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder) : base(rootPool, dataLayer, mandatorId,mixQuestionOrder)
            {
            }

            /// <summary>
            /// Turns the percentage goals into per-difficulty counts, runs one pass that honours
            /// them, and fills any shortfall with a second pass that ignores difficulty.
            /// </summary>
            public override List<System.Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<System.Guid> excludedQuestions)
            {
                List<System.Guid> selectedQuestions = new List<System.Guid>();
                // A zero goal total or a non-positive number skips the quota pass and leaves only
                // the unweighted pass below.
                int totalDifficultyGoal = difficultyDistributionGoal.Sum(x => x.Value);
                if (totalDifficultyGoal > 0 && number>0)
                {
                    Dictionary<Question.QuestionDifficulty, int> difficultyGoalCounts = new Dictionary<Question.QuestionDifficulty, int>();
                    // Reads Easy, Middle and Hard by indexer, so all three keys must be present.
                    // Counts are rounded down and the remainder is handed out round robin from
                    // Easy: 10 questions at 33/33/34 give 3/3/3 with one left over, so Easy ends
                    // at 4.
                    difficultyGoalCounts[Question.QuestionDifficulty.Easy] = number * difficultyDistributionGoal[Question.QuestionDifficulty.Easy] / 100;
                    difficultyGoalCounts[Question.QuestionDifficulty.Middle] = number * difficultyDistributionGoal[Question.QuestionDifficulty.Middle] / 100;
                    difficultyGoalCounts[Question.QuestionDifficulty.Hard] = number * difficultyDistributionGoal[Question.QuestionDifficulty.Hard] / 100;
                    // If there is a remaining number the we distrbute it equally
                    List<Question.QuestionDifficulty> possibleDifficulties = new List<Question.QuestionDifficulty>() { Question.QuestionDifficulty.Easy, Question.QuestionDifficulty.Middle, Question.QuestionDifficulty.Hard };
                    int remainingCount = number - difficultyGoalCounts.Sum(x => x.Value);
                    for (int i = 0; i < remainingCount; i++)
                    {
                        difficultyGoalCounts[possibleDifficulties[i % possibleDifficulties.Count]]++;
                    }

                    // The counts dictionary is local to this call and is decremented as questions
                    // are picked.
                    SelectLocalQuestions(number, selectedQuestions, difficultyGoalCounts, excludedQuestions);
                   
                }
                // A short list gets a second pass without quotas, in which ids already picked are
                // skipped. Each pool's Max counter starts at zero again, so in this pass Max caps
                // only the newly added questions. Only on this path is the list then rebuilt in
                // pool-tree order.
                if(selectedQuestions.Count<number)
                {
                    
                    // Selecting questions based on the unweighted difficulty goal
                    SelectLocalQuestions(number, selectedQuestions,null, excludedQuestions);
                    // Order the questions
                    selectedQuestions = OrderQuestions(Pool, selectedQuestions);
                }
                return selectedQuestions;
            }

            /// <summary>
            /// The selected questions are added to the selectedQuestions list.
            /// </summary>
            /// <param name="number"></param>
            /// <param name="selectedQuestionsIds"></param>
            /// <param name="difficultyDistributionCounts">Number of the expected questions per difficulty or null if distribution should not be used.</param>
            private void SelectLocalQuestions(int number, List<System.Guid> selectedQuestionsIds, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionCounts, List<System.Guid> excludedQuestions)
            {
                // Returning before the subpool loop means a locked pool's whole subtree
                // contributes nothing.
                if (Pool.Locked)
                    return;

                // Counts only this pool's own additions and caps them at Pool.Max; the overall cap
                // compares the shared list's size with number.
                int selectedLocalCount = 0;
                foreach (System.Guid questionId in Pool.LocalQuestionIds)
                {
                    if (selectedQuestionsIds.Count >= number)
                        break;

                    if (selectedLocalCount >= Pool.Max)
                        break;

                    // Ids already in the list, whether from an earlier pool or an earlier pass,
                    // are not picked again.
                    if (!selectedQuestionsIds.Contains(questionId))
                    {
                        QuestionPool.AssignmentMode assignmentMode = Pool.QuestionAssigmentModes[questionId];
                        // Only selected questions that don't don't have the assignment mode Locked or Deleted.
                        if (assignmentMode == QuestionPool.AssignmentMode.Locked || assignmentMode == QuestionPool.AssignmentMode.Deleted)
                            continue;

                        Question question = DataLayer.GetQuestion(questionId, new SerializeOptions(true));
                        if (question == null)
                        {
                            log.WarnFormat("Test question id='{0}' not found.", questionId);
                            continue;
                        }

                        // Only selected questions that don't don't have the locked attribtue.
                        if (question.Locked)
                            continue;
                        // The counts dictionary is shared by the whole recursion, so each
                        // difficulty quota applies across all pools rather than per pool. Null
                        // switches the quota off.
                        if (difficultyDistributionCounts != null)
                        {
                            // Only selected questions until the ratio of easy/ medium/ hard is fullfilled.
                            if (difficultyDistributionCounts[question.Difficulty] <= 0)
                                continue;

                            difficultyDistributionCounts[question.Difficulty]--;
                        }

                        // Add this question to the list of selected ones. 
                        selectedQuestionsIds.Add(questionId);
                        selectedLocalCount++;

                        // Appends the ids this question excludes to the caller's list without
                        // duplicates, so the caller sees them once selection returns.
                        if (excludedQuestions != null)
                        {
                            // The new question might exclude already selected questions.
                            foreach (System.Guid excludedId in question.ExcludingQuestions)
                            {
                                if (!excludedQuestions.Contains(excludedId))
                                    excludedQuestions.Add(excludedId);
                            }
                        }
                    }
                }

                // Continue with the subpools recrusively.
                foreach (QuestionPool pool in Pool.QuestionPools)
                {
                    // Each child pool gets its own selector that shares the result list, counts
                    // and excluded list. Subpools are therefore visited depth first, after this
                    // pool's local questions.
                    QuestionSelectorOrderedTest selector = new QuestionSelectorOrderedTest(pool, DataLayer, MandatorId, MixQuestionOrder);
                    selector.SelectLocalQuestions(number, selectedQuestionsIds, difficultyDistributionCounts, excludedQuestions);
                }
            }

            /// <summary>
            /// Rebuilds the selection in tree order: this pool's local ids in their stored order,
            /// then each subpool's recursively. Selected ids that do not occur in the tree are
            /// dropped.
            /// </summary>
            private List<System.Guid> OrderQuestions(QuestionPool pool, List<System.Guid> selectedQuestionsIds)
            {
                List<System.Guid> orderedQuestionIds = new List<System.Guid>();
                foreach (System.Guid questionId in pool.LocalQuestionIds)
                {
                    //check if the question has been selected
                    if (selectedQuestionsIds.Contains(questionId))
                    {
                        orderedQuestionIds.Add(questionId);
                    }
                }
                foreach (QuestionPool childPool in pool.QuestionPools)
                {
                    orderedQuestionIds.AddRange(OrderQuestions(childPool, selectedQuestionsIds));
                }
                return orderedQuestionIds;
            }
        }
        /// <summary>
        /// This class handles the question selection for polls.
        /// The questions are selected depending on the question assignment mode
        /// as well as the question lock attribute.
        /// </summary>
        public class QuestionSelectorPoll : QuestionSelector
        {
            private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QuestionSelectorPoll));

            public QuestionSelectorPoll(QuestionPool rootPool, DataLayer dataLayer, System.Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder) : base(rootPool, dataLayer, mandatorId,mixQuestionOrder)
            {
            }
            /// <summary>
            /// Exam sessions are also handled here. The difficulty goal is ignored and every usable
            /// question is taken until number is reached.
            /// </summary>
            public override System.Collections.Generic.List<System.Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<System.Guid> excludedQuestions)
            {
                List<System.Guid> selectedQuestions = new List<System.Guid>();

                SelectLocalQuestions(number, selectedQuestions, excludedQuestions);

                return selectedQuestions;
            }

            /// <summary>
            /// Adds the usable questions of this pool and its subpools to the selected questions.
            /// </summary>
            /// <param name="number"></param>
            /// <param name="selectedQuestionsIds"></param>
            private void SelectLocalQuestions(int number, List<System.Guid> selectedQuestionsIds, List<System.Guid> excludedQuestions)
            {
                // Unlike the ordered selector, this applies no per-pool Max, no difficulty quota
                // and no check against ids already in the list; only number caps the total. A
                // locked pool again hides its whole subtree.
                if (Pool.Locked)
                    return;
                foreach (System.Guid questionId in Pool.LocalQuestionIds)
                {
                    if (selectedQuestionsIds.Count >= number)
                        break;
                    QuestionPool.AssignmentMode assignmentMode = Pool.QuestionAssigmentModes[questionId];
                    // Only selected questions that don't don't have the assignment mode Locked or Deleted.
                    if (assignmentMode == QuestionPool.AssignmentMode.Locked || assignmentMode == QuestionPool.AssignmentMode.Deleted)
                        continue;

                    Question question = this.DataLayer.GetQuestion(questionId, new SerializeOptions(true));
                    if (question == null)
                    {
                        log.WarnFormat("Question id='{0}' not found.", questionId);
                        continue;
                    }

                    // Only selected questions that don't don't have the locked attribtue.
                    if (question.Locked)
                        continue;

                    // Add this question to the list of selected ones. 
                    selectedQuestionsIds.Add(questionId);

                    if (excludedQuestions != null)
                    {
                        foreach (System.Guid excludedId in question.ExcludingQuestions)
                        {
                            if (!excludedQuestions.Contains(excludedId))
                                excludedQuestions.Add(excludedId);
                        }
                    }
                }

                // Continue with the subpools recrusively.
                foreach (QuestionPool pool in Pool.QuestionPools)
                {
                    // Child selectors share the same result and excluded lists, so the number cap
                    // holds across the whole pool tree.
                    QuestionSelectorPoll selector = new QuestionSelectorPoll(pool, DataLayer, MandatorId, MixQuestionOrder);
                    selector.SelectLocalQuestions(number, selectedQuestionsIds, excludedQuestions);
                }
            }
        }

    }
}
