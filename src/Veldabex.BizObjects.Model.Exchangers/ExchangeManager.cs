using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Model.Exchangers
{
    /// <summary>
    /// the exchangers of a mandator (the interfaces its scores and education times are exchanged through),
    /// from its settings Exchanger.&lt;codekey&gt;.Logic
    /// </summary>
    [ComVisible(true)]
    public class ExchangeManager
    {
        /// <summary>
        /// Only keys of exactly three dot-separated parts count. For example, "Exchanger.GDV.Logic"
        /// = "gdvimportpoint" gives AvailableExchangers["GDV"]. A code key that itself contains a
        /// dot makes four parts and is skipped.
        /// </summary>
        public ExchangeManager(IDictionary<string, string> settings)
        {
            AvailableExchangers = new Dictionary<string, ExchangerType>();
            foreach (KeyValuePair<string, string> setting in settings)
            {
                string[] parts = setting.Key.Split('.');
                ExchangerType.ExchangeLogic logic;
                // The key parts are compared case-sensitively, but the value is parsed
                // case-insensitively. Enum.TryParse also accepts a number, so "0" gives
                // GDVIMPORTPOINT. Any other setting is ignored.
                if (parts.Length == 3 && parts[0] == "Exchanger" && parts[2] == "Logic" && Enum.TryParse(setting.Value, true, out logic))
                {
                    AvailableExchangers[parts[1]] = new ExchangerType(logic);
                }
            }
        }

        /// <summary>the exchangers by code key</summary>
        public Dictionary<string, ExchangerType> AvailableExchangers { get; }

        public bool HasDefinedExchangers => AvailableExchangers.Count > 0;
    }

    /// <summary>an exchanger: the logic it exchanges by</summary>
    [ComVisible(true)]
    public class ExchangerType
    {
        /// <summary>
        /// Settings name these members as text, so renaming a member stops those settings from
        /// parsing.
        /// </summary>
        public enum ExchangeLogic
        {
            /// <summary>imports the education points of the GDV (the insurers' association)</summary>
            GDVIMPORTPOINT
        }

        public ExchangerType(ExchangeLogic logic)
        {
            Logic = logic;
        }

        public ExchangeLogic Logic { get; }
    }
}
