// Jobs 13 (patrol hideout clearing), 14 (the player's simulated assault) and 15 (banner quests).
using System.Linq;
using System.Reflection;
using DRADATO.VillageEnterprisePatch;
using StandIn;
using StoryMode.Quests.FirstPhase;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class HideoutTests
    {
        /// <summary>A player patrol of ten healthy militia with its size limit met, resting at home.</summary>
        static MobileParty TenMen(World w)
        {
            Enterprise e = PatrolTests.Patrolled(w);
            // A limit of 10 is set and the roster is topped up to exactly 10 men; if the roster
            // held more, the negative count would remove troops.
            Options.For(new Ent(e)).PatrolLimit = 10;
            e.PatrolParty.MemberRoster.AddToCounts(w.Militia, 10 - e.PatrolParty.MemberRoster.TotalManCount);
            return e.PatrolParty;
        }

        [Fact]
        public void AStrongPatrolClearsANearbyHideout()
        {
            World w = World.Start();
            MobileParty patrol = TenMen(w);
            int hour = 0;
            while (patrol.MapEvent == null && hour++ < 12) Host.AdvanceHours(1);
            MapEvent battle = patrol.MapEvent;
            Assert.True(battle.IsHideoutBattle);
            Assert.Equal((patrol.Party, w.Hideout.Party), (battle.AttackerSide.LeaderParty, battle.DefenderSide.LeaderParty));
            Assert.Contains("Your Amitatys patrol is assaulting Forest hideout.", w.Messages);
            // While the assault lasts, the hideout reports itself busy to an unrelated caller.
            Assert.True(w.Hideout.IsSettlementBusy(new object()));
            // One more hour ends the battle.
            Host.AdvanceHours(1);
            // The looters survive, leave the hideout, and do not attack the main party for 3
            // hours, while the hideout is hidden and cannot be attacked again until later.
            Assert.True(w.Bandits.IsActive);
            Assert.Null(w.Bandits.CurrentSettlement);
            Assert.Equal(3, w.Bandits.Ai.DoNotAttackMainPartyHours);
            Assert.False(w.Hideout.IsVisible);
            Assert.False(w.Hideout.Hideout.NextPossibleAttackTime.IsPast);
            Assert.Contains("Your patrol cleared Forest hideout.", w.Messages);
            Assert.Contains("Patrol hideout battle ended: hideout_a; result=AttackerVictory", w.Log);
        }

        [Fact]
        public void AWeakOrDistantPatrolLeavesTheHideoutAlone()
        {
            World w = World.Start();
            MobileParty patrol = TenMen(w);
            // Ten more looters join the eight, and the ten-man patrol leaves the hideout alone for
            // 12 hours.
            Host.CreateBanditParty("looters_b", w.Hideout, w.Looters, w.Looter, 10);
            Host.AdvanceHours(12);
            Assert.Null(patrol.MapEvent);
            Assert.DoesNotContain("assaulting", w.Log + string.Join("", w.Messages));
            Assert.False(w.Hideout.IsSettlementBusy(new object()));
        }

        [Fact]
        public void AnApproachWithoutProgressIsAbandoned()
        {
            World w = World.Start();
            MobileParty patrol = TenMen(w);
            // After three hours the patrol is heading for the hideout and holds it as busy.
            Host.AdvanceHours(3);
            Assert.Equal(AiBehavior.GoToPoint, patrol.DefaultBehavior);
            Assert.True(w.Hideout.IsSettlementBusy(new object()));
            CampaignVec2 stuck = patrol.Position;
            // The patrol is moved back every hour so that it makes no progress, and after seven
            // such hours the approach is dropped and the hideout is freed.
            for (int i = 0; i < 7; i++) { Host.AdvanceHours(1); patrol.Position = stuck; }
            Assert.Contains("Patrol hideout approach abandoned: enterprise_patrol_village_a -> hideout_a", w.Log);
            Assert.False(w.Hideout.IsSettlementBusy(new object()));
        }

        [Fact]
        public void TheEncounterGuardsHoldThePlayerAndPatrolsBack()
        {
            World w = World.Start();
            MobileParty patrol = TenMen(w);
            while (patrol.MapEvent == null) Host.AdvanceHours(1);
            MobileParty.MainParty.SetMoveGoToSettlement(w.Hideout, MobileParty.NavigationType.Default);
            // Entering during the patrol's assault is refused, and the player stays in the village
            // encounter.
            EncounterManager.StartSettlementEncounter(MobileParty.MainParty, w.Hideout);
            Assert.Contains("An enterprise patrol is already assaulting this hideout. Wait for its battle to finish.", w.Messages);
            Assert.Equal((AiBehavior.None, w.Village, w.Village), (MobileParty.MainParty.DefaultBehavior, MobileParty.MainParty.CurrentSettlement, PlayerEncounter.EncounterSettlement));
            // An attack on the hideout's bandits is turned back to the village as well.
            EncounterManager.StartPartyEncounter(PartyBase.MainParty, w.Bandits.Party);
            Assert.Equal(w.Village.Party, PlayerEncounter.EncounteredParty);
            Host.AdvanceHours(1);
            // After the battle the patrol may neither enter the hideout nor engage a new band
            // there, and its behavior is reset to None each time.
            patrol.SetMoveGoToSettlement(w.Hideout, MobileParty.NavigationType.Default);
            EncounterManager.StartSettlementEncounter(patrol, w.Hideout);
            Assert.Equal((null, AiBehavior.None), (patrol.CurrentSettlement, patrol.DefaultBehavior));
            Host.CreateBanditParty("looters_c", w.Hideout, w.Looters, w.Looter, 1);
            patrol.SetMoveEngageParty(MobileParty.All.Single(p => p.StringId == "looters_c"), MobileParty.NavigationType.Default);
            EncounterManager.HandleEncounterForMobileParty(patrol, 1f);
            Assert.Equal(AiBehavior.None, patrol.DefaultBehavior);
        }

        static void AtHideout(World w)
        {
            // Twenty militia give the player healthy troops to send.
            MobileParty.MainParty.MemberRoster.AddToCounts(w.Militia, 20);
            EncounterManager.StartSettlementEncounter(MobileParty.MainParty, w.Hideout);
        }

        [Fact]
        public void ThePlayerSendsTroopsAsASimulatedBattle()
        {
            World w = World.Start();
            AtHideout(w);
            MenuOptionView send = Host.MenuOptions().Single(o => o.Id == "send_troops");
            Assert.Equal(("Send troops (battle simulation)", true), (send.Text, send.IsEnabled));
            Assert.StartsWith("Fight using your troops' strength", send.Tooltip);
            Assert.True(Host.ChooseOption("send_troops"));
            Assert.Contains("Your troops won the battle.", w.Messages);
            Assert.False(w.Bandits.IsActive);
            Assert.Null(PlayerEncounter.Current);
        }

        [Fact]
        public void TheSimulatedAssaultIsDisabledUntilReady()
        {
            World w = World.Start();
            AtHideout(w);
            string Tooltip() { MenuOptionView o = Host.MenuOptions().Single(v => v.Id == "send_troops"); Assert.False(o.IsEnabled); return o.Tooltip; }
            // The fourth argument wounds all twenty militia, and -20 heals them again, so each
            // disabling condition is set up and then undone before the next.
            MobileParty.MainParty.MemberRoster.AddToCounts(w.Militia, 0, false, 20);
            Assert.Equal("You need healthy troops other than yourself to send into battle.", Tooltip());
            MobileParty.MainParty.MemberRoster.AddToCounts(w.Militia, 0, false, -20);
            MobileParty.MainParty.Morale = 10;
            Assert.Equal("Your men lack the courage to continue the battle without you. (Low Morale)", Tooltip());
            MobileParty.MainParty.Morale = 50;
            // The looters' clan cannot be attacked by the player for two days.
            w.Looters.NotAttackableByPlayerUntilTime = CampaignTime.Days(2);
            Assert.Equal("You cannot attack this faction yet.", Tooltip());
            PlayerEncounter.Current.ForceRaid = true;
            Assert.Equal("This hideout is already involved in another encounter. Finish that encounter before sending troops.", Tooltip());
            // A disabled option cannot be chosen.
            Assert.False(Host.ChooseOption("send_troops"));
        }

        [Fact]
        public void ASimulatedWinCompletesTheBannerQuest()
        {
            World w = World.Start();
            var quest = new ArzagosBannerPieceQuest(w.Hideout);
            AtHideout(w);
            Host.ChooseOption("send_troops");
            Assert.True(quest.IsFinalized && quest.IsSuccessful);
        }

        [Fact]
        public void TheGamesOwnSendTroopsWinLeavesTheBannerQuestOpen()
        {
            World w = World.Start();
            var quest = new IstianasBannerPieceQuest(w.Hideout);
            AtHideout(w);
            // The add-on replaces the native option, so its consequence is reached directly.
            typeof(HideoutCampaignBehavior).GetMethod("game_menu_encounter_send_troops_on_consequence", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new HideoutCampaignBehavior(), new object[] { null });
            Assert.Contains("Your troops won the battle.", w.Messages);
            // The native win is only recorded as pending, so the quest stays open.
            Assert.True(QuestAssault.HasPendingNativeVictory(quest, w.Hideout));
            Assert.False(quest.IsFinalized);
            Assert.False(QuestAssault.IsCompletedPlayerSimulation(null));
        }
    }
}
