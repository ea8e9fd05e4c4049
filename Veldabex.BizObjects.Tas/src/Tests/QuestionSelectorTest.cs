/*
 * Builds a test session's question list from a pool tree in three passes. Collect walks the tree
 * once and splits the askable questions into direct and random lists. SelectQuestions first takes
 * the direct questions up to the requested number. It then fills the open places from the random
 * questions, first by difficulty quotas, then in plain order. Take and CanTake share two lists
 * across all passes: selected, and the caller's excludedQuestions. Each question taken adds its
 * excluding questions to excludedQuestions, so later passes skip those.
 */
namespace Veldabex.BizObjects.Tas.Tests
{
    using log4net;
    using Questions;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Selects the questions of a test or practice session: the directly assigned questions
    /// first, then randomly assigned ones drawn at random (by the difficulty goal where one is
    /// given). Questions excluded by questions already chosen are not drawn. Unless the questions
    /// keep their order, the selection is shuffled.
    /// </summary>
    public class QuestionSelectorTest : QuestionSelector
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(QuestionSelectorTest));

        public QuestionSelectorTest(QuestionPool rootPool, DataLayers.DataLayer dataLayer, Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
            : base(rootPool, dataLayer, mandatorId, mixQuestionOrder)
        {
        }

        public override List<Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<Guid> excludedQuestions)
        {
            List<Question> direct = new List<Question>();
            List<Question> random = new List<Question>();
            Collect(Pool, direct, random);

            List<Guid> selected = new List<Guid>();
            foreach (Question question in direct)
            {
                if (selected.Count >= number)
                {
                    break;
                }
                // Direct questions go through Take without a CanTake check, so the exclusion list
                // does not filter them; it only grows from them.
                Take(question, selected, excludedQuestions);
            }

            List<Guid> randomIds = new List<Guid>();
            Dictionary<Guid, Question> randomById = new Dictionary<Guid, Question>();
            // One question can sit in several pools, and Collect adds it once per pool. Only its
            // first occurrence is kept, so the later passes see each id once.
            foreach (Question question in random)
            {
                if (!randomById.ContainsKey(question.Id))
                {
                    randomIds.Add(question.Id);
                    randomById[question.Id] = question;
                }
            }
            // Both the difficulty pass and the fill pass walk this same shuffled order.
            ShuffleQuestions(randomIds);

            int open = number - selected.Count;
            if (open > 0 && difficultyDistributionGoal != null)
            {
                int sum = 0;
                foreach (int percentage in difficultyDistributionGoal.Values)
                {
                    sum += percentage;
                }
                if (sum > 0)
                {
                    Dictionary<Question.QuestionDifficulty, int> counts = new Dictionary<Question.QuestionDifficulty, int>();
                    foreach (KeyValuePair<Question.QuestionDifficulty, int> goal in difficultyDistributionGoal)
                    {
                        // Integer division floors each quota. With open = 10 and a goal of Easy
                        // 30, Middle 50, Hard 20, the quotas are 3, 5 and 2. With open = 7 and
                        // Easy 33, the Easy quota is 231 / 100 = 2. Places the floored quotas
                        // leave open are filled by the pass below.
                        counts[goal.Key] = open * goal.Value / 100;
                    }
                    foreach (Guid id in randomIds)
                    {
                        Question question = randomById[id];
                        int count;
                        // A question whose difficulty has no entry in the goal, or whose quota is
                        // used up, is left for the fill pass.
                        if (counts.TryGetValue(question.Difficulty, out count) && count > 0 && CanTake(question, selected, excludedQuestions))
                        {
                            counts[question.Difficulty] = count - 1;
                            Take(question, selected, excludedQuestions);
                        }
                    }
                }
            }

            // Fills what the quotas left open, in the shuffled order, skipping questions already
            // taken or excluded.
            foreach (Guid id in randomIds)
            {
                if (selected.Count >= number)
                {
                    break;
                }
                if (CanTake(randomById[id], selected, excludedQuestions))
                {
                    Take(randomById[id], selected, excludedQuestions);
                }
            }

            if (MixQuestionOrder != Test.MixQuestionsMode.OrderQuestions)
            {
                ShuffleQuestions(selected);
            }
            return selected;
        }

        /// <summary>
        /// A null excludedQuestions means nothing is excluded.
        /// </summary>
        private static bool CanTake(Question question, List<Guid> selected, List<Guid> excludedQuestions)
        {
            return !selected.Contains(question.Id) && (excludedQuestions == null || !excludedQuestions.Contains(question.Id));
        }

        private static void Take(Question question, List<Guid> selected, List<Guid> excludedQuestions)
        {
            // Makes Take idempotent, so a question never enters the list twice.
            if (selected.Contains(question.Id))
            {
                return;
            }
            selected.Add(question.Id);
            if (excludedQuestions != null)
            {
                // This mutates the caller's list, so the exclusions remain visible to the caller
                // after selection.
                foreach (Guid excludingQuestionId in question.ExcludingQuestions)
                {
                    if (!excludedQuestions.Contains(excludingQuestionId))
                    {
                        excludedQuestions.Add(excludingQuestionId);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the askable questions of the pool tree; a locked pool gives none, and each
        /// pool gives at most its Max.
        /// </summary>
        private void Collect(QuestionPool pool, List<Question> direct, List<Question> random)
        {
            if (pool.Locked)
            {
                return;
            }
            // localCount counts only questions actually gathered. Locked, deleted, missing and
            // locked questions do not use up the pool's Max. With UserMax = 2 and three usable
            // questions, the first two in LocalQuestionIds order are taken. The limit applies to
            // this pool's own questions only; each child pool is capped by its own Max.
            int localCount = 0;
            foreach (Guid questionId in pool.LocalQuestionIds)
            {
                if (localCount >= pool.Max)
                {
                    break;
                }
                QuestionPool.AssignmentMode mode = pool.QuestionAssigmentModes[questionId];
                if (mode == QuestionPool.AssignmentMode.Locked || mode == QuestionPool.AssignmentMode.Deleted)
                {
                    continue;
                }
                Question question = DataLayer.GetQuestion(questionId, new SerializeOptions(true));
                if (question == null)
                {
                    // A question id the data layer cannot resolve is logged and skipped, not
                    // treated as an error.
                    log.WarnFormat("Test question id='{0}' not found.", questionId);
                    continue;
                }
                if (question.Locked)
                {
                    continue;
                }
                if (mode == QuestionPool.AssignmentMode.Directly)
                {
                    direct.Add(question);
                }
                else
                {
                    random.Add(question);
                }
                localCount++;
            }
            foreach (QuestionPool child in pool.QuestionPools)
            {
                Collect(child, direct, random);
            }
        }
    }
}
