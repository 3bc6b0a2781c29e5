// Jobs 16 (patrol conversation) and 17 (courier clans).
using System.Linq;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class TalkAndCourierTests
    {
        [Fact]
        public void ThePatrolTakesOrdersReportsAndOpensItsScreens()
        {
            World w = World.Start();
            // The patrol comes from the PatrolTests helper with default settings, which gives the
            // 23 target and 2580 reserve quoted in the status line.
            MobileParty patrol = PatrolTests.Patrolled(w).PatrolParty;
            patrol.PrisonRoster.AddToCounts(w.Looter, 2);
            // With two prisoners aboard, the conversation opens with exactly one line.
            Assert.Equal("We are guarding Amitatys. What are your orders?", Assert.Single(Host.StartConversation(patrol)));
            string[] orders = { "dradato_ve_patrol_prisoners", "dradato_ve_patrol_loot", "dradato_ve_patrol_status", "dradato_ve_patrol_leave" };
            Assert.Equal(orders, Host.ConversationOptions().Select(o => o.Key));
            Assert.Equal("6 troops; recruitment target 23. Daily wages 0 denars; reserve 2580 denars; unpaid wages 0 denars. We carry 2 prisoners. Ordinary prisoners are ransomed at a safe town. Manage the reserve and recruitment target at the village enterprise.", Host.Say("dradato_ve_patrol_status").Last());
            // After the status report the same four orders are offered again, so the conversation
            // continues.
            Assert.Equal(orders, Host.ConversationOptions().Select(o => o.Key));
            Host.Say("dradato_ve_patrol_prisoners");
            Assert.Same(patrol, Host.PartyScreen);
            // Choosing prisoners opens the party screen for this patrol and ends the conversation,
            // so a new one is started before the next order.
            Assert.Empty(Host.ConversationOptions());
            Host.StartConversation(patrol);
            Host.Say("dradato_ve_patrol_loot");
            // The loot screen's other side holds the same total number of items as the patrol's
            // roster.
            Assert.Equal(patrol.ItemRoster.Sum(i => i.Amount), Host.InventoryScreen.GetElementsInRoster(InventoryLogic.InventorySide.OtherInventory).Sum(i => i.Amount));
            Host.StartConversation(patrol);
            Assert.Equal("Carry on.", Host.Say("dradato_ve_patrol_leave").Last());
            // Leaving answers with one closing line and offers nothing further.
            Assert.Empty(Host.ConversationOptions());
        }

        [Fact]
        public void OtherPartiesAndPatrolsInBattleGetNoPatrolLines()
        {
            World w = World.Start();
            MobileParty patrol = PatrolTests.Patrolled(w).PatrolParty;
            // A bandit party gets no patrol lines.
            Assert.Empty(Host.StartConversation(w.Bandits));
            TaleWorlds.CampaignSystem.MapEvents.HideoutEventComponent.CreateHideoutEvent(patrol.Party, w.Hideout.Party, false);
            // Once the patrol is in a hideout event it gets no patrol lines either.
            Assert.Empty(Host.StartConversation(patrol));
        }

        [Fact]
        public void CouriersFollowTheirOwnersClan()
        {
            MobileParty stray = null;
            // The callback makes a courier in the wrong clan before launch, and the launch check
            // moves it to the player's clan and logs one repair.
            World w = World.Start(world => { stray = MobileParty.CreateParty("enterprise_courier_old", new EnterpriseCourierComponent("village_a", world.Hero)); stray.ActualClan = world.Empire; });
            Assert.Equal(w.PlayerClan, stray.ActualClan);
            Assert.Contains("Courier ownership checked on campaign launch; repaired=1.", w.Log);
            Enterprise e = w.Found();
            Host.AdvanceHours(25);
            MobileParty courier = e.CourierParty;
            Assert.Equal(w.PlayerClan, courier.ActualClan);
            var rival = new Clan("rivals", "Rivals");
            w.Hero.Clan = rival;
            // Changing the owner's clan changes the courier's clan right away, with no time
            // passing.
            Assert.Equal(rival, courier.ActualClan);
            var elder = new Hero("elder", "Elder", w.Empire) { IsNotable = true };
            e.OwnerHero = elder;
            Host.AdvanceHours(1);
            // After the enterprise passes to a notable, an hour later the courier has no clan, and
            // the log records the native faction fallback.
            Assert.Null(courier.ActualClan);
            Assert.Contains("Courier ownership synchronized: enterprise_courier_village_a; clan=none (native faction fallback).", w.Log);
            var execution = w.Campaign.GetCampaignBehavior<ExecutionCampaignBehavior>();
            TroopRoster prisoners = TroopRoster.CreateDummyTroopRoster(); prisoners.AddToCounts(w.Looter, 1);
            CampaignEvents.OnPrisonerDonatedToSettlementEvent.Invoke(courier, new FlattenedTroopRoster(prisoners), w.Town);
            Assert.Empty(execution.Reviews);
            // Prisoners donated by the clanless courier start no execution review, and the skip is
            // logged.
            Assert.Contains("Courier prisoner delivery: skipped clan-only execution check for enterprise_courier_village_a (no owning clan).", w.Log);
            CampaignEvents.OnPrisonerDonatedToSettlementEvent.Invoke(w.Bandits, new FlattenedTroopRoster(prisoners), w.Town);
            // The same donation from the bandit party is reviewed as usual.
            Assert.Equal("looters reviewed 0 hero prisoners at town_a", Assert.Single(execution.Reviews));
        }
    }
}
