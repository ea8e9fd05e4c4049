namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Which training titles the trainings drop-down filter offers.
    /// </summary>
    public enum TrainingTitlesSelectionType
    {
        All = 0,
        WithTrainings = 1
    }
}
