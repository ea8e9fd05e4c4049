namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The background a module's learning-path view is drawn on (tblModules.learningPathBackgroundType).
    /// </summary>
    public enum LearningPathBackgroundType
    {
        None = 0
    }
}
