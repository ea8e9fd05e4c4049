namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Why a user's test status was changed; stored as an int.
    /// </summary>
    public enum UserTestStateChangeReason
    {
        Undefined = 0,
        LastTestsessionDeleted = 1
    }
}
