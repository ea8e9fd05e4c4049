namespace Veldabex.Core.Enums.Filtering
{
    /// <summary>Where an education card is shown (@learnerMode): administration or the learner's own view.</summary>
    public enum EducationCardArea
    {
        Admin = 0,
        Learner = 1
    }
}
