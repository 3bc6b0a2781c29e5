/*
 * Product-related pieces: a display record for a selectable item, and two Harmony postfixes on
 * targets resolved by PatchTargetAudit. One replaces production output for items in the added
 * catalog, and the other swaps the sprite path for specific item ids.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    /// <summary>
    /// Name falls back to StringId when the item has no name; Group is stored as given.
    /// </summary>
    public sealed class ProductChoice
    {
        /// <summary>
        /// The stable item id.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The player-facing item name.
        /// </summary>
        public string Name { get; }

        public string Group { get; }

        internal ProductChoice(ItemObject item, string group)
        {
            Id = item.StringId;
            Name = item.Name?.ToString() ?? item.StringId;
            Group = group;
        }
    }

    [HarmonyPatch]
    internal static class ProductionOutputPatch
    {
        private static MethodBase TargetMethod()
        {
            return PatchTargetAudit.BaseOutputMethod;
        }

        [HarmonyPostfix]
        private static void Postfix(ItemObject item, ref float __result)
        {
            // Only a result equal to 6, within 0.0001, is replaced, and only when the catalog has
            // an entry for the item; every other result passes through unchanged.
            if (item == null || Math.Abs(__result - 6f) > 0.0001f) return;
            float output;
            if (AddedProductCatalog.TryGetBaseOutput(item.StringId, out output)) __result = output;
        }
    }

    [HarmonyPatch]
    internal static class ProductionSpritePatch
    {
        internal const string CharcoalSprite = "Crafting\\crafting_materials_charcoal";
        internal const string HorseSprite = "General\\Icons\\Production\\horse";
        /// <summary>
        /// Keys are matched case-insensitively; hunter and charger share the horse sprite, and the
        /// ironIngot ids map one-to-one onto crafting material sprites.
        /// </summary>
        private static readonly Dictionary<string, string> SpriteOverrides =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "charcoal", CharcoalSprite },
            { "ironIngot1", "Crafting\\crafting_materials_crudeiron" },
            { "ironIngot2", "Crafting\\crafting_materials_compositeiron" },
            { "ironIngot3", "Crafting\\crafting_materials_iron" },
            { "ironIngot4", "Crafting\\crafting_materials_steel" },
            { "ironIngot5", "Crafting\\crafting_materials_refinedsteel" },
            { "ironIngot6", "Crafting\\crafting_materials_calradiansteel" },
            { "hunter", HorseSprite }, { "charger", HorseSprite }
        };

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return PatchTargetAudit.MapSpriteMethod;
            yield return PatchTargetAudit.TownSpriteMethod;
        }

        [HarmonyPostfix]
        private static void Postfix(string __0, ref string __result)
        {
            string value;
            if (__0 != null && SpriteOverrides.TryGetValue(__0, out value)) __result = value;
        }
    }
}
