namespace Veldabex.Core.Enums
{
    /// <summary>
    /// A user's position in an organisation unit; stored as tblUserOrganisationUnits.position.
    /// </summary>
    public enum OrganisationUnitPosition
    {
        IsMember = 0,
        IsManager = 1,
        IsDelegate = 2
    }
}
