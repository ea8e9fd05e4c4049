using System;
using System.Globalization;

namespace Veldabex.BizObjects.Tas
{
    using WELRODOR.Utils;

    /// <summary>
    /// Provides additional handling informations for the serialization process
    /// </summary>
    [Serializable]
    public class SerializeOptions
    {
        #region Static Members

        /// <summary>
        /// Shared mutable static; reassigning it changes the culture used by every serialization in
        /// the process.
        /// </summary>
        public static CultureInfo s_SerializeCulture = new CultureInfo("de-DE");

        /// <summary>
        /// Each static preset returns a new instance, so callers may change the result without
        /// affecting other users of the preset.
        /// </summary>
        public static SerializeOptions Default
        {
            get { return new SerializeOptions(); }
        }

        public static SerializeOptions NoQuestions
        {
            // Also sets WithoutContent, so a test serialized without questions carries no content
            // either.
            get { return new SerializeOptions { WithoutQuestions = true, WithoutContent = true }; }
        }

        public static SerializeOptions NoContent
        {
            get { return new SerializeOptions { WithoutContent = true }; }
        }

        public static SerializeOptions SerializeTestWithRandomlyQuestions
        {
            get { return new SerializeOptions { AddRandomlyAssignedQuestionIds = true }; }
        }

        /// <summary>
        /// Loads the test from dataLayer without loading all referenced items.
        /// </summary>
        public static SerializeOptions TestInfo
        {
            get
            {
                // Non-recursive with depth 0, so referenced items are not loaded.
                return new SerializeOptions(false, 0)
                {
                    WithoutContent = true
                };
            }
        }

        public static SerializeOptions QuickTestInfo
        {
            get
            {
                // Same as TestInfo, but additionally allows the test to be read from the cache.
                return new SerializeOptions(false, 0)
                {
                    WithoutContent = true,
                    LoadTestFromCache = true
                };
            }
        }

        public static SerializeOptions NoCache
        {
            get { return new SerializeOptions {WithoutCache = true}; }
        }

        #endregion

        /// <summary>
        /// Flag, indicates if empty names are allowed or not (for QuestionChoices!)
        /// </summary>
        public bool AllowEmptyName;

        /// <summary>
        /// Flag, indicates if the correctness information should beoutput or not.
        /// </summary>
        public bool CorrectnessInformation = true;

        /// <summary>
        /// Settings flag, indicates if only answer values should be serialized or questions too.
        /// </summary>
        public bool AnswerOnly;

        /// <summary>
        /// Holds the depth of the objects.
        /// </summary>
        public int Depth = -1;

        /// <summary>
        /// Ensures an empty test without questions.
        /// </summary>
        public bool WithoutQuestions;

        /// <summary>
        /// Only non content related information shall be serialized.
        /// Note: without content may only be possible for questions
        /// or other epub like ressources.
        /// </summary>
        public bool WithoutContent;

        /// <summary>
        /// The language id used for search and index retrievals.
        /// If set to default language, all languages are considered.
        /// </summary>
        public int BOLanguageId = 1031;

        /// <summary>
        /// Flag, defines what to do, if questions are not selected fix and the proper number is reached.
        /// Questions are added randomly then.
        /// </summary>
        public bool AddRandomlyAssignedQuestionIds;

        /// <summary>
        /// Copied by the copy constructor but not compared in Equals.
        /// </summary>
        public LongTermOperationFeedbackDelegate OnProgress;

        /// <summary>
        /// Flag, indicates if the binary information should be serialized or not.
        /// </summary>
        public bool StoreBinaryInXml = true;

        /// <summary>
        /// Serializes recunsive all references.
        /// </summary>
        public bool Recursive = true;

        /// <summary>
        /// Loads the test from dataLayer without loading all referenced items.
        /// </summary>
        public bool LoadTestFromCache;

        /// <summary>
        /// Indicates if the object should be loaded from the cache or not.
        /// (Used gor questions and with ResultHandling).
        /// </summary>
        public bool WithoutCache;

        /// <summary>
        /// Defaults: Recursive true, Depth -1, CorrectnessInformation true, StoreBinaryInXml true,
        /// BOLanguageId 1031.
        /// </summary>
        public SerializeOptions()
        {
        }

        /// <summary>
        /// Ctor with settings.
        /// </summary>
        public SerializeOptions(bool recursive, int depth)
        {
            Recursive = recursive;
            Depth = depth;
        }

        public SerializeOptions(bool withoutContent)
        {
            // Every other field keeps its default, so this matches Default except for
            // WithoutContent.
            WithoutContent = withoutContent;
        }

        /// <summary>
        /// copy constructor.
        /// </summary>
        public SerializeOptions(SerializeOptions that)
        {
            // All fields are copied, so a copy equals its source.
            AddRandomlyAssignedQuestionIds = that.AddRandomlyAssignedQuestionIds;
            AllowEmptyName = that.AllowEmptyName;
            AnswerOnly = that.AnswerOnly;
            BOLanguageId = that.BOLanguageId;
            CorrectnessInformation = that.CorrectnessInformation;
            Depth = that.Depth;
            Recursive = that.Recursive;
            WithoutContent = that.WithoutContent;
            WithoutQuestions = that.WithoutQuestions;
            WithoutCache = that.WithoutCache;
            LoadTestFromCache = that.LoadTestFromCache;
            StoreBinaryInXml = that.StoreBinaryInXml;
            OnProgress = that.OnProgress;
        }

        /// <summary>
        /// Checks on the value equality.
        /// </summary>
        /// <param name="obj">One parameter can't be NULL</param>
        public override bool Equals(object obj)
        {
            if (null == obj) return false;

            // Exact type match, so an instance of a derived type never equals a base instance.
            if (GetType() != obj.GetType()) return false;
            SerializeOptions options = (SerializeOptions)obj;

            if (!AddRandomlyAssignedQuestionIds.Equals(options.AddRandomlyAssignedQuestionIds))
                return false;
            if (!AllowEmptyName.Equals(options.AllowEmptyName))
                return false;
            if (!AnswerOnly.Equals(options.AnswerOnly))
                return false;
            if (!BOLanguageId.Equals(options.BOLanguageId))
                return false;
            if (!CorrectnessInformation.Equals(options.CorrectnessInformation))
                return false;
            if (!Depth.Equals(options.Depth))
                return false;
            if (!LoadTestFromCache.Equals(options.LoadTestFromCache))
                return false;
            if (!Recursive.Equals(options.Recursive))
                return false;
            if (!StoreBinaryInXml.Equals(options.StoreBinaryInXml))
                return false;
            if (!WithoutContent.Equals(options.WithoutContent))
                return false;
            if (!WithoutQuestions.Equals(options.WithoutQuestions))
                return false;
            if (!WithoutCache.Equals(options.WithoutCache))
                return false;
            return true;
        }

        /// <summary>
        /// Returns the reference-based hash, so two instances that are equal by value usually hash
        /// differently. Dictionaries and hash sets will not treat them as the same key.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
