namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Which availability bounds of a module apply (tblModules.timeRestrictionType); None is no
    /// restriction.
    /// </summary>
    public enum ModuleTimeRestrictionType
    {
        None = 0
    }
}
