// Job 10: the warehouse cap, stockpiling against the courier's shipments, and the warehouse screen.
using System.Linq;
using DRADATO.VillageEnterprisePatch;
using StandIn;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class StockTests
    {
        /// <summary>
        /// Each read builds a new EquipmentElement for the grain item.
        /// </summary>
        static EquipmentElement Grain { get { return new EquipmentElement(World.Item("grain")); } }

        static Enterprise Stockpiling(World w)
        {
            Enterprise e = w.Found();
            // Choosing dradato_stock switches stockpiling on, and dradato_back leaves the
            // controls, so the enterprise menu is showing again when the helper returns.
            Host.ChooseOption("dradato_enterprise_controls"); Host.ChooseOption("dradato_stock"); Host.ChooseOption("dradato_back");
            return e;
        }

        [Fact]
        public void StockpilingRecallsTheCourierAndKeepsTheCap()
        {
            World w = World.Start();
            Enterprise e = w.Found();
            Host.AdvanceHours(25);
            // Twenty-five hours after founding, a shipment of 20 is under way in state 2.
            Assert.Equal((2, 20), (e.ShipmentState, e.GetShipmentTotalUnits()));
            MobileParty courier = e.CourierParty;
            Host.OpenMenu("village_enterprise_manage"); Host.ChooseOption("dradato_enterprise_controls"); Host.ChooseOption("dradato_stock");
            // Switching stockpiling on while goods are out sets state 3, points the courier back
            // at the village and writes the recall line to the log.
            Assert.Equal(3, e.ShipmentState);
            Assert.Equal(w.Village, courier.TargetSettlement);
            Assert.Contains("Stockpile recalled outbound shipment for village_a.", w.Log);
            e.AddToWarehouse(Grain, 9990);
            Host.AdvanceHours(3);
            // Only 9 of the 20 returning units fit, since 9990 + 9 = 9999 is the cap; the other 11
            // stay on the courier, which stays active in state 3.
            Assert.Equal((9999, 11, 3), (e.GetWarehouseTotalUnits(), e.GetShipmentTotalUnits(), e.ShipmentState));
            Assert.True(courier.IsActive);
            Assert.Equal(11, courier.ItemRoster.GetItemNumber(World.Item("grain")));
            e.AddToWarehouse(Grain, -9000);
            Host.AdvanceHours(1);
            // Removing 9000 leaves 999, so the next hour takes in the remaining 11 (999 + 11 =
            // 1010), clears the shipment and dismisses the courier.
            Assert.Equal((1010, 0, 0, false), (e.GetWarehouseTotalUnits(), e.GetShipmentTotalUnits(), e.ShipmentState, courier.IsActive));
            e.AddToWarehouse(Grain, 8980);
            Host.AdvanceDays(1);
            // Adding 8980 makes 9990, and a day of production then stops at 9999 while stockpiling
            // keeps any new shipment from starting.
            Assert.Equal((9999, 0), (e.GetWarehouseTotalUnits(), e.ShipmentState));
        }

        [Fact]
        public void WithoutStockpilingTheCourierSellsAndReturns()
        {
            World w = World.Start();
            Enterprise e = w.Found();
            Host.AdvanceHours(38);
            // Without stockpiling, 38 hours are enough for the courier to sell everything and come
            // back, leaving no goods and the hero with 15400 gold.
            Assert.Equal((0, 0, 15400), (e.ShipmentState, e.GetWarehouseTotalUnits() + e.GetShipmentTotalUnits(), w.Hero.Gold));
        }

        [Fact]
        public void TheWarehouseScreenRefusesAnOverfilledDone()
        {
            World w = World.Start();
            Enterprise e = Stockpiling(w);
            e.AddToWarehouse(Grain, 9990);
            MobileParty.MainParty.ItemRoster.AddToCounts(Grain, 50);
            Host.OpenMenu("village_enterprise_manage");
            MenuOptionView option = Host.MenuOptions().Single(o => o.Id == "manage_warehouse");
            // The fill is printed without a separator and the cap as 9,999, and the tooltip names
            // stockpiling.
            Assert.Equal(("Open warehouse (9990 / 9,999 items)", "Stockpiling: production stays here. Outbound goods return without sale."), (option.Text, option.Tooltip));
            Assert.True(Host.ChooseOption("manage_warehouse"));
            InventoryLogic screen = Host.InventoryScreen;
            // Moving 20 from the player into a warehouse of 9990 would make 10010, which is over
            // the cap.
            screen.Transfer(World.Item("grain"), 20, InventoryLogic.InventorySide.PlayerInventory);
            Assert.False(Host.PressInventoryDone());
            Assert.Contains("Warehouse capacity is 9,999 items, including reserved returning cargo. Withdraw items or cancel the deposit before continuing.", w.Messages);
            // The refused Done keeps the same screen open, so the player can fix the transfer
            // there.
            Assert.Same(screen, Host.InventoryScreen);
            screen.Transfer(World.Item("grain"), 15, InventoryLogic.InventorySide.OtherInventory);
            Assert.True(Host.PressInventoryDone());
            // Taking 15 back leaves a net deposit of 5, so the warehouse holds 9995 and the player
            // 45.
            Assert.Equal((9995, 45), (e.GetWarehouseTotalUnits(), MobileParty.MainParty.ItemRoster.GetItemNumber(World.Item("grain"))));
            // A plain stash screen accepts all 45 units, so the cap is checked only on the
            // warehouse screen.
            Helpers.InventoryScreenHelper.OpenScreenAsStash(new TaleWorlds.CampaignSystem.Roster.ItemRoster());
            Host.InventoryScreen.Transfer(World.Item("grain"), 45, InventoryLogic.InventorySide.PlayerInventory);
            Assert.True(Host.PressInventoryDone());
        }

        [Fact]
        public void AWarehouseOpenedAboveTheLimitClosesAtItsOpeningFill()
        {
            World w = World.Start();
            Enterprise e = Stockpiling(w);
            e.AddToWarehouse(Grain, 9600); e.AddToShipment(Grain, 500);
            MobileParty.MainParty.ItemRoster.AddToCounts(Grain, 5);
            // 9600 stored plus 500 in shipment is 10100, already above the cap, and Free reports 0
            // rather than a negative number.
            Assert.Equal(0, Stock.Free(new Ent(e)));
            Host.OpenMenu("village_enterprise_manage"); Host.ChooseOption("manage_warehouse");
            Host.InventoryScreen.Transfer(World.Item("grain"), 1, InventoryLogic.InventorySide.PlayerInventory);
            // Adding even one unit to a warehouse opened above the cap is refused, but taking it
            // back restores the opening fill and Done is accepted.
            Assert.False(Host.PressInventoryDone());
            Host.InventoryScreen.Transfer(World.Item("grain"), 1, InventoryLogic.InventorySide.OtherInventory);
            Assert.True(Host.PressInventoryDone());
        }

        [Fact]
        public void ReturningCargoMovesOnlyWhatFitsAndWhatTheCourierCarries()
        {
            World w = World.Start();
            Enterprise e = Stockpiling(w);
            e.AddToWarehouse(Grain, 9994); e.AddToShipment(Grain, 10);
            MobileParty courier = MobileParty.CreateParty("courier_test", new EnterpriseCourierComponent("village_a", w.Hero));
            courier.ItemRoster.AddToCounts(Grain, 8);
            w.Campaign.GetCampaignBehavior<EnterpriseLogicBehavior>().ReturnShipmentToWarehouse(e, courier);
            // Five units fit (9994 + 5 = 9999), leaving 3 on the courier, and the recorded
            // shipment becomes those 3 rather than 10 − 5.
            Assert.Equal((9999, 3, 3), (e.GetWarehouseTotalUnits(), e.GetShipmentTotalUnits(), courier.ItemRoster.GetItemNumber(World.Item("grain"))));
        }
    }
}
