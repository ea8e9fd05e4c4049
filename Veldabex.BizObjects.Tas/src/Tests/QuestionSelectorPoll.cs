using log4net;

namespace Veldabex.BizObjects.Tas.Tests
{
    using Questions;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Provides the mechanism that selects the questions for the poll without changing the order of questions and answers.
    /// </summary>
    public class QuestionSelectorPoll : QuestionSelector
    {
        /// <summary>
        /// Selects questions in pool order. Difficulty goals are ignored and there is no per-pool
        /// Max limit.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(QuestionSelectorPoll));


        public QuestionSelectorPoll(QuestionPool rootPool, DataLayers.DataLayer dataLayer, Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
            : base(rootPool, dataLayer, mandatorId, mixQuestionOrder)
        {
        }

        /// <summary>
        /// This method selects a given number of questions from the tree of question
        /// pools that is managed by the given <code>QuestionPool</code> instance.
        /// </summary>
        /// <param name="number">The number of questions that shall be selected.
        /// May not be negative.
        /// </param>
        /// <returns>The question selection.
        /// Can not be <code>null</code>.
        /// </returns>
        public override List<Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<Guid> excludedQuestions)
        {
            List<Guid> selectedQuestionsIds = new List<Guid>();
            // difficultyDistributionGoal is unused. The result can hold fewer than number ids if
            // the pools run out.
            SelectLocalQuestions(number, selectedQuestionsIds, excludedQuestions);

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
        private void SelectLocalQuestions(int number, List<Guid> selectedQuestionsIds
            ,List<Guid> excludedQuestions
            )
        {
            // A locked pool is skipped together with all of its subpools.
            if (Pool.Locked)
                return;

            // local questions                    
            foreach (Guid questionId in Pool.LocalQuestionIds)
            {
                // Unlike the ordered selector, there is no check for already-selected ids, so the
                // same question assigned in two pools can appear twice.
                if (selectedQuestionsIds.Count >= number)
                    break;

                // Throws if the id has no entry in QuestionAssigmentModes.
                QuestionPool.AssignmentMode mode = Pool.QuestionAssigmentModes[questionId];
                if (mode == QuestionPool.AssignmentMode.Locked
                    || mode == QuestionPool.AssignmentMode.Deleted)
                    continue;

                Question question = DataLayer.GetQuestion(questionId, new SerializeOptions(true));

                if (question == null)
                {
                    log.WarnFormat("Question id='{0}' not found.", questionId);
                    continue;
                }

                if (question.Locked)
                    continue;

                selectedQuestionsIds.Add(questionId);

                // Exclusions are only accumulated for the caller and do not filter selection.
                if (excludedQuestions != null)
                {
                    foreach (var excludingQuestionId in question.ExcludingQuestions)
                    {
                        if (!excludedQuestions.Contains(excludingQuestionId))
                            excludedQuestions.Add(excludingQuestionId);
                    }
                }
            }

            // subpools
            foreach (QuestionPool questionPool in Pool.QuestionPools)
            {
                QuestionSelectorPoll selector = new QuestionSelectorPoll(questionPool, DataLayer, MandatorId, MixQuestionOrder);
                // Subpools are visited after this pool's local questions, depth-first, all sharing
                // one result list.
                selector.SelectLocalQuestions(number, selectedQuestionsIds, excludedQuestions);
            }
        }
    }
}
