/*
 * Picks a list of question ids from a tree of question pools, aiming at a requested count and a
 * percentage mix of easy, middle and hard questions. SelectQuestions calls SubSelectQuestions,
 * which first gathers mandatory questions from the pool and its descendants through
 * SelectMandatoryQuestions. It then fills the remaining slots with SelectOptionalQuestions, which
 * weighs the local pool against its child pools and recurses into a new selector for each child it
 * draws from. The selected list, the difficulty counters and the excluded list are passed by
 * reference through every recursive call, so each level adds to the same collections. If the count
 * still falls short, SelectQuestions retries and then tops up from the pool's directly and
 * randomly assigned ids that GetLockedQuestionIds does not return, before an optional shuffle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// Selector over one pool of the tree. Pool, DataLayer, MandatorId, MixQuestionOrder, _random,
    /// choose and ShuffleQuestions come from the QuestionSelector base. Child pools are handled by
    /// fresh instances of this class, so the recursive helpers below run with Pool set to the
    /// child.
    /// </summary>
    public class QuestionSelectorTest : QuestionSelector
    {
        /// <summary>
        /// Shared by all instances; receives warnings for ids the data layer cannot find and for
        /// directly assigned questions added in the top-up step.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QuestionSelectorTest));

        /// <summary>
        /// Only forwards to the base constructor. The recursive steps create one instance per child
        /// pool with the same data layer, mandator id and mix mode.
        /// </summary>
        public QuestionSelectorTest(QuestionPool rootPool, DataLayer dataLayer, Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder):base(rootPool, dataLayer, mandatorId, mixQuestionOrder)
        {            
        }

        /// <summary>
        /// Result may hold fewer than number ids when the pools cannot supply enough; it is never
        /// padded with empty ids. When excludedQuestions is not null it is extended with the
        /// exclusions of mandatory questions and of questions added in the top-up step, so the
        /// caller sees those additions. When it is null, no exclusion check is made anywhere.
        /// </summary>
        public override List<Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<Guid> excludedQuestions)
        {
            // first try with normal algorithm
            List<Guid> result = SubSelectQuestions(number, difficultyDistributionGoal, excludedQuestions);

            // normal algorithm finished, but did not select the requested number of questions
            // try to draw locked questions
            if (result.Count < number)
            {
                // receive locked questions
                List<Guid> lockedQuestionIds = DataLayer.GetLockedQuestionIds(MandatorId);

                // calculate questions that can be added
                List<Guid> lockedMandatoryQuestionIds = FilterQuestionList(Pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly, true), lockedQuestionIds);
                // FilterQuestionList removes the GetLockedQuestionIds entries in place from the
                // lists the pool returned, so both lists hold only ids outside that set. Their
                // combined size is the ceiling used to decide whether a retry or a top-up can
                // help.
                List<Guid> lockedOptionalQuestionIds = FilterQuestionList(Pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly, true), lockedQuestionIds);

                // check if amp can be selected with locked questions
                // check if normal algorithm was able to select more questions
                if (result.Count < lockedMandatoryQuestionIds.Count + lockedOptionalQuestionIds.Count)
                {
                    // try to get good result with normal algorithm
                    int retryCount = 5;
                    // Starts empty so the loop is entered at least once. Up to five further
                    // SubSelectQuestions calls are made, stopping early as soon as one returns
                    // number ids; only a strictly longer list replaces result. Example: number 10,
                    // first result 7, retries give 8, 6 and 10, so result becomes 8, stays 8, then
                    // becomes 10 and the loop ends after three tries.
                    List<Guid> newResult = new List<Guid>();
                    while (newResult.Count < number && retryCount > 0)
                    {
                        // Each call rebuilds the selection from scratch, so a retry can land on a
                        // different list because its picks go through _random and choose.
                        newResult = SubSelectQuestions(number, difficultyDistributionGoal, excludedQuestions);

                        // if new search finds more, use new result as result
                        if (newResult.Count > result.Count)
                            result = newResult;

                        retryCount--;
                    }
                }

                // check if amp can be selected with locked questions
                // check if more questions are needed
                if (result.Count < number && number <= lockedMandatoryQuestionIds.Count + lockedOptionalQuestionIds.Count)
                {
                    // add all mandatory locked questions
                    foreach (Guid lockedMandatoryId in lockedMandatoryQuestionIds)
                    {
                        // Reached only when result is still short and number does not exceed the
                        // combined size of the two filtered lists. The break keeps the top-up from
                        // going past number.
                        if (result.Count == number)
                            break;

                        // Ids already drawn are skipped, and so is any id now present in
                        // excludedQuestions, including exclusions recorded by earlier top-up
                        // additions in this loop.
                        if (!result.Contains(lockedMandatoryId))
                        {
                            // mandatory question are generally added
                            // if they are not on the excludedQuestion list
                            // this implies that a mandatory questions may be contained
                            // in more added locked mandatory questions, resulting in a bad distribution
                            // and this does not seem to be a problem
                            if (excludedQuestions == null || !excludedQuestions.Contains(lockedMandatoryId))
                            {
                                // no excluded questions entry found, add locked mandatory question 
                                log.WarnFormat("Mandatory question id=({0}) not drawn!", lockedMandatoryId);
                                // Added even though its difficulty is not counted; this step does
                                // not touch any difficulty distribution.
                                result.Add(lockedMandatoryId);
                                // add excluded questions only if not forced by url, we check re-added mandatory questions
                                if (excludedQuestions != null)
                                {
                                    // add excluded questions references for the added locked mandatory question
                                    Question lockedMandatoryQuestion = DataLayer.GetQuestion(lockedMandatoryId, new SerializeOptions(true));
                                    // An id the data layer cannot resolve stays in result, but it
                                    // contributes no exclusions.
                                    if (lockedMandatoryQuestion == null)
                                        log.WarnFormat("Question id='{0}' not found.", lockedMandatoryId);
                                    else
                                    {
                                        // Exclusions recorded here are read by the checks on every
                                        // later candidate in both top-up loops.
                                        foreach (Guid excludingQuestion in lockedMandatoryQuestion.ExcludingQuestions)
                                        {
                                            if (!excludedQuestions.Contains(excludingQuestion))
                                                excludedQuestions.Add(excludingQuestion);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // add optional questions
                    foreach (Guid lockedOptionalId in lockedOptionalQuestionIds)
                    {
                        // Runs after the directly assigned ids, so those get first claim on the
                        // remaining slots; the same break, duplicate and exclusion rules apply.
                        if (result.Count == number)
                            break;

                        if (!result.Contains(lockedOptionalId))
                        {
                            // A null excludedQuestions lets every unselected id through.
                            if (excludedQuestions == null || !excludedQuestions.Contains(lockedOptionalId))
                            {
                                result.Add(lockedOptionalId);
                                // add excluded questions only if not forced by url
                                if (excludedQuestions != null)
                                {
                                    // add excluded questions references for the added locked optional question
                                    Question lockedMandatoryQuestion = DataLayer.GetQuestion(lockedOptionalId, new SerializeOptions(true));
                                    // Same rule as the first loop: a missing question stays
                                    // selected and simply adds no exclusions.
                                    if (lockedMandatoryQuestion == null)
                                        log.WarnFormat("Question id='{0}' not found.", lockedOptionalId);
                                    else
                                    {
                                        foreach (Guid excludingQuestion in lockedMandatoryQuestion.ExcludingQuestions)
                                        {
                                            if (!excludedQuestions.Contains(excludingQuestion))
                                                excludedQuestions.Add(excludingQuestion);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // shuffle questions
            if (MixQuestionOrder == Test.MixQuestionsMode.MixQuestions)
                ShuffleQuestions(result);

            // Before returning, result is handed to ShuffleQuestions only when MixQuestionOrder is
            // MixQuestions; otherwise mandatory ids come first in the order the pools yielded
            // them.
            return result;
        }

        /// <summary>
        /// Builds one candidate selection: mandatory questions first, then optional ones up to
        /// number, and returns it. Mandatory exclusions are written into the caller's
        /// excludedQuestions, while the optional stage works on copies, so exclusions coming from
        /// optional picks stay inside this call.
        /// </summary>
        private List<Guid> SubSelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<Guid> excludedQuestions)
        {
            List<Guid> selectedQuestionsIds = new List<Guid>();
            // All three difficulty keys must exist at zero, because the helpers increment and read
            // them through the indexer without checking for the key.
            Dictionary<Question.QuestionDifficulty, int> difficultyDistribution = new Dictionary<Question.QuestionDifficulty, int>();
            difficultyDistribution.Add(Question.QuestionDifficulty.Easy, 0);
            difficultyDistribution.Add(Question.QuestionDifficulty.Middle, 0);
            difficultyDistribution.Add(Question.QuestionDifficulty.Hard, 0);

            // select mandatory questions
            SelectMandatoryQuestions(selectedQuestionsIds, difficultyDistribution, excludedQuestions);

            // Candidate counter for the scoring loop below.
            int i = 0;
            // Dummy values, will be set first time in loop
            int bestAbsDifferenceFromGoal = 10000;
            // Defaults hold the mandatory-only state, so that is what comes back if no candidate
            // scores below the starting best of 10000.
            List<Guid> bestSelectedQuestionsIds = new List<Guid>(selectedQuestionsIds);
            Dictionary<Question.QuestionDifficulty, int> bestDifficultyDistribution = new Dictionary<Question.QuestionDifficulty, int>(difficultyDistribution);
            List<Guid> bestExcludedQuestions = null;
            if (excludedQuestions != null)
                bestExcludedQuestions = new List<Guid>(excludedQuestions);

            // get locked question ids (should be cached)
            var lockedQuestions = DataLayer.GetLockedQuestionIds(MandatorId);

            // With a bound of 1 the body runs a single time; the best-candidate bookkeeping still
            // decides what is returned.
            for (i = 0; i < 1; i++)
            {
                // Fresh copies per candidate, so optional picks of a candidate that is not kept
                // never reach the mandatory-stage lists.
                List<Guid> nSelectedQuestionsIds = new List<Guid>(selectedQuestionsIds);
                Dictionary<Question.QuestionDifficulty, int> nDifficultyDistribution = new Dictionary<Question.QuestionDifficulty, int>(difficultyDistribution);
                List<Guid> nExcludedQuestions = null;
                if (excludedQuestions != null)
                    nExcludedQuestions = new List<Guid>(excludedQuestions);

                // select optional questions
                SelectOptionalQuestions(nSelectedQuestionsIds, number - nSelectedQuestionsIds.Count,
                    difficultyDistributionGoal, nDifficultyDistribution, nExcludedQuestions, lockedQuestions);

                // are there enough questions?
                int newAbsDifferenceFromGoal = 0;
                // Score is the sum of per-difficulty gaps plus a penalty; a lower score is better
                // and 0 means an exact match, which ends the loop.
                int absDiffEasy = 0;
                int absDiffNormal = 0;
                int absDiffHard = 0;
                // Each excluded id that still ended up in the selection adds 5 to the score.
                if (excludedQuestions != null)
                {
                    foreach (Guid nExcludedQuestion in nExcludedQuestions)
                    {
                        if (nSelectedQuestionsIds.Contains(nExcludedQuestion))
                            newAbsDifferenceFromGoal += 5;
                    }
                }
                // An empty selection leaves the difficulty part of the score at zero.
                if (nSelectedQuestionsIds.Count > 0)
                {
                    // Gap is goal percent times selected count minus actual count, truncated to
                    // int. Example: Easy goal 50, 10 selected, 3 easy gives 5 - 3 = 2; Easy goal
                    // 30, 7 selected, 1 easy gives 2.1 - 1 = 1.1, stored as 1.
                    absDiffEasy = (int)Math.Abs(((double)difficultyDistributionGoal[Question.QuestionDifficulty.Easy]) / 100 * nSelectedQuestionsIds.Count - nDifficultyDistribution[Question.QuestionDifficulty.Easy]);
                    absDiffNormal = (int)Math.Abs(((double)difficultyDistributionGoal[Question.QuestionDifficulty.Middle]) / 100 * nSelectedQuestionsIds.Count - nDifficultyDistribution[Question.QuestionDifficulty.Middle]);
                    absDiffHard = (int)Math.Abs(((double)difficultyDistributionGoal[Question.QuestionDifficulty.Hard]) / 100 * nSelectedQuestionsIds.Count - nDifficultyDistribution[Question.QuestionDifficulty.Hard]);
                    newAbsDifferenceFromGoal += absDiffEasy;
                    newAbsDifferenceFromGoal += absDiffNormal;
                    newAbsDifferenceFromGoal += absDiffHard;
                }

                // check if new difference is lower then best difference
                if (newAbsDifferenceFromGoal < bestAbsDifferenceFromGoal)
                {
                    // Only a strictly lower score replaces the stored best, so on a tie the
                    // earlier candidate is kept.
                    bestSelectedQuestionsIds = nSelectedQuestionsIds;
                    bestDifficultyDistribution = nDifficultyDistribution;
                    bestExcludedQuestions = nExcludedQuestions;

                    bestAbsDifferenceFromGoal = newAbsDifferenceFromGoal;
                }

                // found exact match, may break loop
                if (newAbsDifferenceFromGoal == 0)
                    break;
            }

            // Only the selected ids are returned; the reassigned counters and excluded list are
            // local to this method.
            selectedQuestionsIds = bestSelectedQuestionsIds;
            difficultyDistribution = bestDifficultyDistribution;
            excludedQuestions = bestExcludedQuestions;

            return selectedQuestionsIds;
        }

        /// <summary>
        /// Adds the pool's mandatory ids to the shared lists, then does the same for each child
        /// pool through a new selector. A locked pool returns before doing anything, so a locked
        /// child contributes nothing, nor do its descendants.
        /// </summary>
        private void SelectMandatoryQuestions(List<Guid> selectedQuestionsIds, Dictionary<Question.QuestionDifficulty, int> difficultyDistribution, List<Guid> excludedQuestions)
        {
            // no mandatory questions in locked pool
            if (Pool.Locked)
                return;

            // get mandatory questions of this pool
            foreach (Guid qId in Pool.MandatoryQuestionIds)
            {
                // An id the data layer cannot resolve is logged and skipped, so it is neither
                // selected nor counted.
                Question q = DataLayer.GetQuestion(qId, new SerializeOptions(true));
                if (q == null)
                {
                    log.WarnFormat("Test question id='{0}' not found.", qId);
                    continue;
                }

                // check that question is not locked (no more used)
                if (q.Locked)
                    continue;

                // add to selected questions
                selectedQuestionsIds.Add(qId);

                // update difficulty counter
                if (Pool.Difficulty.ContainsKey(qId))
                    difficultyDistribution[Pool.Difficulty[qId]] += 1;

                // put all excluded questions to list
                if (excludedQuestions != null)
                {
                    // Exclusions of every selected mandatory question are gathered without
                    // duplicates; the optional stage later avoids these ids.
                    foreach (var excludedQuestionId in q.ExcludingQuestions)
                    {
                        if (!excludedQuestions.Contains(excludedQuestionId))
                        {
                            // our version supports paired questions only for question pools
                            excludedQuestions.Add(excludedQuestionId);
                        }
                    }
                }
            }

            // get mandatory question from child question pools
            foreach (QuestionPool childPool in Pool.QuestionPools)
            {
                // The child selector shares the same selected list, counters and excluded list, so
                // its additions land directly in the caller's collections.
                var childSelector = new QuestionSelectorTest(childPool, DataLayer, MandatorId, MixQuestionOrder);
                childSelector.SelectMandatoryQuestions(selectedQuestionsIds, difficultyDistribution, excludedQuestions);
            }
        }

        /// <summary>
        /// Adds up to number optional questions under this pool into the shared lists. Returns true
        /// once number reaches zero or when number starts below 1, and false as soon as no pool can
        /// be chosen for the next question. Callers that recurse with number 1 use that result to
        /// decide whether a child pool succeeded.
        /// </summary>
        private bool SelectOptionalQuestions(List<Guid> selectedQuestionsIds, int number, 
            Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, 
            Dictionary<Question.QuestionDifficulty, int> difficultyDistribution, 
            List<Guid> excludedQuestions, List<Guid> lockedQuestions)
        {
            // Nothing requested, so the call counts as a success and changes nothing.
            if (number < 1)
                return true;

            // number of drawn questions by child pool
            var drawnQuestions = new Dictionary<QuestionPool, int>();
            // Key for this pool, so a successful local pick can be counted in drawnQuestions like
            // a child pick.
            drawnQuestions.Add(Pool, 0);

            // first get child mandatory questions
            var childPoolsWithQuestions = GetChildPoolsWithQuestions(Pool);
            // Each child with questions first gets its minimum filled before any weighted drawing
            // starts.
            foreach (QuestionPool childPool in childPoolsWithQuestions)
            {
                int beforeCount = selectedQuestionsIds.Count;
                // Minimum still owed is the child's Min minus its directly assigned ids, capped by
                // the remaining number. Example: Min 5, 2 direct ids, number 10 gives 3; Min 2
                // with 3 direct ids gives -1, so nothing is drawn.
                int minimumMyPool = childPool.Min - childPool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly, true).Count;
                // number of questions to draw
                minimumMyPool = Math.Min(minimumMyPool, number);

                if (minimumMyPool > 0)
                {
                    var childSelector = new QuestionSelectorTest(childPool, DataLayer, MandatorId, MixQuestionOrder);
                    childSelector.SelectOptionalQuestions(selectedQuestionsIds, minimumMyPool, difficultyDistributionGoal, difficultyDistribution, excludedQuestions, lockedQuestions);
                }

                // Number shrinks by however many ids the child call actually added, which can be
                // fewer than requested.
                number -= selectedQuestionsIds.Count - beforeCount;
                drawnQuestions.Add(childPool, 0);
                // Drawn count for the child covers its randomly assigned ids that are already
                // selected or that appear in lockedQuestions; it is later compared against the
                // child's Max.
                foreach (Guid qId in childPool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly, true))
                {
                    if (selectedQuestionsIds.Contains(qId))
                        drawnQuestions[childPool]++;
                    else if (lockedQuestions.Contains(qId))
                        drawnQuestions[childPool]++;
                }
            }

            // check if optional questions from local query are needed
            List<Guid> tempUsedQuestions = new List<Guid>();
            // Local candidates are the pool's optional ids that are neither selected already nor
            // in lockedQuestions. Excluded ids stay in this list and are filtered at pick time.
            foreach (Guid qId in Pool.OptionalQuestionIds)
            {
                // question id already in selected list, do not select second time, take next question
                if (selectedQuestionsIds.Contains(qId))
                    continue;

                // locked questions are not selected
                if (lockedQuestions.Contains(qId))
                    continue;

                tempUsedQuestions.Add(qId);
            }

            // Each pass either adds a question and lowers number by one, or returns false because
            // choose gave no pool.
            while (number > 0)
            {
                List<QuestionPool> pools = new List<QuestionPool>();
                List<QuestionPool> usedPools = new List<QuestionPool>();
                // Both dictionaries are keyed by position in pools, so index i in weighting refers
                // to pools[i].
                Dictionary<int, int> weighting = new Dictionary<int, int>();
                Dictionary<int, int> weightingPool = new Dictionary<int, int>();
                int totalWeight = 0;
                // Start from the raw goal percentages; these are used as they stand when nothing
                // has been selected yet.
                int balanceGoalEasy = difficultyDistributionGoal[Question.QuestionDifficulty.Easy];
                int balanceGoalMiddle = difficultyDistributionGoal[Question.QuestionDifficulty.Middle];
                int balanceGoalHigh = difficultyDistributionGoal[Question.QuestionDifficulty.Hard];

                // one previous question was selected
                // calculate weightings
                if (selectedQuestionsIds.Count > 0)
                {
                    // Balance is goal percent minus current share percent, floored at zero.
                    // Example: Easy goal 50 with 3 of 4 selected easy gives 50 - 75 = -25, so 0;
                    // Middle goal 30 with 1 of 4 gives 5; Hard goal 20 with 0 gives 20.
                    balanceGoalEasy = difficultyDistributionGoal[Question.QuestionDifficulty.Easy] -
                        ((int)(((double)difficultyDistribution[Question.QuestionDifficulty.Easy] / selectedQuestionsIds.Count) * 100));
                    balanceGoalMiddle = difficultyDistributionGoal[Question.QuestionDifficulty.Middle] -
                        ((int)(((double)difficultyDistribution[Question.QuestionDifficulty.Middle] / selectedQuestionsIds.Count) * 100));
                    balanceGoalHigh = difficultyDistributionGoal[Question.QuestionDifficulty.Hard] -
                        ((int)(((double)difficultyDistribution[Question.QuestionDifficulty.Hard] / selectedQuestionsIds.Count) * 100));

                    // round down zero
                    if (balanceGoalEasy < 0)
                        balanceGoalEasy = 0;
                    if (balanceGoalMiddle < 0)
                        balanceGoalMiddle = 0;
                    if (balanceGoalHigh < 0)
                        balanceGoalHigh = 0;
                }

                // all balances are zero, reset to start balance goal
                if (balanceGoalEasy == 0 && balanceGoalMiddle == 0 && balanceGoalHigh == 0)
                {
                    // When every difficulty is at or above its goal, all balances are zero and
                    // would give every pool zero weight, so the raw goals are used again.
                    balanceGoalEasy = difficultyDistributionGoal[Question.QuestionDifficulty.Easy];
                    balanceGoalMiddle = difficultyDistributionGoal[Question.QuestionDifficulty.Middle];
                    balanceGoalHigh = difficultyDistributionGoal[Question.QuestionDifficulty.Hard];
                }

                // check if non-used questions are left in locel pool
                if (tempUsedQuestions.Count > 0)
                {
                    // The local pool takes part only while it has unused candidates; its weight
                    // sums the balance of each difficulty times its number of local candidates
                    // with that difficulty.
                    pools.Add(Pool);
                    // count questions by difficulty
                    List<Guid> easys = new List<Guid>();
                    List<Guid> middles = new List<Guid>();
                    List<Guid> hards = new List<Guid>();
                    foreach (Guid qId in tempUsedQuestions)
                    {
                        if (Pool.Difficulty.ContainsKey(qId))
                        {
                            if (Pool.Difficulty[qId] == Question.QuestionDifficulty.Easy)
                            {
                                easys.Add(qId);
                            }
                            else if (Pool.Difficulty[qId] == Question.QuestionDifficulty.Middle)
                            {
                                middles.Add(qId);
                            }
                            else if (Pool.Difficulty[qId] == Question.QuestionDifficulty.Hard)
                            {
                                hards.Add(qId);
                            }
                        }
                    }
                    // Example: balances Easy 0, Middle 5, Hard 20 with 4 easy, 2 middle and 1 hard
                    // candidates give 0 + 10 + 20 = 30. Candidates without an entry in
                    // Pool.Difficulty add no weight.
                    weightingPool[pools.Count - 1] =
                        (balanceGoalEasy * easys.Count)
                        + (balanceGoalMiddle * middles.Count)
                        + (balanceGoalHigh * hards.Count);
                    totalWeight += weightingPool[pools.Count - 1];
                }

                // check nested question pool
                foreach (QuestionPool childPool in childPoolsWithQuestions)
                {
                    // A child stays eligible only while its Max is above its drawn count; with Max
                    // 3 and 3 drawn it drops out of this pass.
                    if (childPool.Max - drawnQuestions[childPool] > 0)
                    {
                        pools.Add(childPool);
                        // Child weight uses the same balance formula, applied to the
                        // per-difficulty counts that GetDifficultyDistribution returns for that
                        // child.
                        Dictionary<Question.QuestionDifficulty, int> difficultyDistributionChildPool = childPool.GetDifficultyDistribution(selectedQuestionsIds);
                        weightingPool[pools.Count - 1] =
                            (balanceGoalEasy * difficultyDistributionChildPool[Question.QuestionDifficulty.Easy])
                            + (balanceGoalMiddle * difficultyDistributionChildPool[Question.QuestionDifficulty.Middle])
                            + (balanceGoalHigh * difficultyDistributionChildPool[Question.QuestionDifficulty.Hard]);
                        totalWeight += weightingPool[pools.Count - 1];
                    }
                }

                // Weights become truncated percentages of the total. Example: weights 30 and 10
                // give 75 and 25; if the total is zero every pool gets 0.
                for (int poolIndex = 0; poolIndex < pools.Count; poolIndex++)
                {
                    if (totalWeight == 0)
                        weighting.Add(poolIndex, 0);
                    else
                        weighting.Add(poolIndex, (int)(((double)weightingPool[poolIndex] / totalWeight) * 100));
                }

                // try to select questions as long as unlocked questions are available
                bool successfull = false;
                // Retries the pick inside the same pass; a pool that fails is added to usedPools,
                // which is handed to choose on the next try.
                while (!successfull)
                {
                    QuestionPool pool = null;
                    // choose pool next to best weighting
                    pool = (QuestionPool)choose(pools, weighting, usedPools);
                    // Reference comparison: the local branch runs only when choose returned this
                    // selector's own pool.
                    if (pool == Pool)
                    {
                        // select randomly question from local question pool

                        // get optional question id's that match the appropriate difficulty
                        List<Guid> questionIds = null;
                        // Sorts the local candidates into difficulty lists so the pick can follow
                        // the current balances.
                        if (difficultyDistributionGoal != null)
                        {
                            List<Guid> easys = new List<Guid>();
                            List<Guid> middles = new List<Guid>();
                            List<Guid> hards = new List<Guid>();
                            foreach (Guid qId in tempUsedQuestions)
                            {
                                if (Pool.Difficulty.ContainsKey(qId))
                                {
                                    if (Pool.Difficulty[qId] == Question.QuestionDifficulty.Easy)
                                    {
                                        easys.Add(qId);
                                    }
                                    else if (Pool.Difficulty[qId] == Question.QuestionDifficulty.Middle)
                                    {
                                        middles.Add(qId);
                                    }
                                    else if (Pool.Difficulty[qId] == Question.QuestionDifficulty.Hard)
                                    {
                                        hards.Add(qId);
                                    }
                                }
                            }
                            // disable inactive pool
                            if (easys.Count == 0)
                                balanceGoalEasy = 0;
                            // A difficulty with no local candidates gets no share in the weighting
                            // below.
                            if (middles.Count == 0)
                                balanceGoalMiddle = 0;
                            if (hards.Count == 0)
                                balanceGoalHigh = 0;

                            // Sum of the remaining balances; zero means no difficulty list can be
                            // weighted and the full candidate list is used instead.
                            int activeDifficulties = balanceGoalEasy + balanceGoalMiddle + balanceGoalHigh;
                            if (activeDifficulties > 0)
                            {
                                List<List<Guid>> difficultyQuestionLists = new List<List<Guid>>();
                                Dictionary<int, int> questionWeighting = new Dictionary<int, int>();
                                if (balanceGoalEasy > 0 && easys.Count > 0)
                                {
                                    difficultyQuestionLists.Add(easys);
                                    // Share is the balance over the sum, as a truncated percent.
                                    // Example: Middle 5 and Hard 20 give 20 and 80.
                                    questionWeighting[difficultyQuestionLists.Count - 1] = (int)((double)balanceGoalEasy / activeDifficulties * 100);
                                }

                                if (balanceGoalMiddle > 0 && middles.Count > 0)
                                {
                                    difficultyQuestionLists.Add(middles);
                                    questionWeighting[difficultyQuestionLists.Count - 1] = (int)((double)balanceGoalMiddle / activeDifficulties * 100);
                                }

                                if (balanceGoalHigh > 0 && hards.Count > 0)
                                {
                                    difficultyQuestionLists.Add(hards);
                                    questionWeighting[difficultyQuestionLists.Count - 1] = (int)((double)balanceGoalHigh / activeDifficulties * 100);
                                }

                                // Choose picks one of the difficulty lists using these
                                // percentages; if none is added, questionIds stays null.
                                if (difficultyQuestionLists.Count > 0)
                                    questionIds = (List<Guid>)choose(difficultyQuestionLists, questionWeighting);
                            }
                        }

                        // Fallback to the full candidate list.
                        if (questionIds == null)
                            questionIds = tempUsedQuestions;

                        successfull = false;
                        Guid selectedQuestion = Guid.Empty;
                        // Working copy, so tried ids can be removed without touching questionIds.
                        // The later == tests are reference comparisons that tell whether
                        // questionIds is the full candidate list or a difficulty sublist.
                        List<Guid> usedQuestions = new List<Guid>(questionIds);
                        while (!successfull)
                        {
                            // randomly choose question
                            selectedQuestion = usedQuestions[_random.Next(usedQuestions.Count)];
                            // Removing the tried id means each id is tried at most once per list.
                            usedQuestions.Remove(selectedQuestion);

                            // no excluded questions specified, choose this question
                            if (excludedQuestions == null)
                            {
                                // No exclusions in play, so the first random pick is taken.
                                successfull = true;
                                break;
                            }
                            // choosen question is not excluded, choose this question
                            else if (!excludedQuestions.Contains(selectedQuestion))
                            {
                                successfull = true;
                                break;
                            }
                            // all questions from main list checked (list filtered by difficulties), retry with all questions
                            else if (questionIds == tempUsedQuestions && usedQuestions.Count == 0)
                            {
                                // Every candidate in the full list is excluded: leave with
                                // successfull false so this pool is marked as used for this pass.
                                break;
                            }
                            // all questions from difficulty filter checked, retry with all question
                            else if (questionIds != tempUsedQuestions && usedQuestions.Count == 0)
                            {
                                // Every id in the difficulty sublist is excluded: fall back to
                                // trying the full candidate list before giving up.
                                questionIds = tempUsedQuestions;
                                usedQuestions = new List<Guid>(questionIds);
                            }
                        }

                        // Bookkeeping for the pick: add it, count its difficulty when known, drop
                        // it from the local candidates so it is not drawn again, and record its
                        // exclusions.
                        if (successfull)
                        {
                            // add selected question to list
                            selectedQuestionsIds.Add(selectedQuestion);

                            // update difficulty counter
                            if (Pool.Difficulty.ContainsKey(selectedQuestion))
                                difficultyDistribution[Pool.Difficulty[selectedQuestion]] += 1;

                            // remove question we used this question from pool's optional questions
                            tempUsedQuestions.Remove(selectedQuestion);

                            // put all excluded questions to list
                            if (excludedQuestions != null)
                            {
                                // A question the data layer cannot resolve stays selected but adds
                                // no exclusions.
                                Question excludedQuestionInstance = DataLayer.GetQuestion(selectedQuestion, new SerializeOptions(true));
                                if (excludedQuestionInstance == null)
                                {
                                    log.WarnFormat("Question id='{0}' not found.", selectedQuestion);
                                }
                                else
                                {
                                    foreach (var excludedQuestionId in excludedQuestionInstance.ExcludingQuestions)
                                    {
                                        if (!excludedQuestions.Contains(excludedQuestionId))
                                        {
                                            // our version supports paired questions only for question pools
                                            excludedQuestions.Add(excludedQuestionId);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // only proceed if someone else than this pool was chosen
                    else if (pool != null)
                    {
                        // recursively select question in child pool
                        QuestionSelectorTest childSelector = new QuestionSelectorTest(pool, DataLayer, MandatorId, MixQuestionOrder);
                        // Child is asked for a single question with the shared lists. On success
                        // the chosen pool's drawn count goes up, which counts against its Max; on
                        // failure the pool is added to usedPools and the retry loop asks choose
                        // again.
                        successfull = childSelector.SelectOptionalQuestions(selectedQuestionsIds, 1, difficultyDistributionGoal, difficultyDistribution, excludedQuestions, lockedQuestions);
                    } // end not current pool
                    else
                    {
                        // no pool chosen, not selected all needed questions
                        return false;
                    }

                    // count questions if choosen child pool was successfull
                    if (successfull)
                        drawnQuestions[pool]++;
                    // exclude pool
                    else                    
                        usedPools.Add(pool);                    
                } // end while retry selection

                // next loop, select next question
                number--;
            } // end while questions need still to be chosen

            // Reached once number hits zero.
            return true;
        }

        /// <summary>
        /// Removes every id found in removeList from sourceList in place and returns that same
        /// list. Walking from the end keeps the indexes of unvisited items stable when one is
        /// removed.
        /// </summary>
        private List<Guid> FilterQuestionList(List<Guid> sourceList, List<Guid> removeList)
        {
            for (int i = sourceList.Count - 1; i >= 0; i--)
            {
                if (removeList.Contains(sourceList[i]))
                    sourceList.RemoveAt(i);
            }

            return sourceList;
        }

        /// <summary>
        /// Depth-first search for the nearest descendants that hold their own questions. A child
        /// with local questions is returned as is, without looking at its descendants; an empty
        /// child is replaced by whatever its subtree yields, in the same order.
        /// </summary>
        private List<QuestionPool> GetChildPoolsWithQuestions(QuestionPool qp)
        {
            List<QuestionPool> result = new List<QuestionPool>();
            foreach (QuestionPool childPool in qp.QuestionPools)
            {
                if (childPool.LocalQuestionIds.Count > 0)
                    result.Add(childPool);
                else
                    result.AddRange(GetChildPoolsWithQuestions(childPool));
            }
            return result;
        }
    }
}
