namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Whether an education offer is mandatory for the learners it is assigned to.
    /// </summary>
    public enum MandatorySelection
    {
        Optional = 0,
        Mandatory = 1
    }
}
