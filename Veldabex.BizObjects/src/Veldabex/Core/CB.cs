using Veldabex.Core.Enums;

namespace Veldabex.Core
{
    /// <summary>
    /// Functions with a fixed meaning for the business objects.
    /// </summary>
    public static class CB
    {
        /// <summary>
        /// The function that grants full access to every item, whatever its owner, organisation
        /// units and global right.
        /// </summary>
        public const Function FunctionFullDataAccess = Function.SHOW_ITEMS_FULL;
    }
}
