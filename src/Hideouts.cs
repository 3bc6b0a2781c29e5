/*
 * Lets patrols of the player's village enterprises pick an infested hideout near their village,
 * walk to its gate and start the game's own hideout battle, which the game then resolves itself.
 * TryHandle drives each patrol one step at a time, keeping its chosen target in Orders and a
 * search cooldown in NextSearch, both keyed by patrol and cleared by RegisterEvents.
 * ReserveAssault marks targeted hideouts as busy for other askers. The Harmony prefixes at the end
 * stop patrol encounters with unsafe targets, hold the player away from a running patrol assault,
 * and take over finalizing patrol hideout battles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class Hideouts
    {
        /// <summary>
        /// Times are campaign hours: Started is when the target was chosen, LastProgress is the
        /// last time the path distance fell below BestDistance by more than 0.3, and BestDistance
        /// is the shortest path distance seen so far.
        /// </summary>
        private sealed class Order { internal Settlement Target; internal double Started, LastProgress; internal float BestDistance; }
        /// <summary>
        /// Passed as the asker by IsQuestProtected, so ReserveAssault returns early and a patrol's
        /// own reservation never blocks its own assault.
        /// </summary>
        private static readonly object BusyOwner = new object();
        private static readonly Dictionary<MobileParty, Order> Orders = new Dictionary<MobileParty, Order>();
        /// <summary>
        /// Earliest campaign hour at which a patrol without an order may search again: 6 hours
        /// after each search, 24 after a delayed Cancel.
        /// </summary>
        private static readonly Dictionary<MobileParty, double> NextSearch = new Dictionary<MobileParty, double>();
        internal static void RegisterEvents(object owner) { Orders.Clear(); NextSearch.Clear(); CampaignEvents.IsSettlementBusyEvent.AddNonSerializedListener(owner, ReserveAssault); }
        /// <summary>
        /// Reports at least priority 400 while a patrol hideout battle is running here, or while an
        /// active patrol chose this hideout under 24 hours ago; for example, an order started at
        /// hour 100 still reserves it at hour 110.
        /// </summary>
        private static void ReserveAssault(Settlement settlement, object asker, ref int priority)
        {
            if (asker == BusyOwner || settlement?.Hideout == null) return;
            if (IsPatrolBattle(settlement.Party.MapEvent) || Orders.Any(pair => pair.Key.IsActive && pair.Value.Target == settlement && CampaignTime.Now.ToHours - pair.Value.Started < 24)) priority = Math.Max(priority, 400);
        }
        internal static bool IsPatrolBattle(MapEvent battle) => battle != null && battle.IsHideoutBattle && Patrols.IsPatrol(battle.AttackerSide?.LeaderParty?.MobileParty);
        internal static void Cancel(MobileParty patrol, bool delay = false)
        {
            if (patrol == null) return;
            Orders.Remove(patrol);
            if (delay && Campaign.Current != null) NextSearch[patrol] = CampaignTime.Now.ToHours + 24;
        }
        internal static bool TryHandle(object enterprise, MobileParty patrol)
        {
            if (enterprise == null || patrol == null || !Patrols.SafeForOrders(patrol)) return false;
            var data = new Ent(enterprise);
            // Any of these checks failing drops an existing order with no cooldown; a patrol needs
            // at least 10 healthy members.
            if (!data.IsPlayer || !Options.For(data).ClearHideouts || patrol.IsCurrentlyAtSea || patrol.Party.NumberOfHealthyMembers < 10 || data.Village?.Settlement == null) { Cancel(patrol); return false; }
            double now = CampaignTime.Now.ToHours;
            if (!Orders.TryGetValue(patrol, out Order order))
            {
                if (NextSearch.TryGetValue(patrol, out double next) && now < next) return false;
                // The cooldown is set before searching, so a search that finds nothing also waits
                // 6 hours.
                NextSearch[patrol] = now + 6;
                // The radius setting is clamped to 10..100, so 150 becomes 100 and 5 becomes 10.
                float radius = Math.Max(10, Math.Min(100, Options.For(data).HideoutRadius)); float best = float.MaxValue; Settlement target = null;
                foreach (Hideout hideout in Hideout.All)
                {
                    Settlement candidate = hideout.Settlement;
                    // The hideout must lie within the radius of the village in a straight line,
                    // but the patrol's path to it may be up to three times the radius; the nearest
                    // by path wins.
                    if (data.Village.Settlement.Position.Distance(candidate.Position) > radius || !CanAssault(patrol, candidate)) continue;
                    float candidateDistance = PathDistance(patrol, candidate); if (candidateDistance < best && candidateDistance <= radius * 3) { target = candidate; best = candidateDistance; }
                }
                if (target == null) return false;
                Orders[patrol] = order = new Order { Target = target, Started = now, LastProgress = now, BestDistance = best };
            }
            // Runs on every call, because a hideout can become unsuitable while the patrol is on
            // its way.
            if (!CanAssault(patrol, order.Target)) { patrol.SetMoveModeHold(); Cancel(patrol); return false; }
            float distance = PathDistance(patrol, order.Target);
            if (distance < order.BestDistance - .3f) { order.BestDistance = distance; order.LastProgress = now; }
            // Gives up when the distance is not finite, the order is 24 hours old, or 6 hours pass
            // without progress: started at 100 with last progress at 103, it is abandoned at 109
            // and the patrol waits 24 hours before searching again.
            if (!Finite(distance) || now - order.Started >= 24 || now - order.LastProgress >= 6) { StartupLog.Write("Patrol hideout approach abandoned: " + patrol.StringId + " -> " + order.Target.StringId); patrol.SetMoveModeHold(); Cancel(patrol, true); return false; }
            // Keeps walking unless the patrol is within 0.8 of the gate in a straight line, within
            // 1.2 by path, and on the same navigation face as the gate.
            if (patrol.Position.Distance(order.Target.GatePosition) > .8f || distance > 1.2f || patrol.CurrentNavigationFace.FaceIndex != order.Target.GatePosition.Face.FaceIndex)
            {
                if (patrol.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(patrol);
                // Stops the party AI from replacing the move order with decisions of its own while
                // it approaches.
                patrol.Ai.SetDoNotMakeNewDecisions(true);
                patrol.SetMoveGoToPoint(order.Target.GatePosition, MobileParty.NavigationType.Default);
                return true;
            }
            if (!CanAssault(patrol, order.Target)) return false;
            patrol.SetMoveModeHold();
            if (patrol.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(patrol);
            var hideoutTarget = order.Target;
            // The battle is created with the patrol as attacker; Cancel with delay then keeps the
            // patrol from searching again for 24 hours.
            HideoutEventComponent.CreateHideoutEvent(patrol.Party, hideoutTarget.Party, false);
            Cancel(patrol, true);
            StartupLog.Write("Patrol hideout battle started: " + patrol.StringId + " -> " + hideoutTarget.StringId + "; attacker=" + patrol.Party.NumberOfHealthyMembers + "; native NPC simulation.");
            InformationManager.DisplayMessage(new InformationMessage("Your " + data.Village.Settlement.Name + " patrol is assaulting " + hideoutTarget.Name + "."));
            return true;
        }
        private static float PathDistance(MobileParty patrol, Settlement target)
        {
            float ratio;
            float distance = Campaign.Current.Models.MapDistanceModel.GetDistance(patrol, target, false, MobileParty.NavigationType.Default, out ratio);
            // Returns float.MaxValue when the distance is not finite, is negative, or the reported
            // ratio is below .99, so the search skips the hideout (it exceeds three times the
            // radius) and an approach shows no progress.
            return Finite(distance) && distance >= 0 && ratio >= .99f ? distance : float.MaxValue;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// A true result forbids an assault: no hideout or no campaign, busy for another asker,
        /// tracked by an unfinished quest, or holding a quest party or any hero.
        /// </summary>
        internal static bool IsQuestProtected(Settlement settlement)
        {
            if (settlement?.Hideout == null || Campaign.Current == null) return true;
            if (settlement.IsSettlementBusy(BusyOwner)) return true;
            var manager = Campaign.Current.QuestManager;
            if (manager != null && manager.TrackedObjects.TryGetValue(settlement, out List<QuestBase> tracked) && tracked.Any(quest => !quest.IsFinalized)) return true;
            return settlement.Parties.Any(party => party.IsCurrentlyUsedByAQuest || party.MemberRoster.GetTroopRoster().Any(troop => troop.Character.IsHero));
        }
        private static bool CanAssault(MobileParty patrol, Settlement target)
        {
            // The hideout must be infested, past its next possible attack time, not in a battle,
            // not protected, and free of the player.
            if (target?.Hideout == null || !target.Hideout.IsInfested || !target.Hideout.NextPossibleAttackTime.IsPast || target.Party.MapEvent != null || IsQuestProtected(target) || PlayerAtHideout(target)) return false;
            var actual = target.Parties.ToList();
            // An empty hideout is rejected, and every party inside must be active, out of battle,
            // bandit or bandit boss, not quest-used, and at war with the patrol's faction.
            if (actual.Count == 0 || actual.Any(party => !party.IsActive || party.MapEvent != null || !(party.IsBandit || party.IsBanditBossParty) || party.IsCurrentlyUsedByAQuest || !patrol.MapFaction.IsAtWarWith(party.MapFaction))) return false;
            // Enemy strength adds the hideout's own party to the parties inside; with enemy 40 and
            // the ratio floored at 1.25, the patrol needs at least 50.
            float enemy = target.Party.EstimatedStrength + actual.Sum(party => party.Party.EstimatedStrength);
            float ratio = Math.Max(1.25f, Bridge.Get<float>(Bridge.Config, "PatrolHuntStrengthRatio"));
            return enemy > 0 && patrol.Party.EstimatedStrength >= enemy * ratio;
        }
        private static bool PlayerAtHideout(Settlement target)
        {
            // Returns true when there is no main party, or when the player is in the hideout, in
            // an encounter or battle there, or heading to it within 5 of its gate.
            MobileParty player = MobileParty.MainParty;
            if (player != null && player.CurrentSettlement != target && PlayerEncounter.EncounterSettlement != target && player.MapEvent?.MapEventSettlement != target)
                return player.TargetSettlement == target && player.Position.Distance(target.GatePosition) < 5f;
            return true;
        }
        internal static bool UnsafeTarget(MobileParty target) => target == null || !target.IsActive || target.CurrentSettlement != null || target.IsCurrentlyUsedByAQuest || target.MapEvent?.IsPlayerMapEvent == true || target.MapEvent?.IsHideoutBattle == true;
        /// <summary>
        /// Called before each encounter of a party; a patrol engaging an unsafe target, by default
        /// or short-term behavior, is put on hold instead.
        /// </summary>
        internal static void StopUnsafeChase(MobileParty patrol)
        {
            if (!Patrols.IsPatrol(patrol) || patrol.MapEvent != null) return;
            bool hostile = patrol.DefaultBehavior == AiBehavior.EngageParty && UnsafeTarget(patrol.TargetParty);
            bool shortTerm = patrol.ShortTermBehavior == AiBehavior.EngageParty && UnsafeTarget(patrol.ShortTermTargetParty);
            if (hostile || shortTerm) patrol.SetMoveModeHold();
        }
        /// <summary>
        /// Used as a Harmony prefix result, so returning false stops the game from starting the
        /// encounter.
        /// </summary>
        internal static bool BeforePartyEncounter(PartyBase attacker, PartyBase defender)
        {
            if (attacker == null || defender == null) return true;
            // When the player is involved, the encounter is blocked only if the other side is
            // already in a patrol hideout battle.
            if (attacker == PartyBase.MainParty || defender == PartyBase.MainParty) { if (IsPatrolBattle(attacker == PartyBase.MainParty ? defender.MapEvent : attacker.MapEvent)) { PausePlayerAtAssault(); return false; } return true; }
            var patrol = Patrols.IsPatrol(attacker.MobileParty) ? attacker.MobileParty : Patrols.IsPatrol(defender.MobileParty) ? defender.MobileParty : null;
            if (patrol == null) return true;
            PartyBase target = patrol.Party == attacker ? defender : attacker;
            // Patrols never start encounters with settlements, so a hideout is entered only
            // through the battle created in TryHandle.
            if (((target.IsMobile && UnsafeTarget(target.MobileParty)) || target.IsSettlement || attacker.MapEvent?.IsPlayerMapEvent == true || defender.MapEvent?.IsPlayerMapEvent == true))
            {
                if (patrol.MapEvent == null) patrol.SetMoveModeHold();
                return false;
            }
            return true;
        }
        internal static void PausePlayerAtAssault() { MobileParty.MainParty?.SetMoveModeHold(); InformationManager.DisplayMessage(new InformationMessage("An enterprise patrol is already assaulting this hideout. Wait for its battle to finish.")); }
        /// <summary>
        /// Returning false skips the game's own finalize for patrol battles the player did not
        /// join; on victory, bandits not used by a quest are pushed out of the hideout and told to
        /// leave the main party alone, an emptied hideout is hidden, and the next attack time is
        /// reset.
        /// </summary>
        internal static bool BeforeFinalize(HideoutEventComponent component)
        {
            MapEvent battle = component.MapEvent;
            if (!IsPatrolBattle(battle) || battle.IsPlayerMapEvent) return true;
            Settlement hideout = battle.MapEventSettlement;
            bool won = battle.BattleState == BattleState.AttackerVictory;
            if (won && hideout?.Hideout != null)
            {
                foreach (MobileParty actual in hideout.Parties.ToList())
                    if ((actual.IsBandit || actual.IsBanditBossParty) && !actual.IsCurrentlyUsedByAQuest) { LeaveSettlementAction.ApplyForParty(actual); actual.Ai.SetDoNotAttackMainParty(3); }
                if (!hideout.Parties.Any()) hideout.IsVisible = false;
                hideout.Hideout.SetNextPossibleAttackTime(Campaign.Current.Models.HideoutModel.HideoutHiddenDuration);
            }
            StartupLog.Write("Patrol hideout battle ended: " + hideout?.StringId + "; result=" + battle.BattleState);
            InformationManager.DisplayMessage(new InformationMessage(won ? "Your patrol cleared " + hideout?.Name + "." : "Your patrol's assault on " + hideout?.Name + " failed."));
            return false;
        }
    }
    [HarmonyPatch(typeof(EncounterManager), "HandleEncounterForMobileParty")] internal static class PatrolChaseSafetyPatch { private static void Prefix(MobileParty mobileParty) => Hideouts.StopUnsafeChase(mobileParty); }
    [HarmonyPatch(typeof(EncounterManager), "StartPartyEncounter")] internal static class PatrolEncounterSafetyPatch { private static bool Prefix(PartyBase attackerParty, PartyBase defenderParty) => Hideouts.BeforePartyEncounter(attackerParty, defenderParty); }
    [HarmonyPatch(typeof(EncounterManager), "StartSettlementEncounter")] internal static class PatrolSettlementSafetyPatch
    {
        private static bool Prefix(MobileParty attackerParty, Settlement settlement)
        {
            // The player is held back from a hideout where a patrol battle is running, and patrols
            // may never enter a hideout as a settlement encounter.
            if (attackerParty == MobileParty.MainParty && Hideouts.IsPatrolBattle(settlement?.Party.MapEvent)) { Hideouts.PausePlayerAtAssault(); return false; }
            if (Patrols.IsPatrol(attackerParty) && settlement?.Hideout != null)
            {
                if (attackerParty.MapEvent == null) attackerParty.SetMoveModeHold();
                return false;
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(HideoutEventComponent), "OnBeforeMapEventFinalize")] internal static class PatrolHideoutFinalizePatch { private static bool Prefix(HideoutEventComponent __instance) => Hideouts.BeforeFinalize(__instance); }
}
