using System;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The functions that roles grant.
    /// </summary>
    public class BOFunctions
    {
        /// <summary>
        /// The function of a shortcut, ignoring case; an unknown shortcut throws.
        /// </summary>
        public static Function ParseFunction(string shortcut)
        {
            return (Function)Enum.Parse(typeof(Function), shortcut, true);
        }
    }
}
