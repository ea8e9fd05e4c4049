namespace Veldabex.Core.Enums
{
    /// <summary>
    /// A person's gender as stored with the user; the names are used in resource keys
    /// ("LearnerDesktop.User.Gender.Female").
    /// </summary>
    public enum Gender
    {
        Undefined = 0,
        None = Undefined,
        NONE = Undefined,
        not_specified = Undefined,
        Unknown = Undefined,
        Male = 1,
        Female = 2
    }
}
