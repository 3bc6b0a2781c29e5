/*
 * The add-on's settings through the settings library: global settings for the patrol wages and,
 * per product the add-on knows (Products.Choices, grouped as there), a build and a produce toggle,
 * kept under the keys Policy reads. McmLoader reaches this class by name, so the add-on itself
 * needs no reference to the library.
 */
using System.Collections.Generic;
using System.Linq;
using MCM.Abstractions.Base.Global;
using MCM.Abstractions.FluentBuilder;
using MCM.Common;

namespace DRADATO.VillageEnterprisePatch.Mcm
{
    public static class Bridge
    {
        static FluentGlobalSettings _settings;
        static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>Runs at every session launch, so settings already registered are replaced.</summary>
        public static void Register()
        {
            Unregister();
            Values.Clear();
            // The library answers null when it cannot build settings; Policy then keeps its defaults.
            ISettingsBuilder builder = BaseSettingsBuilder.Create("DRADATO_VillageEnterprisePatch", "[DRADATO] Village Enterprise Patch")
                ?.CreateGroup("Patrols", group => group
                    .AddInteger("FreePatrolTroops", "Free patrol troops", 0, 500, Ref("FreePatrolTroops", 50), p => p.SetHintText("Troops of each patrol that draw no wage."))
                    .AddFloatingInteger("DailyWageMultiplier", "Daily wage multiplier", 0f, 5f, Ref("DailyWageMultiplier", 0.5f), p => p.SetHintText("Scales the native wage of the paid troops.")));
            foreach (IGrouping<string, ProductChoice> products in Products.Choices.GroupBy(c => c.Group))
                builder.CreateGroup(products.Key, group =>
                {
                    foreach (ProductChoice product in products)
                        group.AddBool("build_" + product.Id, "Allow new " + product.Name + " enterprises", Ref("build_" + product.Id, true), null)
                             .AddBool("produce_" + product.Id, "Let your " + product.Name + " enterprises produce", Ref("produce_" + product.Id, true), null);
                });
            _settings = builder.BuildAsGlobal();
            _settings.Register();
            Policy.SetProvider(key => Values.TryGetValue(key, out object value) ? value : null);
        }

        public static void Unregister()
        {
            _settings?.Unregister();
            _settings = null;
        }

        static ProxyRef<T> Ref<T>(string key, T initial)
        {
            Values[key] = initial;
            return new ProxyRef<T>(() => (T)Values[key], value => Values[key] = value);
        }
    }
}
