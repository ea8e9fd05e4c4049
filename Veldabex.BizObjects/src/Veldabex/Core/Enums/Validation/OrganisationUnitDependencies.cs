namespace Veldabex.Core.Enums.Validation
{
    /// <summary>
    /// What still depends on an organisation unit and so blocks changing or deleting it.
    /// </summary>
    public enum OrganisationUnitDependencies
    {
        None = 0,
        Item = 1
    }
}
