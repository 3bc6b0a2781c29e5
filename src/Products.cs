/*
 * Builds a catalogue of enterprise products from the chooser menus the game builds and from
 * existing enterprises. Each item is grouped by the menu that offered it, and a sorted copy is
 * exposed through Choices. Harmony patches on the enterprise menus consult Policy to grey out
 * disabled products and veto their purchase, and a production postfix zeroes the daily output of
 * disabled products in player-owned enterprises. A separate group of patches watches the two
 * banner-piece quests and, after a simulated hideout win, runs the quest's own menu callback. The
 * catalogue is shared static state guarded by one lock, so menu hooks and readers may run in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    public static class Products
    {
        /// <summary>
        /// Guards Catalog for every read and write, because the menu patches and Choices reach it
        /// from separate entry points.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by item StringId with an ordinal, case-sensitive comparison, so each product
        /// appears once whichever route found it.
        /// </summary>
        private static readonly Dictionary<string, ProductChoice> Catalog = new(StringComparer.Ordinal);
        /// <summary>
        /// Group for items that came from no known chooser menu; it is also the marker that lets a
        /// named group replace an entry but never the reverse.
        /// </summary>
        private const string OtherGroup = "Other enterprise products";

        /// <summary>
        /// Returns a new array on each call, ordered by group, then name, then id, so callers can
        /// iterate it without holding the lock; for example, "Animals" entries come before "Food".
        /// </summary>
        public static ProductChoice[] Choices
        {
            get
            {
                lock (Sync)
                    return Catalog.Values
                        .OrderBy(p => p.Group)
                        .ThenBy(p => p.Name)
                        .ThenBy(p => p.Id)
                        .ToArray();
            }
        }

        internal static void Reset()
        {
            // Empties the catalogue; entries return only when chooser menus are built again or
            // existing enterprises are observed.
            lock (Sync) Catalog.Clear();
        }

        internal static void Observe(string menuId, IEnumerable<ItemObject> items)
        {
            // Unknown menu ids fall back to OtherGroup rather than being skipped, so no offered
            // item is lost.
            string group = menuId switch
            {
                "village_enterprise_choose_food" => "Food",
                "village_enterprise_choose_animal" => "Animals",
                "village_enterprise_choose_raw" => "Raw materials and ingots",
                "village_enterprise_choose_horses" => "Riding and pack animals",
                "village_enterprise_choose_war_horses" => "War horses",
                _ => OtherGroup,
            };
            lock (Sync)
            {
                // A null sequence is treated as empty, and null items or items without a StringId
                // are skipped because they cannot be keyed.
                foreach (ItemObject item in items ?? [])
                {
                    if (item == null || string.IsNullOrEmpty(item.StringId)) continue;
                    // Named groups always overwrite, while OtherGroup only fills gaps: if "Food"
                    // lists an item already stored under OtherGroup, the item moves to "Food", but
                    // a later OtherGroup sighting never demotes it.
                    if (group != OtherGroup || !Catalog.ContainsKey(item.StringId))
                        Catalog[item.StringId] = new ProductChoice(item, group);
                }
            }
        }

        /// <summary>
        /// Reads the product of every enterprise Bridge.All returns; items already in the catalogue
        /// keep their group.
        /// </summary>
        public static void IncludeExistingEnterprises()
        {
            // The native maintain-enterprise menu is not the only supported base
            // state. Include every item carried by an existing enterprise even
            // when its category opener does not pass through the patched helper.
            ObserveExisting(Bridge.All().Select(e => e.Product));
        }

        internal static void ObserveExisting(IEnumerable<ItemObject> items)
        {
            lock (Sync)
            {
                // Category-aware menu options usually arrive first. Use this
                // broader fallback only for products that no chooser exposed.
                foreach (ItemObject item in items ?? [])
                {
                    // Uses the same key rules as Observe, but this path only adds missing items
                    // and never overwrites, so a group set by a chooser menu survives.
                    if (item != null && !string.IsNullOrEmpty(item.StringId) &&
                        !Catalog.ContainsKey(item.StringId))
                        Catalog[item.StringId] = new ProductChoice(item, OtherGroup);
                }
            }
        }

        internal static void ApplyAvailability(MenuCallbackArgs args, ItemObject item)
        {
            // Null items and products that Policy allows leave the menu option untouched; only
            // disabled products are greyed out with an explaining tooltip.
            if (item == null || Policy.CanBuild(item.StringId)) return;
            args.IsEnabled = false;
            args.Tooltip = new TextObject("This enterprise product is disabled in [DRADATO] Village Enterprise Patch settings.");
        }

        /// <summary>
        /// The result is used as a Harmony prefix result: true lets the native purchase run, and
        /// false skips it after telling the player why. A null item also counts as refused.
        /// </summary>
        internal static bool CanPurchase(ItemObject item)
        {
            if (item != null && Policy.CanBuild(item.StringId)) return true;
            InformationManager.DisplayMessage(new InformationMessage(
                "This enterprise product is disabled in [DRADATO] Village Enterprise Patch settings."));
            return false;
        }
    }

    [HarmonyPatch]
    internal static class CaptureEnterpriseProducts
    {
        /// <summary>
        /// Resolves AddChooseMenu on the menu type supplied by PatchTargetAudit; the postfix
        /// receives the same menu id and item array that the native call received.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(PatchTargetAudit.MenusType, "AddChooseMenu");
        private static void Postfix(string menuId, ItemObject[] items) => Products.Observe(menuId, items);
    }

    [HarmonyPatch]
    internal static class EnterpriseProductAvailability
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(PatchTargetAudit.MenusType, "SetProductPurchaseOptionText");
        /// <summary>
        /// Runs after the native text is set, so only the enabled flag and the tooltip change,
        /// never the label.
        /// </summary>
        private static void Postfix(MenuCallbackArgs args, ItemObject item) => Products.ApplyAvailability(args, item);
    }

    [HarmonyPatch]
    internal static class EnterpriseProductPurchase
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(PatchTargetAudit.MenusType, "CreateEnterpriseWithItem");
        /// <summary>
        /// Returning false from a Harmony prefix skips CreateEnterpriseWithItem, so no enterprise
        /// is created for a disabled product.
        /// </summary>
        private static bool Prefix(ItemObject item) => Products.CanPurchase(item);
    }

    [HarmonyPatch]
    internal static class EnterpriseProductionPolicy
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseProductionModel"), "CalculateDailyProduction");

        /// <summary>
        /// __0 is the first argument of CalculateDailyProduction; it is wrapped in Ent to read the
        /// owner and the product.
        /// </summary>
        private static void Postfix(object __0, ref float __result)
        {
            if (__0 == null) return;
            Ent e = new(__0);
            // Apply the player's choice only to the enterprises owned by the player.
            if (e.IsPlayer && e.Product != null && !Policy.CanProduce(e.Product.StringId)) __result = 0f;
        }
    }

    internal static class QuestAssault
    {
        /// <summary>
        /// Full type names are resolved by reflection at run time, and any name that does not
        /// resolve is dropped, so a missing quest type yields no target instead of an error.
        /// </summary>
        private static readonly string[] QuestNames =
        [
            "StoryMode.Quests.FirstPhase.ArzagosBannerPieceQuest",
            "StoryMode.Quests.FirstPhase.IstianasBannerPieceQuest",
        ];

        private static IEnumerable<Type> QuestTypes()
            => QuestNames.Select(AccessTools.TypeByName).Where(type => type != null);

        /// <summary>
        /// Yields one OnMapEventEnded(MapEvent) method per resolved quest type; these are the
        /// Harmony targets of NativeBannerSimulationResult.
        /// </summary>
        internal static IEnumerable<System.Reflection.MethodBase> Targets()
            => QuestTypes().Select(type => AccessTools.Method(
                type, "OnMapEventEnded", [typeof(TaleWorlds.CampaignSystem.MapEvents.MapEvent)]));

        /// <summary>
        /// Checks that each quest type still has the private members the other methods read by
        /// name: _hideout typed Settlement, an enum _hideoutBattleEndState with a Victory member,
        /// and void OnMapEventEnded and OnGameMenuOpened. The first mismatch fills error with that
        /// type's name and returns false; otherwise error is null.
        /// </summary>
        internal static bool Validate(out string error)
        {
            foreach (Type type in QuestTypes())
            {
                var hideout = AccessTools.Field(type, "_hideout");
                var state = AccessTools.Field(type, "_hideoutBattleEndState");
                var quest = AccessTools.Method(
                    type, "OnMapEventEnded", [typeof(TaleWorlds.CampaignSystem.MapEvents.MapEvent)]);
                var callback = AccessTools.Method(
                    type, "OnGameMenuOpened", [typeof(TaleWorlds.CampaignSystem.GameMenus.MenuCallbackArgs)]);

                if (hideout?.FieldType == typeof(TaleWorlds.CampaignSystem.Settlements.Settlement) &&
                    state?.FieldType.IsEnum == true && state.FieldType.GetEnumNames().Contains("Victory") &&
                    quest?.ReturnType == typeof(void) && callback?.ReturnType == typeof(void)) continue;
                error = "The native banner quest callback layout is unsupported: " + type.FullName + ".";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Every condition must hold: a player simulation of a hideout battle that the main party
        /// led as attacker and won against the hideout's own party, not the send-troops variant.
        /// The battle must also match the current player encounter while the player is at that
        /// hideout. Any null along the way gives false.
        /// </summary>
        internal static bool IsCompletedPlayerSimulation(TaleWorlds.CampaignSystem.MapEvents.MapEvent battle)
        {
            return battle != null && battle.IsPlayerSimulation && battle.IsHideoutBattle &&
                   battle.IsPlayerMapEvent && battle.PlayerSide ==
                       TaleWorlds.Core.BattleSideEnum.Attacker && battle.WinningSide ==
                       TaleWorlds.Core.BattleSideEnum.Attacker && battle.MapEventSettlement?.IsHideout == true &&
                   battle.AttackerSide?.LeaderParty == TaleWorlds.CampaignSystem.Party.PartyBase.MainParty &&
                   battle.DefenderSide?.LeaderParty == battle.MapEventSettlement.Party &&
                   battle.Component is TaleWorlds.CampaignSystem.MapEvents.HideoutEventComponent
                       { IsSendTroops: false } &&
                   TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current != null &&
                   !TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current.ForceHideoutSendTroops &&
                   TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Battle == battle &&
                   TaleWorlds.CampaignSystem.Settlements.Settlement.CurrentSettlement ==
                       battle.MapEventSettlement;
        }

        internal static bool HasPendingNativeVictory(
            object quest, TaleWorlds.CampaignSystem.Settlements.Settlement hideout)
        {
            // Only an ongoing, unfinalized quest of one of the two listed types qualifies; any
            // other object, or a null hideout, gives false before any reflection runs.
            if (quest is not TaleWorlds.CampaignSystem.QuestBase { IsFinalized: false, IsOngoing: true } ||
                hideout == null || !QuestNames.Contains(quest.GetType().FullName)) return false;
            Type type = quest.GetType();
            // Compares the quest's stored hideout by reference, then compares the end state by
            // enum name, matching the "Victory" check in Validate.
            return AccessTools.Field(type, "_hideout").GetValue(quest) == hideout &&
                AccessTools.Field(type, "_hideoutBattleEndState").GetValue(quest)?.ToString() == "Victory";
        }

        internal static void CompletePendingVictory(
            object quest, TaleWorlds.CampaignSystem.MapEvents.MapEvent battle)
        {
            // Both checks run first, so the callback fires only when the quest has already
            // recorded a victory at the hideout of this exact simulated battle.
            if (!IsCompletedPlayerSimulation(battle) || !HasPendingNativeVictory(quest, battle.MapEventSettlement)) return;
            try
            {
                // Passes null as the MenuCallbackArgs argument.
                AccessTools.Method(quest.GetType(), "OnGameMenuOpened", [typeof(
                    TaleWorlds.CampaignSystem.GameMenus.MenuCallbackArgs)])
                    .Invoke(quest, [null]);
            }
            catch (System.Reflection.TargetInvocationException exception)
            {
                // Reflection wraps exceptions from the callback in TargetInvocationException; the
                // inner exception is logged and not rethrown, so the map event postfix carries on.
                // Other exception types are not caught here.
                StartupLog.Write("Native banner quest completion callback failed: " +
                    quest.GetType().Name + ": " + (exception.InnerException ?? exception));
            }
        }
    }

    [HarmonyPatch]
    internal static class NativeBannerSimulationResult
    {
        /// <summary>
        /// Harmony skips this patch class when Prepare returns false, so when no quest type
        /// resolves, nothing is patched.
        /// </summary>
        private static bool Prepare() => QuestAssault.Targets().Any();
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => QuestAssault.Targets();
        /// <summary>
        /// __instance is the quest object whose OnMapEventEnded has just run.
        /// </summary>
        private static void Postfix(object __instance, TaleWorlds.CampaignSystem.MapEvents.MapEvent mapEvent)
            => QuestAssault.CompletePendingVictory(__instance, mapEvent);
    }
}
