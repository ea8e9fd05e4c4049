namespace Veldabex.Core.Extensions
{
    /// <summary>
    /// Reading optional flags of stored rows.
    /// </summary>
    public static class NullableExtensions
    {
        /// <summary>
        /// The flag's value; false when it is not set.
        /// </summary>
        public static bool GetBool(this bool? value)
        {
            return value ?? false;
        }
    }
}
