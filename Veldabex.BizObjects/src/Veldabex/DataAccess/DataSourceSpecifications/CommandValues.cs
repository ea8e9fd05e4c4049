using System.Data;

namespace Veldabex.DataAccess.DataSourceSpecifications
{
    /// <summary>
    /// Named argument values for Dapper calls on a data source, so positional arguments say what they mean.
    /// </summary>
    public static class CommandValues
    {
        /// <summary>The command runs outside any transaction.</summary>
        public const IDbTransaction TransactionNotUsed = null;
    }
}
