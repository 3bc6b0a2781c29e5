/*
 * Loads the optional settings assembly only when an assembly named MCMv5 is already loaded,
 * reaching its bridge type by reflection so this assembly needs no direct reference to it. Any
 * failure is logged and the default policy stays in use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class McmLoader
    {
        private static Type _bridge;
        internal static void Register()
        {
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "MCMv5")) return;
            try
            {
                // The bridge type is cached, so the assembly file is loaded at most once per
                // session.
                if (_bridge == null)
                    _bridge = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(SubModule).Assembly.Location), "AlneFen.Mcm.dll")).GetType("DRADATO.VillageEnterprisePatch.Mcm.Bridge", true);
                Products.IncludeExistingEnterprises();
                _bridge.GetMethod("Register", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            }
            catch (Exception e) { StartupLog.Write("MCM controls could not register; default gameplay policy remains available: " + e); }
        }
        internal static void Unregister()
        {
            try { _bridge?.GetMethod("Unregister", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null); }
            catch (Exception e) { StartupLog.Write("MCM unregister: " + e); }
            // Runs even when unregistering fails or nothing was registered.
            Policy.SetProvider(null);
        }
    }
}
