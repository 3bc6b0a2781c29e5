/*
 * Harmony patches that hand player-owned enterprise patrols over to this mod's rules while other
 * patrols keep their usual handling. Targets in the dependency are looked up by type and method
 * name through Patrols.DependencyMethod. Most prefixes wrap the raw enterprise argument in Ent and
 * return false to skip the original, or true to let it run. The operating-cost pair passes a
 * computed charge from prefix to postfix through Harmony's __state. The party-size postfix makes
 * the native limit match Patrols.Target for player patrols.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem.Party;

namespace DRADATO.VillageEnterprisePatch
{
    [HarmonyPatch]
    internal static class PatrolMovePatch
    {
        private static MethodBase TargetMethod()
        {
            return Patrols.DependencyMethod("EnterpriseLogicBehavior", "UpdatePatrolBehavior");
        }

        /// <summary>
        /// Always returns false, so the original update never runs for any enterprise, player-owned
        /// or not; Patrols.Hourly must handle every case.
        /// </summary>
        private static bool Prefix(object e)
        {
            Patrols.Hourly(new Ent(e));
            return false;
        }
    }

    [HarmonyPatch]
    internal static class PatrolCreatePatch
    {
        private static MethodBase TargetMethod()
        {
            return Patrols.DependencyMethod("PatrolPartyHelper", "CreatePatrolParty");
        }

        /// <summary>
        /// Only player enterprises get the custom Create; any other enterprise falls through to the
        /// original factory.
        /// </summary>
        private static bool Prefix(object e)
        {
            var enterprise = new Ent(e);
            if (!enterprise.IsPlayer) return true;
            Patrols.Create(enterprise);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class PatrolFreeRosterPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Patrols.DependencyMethod("PatrolPartyHelper", "UpdatePatrolSize");
            yield return Patrols.DependencyMethod("PatrolPartyHelper", "UpdatePatrolQuality");
            yield return Patrols.DependencyMethod("EnterpriseLogicBehavior", "KeepPatrolAlive");
        }

        /// <summary>
        /// Skips the size, quality and keep-alive routines for player patrols, whose roster is
        /// managed elsewhere; all other enterprises run them unchanged.
        /// </summary>
        private static bool Prefix(object e)
        {
            return !new Ent(e).IsPlayer;
        }
    }

    [HarmonyPatch]
    internal static class PatrolSuppliesPatch
    {
        private static MethodBase TargetMethod()
        {
            return Patrols.DependencyMethod("PatrolPartyHelper", "EnsurePartySupplies");
        }

        /// <summary>
        /// A party with no enterprise gives null, and null != true, so the original still runs for
        /// ordinary parties.
        /// </summary>
        private static bool Prefix(MobileParty party)
        {
            return Patrols.GetEnterprise(party)?.IsPlayer != true;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.PartiesSellPrisonerCampaignBehavior), "OnSettlementEntered")]
    internal static class PatrolNativeRansomPatch
    {
        private static bool Prefix(MobileParty mobileParty)
        {
            // Stops native prisoner selling on settlement entry for player patrols only.
            return Patrols.GetEnterprise(mobileParty)?.IsPlayer != true;
        }
    }

    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CampaignBehaviors.PartyUpgraderCampaignBehavior), "UpgradeReadyTroops")]
    internal static class PatrolNativeUpgradePatch
    {
        private static bool Prefix(PartyBase party)
        {
            return Patrols.GetEnterprise(party?.MobileParty)?.IsPlayer != true;
        }
    }

    [HarmonyPatch]
    internal static class PatrolOperatingCostPatch
    {
        private static MethodBase TargetMethod()
        {
            return Patrols.DependencyMethod("EnterpriseLogicBehavior", "ProcessEnterprise");
        }

        /// <summary>
        /// Computed before the original runs, from the enterprise's state at that moment; the
        /// security term is truncated to int. Example: LocalSecurity 30, Level 2 gives 8 + 10 + 10
        /// = 28, and with cost per troop 1 and multiplier 0.5 the state is 14. A negative
        /// multiplier is clamped to 0, giving a state of 0.
        /// </summary>
        private static void Prefix(object e, out float __state)
        {
            var enterprise = new Ent(e);
            int upkeep = 8 + (int)(enterprise.Get<float>("LocalSecurity") / 3f) +
                enterprise.Get<int>("Level") * 5;
            var config = Bridge.Config;
            __state = upkeep * Bridge.Get<float>(config, "PatrolDailyCostPerTroop") *
                System.Math.Max(0f, Bridge.Get<float>(config, "PatrolCostMultiplier"));
        }

        /// <summary>
        /// Subtracts the prefix's amount from AccruedOperatingCosts once the original has finished,
        /// floored at 0. This only happens for player enterprises that have a patrol, a product and
        /// a village settlement while EnableVillagePatrol is on; otherwise the accrued value is
        /// left as the original set it.
        /// </summary>
        private static void Postfix(object e, float __state)
        {
            var enterprise = new Ent(e);
            if (!enterprise.IsPlayer || enterprise.Patrol == null || enterprise.Product == null ||
                enterprise.Village?.Settlement == null ||
                !Bridge.Get<bool>(Bridge.Config, "EnableVillagePatrol")) return;
            enterprise.Set(
                "AccruedOperatingCosts",
                System.Math.Max(
                    0f,
                    enterprise.Get<float>("AccruedOperatingCosts") - __state));
        }
    }

    [HarmonyPatch(typeof(PartyBase), "get_PartySizeLimit")]
    internal static class PatrolLimitPatch
    {
        /// <summary>
        /// Replaces the computed limit for player patrol parties, so native logic sees the same cap
        /// as the recruitment target.
        /// </summary>
        private static void Postfix(PartyBase __instance, ref int __result)
        {
            var enterprise = Patrols.GetEnterprise(__instance.MobileParty);
            if (enterprise?.IsPlayer == true) __result = Patrols.Target(enterprise);
        }
    }
}
