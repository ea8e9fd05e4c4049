namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How a module shows its items to the learner (tblModules.viewMode).
    /// </summary>
    public enum ModuleViewMode
    {
        List = 0,
        Groupings = 1,
        LearningProcess = 2
    }
}
