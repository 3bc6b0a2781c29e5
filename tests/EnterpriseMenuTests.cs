// Jobs 4 (controls menu), 5 (native menu texts), 6 (sale and removal), 7 (added products), and their rules.
using System.Linq;
using DRADATO.VillageEnterprisePatch;
using MyMod;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class EnterpriseMenuTests
    {
        /// <summary>
        /// Single throws when the id is missing or appears twice, so each call also asserts that
        /// the option is shown exactly once.
        /// </summary>
        static string Label(string id) { return Host.MenuOptions().Single(o => o.Id == id).Text; }
        /// <summary>
        /// Both steps must succeed: the option has to open an inquiry, and the inquiry has to
        /// accept the text.
        /// </summary>
        static void Ask(string option, string input) { Assert.True(Host.ChooseOption(option)); Assert.True(Host.AnswerInquiry(input)); }

        [Fact]
        public void TheOwnerChangesEveryControl()
        {
            World w = World.Start();
            Enterprise e = w.Found();
            // After Found the player is in the manage menu, where the controls option is offered.
            Assert.True(Host.ChooseOption("dradato_enterprise_controls"));
            Assert.StartsWith("Warehouse: 0 / 9,999 items. Cargo reserved: 0.\nStockpiling: Off.", Host.MenuText);
            // The order of the ids is asserted, so adding or moving a control changes this list.
            Assert.Equal(new[] { "dradato_stock", "dradato_limit", "dradato_fund", "dradato_withdraw", "dradato_hideouts", "dradato_hideout_radius", "dradato_ransom", "dradato_sell_loot", "dradato_back" }, Host.MenuOptions().Select(o => o.Id));
            Assert.True(Host.ChooseOption("dradato_stock"));
            Assert.Equal("Stockpile production: On", Label("dradato_stock"));
            // With the stored limit at 0, which the inquiry below offers as its default text, the
            // label reads automatic and shows 23, the same figure as the manage summary.
            Assert.Equal("Patrol size limit: 23 (automatic)", Label("dradato_limit"));
            Assert.True(Host.ChooseOption("dradato_limit"));
            Assert.Equal("0", Host.Inquiry.DefaultInputText);
            // 501 is refused and 40 is accepted, so the accepted upper bound lies between them.
            Assert.False(Host.AnswerInquiry("501"));
            Assert.True(Host.AnswerInquiry("40"));
            Assert.Equal("Patrol size limit: 40", Label("dradato_limit"));
            Ask("dradato_fund", "3000");
            // The hero starts with 20000, pays 5000 to found the enterprise and deposits 3000:
            // 12000 gold and a reserve of 3000.
            Assert.Equal((12000, 3000), (w.Hero.Gold, Options.For(new Ent(e)).PatrolReserve));
            // 20000 is more than the hero's 12000 gold, so the deposit is refused, and the 13000
            // after the withdrawal below shows the gold was untouched.
            Ask("dradato_fund", "20000");
            Assert.Contains("You do not have enough gold, or the patrol reserve is full.", w.Messages);
            Options.For(new Ent(e)).WageDebt = 500;
            // Withdrawable funds are the reserve less the wage debt: 3000 - 500 = 2500.
            Assert.Equal("Withdraw unused patrol funds (2500 gold available)", Label("dradato_withdraw"));
            // 2600 is more than the 2500 available, so this is refused, while 1000 then leaves
            // gold at 12000 + 1000 = 13000 and the reserve at 2000.
            Ask("dradato_withdraw", "2600");
            Assert.Contains("Those funds are needed for unpaid wages.", w.Messages);
            Ask("dradato_withdraw", "1000");
            Assert.Equal((13000, 2000), (w.Hero.Gold, Options.For(new Ent(e)).PatrolReserve));
            // All three toggles start On, and one choice turns each Off.
            foreach (string toggle in new[] { "dradato_hideouts", "dradato_ransom", "dradato_sell_loot" }) Assert.True(Host.ChooseOption(toggle));
            Assert.Equal(new[] { "Clear nearby hideouts: Off", "Ransom ordinary prisoners in town: Off", "Sell patrol loot in town: Off" }, new[] { "dradato_hideouts", "dradato_ransom", "dradato_sell_loot" }.Select(Label));
            Assert.True(Host.ChooseOption("dradato_hideout_radius"));
            // A radius of 9 is refused, and the inquiry is cancelled before the option is chosen
            // again.
            Assert.False(Host.AnswerInquiry("9"));
            Host.CancelInquiry();
            Ask("dradato_hideout_radius", "100");
            Assert.Equal("Hideout search radius: 100", Label("dradato_hideout_radius"));
            Assert.True(Host.ChooseOption("dradato_back"));
            // Back leads to the dependency's manage menu, not to the village menu.
            Assert.Equal("village_enterprise_manage", Host.CurrentMenuId);
        }

        [Fact]
        public void AnotherOwnersEnterpriseShowsNoControls()
        {
            World w = World.Start();
            // This enterprise belongs to a notable of the empire, not to the player.
            EnterpriseStateBehavior.Instance.AddEnterprise(new Enterprise(w.Village.Village, new Hero("notable", "Elder", w.Empire), World.Item("grain")));
            w.EnterVillage();
            Assert.Equal("Visit the enterprise of Elder", Label("village_enterprise_option"));
            Host.ChooseOption("village_enterprise_option");
            // Only the back option is left, so neither the controls nor the native management
            // actions are offered on another owner's enterprise.
            Assert.Equal(new[] { "manage_back" }, Host.MenuOptions().Select(o => o.Id));
            Assert.StartsWith("Amitatys — Grain, level 1.", Host.MenuText);
        }

        [Fact]
        public void NativeMenusShowTheirOwnLabelsAndTheManageSummary()
        {
            World w = World.Start();
            w.EnterVillage();
            Assert.Equal("Start an enterprise here", Label("village_enterprise_option"));
            Host.ChooseOption("village_enterprise_option");
            Assert.Equal("Choose what kind of enterprise to found here for 5000 gold.", Host.MenuText);
            Host.ChooseOption("buy_food");
            Assert.Equal("Grain (5000 gold)", Label("choose_grain"));
            Host.ChooseOption("choose_grain");
            Assert.Equal("Manage Enterprise", Host.MenuTitle);
            // The native summary gains the add-on's warehouse, cargo, patrol, reserve and unpaid
            // wages lines.
            Assert.Equal("Amitatys — Grain, level 1.\nWarehouse: 0 / 9,999 items. Cargo: 0.\nPatrol: 0 / 23 troops. Reserve: 0. Unpaid wages: 0 gold.\nView enterprise information for production and development details.", Host.MenuText);
            Assert.Equal(new[] { "Open warehouse (0 / 9,999 items)", "Upgrade to level 2 (2000 gold)", "Invest 1,000 gold (capital 5000)", "Development focus: production", "Sell the enterprise (5000 gold)" }, Host.MenuOptions().Where(o => o.Id.StartsWith("manage_") && o.Id != "manage_back").Select(o => o.Text));
            // A choose_ option counts as dynamic in village_enterprise_choose_x, but not in
            // village_enterprise_choose_product, and buy_food in village_enterprise_buy does not
            // count either.
            Assert.True(NativeMenus.IsDynamicOption("village_enterprise_choose_x", "choose_y"));
            Assert.False(NativeMenus.IsDynamicOption("village_enterprise_choose_product", "choose_y") || NativeMenus.IsDynamicOption("village_enterprise_buy", "buy_food"));
        }

        [Fact]
        public void ASaleWaitsForWagesThenRefundsTheReserve()
        {
            World w = World.Start();
            Enterprise e = w.Found();
            // Depositing 1000 leaves the hero with 20000 - 5000 - 1000 = 14000 before the sale.
            Host.ChooseOption("dradato_enterprise_controls"); Ask("dradato_fund", "1000"); Host.ChooseOption("dradato_back");
            Options.For(new Ent(e)).WageDebt = 10;
            // The option itself succeeds even though the sale is refused while any wages are owed,
            // and the single-enterprise check confirms that nothing was sold.
            Assert.True(Host.ChooseOption("manage_sell"));
            Assert.Contains("Pay the patrol's outstanding wages before selling this enterprise.", w.Messages);
            Assert.Single(EnterpriseStateBehavior.Instance.Enterprises);
            Options.For(new Ent(e)).WageDebt = 0;
            Assert.True(Host.ChooseOption("manage_sell"));
            Assert.Empty(EnterpriseStateBehavior.Instance.Enterprises);
            // With no debt left, the sale pays the 5000 price and refunds the whole 1000 reserve
            // on top of 14000.
            Assert.Equal(14000 + 5000 + 1000, w.Hero.Gold);
            // The sale also drops the village's entry from the exported options.
            Assert.DoesNotContain("village_a", Options.Current.Export());
        }

        [Fact]
        public void RemovalPaysTheReserveLessTheDebt()
        {
            World w = World.Start();
            // Adding the enterprise directly skips the purchase, so the hero still has 20000.
            var e = new Enterprise(w.Village.Village, w.Hero, World.Item("grain"));
            EnterpriseStateBehavior.Instance.AddEnterprise(e);
            Entry o = Options.For(new Ent(e)); o.PatrolReserve = 500; o.WageDebt = 200;
            EnterpriseStateBehavior.Instance.RemoveEnterprise(e);
            // Removal pays the reserve less the debt: 20000 + (500 - 200) = 20300.
            Assert.Equal(20300, w.Hero.Gold);
        }

        [Fact]
        public void AddedProductsJoinTheEnterpriseLists()
        {
            World w = World.Start();
            // The asserted order is the order of the lists, with the added products after the
            // dependency's own, and ironIngot2 is only logged because World.Start never registers
            // it.
            Assert.Equal(new[] { "hardwood", "clay", "flax", "iron", "charcoal", "ironIngot1" }, VillageEnterpriseMenus.RawProducts.Select(i => i.StringId));
            Assert.Equal(new[] { "steppe_horse", "sumpter_horse", "mule" }, VillageEnterpriseMenus.HorseProducts.Select(i => i.StringId));
            Assert.Equal(new[] { "noble_horse", "charger" }, VillageEnterpriseMenus.WarHorseProducts.Select(i => i.StringId));
            Assert.Contains("Village-production item was not registered: ironIngot2", w.Log);
            Assert.DoesNotContain("walrus_tusk", w.Log);
            // The dependency's model alone makes 6 iron a day; the added catalogue says 5.
            Enterprise e = w.Found("iron");
            Host.AdvanceDays(1);
            // One day gives 5 units, the added catalogue's rate rather than the dependency's 6.
            Assert.Equal(5, e.GetWarehouseTotalUnits());
            // Charcoal maps to a crafting-material sprite, hunter to the general horse icon, and
            // clay below to its own badge path.
            Assert.Equal(("Crafting\\crafting_materials_charcoal", "General\\Icons\\Production\\horse"), (MapEnterpriseMarkerPatch.GetProductionSprite("charcoal"), TownManagementEnterpriseBadgePatch.GetProductionSprite("hunter")));
            Assert.Equal("Town\\Enterprise\\Badges\\clay", TownManagementEnterpriseBadgePatch.GetProductionSprite("clay"));
        }

        [Fact]
        public void ACategoryOfOnlyAddedProductsIsOffered()
        {
            World w = World.Start();
            // The loaded list is changed in place, and clearing it in finally keeps later tests
            // from inheriting disabled products.
            var disabled = MyModConfigLoader.Load().DisabledEnterpriseProductIds;
            try
            {
                disabled.AddRange(VillageEnterpriseMenus.RawProductIds);
                // With every raw id disabled, HasEnabledProducts still reports true and the raw
                // category is still offered, while HasEnabledAddition reports false.
                Assert.True(VillageEnterpriseMenus.HasEnabledProducts(VillageEnterpriseMenus.RawProductIds));
                Assert.False(Categories.HasEnabledAddition(VillageEnterpriseMenus.RawProductIds.ToArray()));
                w.EnterVillage(); Host.ChooseOption("village_enterprise_option");
                Assert.Contains(Host.MenuOptions(), o => o.Id == "buy_raw");
                // Disabling iron, charcoal and ironIngot1 as well removes buy_raw, and the options
                // are read again without entering the village again.
                disabled.AddRange(new[] { "iron", "charcoal", "ironIngot1" });
                Assert.DoesNotContain(Host.MenuOptions(), o => o.Id == "buy_raw");
            }
            finally { disabled.Clear(); }
        }

        [Fact]
        public void ListMergingDropsNullsAndDuplicates()
        {
            World.Start();
            ItemObject[] list = { World.Item("grain"), null };
            // "GRAIN" matches the grain already in the list regardless of case, the second "fish"
            // is skipped, "nothing" is not found and is left out, and the null entry is dropped.
            ProductListAppender.Append(ref list, new[] { "GRAIN", "fish", "fish", "nothing" }, reportMissing: false);
            Assert.Equal(new[] { "grain", "fish" }, list.Select(i => i.StringId));
            ItemObject[] none = null;
            // A null array is created with the found items instead of being rejected.
            ProductListAppender.Append(ref none, new[] { "clay" });
            Assert.Equal("clay", Assert.Single(none).StringId);
        }

        [Fact]
        public void ReserveSpendingAndCreditingKeepTheirBounds()
        {
            World w = World.Start();
            var e = new Ent(new Enterprise(w.Village.Village, w.Hero, World.Item("grain")));
            Entry o = Options.For(e); o.PatrolReserve = 100;
            // Negative amounts are refused, zero succeeds, 30 leaves 100 - 30 = 70, and 71 is
            // refused because it is more than the 70 left.
            Assert.Equal((false, true, true, false), (Bridge.TrySpend(e, -1), Bridge.TrySpend(e, 0), Bridge.TrySpend(e, 30), Bridge.TrySpend(e, 71)));
            Assert.Equal(70, o.PatrolReserve);
            // A negative credit leaves the reserve unchanged.
            Bridge.Credit(e, -5); Assert.Equal(70, o.PatrolReserve);
            // Adding 50 to int.MaxValue - 10 stops at int.MaxValue instead of overflowing.
            o.PatrolReserve = int.MaxValue - 10; Bridge.Credit(e, 50);
            Assert.Equal(int.MaxValue, o.PatrolReserve);
        }
    }
}
