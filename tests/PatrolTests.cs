// Jobs 11 (paid patrols) and 12 (patrol income), and the rules they rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using DRADATO.VillageEnterprisePatch;
using HarmonyLib;
using MCM.Abstractions.Base.Global;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    /// <summary>
    /// Every class in the shared "game" collection runs one at a time rather than in parallel,
    /// which these tests rely on because they all work on static state such as Host,
    /// FluentGlobalSettings.Registered and EnterpriseStateBehavior.Instance.
    /// </summary>
    [Collection("game")]
    public sealed class PatrolTests
    {
        /// <summary>Founds the player's grain enterprise, funds its reserve through the controls and lets the first day pass.</summary>
        internal static Enterprise Patrolled(World w, int reserve = 3000)
        {
            w.Village.ItemRoster.AddToCounts(new EquipmentElement(World.Item("grain")), 50);
            Enterprise e = w.Found();
            // The steps must run in this order: open the controls, pick fund, then answer the
            // inquiry with the amount as text, so the reserve reaches the entry only through the
            // menu flow.
            Host.ChooseOption("dradato_enterprise_controls"); Host.ChooseOption("dradato_fund"); Host.AnswerInquiry(reserve.ToString());
            // Tests read PatrolParty and the patrol log lines straight after this call, so the
            // patrol must exist once this first day has passed.
            Host.AdvanceHours(24);
            return e;
        }

        [Fact]
        public void AFundedPatrolIsRaisedPaidAndSteered()
        {
            World w = World.Start();
            FluentGlobalSettings settings = FluentGlobalSettings.Registered.Single();
            // With these two values fixed, the figures below do not depend on the defaults, which
            // SettingsTests shows are 50 and 0.5.
            settings.ScreenSet("FreePatrolTroops", 2); settings.ScreenSet("DailyWageMultiplier", 1f);
            Enterprise e = Patrolled(w);
            MobileParty patrol = e.PatrolParty;
            Assert.IsType<EnterprisePatrolComponent>(patrol.PartyComponent);
            // Comparing one tuple checks man count, location and size limit together, so a failure
            // prints all three values.
            Assert.Equal((6, w.Village, 23), (patrol.MemberRoster.TotalManCount, patrol.CurrentSettlement, patrol.Party.PartySizeLimit));
            Assert.Contains("Paid patrol created: village_a; initial recruit=60.", w.Log);
            Assert.Contains("Patrol recruits: village_a; count=5; paid=300.", w.Log);
            Entry o = Options.For(new Ent(e));
            Assert.Equal((0, 1), (o.WageDebt, o.LastWageDay));
            // 3000 − 360 − 20 − 3 × 20 = 2560; the 360 equals the 60 and the 300 named in the two
            // log lines checked above.
            Assert.Equal(3000 - 360 - 20 - 3 * 20, o.PatrolReserve);
            Host.AdvanceHours(3);
            Assert.Null(patrol.CurrentSettlement);
            Assert.Equal(AiBehavior.PatrolAroundPoint, patrol.DefaultBehavior);
            // Twelve hours after the first day the patrol turns toward the town, so changing the
            // hourly schedule moves both this check and the one three hours earlier.
            Host.AdvanceHours(9);
            Assert.Equal((AiBehavior.GoToSettlement, w.Town), (patrol.DefaultBehavior, patrol.TargetSettlement));
            Host.OpenMenu("village_enterprise_manage"); Host.ChooseOption("dradato_enterprise_controls");
            // Withdrawing exactly the current reserve empties it, so the daily wage charges that
            // follow cannot be paid from it.
            Host.ChooseOption("dradato_withdraw"); Host.AnswerInquiry(o.PatrolReserve.ToString());
            Host.AdvanceDays(2);
            // Two days with an empty reserve leave a debt of 40, and the warning is matched with
            // Single, so it must appear once, not once per day.
            Assert.Equal(40, o.WageDebt);
            Assert.Single(w.Messages, m => m == "Amitatys: Patrol wages are unpaid. The patrol is returning to shelter; add gold to its reserve.");
            Assert.Equal(1f, patrol.HasUnpaidWages);
        }

        [Fact]
        public void ThePatrolHuntsWeakBanditsNearItsVillage()
        {
            World w = World.Start();
            MobileParty patrol = Patrolled(w).PatrolParty;
            MobileParty roamers = MobileParty.CreateParty("roamers", new TaleWorlds.CampaignSystem.Party.PartyComponents.BanditPartyComponent(w.Hideout, false));
            // The three looters are placed at (6, 8) and outnumbered by the six-man patrol, which
            // engages them within three hours.
            roamers.ActualClan = w.Looters; roamers.MemberRoster.AddToCounts(w.Looter, 3); roamers.Position = new CampaignVec2(new TaleWorlds.Library.Vec2(6, 8));
            Host.AdvanceHours(3);
            Assert.Equal((AiBehavior.EngageParty, roamers), (patrol.DefaultBehavior, patrol.TargetParty));
            Host.AdvanceHours(3);
            // Three hours after the engagement starts, none of the looters is still healthy.
            Assert.Equal(0, roamers.Party.NumberOfHealthyMembers);
        }

        [Fact]
        public void TheDependencysRoutinesKeepOtherPatrolsAndRefundPlayerUpkeep()
        {
            World w = World.Start();
            Enterprise mine = Patrolled(w);
            // The second village lies at x = 40, and its enterprise has a non-player owner and is
            // added straight to the state behavior instead of being founded through the menus.
            var villageB = new Settlement("village_b", "Burglen", new TaleWorlds.Library.Vec2(40, 0), new Village(w.Town), w.Empire);
            var other = new Enterprise(villageB.Village, new Hero("elder", "Elder", w.Empire), World.Item("grain"));
            EnterpriseStateBehavior.Instance.AddEnterprise(other);
            Host.AdvanceDays(2);
            Assert.Equal(6, other.PatrolParty.MemberRoster.TotalManCount);
            Assert.Equal(30, other.PatrolParty.Party.PartySizeLimit);
            // After two days the player's enterprise has accrued 10 in operating costs and the
            // other enterprise 33.
            Assert.Equal((10f, 33f), (mine.AccruedOperatingCosts, other.AccruedOperatingCosts));
            MobileParty patrol = mine.PatrolParty;
            // Both patrols get two looters, and looters are given militia as their upgrade target,
            // so the next day shows how each patrol treats them.
            foreach (MobileParty p in new[] { patrol, other.PatrolParty }) p.MemberRoster.AddToCounts(w.Looter, 2);
            w.Looter.UpgradeTarget = w.Militia;
            patrol.MemberRoster.AddToCounts(w.Militia, 0, false, 100);
            Host.AdvanceDays(1);
            // After one day the player's patrol still holds both looters, while the other patrol
            // holds none.
            Assert.Equal((2, 0), (patrol.MemberRoster.GetTroopRoster().Single(t => t.Character == w.Looter).Number, other.PatrolParty.MemberRoster.GetTroopRoster().Count(t => t.Character == w.Looter)));
            // Assert.Same checks that the player's patrol is the same object and still active, so
            // the day's routines neither replaced nor disbanded it.
            Assert.Same(patrol, mine.PatrolParty);
            Assert.True(mine.PatrolParty.IsActive);
        }

        [Fact]
        public void LootAndRansomsInATownPayTheReserve()
        {
            World w = World.Start();
            Enterprise e = Patrolled(w);
            MobileParty patrol = e.PatrolParty;
            var sword = Host.Register(new ItemObject("sword", "Sword", 100));
            patrol.ItemRoster.AddToCounts(new EquipmentElement(sword), 3);
            // The patrol carries three swords priced at 100 each and four looter prisoners.
            patrol.PrisonRoster.AddToCounts(w.Looter, 4);
            Entry o = Options.For(new Ent(e)); int before = o.PatrolReserve, townGold = w.Town.Town.Gold;
            EnterSettlementAction.ApplyForParty(patrol, w.Town);
            // Entering the town does not hand over the prisoners at once; they are still aboard
            // until an hour passes.
            Assert.Equal(4, patrol.PrisonRoster.TotalManCount);
            Host.AdvanceHours(1);
            Assert.Equal((0, 0), (patrol.ItemRoster.GetItemNumber(sword), patrol.PrisonRoster.TotalManCount));
            // The reserve grows by 3 × 100 = 300 for the swords and by 40 for the four prisoners,
            // while the town's gold falls by the 300 only.
            Assert.Equal(before + 300 + 40, o.PatrolReserve);
            Assert.Equal(townGold - 300, w.Town.Town.Gold);
            Assert.Contains("Patrol loot sold: village_a; town=town_a; items=3; reserve income=300.", w.Log);
            var trader = new Hero("trader", "Trader", w.Empire);
            MobileParty caravan = MobileParty.CreateParty("caravan", null); caravan.LeaderHero = trader;
            caravan.ItemRoster.AddToCounts(new EquipmentElement(sword), 1);
            // A caravan led by another hero sells a sword in the same town, and that hero gets the
            // 100, so sale proceeds go to the reserve only for the patrol.
            SellItemsAction.Apply(caravan.Party, w.Town.Party, caravan.ItemRoster.First(), 1, w.Town);
            Assert.Equal(100, trader.Gold);
        }

        [Fact]
        public void TargetAndWageFollowTheirFormulas()
        {
            World w = World.Start();
            var e = new Ent(new Enterprise(w.Village.Village, w.Hero, World.Item("grain")) { Level = 2 });
            // Level 2 with no limit set gives 28; a limit of 900 gives 500, the same cap seen when
            // SaveTests loads a limit of 900.
            Assert.Equal(28, Patrols.Target(e));
            Options.For(e).PatrolLimit = 900; Assert.Equal(500, Patrols.Target(e));
            Assert.Equal(120, Patrols.CalculateWage(100, 10, 2, 1.5f));
            // Each of the three calls, with a NaN multiplier, a zero second argument or 600 as the
            // third, returns 0.
            Assert.Equal(0, Patrols.CalculateWage(100, 10, 2, float.NaN) + Patrols.CalculateWage(100, 0, 2, 1) + Patrols.CalculateWage(100, 10, 600, 1));
            // A negative third argument with a multiplier of 9 gives exactly 500.
            Assert.Equal(500, Patrols.CalculateWage(100, 10, -4, 9f));
        }

        [Fact]
        public void WagesAreChargedOnceADayAndCollectionStopsAtTheReservesRoom()
        {
            World w = World.Start();
            FluentGlobalSettings.Registered.Single().ScreenSet("FreePatrolTroops", 0);
            Enterprise e = Patrolled(w);
            var ent = new Ent(e); Entry o = Options.For(ent);
            int reserve = o.PatrolReserve;
            // The first day's wage was already charged while Patrolled advanced the clock, so two
            // more Daily calls on the same day leave the reserve unchanged.
            Patrols.Daily(ent); Patrols.Daily(ent);
            Assert.Equal(reserve, o.PatrolReserve);
            // With the reserve 647 below int.MaxValue and 1000 gold on the party, Collect moves
            // only 647, the reserve ends at exactly int.MaxValue without overflowing, and the
            // party keeps 353.
            o.PatrolReserve = int.MaxValue - 647; e.PatrolParty.PartyTradeGold = 1000;
            Assert.Equal(647, PatrolCash.Collect(ent));
            Assert.Equal((int.MaxValue, 353), (o.PatrolReserve, e.PatrolParty.PartyTradeGold));
        }

        [Fact]
        public void TheRedirectRewritesExactlyOnePaymentCall()
        {
            World.Start();
            var from = AccessTools.Method(typeof(GiveGoldAction), "ApplyBetweenCharacters");
            var to = AccessTools.Method(typeof(PatrolCash), "PayRansom");
            var label = new Label();
            // The call carries a label, so the check below can confirm the label moves to the
            // inserted Ldarg_0 and jumps still reach the start of the new sequence.
            var call = new CodeInstruction(OpCodes.Call, from); call.labels.Add(label);
            List<CodeInstruction> rewritten = PatrolCash.Redirect(new[] { new CodeInstruction(OpCodes.Nop), call, new CodeInstruction(OpCodes.Ret) }, from, to).ToList();
            // After the rewrite, index 1 is an Ldarg_0 that holds the label and index 2 is a call
            // to PayRansom.
            Assert.Equal((OpCodes.Ldarg_0, label, OpCodes.Call, (object)to), (rewritten[1].opcode, rewritten[1].labels.Single(), rewritten[2].opcode, rewritten[2].operand));
            // ToList enumerates the result, so any throw deferred until enumeration happens inside
            // Assert.Throws; both no matching call and two matching calls must throw.
            Assert.Throws<InvalidOperationException>(() => PatrolCash.Redirect(new[] { new CodeInstruction(OpCodes.Ret) }, from, to).ToList());
            Assert.Throws<InvalidOperationException>(() => PatrolCash.Redirect(new[] { new CodeInstruction(OpCodes.Call, from), new CodeInstruction(OpCodes.Call, from) }, from, to).ToList());
            // In a started world, Validate returns true and sets the status to null.
            Assert.True(PatrolCash.Validate(out string status) && status == null);
        }
    }
}
