using log4net;

namespace Veldabex.BizObjects.Tas.Tests
{
    using Questions;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Provides the mechanism that selects the questions for the test.
    /// Selected questions keep the order of the question pools.
    /// </summary>
    public class QuestionSelectorOrderedTest : QuestionSelector
    {
        /// <summary>
        /// Selects questions in pool order: local questions first, then subpools depth-first. With
        /// a difficulty goal, questions are first taken per difficulty, then any shortfall is
        /// filled regardless of difficulty.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(QuestionSelectorOrderedTest));

        public QuestionSelectorOrderedTest(QuestionPool rootPool, DataLayers.DataLayer dataLayer, Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
            : base(rootPool, dataLayer, mandatorId, mixQuestionOrder)
        {
        }

        public override List<Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal,
            List<Guid> excludedQuestions)
        {
            List<Guid> selectedQuestionsIds = new List<Guid>();
            // A goal of all zeros, or number <= 0, skips difficulty-based selection. The goal must
            // contain the Easy, Middle and Hard keys or the indexer throws.
            if (difficultyDistributionGoal.Sum(x => x.Value) > 0 && number > 0)
            {
                Dictionary<Question.QuestionDifficulty, int> difficultyDistributionCounts =
                    new Dictionary<Question.QuestionDifficulty, int>();

                // Goal values are percentages and integer division floors the result. For example,
                // number 7 with 30/40/30 gives 2/2/2.
                difficultyDistributionCounts[Question.QuestionDifficulty.Easy] = number * difficultyDistributionGoal[Question.QuestionDifficulty.Easy] / 100;
                difficultyDistributionCounts[Question.QuestionDifficulty.Middle] = number * difficultyDistributionGoal[Question.QuestionDifficulty.Middle] / 100;
                difficultyDistributionCounts[Question.QuestionDifficulty.Hard] = number * difficultyDistributionGoal[Question.QuestionDifficulty.Hard] / 100;

                List<Question.QuestionDifficulty> difficulties =
                    new List<Question.QuestionDifficulty>() { Question.QuestionDifficulty.Easy, Question.QuestionDifficulty.Middle, Question.QuestionDifficulty.Hard };
                int difficultySelecter = 0;
                // The limit is recomputed after each increment, so the loop stops once the counts
                // sum to number. For 2/2/2 of 7, Easy gets the one missing question, giving 3/2/2.
                while (difficultySelecter < (number - difficultyDistributionCounts.Sum(x => x.Value)))
                {
                    difficultyDistributionCounts[difficulties[difficultySelecter % difficulties.Count]]++;
                    difficultySelecter++;
                }
                SelectLocalQuestions(number, selectedQuestionsIds, difficultyDistributionCounts, excludedQuestions);
            }

            // When the difficulty pass comes up short, the fill pass appends questions out of pool
            // order, so the list is re-sorted by pool order. This re-sort only happens in this
            // case.
            if (selectedQuestionsIds.Count < number)
            {
                SelectLocalQuestions(number, selectedQuestionsIds, null, excludedQuestions);
                selectedQuestionsIds = OrderQuestions(Pool, selectedQuestionsIds);
            }
            return selectedQuestionsIds;
        }

        /// <summary>
        /// This method selects a given number of questions from the tree of question
        /// pools that is managed by the given <code>QuestionPool</code> instance.
        /// This method implements the recursive part of the selection process.
        /// </summary>
        /// <param name="number">The number of question that shall be selected.
        /// May not be negative.
        /// </param>
        /// <param name="selectedQuestionsIds">The list that the selected questions shall be added to.
        /// Neither can it be <code>null</code> nor can it contain <code>null</code>.
        /// </param>
        /// <param name="difficultyDistributionCounts">
        /// Intended question difficulty distribution-counts. Selected questions must be among distribution count range.</param>
        /// <param name="excludedQuestions">Exclusion questions list, to define multiple choice question exclusions.</param>
        private void SelectLocalQuestions(int number, List<Guid> selectedQuestionsIds,
            Dictionary<Question.QuestionDifficulty, int> difficultyDistributionCounts,
            List<Guid> excludedQuestions)
        {
            // A locked pool contributes nothing, and neither do its subpools.
            if (Pool.Locked)
                return;

            int localCount = Pool.LocalQuestionIds.Count(id => selectedQuestionsIds.Contains(id));
            foreach (Guid questionId in Pool.LocalQuestionIds)
            {
                // number is the shared total across all pools. Pool.Max caps only what this pool
                // contributes locally in this call.
                if (selectedQuestionsIds.Count >= number)
                    break;

                if (localCount >= Pool.Max)
                    break;

                // Skips questions chosen earlier, which lets the fill pass reuse the same tree
                // walk.
                if (selectedQuestionsIds.Contains(questionId))
                    continue;

                if (excludedQuestions != null && excludedQuestions.Contains(questionId))
                    continue;

                // The indexer throws if a local question id has no entry in
                // QuestionAssigmentModes.
                QuestionPool.AssignmentMode mode = Pool.QuestionAssigmentModes[questionId];
                if (mode == QuestionPool.AssignmentMode.Locked
                    || mode == QuestionPool.AssignmentMode.Deleted)
                    continue;

                Question question = DataLayer.GetQuestion(questionId, new SerializeOptions(true));
                if (question == null)
                {
                    log.WarnFormat("Test question id='{0}' not found.", questionId);
                    continue;
                }

                if (question.Locked)
                    continue;

                // Null means the fill pass with no difficulty limit. Otherwise the shared counts
                // are decremented, so later pools only take the difficulties that are still
                // needed.
                if (difficultyDistributionCounts != null)
                {
                    if (difficultyDistributionCounts[question.Difficulty] <= 0)
                        continue;
                    difficultyDistributionCounts[question.Difficulty]--;
                }

                selectedQuestionsIds.Add(questionId);

                localCount++;

                // excludedQuestions collects the exclusions of each selected question, so an
                // excluded question is skipped when met later.
                if (excludedQuestions != null)
                {
                    foreach (var excludingQuestionId in question.ExcludingQuestions)
                    {
                        if (!excludedQuestions.Contains(excludingQuestionId))
                            excludedQuestions.Add(excludingQuestionId);
                    }
                }
            }

            foreach (QuestionPool questionPool in Pool.QuestionPools)
            {
                // Recursion uses a new selector rooted at the subpool but shares the same result
                // list, counts and exclusion list.
                QuestionSelectorOrderedTest selector = new QuestionSelectorOrderedTest(questionPool, DataLayer, MandatorId, MixQuestionOrder);
                selector.SelectLocalQuestions(number, selectedQuestionsIds, difficultyDistributionCounts, excludedQuestions);
            }
        }

        /// <summary>
        /// Orders questions list by item order index of given pool
        /// </summary>
        /// <param name="pool">Question pool where selected questions assigned to</param>
        /// <param name="selectedQuestionsIds">List of question ids that should be ordered.</param>
        /// <returns>Sorted list of question ids</returns>
        private List<Guid> OrderQuestions(QuestionPool pool, List<Guid> selectedQuestionsIds)
        {
            // Keeps only ids found in this pool tree. A selected id that is not in the tree is
            // dropped.
            List<Guid> orderedSelectedQuestions = new List<Guid>();

            foreach (Guid questionId in pool.LocalQuestionIds)
            {
                if(selectedQuestionsIds.Contains(questionId))
                    orderedSelectedQuestions.Add(questionId);
            }

            foreach (QuestionPool questionPool in pool.QuestionPools)
            {
                orderedSelectedQuestions.AddRange(OrderQuestions(questionPool, selectedQuestionsIds));
            }

            return orderedSelectedQuestions;
        }
    }
}
