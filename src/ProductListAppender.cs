/*
 * Extends the item arrays returned by three native product-list getters with extra item ids from
 * AddedProductCatalog, resolving each id through the game's object registry after the native
 * getter returns. Duplicates and nulls are dropped, and unresolved ids are logged unless the
 * caller opts out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class ProductListAppender
    {
        // Appending is idempotent and all IDs are resolved after each native
        // getter returns. The original catalogues and game save IDs are never redefined.
        internal static void Append(
            ref ItemObject[] result, IEnumerable<string> itemIds, bool reportMissing = true)
        {
            // Starts from the native list minus its null entries; a null list becomes empty.
            List<ItemObject> merged = (result ?? []).Where(item => item != null).ToList();
            // Case-insensitive set of ids already listed; present.Add fails for duplicates, which
            // is why repeated calls leave the list unchanged. For example, native [B] with ids
            // "B", "C", "C" gives [B, C].
            HashSet<string> present = new(merged.Select(item => item.StringId), StringComparer.OrdinalIgnoreCase);
            MBObjectManager objects = MBObjectManager.Instance;
            // Without the registry no id can be resolved, so the filtered native list is returned
            // as is.
            if (objects == null)
            {
                StartupLog.Write(
                    "Product list was requested before Bannerlord's object registry was " +
                    "available; the original list was left unchanged.");
                result = merged.ToArray();
                return;
            }
            foreach (string itemId in itemIds)
            {
                ItemObject item = objects.GetObject<ItemObject>(itemId);
                // Only a failed lookup is logged as missing; a found item that is already listed
                // is skipped quietly.
                if (item != null && present.Add(item.StringId)) merged.Add(item);
                else if (item == null && reportMissing)
                    StartupLog.Write("Village-production item was not registered: " + itemId);
            }
            result = merged.ToArray();
        }
    }

    [HarmonyPatch]
    internal static class RawProductListPatch
    {
        private static System.Reflection.MethodBase TargetMethod() => PatchTargetAudit.RawProductsGetter;

        [HarmonyPostfix]
        private static void Postfix(ref ItemObject[] __result)
        {
            ProductListAppender.Append(ref __result, AddedProductCatalog.BaseRawItems, reportMissing: true);
            // WarSails ids use reportMissing false, so unregistered ids are skipped without a log
            // line. The base raw list is appended first, so its items keep the earlier positions.
            ProductListAppender.Append(ref __result, AddedProductCatalog.WarSailsRawItems, reportMissing: false);
        }
    }

    [HarmonyPatch]
    internal static class RidingProductListPatch
    {
        private static System.Reflection.MethodBase TargetMethod() => PatchTargetAudit.HorseProductsGetter;

        [HarmonyPostfix]
        private static void Postfix(ref ItemObject[] __result)
        {
            ProductListAppender.Append(ref __result, AddedProductCatalog.RidingItems, reportMissing: true);
        }
    }

    [HarmonyPatch]
    internal static class WarHorseProductListPatch
    {
        private static System.Reflection.MethodBase TargetMethod() => PatchTargetAudit.WarHorseProductsGetter;

        [HarmonyPostfix]
        private static void Postfix(ref ItemObject[] __result)
        {
            ProductListAppender.Append(ref __result, AddedProductCatalog.WarHorseItems, reportMissing: true);
        }
    }
}
