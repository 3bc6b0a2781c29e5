/*
 * Registers a conversation tree for player-owned patrols. A greeting from the "start" token leads
 * to an orders hub with four player choices: manage troops and prisoners, open the patrol's item
 * stash, hear a status report, or leave. The two screen options close the conversation and open
 * their screen only after it ends, re-checking the patrol first. The status report is rebuilt by a
 * consequence before its reply line reads the text variable.
 */
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class PatrolTalk
    {
        internal static void Register(CampaignGameStarter starter)
        {
            // IsOwnedPatrol is both the gate and the setter of DRADATO_VE_PATROL_HOME, so the
            // greeting's placeholder is only filled when this condition has run.
            starter.AddDialogLine("dradato_ve_patrol_start", "start", "dradato_ve_patrol_orders", "{=dradato_ve_patrol_greeting}We are guarding {DRADATO_VE_PATROL_HOME}. What are your orders?", IsOwnedPatrol, null, 220);
            starter.AddPlayerLine("dradato_ve_patrol_prisoners", "dradato_ve_patrol_orders", "dradato_ve_patrol_transfer_reply", "{=dradato_ve_patrol_transfer}Let me inspect your troops and prisoners.", IsOwnedPatrol, null);
            starter.AddDialogLine("dradato_ve_patrol_transfer_reply", "dradato_ve_patrol_transfer_reply", "close_window", "{=dradato_ve_patrol_transfer_yes}Of course. You may take prisoners or transfer soldiers to and from our patrol.", null, OpenTroops);
            starter.AddPlayerLine("dradato_ve_patrol_loot", "dradato_ve_patrol_orders", "dradato_ve_patrol_loot_reply", "{=dradato_ve_patrol_loot}Let me see the supplies and loot you are carrying.", IsOwnedPatrol, null);
            starter.AddDialogLine("dradato_ve_patrol_loot_reply", "dradato_ve_patrol_loot_reply", "close_window", "{=dradato_ve_patrol_loot_yes}Here is our inventory. Leave us some food for the road.", null, OpenItems);
            // SetStatus runs as the player line's consequence, so DRADATO_VE_PATROL_REPORT is
            // written before the reply line below shows it.
            starter.AddPlayerLine("dradato_ve_patrol_status", "dradato_ve_patrol_orders", "dradato_ve_patrol_status_reply", "{=dradato_ve_patrol_status}Report your strength and funding.", IsOwnedPatrol, SetStatus);
            // Returns to the orders token rather than closing, so the player can pick another
            // option after the report.
            starter.AddDialogLine("dradato_ve_patrol_status_reply", "dradato_ve_patrol_status_reply", "dradato_ve_patrol_orders", "{=dradato_ve_patrol_report}{DRADATO_VE_PATROL_REPORT}", null, null);
            // Has no condition, so it is offered whenever the orders hub is reached.
            starter.AddPlayerLine("dradato_ve_patrol_leave", "dradato_ve_patrol_orders", "close_window", "{=dradato_ve_patrol_continue}Carry on.", null, Leave);
        }

        /// <summary>
        /// Returns false for parties that are not player enterprise patrols, that are inside a map
        /// event, or that are inactive; the patrol is only dereferenced after the enterprise check
        /// has passed.
        /// </summary>
        private static bool IsOwnedPatrol()
        {
            MobileParty patrol = MobileParty.ConversationParty;
            Ent enterprise = Patrols.GetEnterprise(patrol);
            if (enterprise?.IsPlayer != true || patrol.MapEvent != null || !patrol.IsActive) return false;
            MBTextManager.SetTextVariable("DRADATO_VE_PATROL_HOME", enterprise.Village.Settlement.Name, false);
            return true;
        }

        /// <summary>
        /// The report is plain concatenated English. The "{=!}" prefix marks the TextObject as
        /// having no localization id.
        /// </summary>
        private static void SetStatus()
        {
            Ent enterprise = Patrols.GetEnterprise(MobileParty.ConversationParty);
            if (enterprise == null) return;
            var options = Options.For(enterprise);
            string report = enterprise.Patrol.MemberRoster.TotalManCount + " troops; recruitment target " + Patrols.Target(enterprise) +
                ". Daily wages " + Patrols.DailyCost(enterprise) + " denars; reserve " + options.PatrolReserve +
                " denars; unpaid wages " + options.WageDebt + " denars. We carry " + enterprise.Patrol.PrisonRoster.TotalManCount +
                " prisoners. " + (options.AutoRansom ? "Ordinary prisoners are ransomed at a safe town. " : "Prisoners are held for your collection. ") +
                "Manage the reserve and recruitment target at the village enterprise.";
            MBTextManager.SetTextVariable("DRADATO_VE_PATROL_REPORT", new TextObject("{=!}" + report), false);
        }

        /// <summary>
        /// Leaves the encounter, then defers the party screen until the conversation has ended. The
        /// captured patrol is checked again at that point because it may have become inactive,
        /// entered a battle or changed owner meanwhile.
        /// </summary>
        private static void OpenTroops()
        {
            MobileParty patrol = MobileParty.ConversationParty;
            if (Patrols.GetEnterprise(patrol)?.IsPlayer != true) return;
            Leave();
            Campaign.Current.ConversationManager.ConversationEndOneShot += delegate
            {
                if (patrol.IsActive && patrol.MapEvent == null && Patrols.GetEnterprise(patrol)?.IsPlayer == true)
                    PartyScreenHelper.OpenScreenAsManageTroopsAndPrisoners(patrol);
            };
        }

        /// <summary>
        /// Same deferred pattern as OpenTroops, opening the patrol's own ItemRoster as a stash so
        /// the player can move items both ways.
        /// </summary>
        private static void OpenItems()
        {
            MobileParty patrol = MobileParty.ConversationParty;
            if (Patrols.GetEnterprise(patrol)?.IsPlayer != true) return;
            Leave();
            Campaign.Current.ConversationManager.ConversationEndOneShot += delegate
            {
                if (patrol.IsActive && patrol.MapEvent == null && Patrols.GetEnterprise(patrol)?.IsPlayer == true)
                    InventoryScreenHelper.OpenScreenAsStash(patrol.ItemRoster);
            };
        }

        /// <summary>
        /// Only flags the encounter to end; with no current encounter it does nothing.
        /// </summary>
        private static void Leave()
        {
            if (PlayerEncounter.Current != null) PlayerEncounter.LeaveEncounter = true;
        }
    }
}
