/*
 * Reads mod settings by key through a provider function supplied at runtime, then clamps them to
 * fixed ranges. Read returns the fallback when no provider is set, when the value has the wrong
 * type, or when the provider throws.
 */
using System;

namespace DRADATO.VillageEnterprisePatch
{
    public static class Policy
    {
        private static Func<string, object> _provider;

        public static void SetProvider(Func<string, object> provider)
        {
            _provider = provider;
        }

        private static T Read<T>(string key, T fallback)
        {
            try
            {
                return _provider?.Invoke(key) is T value ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Clamped to 0..500, so 800 reads as 500 and -3 reads as 0.
        /// </summary>
        public static int FreePatrolTroops => Math.Max(0, Math.Min(500, Read("FreePatrolTroops", 50)));
        public static float DailyWageMultiplier
        {
            get
            {
                float value = Read("DailyWageMultiplier", 0.5f);
                // NaN and infinity fall back to 0.5; other values are clamped to 0..5.
                return float.IsNaN(value) || float.IsInfinity(value) ? 0.5f : Math.Max(0f, Math.Min(5f, value));
            }
        }
        /// <summary>
        /// Unknown keys default to true, so items are allowed unless a setting says otherwise; a
        /// null or empty id is always refused.
        /// </summary>
        public static bool CanBuild(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) && Read("build_" + itemId, true);
        }
        public static bool CanProduce(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) && Read("produce_" + itemId, true);
        }
    }
}
