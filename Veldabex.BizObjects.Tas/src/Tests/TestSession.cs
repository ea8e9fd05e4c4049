/*
 * Builds and keeps one run of a test and writes it to and reads it from XML. New draws each part's
 * questions block by block from the test, and NewFromFrozenTestSession rebuilds a frozen session's
 * questions read anew through the data layer; both take the test's settings first through
 * ImportGeneralSettings, because Mode, which that sets, is passed to the question selection. The
 * parts list is the state the counting, scoring, passing and cloning code works over, and the
 * scoring half of the class sums its questions by topic and subject group. The flag for writing
 * questions into XML lives on the session and on each part, and the setter keeps them in step.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// One run of a test by a learner: its parts with the selected questions, where the learner
    /// stands, its state and the settings taken over from the test.
    /// </summary>
    [Serializable]
    public partial class TestSession : IXmlSerializable, ICloneable
    {
        /// <summary>
        /// Root element name; FromXml rejects input whose first content element has another name,
        /// and its read loop ends at this element's end tag.
        /// </summary>
        private const string XML_TAG_ROOT = "TestSession";
        /// <summary>
        /// Wrapper for the parts in ToXml; FromXml does not look for it and picks up each
        /// TestSessionPart element inside it by name.
        /// </summary>
        private const string XML_TAG_PARTS = "TestSessionParts";

        /// <summary>
        /// Stored as ints: existing values must not be renumbered.
        /// </summary>
        public enum TestSessionState
        {
            Unknown = 0,
            Ready = 1,
            Active = 2,
            Paused = 3,
            Finished = 4,
            Waiting = 5,
            FinishAnnounced = 6,
            UserFinishedPart = 7
        }

        /// <summary>
        /// Stored as ints. The test names and the session names of a mode share a value.
        /// </summary>
        public enum TestSessionMode
        {
            /// <summary>
            /// Aliases share a number, so Exam and Test are the same value; ToXml writes the
            /// number, which does not depend on which alias name ToString would pick.
            /// </summary>
            Undefined = 0,
            Test = 1,
            Exam = Test,
            Practice = 2,
            Exercise = Practice,
            Poll = 3,
            Evaluation = 4,
            Feedback = Evaluation,
            Training = 5,
            Training1 = 6
        }

        /// <summary>
        /// Written by name in ToXml; Enum.Parse in FromXml accepts the name or the number.
        /// </summary>
        public enum TestResultCalulcationMode
        {
            Total = 0,
            ByTopic = 1,
            BySubjectGroup = 2
        }

        public enum ResultCreatedReasonType
        {
            Undefined = 0,
            ErrorMustBeSolved = 1
        }

        /// <summary>
        /// A fresh id per instance; NewFromFrozenTestSession overwrites it with the frozen id and
        /// FromXml with the stored one.
        /// </summary>
        public Guid Id = Guid.NewGuid();
        public Guid TestId = Guid.Empty;
        public int TestVersion;
        public Guid ModuleId = Guid.Empty;
        public Guid EduOfferId = Guid.Empty;
        public Guid TrainerId = Guid.Empty;
        public Guid TrainingId = Guid.Empty;
        public int? UserId;
        public TestSessionState State = TestSessionState.Unknown;
        public TestSessionMode Mode = TestSessionMode.Undefined;
        public TestResultCalulcationMode ResultCalculationMode = TestResultCalulcationMode.Total;
        /// <summary>
        /// Stays -1 until set from outside or read from XML; neither factory sets it.
        /// </summary>
        public int LanguageId = -1;
        public int NavigationLanguageId = -1;

        /// <summary>
        /// Seconds left for the whole test; null for no limit.
        /// </summary>
        public double? TimeLimit;
        public DateTime? StartDate;
        public DateTime? EndDate;
        public bool GroupTest;
        public bool EnableTopicSelection;
        public bool EnableResultPrinting;
        public Test.EnumPrintResultDetails PrintResultDetails;
        public bool PrintCertificate;
        public bool ShowRevision;
        public bool ShowResults;
        public bool SaveStatisticalInformations;
        /// <summary>
        /// A whole percentage; Passed() compares the unrounded decimal percentage against it.
        /// </summary>
        public int SummaryPassingThreshold;

        /// <summary>
        /// Owned by this session; Clone gives the copy its own list of cloned parts.
        /// </summary>
        private List<TestSessionPart> _parts = new List<TestSessionPart>();
        /// <summary>
        /// Starts at 0, so CurrentPart is the first part once there is one.
        /// </summary>
        private int _currentPartIndex;
        /// <summary>
        /// False until a factory, FromXml or the setter changes it.
        /// </summary>
        private bool _serializeXMLWithTestSessionQuestions;

        /// <summary>
        /// Private so sessions come only from the factories and NewFromXml.
        /// </summary>
        private TestSession()
        {
        }

        /// <summary>
        /// Makes a session of the test: each block of each part gets its questions from the
        /// selector of the session's mode, read through the data layer. With
        /// questionsStoredSeparately (the database keeps them in rows of their own) the session's
        /// XML leaves the questions out.
        /// </summary>
        public static TestSession New(Test test, DataLayer dl, bool questionsStoredSeparately)
        {
            TestSession session = new TestSession();
            // A test without an id or version gives an empty id or version 0.
            session.TestId = test.Id ?? Guid.Empty;
            session.TestVersion = test.Version ?? 0;
            session.TimeLimit = test.TimeLimit;
            // Must run before the loop: it sets session.Mode, which each block's selection
            // receives; without it every block would be asked for the Undefined mode.
            session.ImportGeneralSettings(test);

            // One list, or null, handed to every block of every part, so any entries one call adds
            // are seen by the blocks that follow.
            List<Guid> excluded = test.ConsiderExcludingQuestions ? new List<Guid>() : null;
            foreach (TestPart testPart in test.TestParts)
            {
                TestSessionPart part = TestSessionPart.New();
                // The session part takes over the test part's time limit and pause settings field
                // by field.
                part.TimeLimit = testPart.TimeLimit;
                part.HasPause = testPart.HasPause;
                part.PauseTimeLimit = testPart.PauseTimeLimit;
                part.PauseIsSkipable = testPart.PauseIsSkipable;
                foreach (QuestionBlock block in testPart.QuestionBlocks)
                {
                    foreach (TestSessionQuestion tsq in block.GetSessionQuestions(excluded, dl, true, test.MandatorId, session.Mode, test.MixQuestions))
                    {
                        // Ties the question to the test part's id, not to the session part's.
                        tsq.TestPartId = testPart.Id;
                        // Numbering runs on across all blocks of the part: a first block giving 2
                        // questions and a second giving 3 yield indices 0 to 4; both indices start
                        // equal.
                        tsq.IndexWithinPart = part.SessionQuestions.Count;
                        tsq.UnsortedQuestionIndexWithinPart = part.SessionQuestions.Count;
                        part.SessionQuestions.Add(tsq);
                    }
                }
                session._parts.Add(part);
            }
            // Set after the parts exist, so the setter's loop hands the flag to each of them.
            session.SerializeXMLWithTestSessionQuestions = !questionsStoredSeparately;
            return session;
        }

        /// <summary>
        /// Makes the test's frozen session again with the same questions in the same places, each
        /// read anew through the data layer. A question the data layer no longer has is left out
        /// unless keepMissingQuestions (then its old copy stays); the learner's answers are taken
        /// over only with keepAnswers. The session keeps the frozen session's id.
        /// </summary>
        public static TestSession NewFromFrozenTestSession(Test test, DataLayer dl, bool questionsStoredSeparately, bool keepMissingQuestions, bool keepAnswers)
        {
            TestSession frozen = test.FrozenTestSession;
            TestSession session = new TestSession();
            // The rebuilt session keeps the frozen session's id rather than its own new one.
            session.Id = frozen.Id;
            session.TestId = test.Id ?? Guid.Empty;
            session.TestVersion = test.Version ?? 0;
            session.TimeLimit = test.TimeLimit;
            session.ImportGeneralSettings(test);
            foreach (TestSessionPart frozenPart in frozen.Parts)
            {
                TestSessionPart part = TestSessionPart.New();
                // Time limit and pause settings come from the frozen part, not from the test's
                // parts.
                part.TimeLimit = frozenPart.TimeLimit;
                part.HasPause = frozenPart.HasPause;
                part.PauseTimeLimit = frozenPart.PauseTimeLimit;
                part.PauseIsSkipable = frozenPart.PauseIsSkipable;
                foreach (TestSessionQuestion frozenQuestion in frozenPart.SessionQuestions)
                {
                    // A frozen entry without a question is treated like one the data layer no
                    // longer returns.
                    Question question = frozenQuestion.Question == null ? null : dl.GetQuestion(frozenQuestion.Question.Id, SerializeOptions.Default);
                    if (question == null && !keepMissingQuestions)
                    {
                        // Skipped questions leave no gap, because the indices below are counted
                        // from the questions added so far.
                        continue;
                    }
                    // The frozen question entry is cloned, so the frozen session's entries are not
                    // changed.
                    TestSessionQuestion tsq = (TestSessionQuestion)frozenQuestion.Clone();
                    if (question != null)
                    {
                        // The session works on a clone rather than on the instance the data layer
                        // returned.
                        question = (Question)question.Clone();
                        if (keepAnswers)
                        {
                            // frozenQuestion.Question is not null here, since a fetched question
                            // implies a frozen one with an id.
                            question.SetAnswers(frozenQuestion.Question.GetAnswers());
                        }
                        tsq.Question = question;
                    }
                    // Renumbered: frozen questions 0, 1 and 2 with the middle one missing become 0
                    // and 1 unless keepMissingQuestions.
                    tsq.IndexWithinPart = part.SessionQuestions.Count;
                    tsq.UnsortedQuestionIndexWithinPart = part.SessionQuestions.Count;
                    part.SessionQuestions.Add(tsq);
                }
                session._parts.Add(part);
            }
            session.SerializeXMLWithTestSessionQuestions = !questionsStoredSeparately;
            return session;
        }

        /// <summary>
        /// Takes over the test's general settings: mode, result calculation, navigation language
        /// and what the learner may see and print.
        /// </summary>
        public void ImportGeneralSettings(Test test)
        {
            Mode = ModeOf(test.Mode);
            // Converted by number, so each value of the test's calculation mode becomes the member
            // with the same number here.
            ResultCalculationMode = (TestResultCalulcationMode)(int)test.ResultCalculationMode;
            NavigationLanguageId = test.NavigationLanguageId;
            EnableTopicSelection = test.EnableTestPartSelection;
            EnableResultPrinting = test.EnableResultPrinting;
            PrintResultDetails = test.PrintResultDetails;
            PrintCertificate = test.PrintCertificate;
            ShowRevision = test.ShowRevision;
            ShowResults = test.ShowResults;
            SaveStatisticalInformations = test.SaveStatisticalInformations;
            SummaryPassingThreshold = test.SummaryPassingThreshold;
            UseGrading = test.UseGrading;
            // A new list, so adding or removing grades here leaves the test's list alone; the
            // TestGrade objects themselves are shared.
            _grades = new List<TestGrade>(test.Grades);
        }

        private static TestSessionMode ModeOf(Test.TestMode mode)
        {
            switch (mode)
            {
                case Test.TestMode.Exam:
                    return TestSessionMode.Exam;
                case Test.TestMode.Exercise:
                // Educational tests run in the exercise (practice) mode.
                case Test.TestMode.EducationalTest:
                    return TestSessionMode.Exercise;
                case Test.TestMode.Poll:
                    return TestSessionMode.Poll;
                case Test.TestMode.Feedback:
                    return TestSessionMode.Feedback;
                // Any other test mode gives Undefined; this mapping never yields Training or
                // Training1.
                default:
                    return TestSessionMode.Undefined;
            }
        }

        public static TestSession NewFromXml(XmlReader reader, SerializeOptions options)
        {
            TestSession session = new TestSession();
            session.FromXml(reader, options);
            return session;
        }

        public List<TestSessionPart> Parts
        {
            get { return _parts; }
        }

        public int CurrentPartIndex
        {
            get { return _currentPartIndex; }
            set { _currentPartIndex = value; }
        }

        /// <summary>
        /// The part at CurrentPartIndex; null when the index is outside the parts.
        /// </summary>
        public TestSessionPart CurrentPart
        {
            get
            {
                // Guards both ends, so a negative index or one past the last part gives null
                // instead of throwing.
                if (_currentPartIndex < 0 || _currentPartIndex >= _parts.Count)
                {
                    return null;
                }
                return _parts[_currentPartIndex];
            }
        }

        /// <summary>
        /// The session the learner works in: this one.
        /// </summary>
        public TestSession CurrentTestSession
        {
            get { return this; }
        }

        /// <summary>
        /// Whether the parts write their questions into the session's XML.
        /// </summary>
        public bool SerializeXMLWithTestSessionQuestions
        {
            get { return _serializeXMLWithTestSessionQuestions; }
            set
            {
                _serializeXMLWithTestSessionQuestions = value;
                // Passes the flag on to every part now in the list; parts added afterwards do not
                // get it from here.
                foreach (TestSessionPart part in _parts)
                {
                    part.SerializeXMLWithTestSessionQuestions = value;
                }
            }
        }

        public int GetQuestionCount()
        {
            int count = 0;
            foreach (TestSessionPart part in _parts)
            {
                // Counts the questions actually placed in the session parts.
                count += part.GetSessionQuestionsCount();
            }
            return count;
        }

        public void Evaluate()
        {
            foreach (TestSessionPart part in _parts)
            {
                // Each part is evaluated in turn.
                part.Evaluate();
            }
        }

        /// <summary>
        /// Achieved points as a percentage of the points possible over all parts; 0 when there
        /// are none to get.
        /// </summary>
        public decimal GetScoringPercentage()
        {
            int scoring = 0;
            int max = 0;
            foreach (TestSessionPart part in _parts)
            {
                scoring += part.GetScoring();
                max += part.GetScoringMax();
            }
            // Computed in decimal before dividing: 7 of 9 points give 77.777…, with no rounding,
            // so a threshold of 78 is not reached; no points possible gives 0.
            return max == 0 ? 0 : 100m * scoring / max;
        }

        /// <summary>
        /// Passed when the percentage reaches the test's passing threshold.
        /// </summary>
        public bool Passed()
        {
            return GetScoringPercentage() >= SummaryPassingThreshold;
        }

        public object Clone()
        {
            // MemberwiseClone copies every field; only the parts are replaced by clones, and other
            // references such as the grade list stay shared with the original.
            TestSession result = (TestSession)MemberwiseClone();
            result._parts = new List<TestSessionPart>();
            foreach (TestSessionPart part in _parts)
            {
                result._parts.Add((TestSessionPart)part.Clone());
            }
            return result;
        }

        private static string Format(DateTime? value)
        {
            // Written as a Windows file time count in the serialize culture; null gives an empty
            // attribute.
            return value.HasValue ? value.Value.ToFileTime().ToString(SerializeOptions.s_SerializeCulture) : "";
        }

        private static DateTime? ParseDate(string value)
        {
            // An empty or missing attribute gives null; otherwise FromFileTime returns the moment
            // as local time.
            return string.IsNullOrEmpty(value) ? (DateTime?)null : DateTime.FromFileTime(long.Parse(value, SerializeOptions.s_SerializeCulture));
        }

        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            // Throws unless the first content element is the session root.
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("TestSession.FromXml: Couldn't find root tag (TestSession), read " + reader.Name);
            }
            // These Guid attributes must be present and well formed, or the Guid constructor
            // throws.
            Id = new Guid(reader.GetAttribute("id"));
            TestId = new Guid(reader.GetAttribute("testId"));
            TestVersion = int.Parse(reader.GetAttribute("testVersion"), SerializeOptions.s_SerializeCulture);
            ModuleId = new Guid(reader.GetAttribute("moduleId"));
            EduOfferId = new Guid(reader.GetAttribute("eduOfferId"));
            TrainerId = new Guid(reader.GetAttribute("trainerId"));
            TrainingId = new Guid(reader.GetAttribute("trainingId"));
            string att = reader.GetAttribute("userId");
            // An empty userId attribute means no learner.
            UserId = string.IsNullOrEmpty(att) ? (int?)null : int.Parse(att, SerializeOptions.s_SerializeCulture);
            // State is written by name; Enum.Parse also accepts a number.
            State = (TestSessionState)Enum.Parse(typeof(TestSessionState), reader.GetAttribute("state"));
            // Mode is written as a number, which Enum.Parse accepts as well as a name.
            Mode = (TestSessionMode)Enum.Parse(typeof(TestSessionMode), reader.GetAttribute("mode"));
            ResultCalculationMode = (TestResultCalulcationMode)Enum.Parse(typeof(TestResultCalulcationMode), reader.GetAttribute("resultCalculationMode"));
            LanguageId = int.Parse(reader.GetAttribute("languageId"), SerializeOptions.s_SerializeCulture);
            NavigationLanguageId = int.Parse(reader.GetAttribute("navigationLanguageId"), SerializeOptions.s_SerializeCulture);
            att = reader.GetAttribute("timeLimit");
            TimeLimit = string.IsNullOrEmpty(att) ? (double?)null : double.Parse(att, SerializeOptions.s_SerializeCulture);
            StartDate = ParseDate(reader.GetAttribute("startDate"));
            EndDate = ParseDate(reader.GetAttribute("endDate"));
            _currentPartIndex = int.Parse(reader.GetAttribute("currentPartIndex"), SerializeOptions.s_SerializeCulture);
            GroupTest = bool.Parse(reader.GetAttribute("groupTest"));
            EnableTopicSelection = bool.Parse(reader.GetAttribute("enableTopicSelection"));
            EnableResultPrinting = bool.Parse(reader.GetAttribute("enableResultPrinting"));
            PrintResultDetails = (Test.EnumPrintResultDetails)Enum.Parse(typeof(Test.EnumPrintResultDetails), reader.GetAttribute("printResultDetails"));
            PrintCertificate = bool.Parse(reader.GetAttribute("printCertificate"));
            ShowRevision = bool.Parse(reader.GetAttribute("showRevision"));
            ShowResults = bool.Parse(reader.GetAttribute("showResults"));
            SaveStatisticalInformations = bool.Parse(reader.GetAttribute("saveStatisticalInformations"));
            SummaryPassingThreshold = int.Parse(reader.GetAttribute("summaryPassingThreshold"), SerializeOptions.s_SerializeCulture);
            _serializeXMLWithTestSessionQuestions = bool.Parse(reader.GetAttribute("withQuestions"));
            att = reader.GetAttribute("useGrading");
            // Optional attribute: when missing, grading is off.
            UseGrading = !string.IsNullOrEmpty(att) && bool.Parse(att);
            // Grades are reset, but parts read below are appended to the existing list; NewFromXml
            // starts from an empty one.
            _grades = new List<TestGrade>();
            // An empty root element carries only attributes: no parts and no grades.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            // Walks everything inside the root until its end tag, picking out parts and grades by
            // element name and passing over the rest.
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.Name == "TestSessionPart" && reader.NodeType == XmlNodeType.Element)
                {
                    TestSessionPart part = TestSessionPart.NewFromXml(reader, options);
                    // Each part read takes the session's flag, as the setter would give it.
                    part.SerializeXMLWithTestSessionQuestions = _serializeXMLWithTestSessionQuestions;
                    _parts.Add(part);
                }
                else if (reader.Name == XML_TAG_GRADE && reader.NodeType == XmlNodeType.Element)
                {
                    // GradeFromXml reads up to the grade's own end tag, so the loop goes on after
                    // it.
                    _grades.Add(GradeFromXml(reader, options));
                }
                reader.Read();
            }
        }

        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString("id", Id.ToString());
            writer.WriteAttributeString("testId", TestId.ToString());
            writer.WriteAttributeString("testVersion", TestVersion.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("moduleId", ModuleId.ToString());
            writer.WriteAttributeString("eduOfferId", EduOfferId.ToString());
            writer.WriteAttributeString("trainerId", TrainerId.ToString());
            writer.WriteAttributeString("trainingId", TrainingId.ToString());
            // Empty when there is no learner, read back as null.
            writer.WriteAttributeString("userId", UserId.HasValue ? UserId.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString("state", State.ToString());
            writer.WriteAttributeString("mode", ((int)Mode).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("resultCalculationMode", ResultCalculationMode.ToString());
            writer.WriteAttributeString("languageId", LanguageId.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("navigationLanguageId", NavigationLanguageId.ToString(SerializeOptions.s_SerializeCulture));
            // Empty for no limit; otherwise the seconds as a double in the serialize culture.
            writer.WriteAttributeString("timeLimit", TimeLimit.HasValue ? TimeLimit.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString("startDate", Format(StartDate));
            writer.WriteAttributeString("endDate", Format(EndDate));
            writer.WriteAttributeString("currentPartIndex", _currentPartIndex.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("groupTest", GroupTest.ToString());
            writer.WriteAttributeString("enableTopicSelection", EnableTopicSelection.ToString());
            writer.WriteAttributeString("enableResultPrinting", EnableResultPrinting.ToString());
            writer.WriteAttributeString("printResultDetails", PrintResultDetails.ToString());
            writer.WriteAttributeString("printCertificate", PrintCertificate.ToString());
            writer.WriteAttributeString("showRevision", ShowRevision.ToString());
            writer.WriteAttributeString("showResults", ShowResults.ToString());
            writer.WriteAttributeString("saveStatisticalInformations", SaveStatisticalInformations.ToString());
            writer.WriteAttributeString("summaryPassingThreshold", SummaryPassingThreshold.ToString(SerializeOptions.s_SerializeCulture));
            // FromXml needs this attribute; it tells whether the parts carry their questions.
            writer.WriteAttributeString("withQuestions", _serializeXMLWithTestSessionQuestions.ToString());
            writer.WriteAttributeString("useGrading", UseGrading.ToString());
            // Grades go first, as children of the root next to the parts wrapper; FromXml finds
            // them wherever they stand inside the root.
            GradesToXml(writer, options);
            writer.WriteStartElement(XML_TAG_PARTS);
            foreach (TestSessionPart part in _parts)
            {
                // Each part writes itself, with or without its questions as its flag says.
                part.ToXml(writer, options);
            }
            writer.WriteEndElement();
            // Closes the root that FromXml's loop waits for.
            writer.WriteEndElement();
        }
    }
}
