namespace Veldabex.Core.Enums.Filtering
{
    /// <summary>Whether an education card lists the items or the qualifications (@optionMode).</summary>
    public enum OptionMode
    {
        Items = 0,
        Qualification = 1
    }
}
