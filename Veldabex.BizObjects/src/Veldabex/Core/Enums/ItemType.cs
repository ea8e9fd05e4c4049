namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The kinds of learning items. The names are used in setting keys
    /// ("LearnerDesktop.UI.ItemInfoViews.WBT.Tabs.Details.Visible").
    /// </summary>
    public enum ItemType
    {
        Unknown = 0,
        Theme = 1,
        Test = 2,
        Training = 3,
        Module = 4,
        Document = 5,
        Link = 6,
        Video = 7,
        TrainingEvent = 8,
        /// <summary>A training event held in presence, as the training models name it.</summary>
        Presencetraining = TrainingEvent,
        EduOffer = 9,
        WBT = 10,
        DataExchange = 11,
        /// <summary>A feedback questionnaire of the test engine.</summary>
        Feedback = 12,
        /// <summary>A learning program (theme), as the desktop's links name it.</summary>
        ContentTheme = Theme,
        /// <summary>A training title, as the desktop's links name it.</summary>
        Product = Training,
        TRN = Training,
        TRAINING = Training,
        /// <summary>Key for a setting that applies to every item type.</summary>
        AllItemTypes = 98,
        /// <summary>Number of item types; stands for "no specific type" in setting keys.</summary>
        SI_ItemTypeCount = 99,
        Course = 150,
        CreditPoint = 151,
        Recertification = 152,
        DocumentAcknowledgement = 153,
        TCT = 154,
        E_LEARNING = 155,
        INTERACTIVE_STUDY = 156,
        QUESTIONNAIRE = 157,
        EXAM = 158,
        SURVEY = 159,
        APPOINTMENT = 160,
        Question = 161,
        Qcm = 162,
        Dialog = 163,
        Library = 164,
        LongPresentation = 165,
        Html = 166,
        MultimediaObject = 167,
        Task = 168,
        SCORM = 169,
        Poll = 170,
        /// <summary>A poll of the test engine, as the tests name it.</summary>
        Polls = Poll,
        DynamicTest = 171,
        TrainingInstance = 172,
        Event = 173,
        MtMediaReference = 174,
        PlainHtml = 175,
        File = 176,
        TrainingInstanceEvent = 177,
        ExtUnknownScorable = 178,
        ExtIgnoreQcmImport = 179,
        ExtNoTas = 180,
        ExtTasOnly = 181
    }
}
