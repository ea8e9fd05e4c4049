namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The outcome an action log entry records.
    /// </summary>
    public enum EnumReturnMessage
    {
        Ok = 0
    }
}
