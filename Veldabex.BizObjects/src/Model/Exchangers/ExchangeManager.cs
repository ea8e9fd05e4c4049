using System;
using System.Collections.Generic;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Model.Exchangers
{
    /// <summary>
    /// The exchange rules a mandator defines in its setting ExchangeRules: entries "name:LOGIC",
    /// separated by commas or semicolons; an entry whose logic is unknown is left out.
    /// </summary>
    public class ExchangeManager
    {
        public const string ExchangeRulesSetting = "ExchangeRules";

        public ExchangeManager(Func<string, string> settingReader)
        {
            var exchangers = new Dictionary<string, ExchangerType>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in CommonHelper.GetSettingStringList(ExchangeRulesSetting, settingReader))
            {
                var parts = entry.Split(':');
                ExchangerType.ExchangeLogic logic;
                if (parts.Length == 2 && parts[0].Trim().Length > 0 && Enum.TryParse(parts[1].Trim(), true, out logic))
                {
                    exchangers[parts[0].Trim()] = new ExchangerType(parts[0].Trim(), logic);
                }
            }
            AvailableExchangers = exchangers;
        }

        public IReadOnlyDictionary<string, ExchangerType> AvailableExchangers { get; }

        public bool HasDefinedExchangers => AvailableExchangers.Count > 0;
    }
}
