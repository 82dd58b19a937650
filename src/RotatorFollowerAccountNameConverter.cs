/*
 * Narrows the account list from AccountNameConverter for a JaltaTraAccountRotator property so the
 * rotator's master account is not offered, comparing names without regard to case.
 */
namespace NinjaTrader.NinjaScript.Indicators.JaltaTra
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using NinjaTrader.NinjaScript;

    /// <summary>
    /// The rotation slots' follower account dropdowns must not include the master account.
    /// </summary>
    public sealed class RotatorFollowerAccountNameConverter : AccountNameConverter
    {
        /// <summary>
        /// An instance that is not the rotator gives an empty key, which turns filtering off; a
        /// blank master name falls back to "Sim101".
        /// </summary>
        private static string MasterKeyFromInstance(object instance)
        {
            JaltaTraAccountRotator ind = instance as JaltaTraAccountRotator;
            if (ind == null)
                return string.Empty;
            string m = ind.MasterAccountName;
            if (!string.IsNullOrWhiteSpace(m))
                return m.Trim();
            return "Sim101";
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            StandardValuesCollection sv = base.GetStandardValues(context);
            string master = MasterKeyFromInstance(context != null ? context.Instance : null);
            // With no master key or no base values, the base collection is returned unchanged.
            if (string.IsNullOrEmpty(master) || sv == null || sv.Count == 0)
                return sv;

            List<string> filtered = new List<string>();
            foreach (object o in sv)
            {
                string label = o as string;
                if (label == null)
                    continue;
                // Empty labels are kept, so a blank choice stays available.
                if (string.IsNullOrEmpty(label))
                {
                    filtered.Add(label);
                    continue;
                }
                // Every entry matching the master name, ignoring case, is dropped.
                if (string.Equals(label, master, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                filtered.Add(label);
            }
            return new StandardValuesCollection(filtered);
        }
    }
}
