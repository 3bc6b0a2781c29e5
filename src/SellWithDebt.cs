/*
 * Two Harmony patches on enterprise methods that are looked up by name on types resolved through
 * Bridge.Type. A prefix stops a sale of the player's enterprise while wages are owed, and a
 * postfix clears the removed enterprise's settings and refunds its unused reserve through
 * Options.Remove.
 */
using System;
using System.Reflection;
using HarmonyLib;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    [HarmonyPatch]
    internal static class SellWithDebt
    {
        static MethodBase TargetMethod() { return AccessTools.Method(Bridge.Type("VillageEnterpriseMenus"), "SellEnterprise"); }
        /// <summary>
        /// Returning false skips SellEnterprise entirely; enterprises not owned by the player, or
        /// owing nothing, sell normally.
        /// </summary>
        static bool Prefix() { Ent e = Bridge.Current; if (e?.IsPlayer != true || Options.For(e).WageDebt == 0) return true; Menus.Notice("Pay the patrol's outstanding wages before selling this enterprise."); return false; }
    }
    [HarmonyPatch]
    internal static class EnterpriseRemoval
    {
        static MethodBase TargetMethod() { return AccessTools.Method(Bridge.Type("EnterpriseStateBehavior"), "RemoveEnterprise"); }
        /// <summary>
        /// The first argument of RemoveEnterprise is wrapped as an Ent; Remove then pays reserve
        /// minus debt to the owner and drops the entry.
        /// </summary>
        static void Postfix(object __0) { if (__0 != null) Options.Remove(new Ent(__0)); }
    }
}
