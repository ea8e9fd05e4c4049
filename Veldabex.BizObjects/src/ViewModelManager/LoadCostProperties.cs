/*
 * Loads an item's costs, cancellation policy and prerequisites from BOItems.GetItemData into the
 * costs tab properties.
 */
using System;
using System.Data;
using System.Globalization;
using Veldabex.Core.Helper;
using Veldabex.Web.UI.ViewModel.Tabs;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.ViewModelManager
{
    public static class LoadCostProperties
    {
        public static void Load(Guid id, CultureInfo cultureInfo, CostsTab.Properties props)
        {
            DataRow dataRow = BOItems.GetItemData(id);
            decimal? costs = CommonHelper.GetDecimal(dataRow[Columns.COSTS]);
            // A cost is shown as € followed by the amount formatted for cultureInfo, and a null
            // cost is shown as "-".
            props.Costs.SetValue(costs.HasValue ? $"€ {CommonHelper.DecimalToStringRegional(costs.Value, cultureInfo)}" : "-");
            // Text columns go through ToString, so a DBNull value becomes an empty string.
            props.Cancelation.SetValue(dataRow[Columns.CANCELATION].ToString());
            props.Prerequisites.SetValue(dataRow[Columns.REQUIREMENTS].ToString());
        }

        internal static class Columns
        {
            public const string COSTS = "costs";
            public const string CANCELATION = "cancellationPolicy";
            public const string REQUIREMENTS = "requirements";
        }
    }
}
