namespace Veldabex.BizObjects.Tas.Tests
{
    using Questions;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Provides the mechanism that selects the questions for the test.
    /// </summary>
    public abstract class QuestionSelector
    {
        /// <summary>
        /// Holds the root question pool of the <see cref="Test"/>.
        /// </summary>
        private QuestionPool _rootPool;

        /// <summary>
        /// The data layer that is used to read the questions etc.
        /// </summary>
        private DataLayers.DataLayer _dataLayer;

        /// <summary>
        /// The mandator id that is checked whilemixing the question order.
        /// </summary>
        private Guid _mandatorId = Guid.Empty;

        /// <summary>
        /// The random class that implements the random-mechanism.
        /// </summary>
        protected Random _random = new Random(DateTime.Now.Millisecond);

        /// <summary>
        /// The way how to mix the question order.
        /// </summary>
        private Test.MixQuestionsMode _mixQuestionOrder;

        /// <summary>
        /// Creates a new instance of <see cref="QuestionSelector"/>.
        /// </summary>
        public QuestionSelector(QuestionPool rootPool, DataLayers.DataLayer dataLayer, Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
        {
            _rootPool = rootPool;
            _dataLayer = dataLayer;
            _mandatorId = mandatorId;
            _mixQuestionOrder = mixQuestionOrder;
        }

        /// <summary>
        /// Gets the root question pool of the <see cref="Test"/>.
        /// </summary>
        protected QuestionPool Pool
        {
            get { return _rootPool; }
        }

        /// <summary>
        /// Get teh data layer used by the instance.
        /// </summary>
        protected DataLayers.DataLayer DataLayer
        {
            get { return _dataLayer; }
        }

        /// <summary>
        /// Gets the mandator id.
        /// </summary>
        protected Guid MandatorId
        {
            get { return _mandatorId; }
        }

        /// <summary>
        /// Gets the mix questions mode.
        /// </summary>
        protected Test.MixQuestionsMode MixQuestionOrder
        {
            get { return _mixQuestionOrder; }
        }

        /// <summary>
        /// Creates a new <see cref="QuestionSelector"/>-instance.
        /// </summary>
        public static QuestionSelector New(TestSession.TestSessionMode mode,
            QuestionPool rootPool, DataLayers.DataLayer dataLayer,
            Guid mandatorId, Test.MixQuestionsMode mixQuestionOrder)
        {
            // Any mode not listed falls through and returns null, so callers must handle a null
            // selector.
            switch (mode)
            {
                case TestSession.TestSessionMode.Test:
                case TestSession.TestSessionMode.Practice:
                    {
                        // Only OrderQuestions gets the pool-order selector. Every other mix mode
                        // in Test or Practice uses QuestionSelectorTest.
                        if (mixQuestionOrder == Test.MixQuestionsMode.OrderQuestions)
                            return new QuestionSelectorOrderedTest(rootPool, dataLayer, mandatorId, mixQuestionOrder);

                        return new QuestionSelectorTest(rootPool, dataLayer, mandatorId, mixQuestionOrder);
                    }

                case TestSession.TestSessionMode.Poll:
                case TestSession.TestSessionMode.Evaluation:
                    return new QuestionSelectorPoll(rootPool, dataLayer, mandatorId, mixQuestionOrder);
            }
            return null;
        }

        /// <summary>
        /// This method is used to shuffle the selected questions.
        /// </summary>
        protected void ShuffleQuestions(List<Guid> selectedQuestions)
        {
            // Performs Count random pair swaps rather than a Fisher-Yates pass, so some items may
            // stay in place and the orders are not equally likely. An empty or one-element list is
            // left unchanged.
            for (int i = 0; i < selectedQuestions.Count; i++)
            {
                int index1 = _random.Next(0, selectedQuestions.Count);
                int index2 = _random.Next(0, selectedQuestions.Count);

                Guid value = selectedQuestions[index1];
                selectedQuestions[index1] = selectedQuestions[index2];
                selectedQuestions[index2] = value;
            }
        }

        /// <summary>
        /// This method is used to choose an item of the list taking into account a given probability distribution.
        /// </summary>
        /// <param name="objects">The list of all instances that may be chosen randomly.
        /// Can not be <code>null</code>.
        /// </param>
        /// <param name="probabilities">The probabilities for the single instances. Indexes in this dictionary indicate the indexes of the elements
        /// in the original list. The sum of all probabilities must equal 100.
        /// Can not be <code>null</code> neither can it be empty.
        /// </param>
        /// <param name="skippedObjects">List which contains the objects to skip if selected.</param>
        /// <returns>A randomly chosen item.</returns>
        protected object choose(IList objects, Dictionary<int, int> probabilities, IList skippedObjects)
        {
            // With nothing to skip this delegates directly. If every object is to be skipped it
            // returns null.
            if (skippedObjects.Count == 0)
                return choose(objects, probabilities);
            if (skippedObjects.Count >= objects.Count)
                return null;

            // Mutates both caller collections. After RemoveAt, list positions shift but the
            // probability keys do not, which is why the other overload walks keys and positions
            // separately.
            foreach (object skippedObj in skippedObjects)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    if (objects[i] == skippedObj)
                    {
                        objects.RemoveAt(i);
                        List<int> keys = new List<int>(probabilities.Keys);
                        keys.Sort();
                        probabilities.Remove(keys[i]);
                        break;
                    }
                }
            }
            return choose(objects, probabilities);
        }

        /// <summary>
        /// This method is used to choose an item of the list taking into account a given probability distribution.
        /// </summary>
        /// <param name="objects">The list of all instances that may be chosen randomly.
        /// Can not be <code>null</code>.
        /// </param>
        /// <param name="probabilities">The probabilities for the single instances. Indexes in this dictionary indicate the indexes of the elements
        /// in the original list. The sum of all probabilities must equal 100.
        /// Can not be <code>null</code> neither can it be empty.
        /// </param>
        /// <returns>A randomly chosen item.</returns>
        protected object choose(IList objects, Dictionary<int, int> probabilities)
        {
            // Empty list returns null. A single item is returned without consulting probabilities.
            if (objects.Count == 0)
                return null;
            if (objects.Count == 1)
                return objects[0];

            int sum = 0;
            foreach (int i in probabilities.Values)
                sum += i;

            int maxIndex = 0;
            foreach (int i in probabilities.Keys)
            {
                if (i > maxIndex)
                    maxIndex = i;
            }

            int j = 0;
            // Tops the total up to 100 by adding 1 to each existing key in turn, wrapping past
            // maxIndex. For example, keys {0:30, 2:40} get 30 extra points, 15 each, giving {0:45,
            // 2:55}. The probabilities dictionary passed in is modified.
            for (int i = 0; i < 100 - sum; i++)
            {
                while (!probabilities.ContainsKey(j))
                {
                    if (++j > maxIndex)
                        j = 0;
                }

                probabilities[j]++;
                j++;
            }

            // Random.Next's upper bound is exclusive, so pick is between 1 and 99 inclusive.
            int pick = _random.Next(1, 100);
            object result = null;
            int currSum = 0;
            int k = 0;
            for (int i = 0; i < objects.Count; i++)
            {
                // Advances k to the next existing key, so the i-th object is paired with the i-th
                // key in ascending order (after wrapping). Returns null if no cumulative sum
                // reaches pick.
                while (!probabilities.ContainsKey(k))
                {
                    if (++k > maxIndex)
                        k = 0;
                }

                currSum += probabilities[k];

                if (pick <= currSum)
                {
                    result = objects[i];
                    break;
                }

                k++;
            }

            return result;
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
        public abstract List<Guid> SelectQuestions(int number, Dictionary<Question.QuestionDifficulty, int> difficultyDistributionGoal, List<Guid> excludedQuestions);
    }
}
