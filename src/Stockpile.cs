/*
 * Keeps a player enterprise's output in its warehouse instead of selling it when the stockpile
 * option is on, under a 9,999-unit ceiling that counts warehouse units plus cargo still out with a
 * shipment. Production is clamped to the space left, shipment start and sale are skipped, any
 * outbound shipment is turned back each hour, and returning cargo moves in only as far as it fits.
 * The warehouse screen is tracked in three steps: Opening is set around the native open call, the
 * InventoryLogic initialized during that call is paired with a StockSession, and that session is
 * checked when the screen closes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class Stock
    {
        internal const int Capacity = 9999;
        /// <summary>
        /// Weak keys let sessions disappear along with their InventoryLogic, so closed screens
        /// never need removing.
        /// </summary>
        internal static readonly ConditionalWeakTable<InventoryLogic, StockSession> Sessions = new();
        /// <summary>
        /// Set only for the duration of OpenEnterpriseWarehouse, so the Initialize postfix can tell
        /// which enterprise a new inventory screen belongs to.
        /// </summary>
        internal static Ent Opening;

        internal static int Count(Ent e) => (int)e.Call("GetWarehouseTotalUnits");
        internal static int Cargo(Ent e) => (int)e.Call("GetShipmentTotalUnits");
        /// <summary>
        /// Requires a player-owned enterprise and loaded options before the per-enterprise setting
        /// is read.
        /// </summary>
        internal static bool Enabled(Ent e)
            => e.IsPlayer && Options.Current != null && Options.For(e).Stockpile;
        /// <summary>
        /// Warehouse and cargo share one ceiling, and the result never drops below zero; for
        /// example, 9,000 stored plus 800 in transit leaves 199.
        /// </summary>
        internal static int Free(Ent e) => Math.Max(0, Capacity - Count(e) - Cargo(e));

        internal static void Hourly(Ent e)
        {
            // Acts only on enabled enterprises whose ShipmentState is 2; setting it to 3 means
            // later hours no longer match.
            if (!Enabled(e) || e.Get<int>("ShipmentState") != 2) return;
            e.Set("ShipmentState", 3);
            MobileParty p = e.Get<MobileParty>("CourierParty");
            // The courier is redirected to the village only if it is active and not in a battle;
            // the state change and the log line happen either way.
            if (p != null && p.IsActive && p.MapEvent == null && e.Village?.Settlement != null)
                p.SetMoveGoToSettlement(e.Village.Settlement, MobileParty.NavigationType.Default, false);
            StartupLog.Write("Stockpile recalled outbound shipment for " + e.Id + ".");
        }

        internal static int Units(System.Collections.Generic.IEnumerable<ItemRosterElement> items)
            => (int)Math.Min(int.MaxValue, items.Sum(x => (long)Math.Max(0, x.Amount)));

        internal static bool CanComplete(InventoryLogic logic)
        {
            // Screens with no session are not warehouse screens and always pass.
            if (!Sessions.TryGetValue(logic, out StockSession s)) return true;
            // The warehouse side may hold the larger of its fill at opening and the room left
            // after cargo. With 500 units of cargo the limit is 9,499, but a warehouse opened at
            // 9,600 may still close at up to 9,600.
            return Units(logic.GetElementsInRoster(InventoryLogic.InventorySide.OtherInventory)) <=
                Math.Max(s.InitialUnits, Math.Max(0, Capacity - Cargo(s.Enterprise)));
        }
    }

    internal sealed class StockSession
    {
        internal Ent Enterprise;
        internal int InitialUnits;
    }

    [HarmonyPatch]
    internal static class ProductionCapacity
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseProductionModel"), "CalculateDailyProduction");

        // Cap production to the 9,999-unit ceiling enforced by the warehouse screen.
        private static void Postfix(object __0, ref float __result)
        {
            // Applies to every enterprise, not only stockpiling ones, once options are loaded;
            // negative results are raised to zero before the cap.
            if (__0 == null || Options.Current == null) return;
            Ent e = new(__0);
            __result = Math.Min(Math.Max(0f, __result), Stock.Free(e));
        }
    }

    [HarmonyPatch]
    internal static class ShipmentStart
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseLogicBehavior"), "StartShipmentWhenWarehouseIsReady");
        /// <summary>
        /// Returning false skips the native shipment start for enabled enterprises, while all
        /// others keep shipping.
        /// </summary>
        private static bool Prefix(object __0) => !Stock.Enabled(new Ent(__0));
    }

    [HarmonyPatch]
    internal static class ShipmentUpdate
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseLogicBehavior"), "UpdatePhysicalShipment");
        /// <summary>
        /// The recall runs before the native update, and the native method itself is never skipped.
        /// </summary>
        private static void Prefix(object __0) { if (Options.Current != null) Stock.Hourly(new Ent(__0)); }
    }

    [HarmonyPatch]
    internal static class ShipmentSale
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseLogicBehavior"), "SellShipmentAtMarket");
        /// <summary>
        /// Returning false skips the market sale for enabled enterprises.
        /// </summary>
        private static bool Prefix(object __0) => !Stock.Enabled(new Ent(__0));
    }

    // Moves returning cargo into the warehouse only as far as it fits; the rest stays
    // with the shipment.
    [HarmonyPatch]
    internal static class ShipmentReturn
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseLogicBehavior"), "ReturnShipmentToWarehouse");

        private static bool Prefix(object __0, MobileParty __1)
        {
            Ent e = new(__0);
            var items = ((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<EquipmentElement, int>>)
                e.Call("GetShipmentItems")).ToList();
            // Free space here counts only the warehouse, not the cargo, because this cargo is the
            // cargo being returned.
            int free = Math.Max(0, Stock.Capacity - Stock.Count(e));
            foreach (var item in items)
            {
                // The courier's roster can hold less than the shipment record, so at most what it
                // actually carries is moved.
                int index = __1.ItemRoster.FindIndexOfElement(item.Key);
                int available = index < 0 ? 0 : __1.ItemRoster.GetElementNumber(index);
                int movable = Math.Min(item.Value, available);
                int add = Math.Min(free, movable);
                if (add > 0)
                {
                    e.Call("AddToWarehouse", item.Key, add);
                    __1.ItemRoster.AddToCounts(item.Key, -add);
                    free -= add;
                }
                // Removes from the shipment record both what moved and what the courier no longer
                // has. For example, a record of 10 with 8 carried and 5 free moves 5 and removes
                // 7, leaving 3 recorded.
                int remove = item.Value - movable + add;
                if (remove > 0) e.Call("RemoveFromShipment", item.Key, remove);
            }
            // The native return method never runs.
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ShipmentFinish
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("EnterpriseLogicBehavior"), "FinishCourierShipment");

        private static bool Prefix(object __0)
        {
            Ent e = new(__0);
            // With no cargo left the native finish runs; otherwise the state is set to 3 and the
            // finish is skipped while cargo remains.
            if (Stock.Cargo(e) == 0) return true;
            e.Set("ShipmentState", 3);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class WarehouseOpen
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("VillageEnterpriseMenus"), "OpenEnterpriseWarehouse");
        private static void Prefix() => Stock.Opening = Bridge.Current;
        /// <summary>
        /// Clears Opening even if the open call throws, and returns the exception unchanged so it
        /// still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { Stock.Opening = null; return __exception; }
    }

    [HarmonyPatch]
    internal static class WarehouseInitialize
    {
        /// <summary>
        /// Patches every public Initialize overload whose first parameter is an ItemRoster.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => typeof(InventoryLogic).GetMethods().Where(m => m.Name == "Initialize" &&
                m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemRoster));

        private static void Postfix(InventoryLogic __instance, ItemRoster __0)
        {
            Ent e = Stock.Opening;
            // Matches only when the roster being loaded is this enterprise's warehouse roster, so
            // other inventory screens get no session.
            if (e != null && e.Call("GetWarehouseRoster") == __0)
            {
                // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is
                // removed first when the same logic is initialized again.
                Stock.Sessions.Remove(__instance);
                // InitialUnits records the fill at opening, which CanComplete uses as a floor for
                // the allowed total.
                Stock.Sessions.Add(__instance, new StockSession { Enterprise = e, InitialUnits = Stock.Units(__0) });
            }
        }
    }

    [HarmonyPatch(typeof(InventoryLogic), "DoneLogic")]
    internal static class WarehouseDone
    {
        private static bool Prefix(InventoryLogic __instance, ref bool __result)
        {
            // When the warehouse is over capacity, DoneLogic returns false without running, so the
            // screen stays open.
            if (Stock.CanComplete(__instance)) return true;
            InformationManager.DisplayMessage(new InformationMessage(
                "Warehouse capacity is 9,999 items, including reserved returning cargo. " +
                "Withdraw items or cancel the deposit before continuing."));
            __result = false;
            return false;
        }

        private static void Postfix(InventoryLogic __instance, bool __result)
        {
            // Only a successful close of a tracked warehouse screen calls
            // SynchronizeWarehouseRoster; blocked or untracked closes do not.
            if (__result && Stock.Sessions.TryGetValue(__instance, out StockSession s))
                s.Enterprise.Call("SynchronizeWarehouseRoster");
        }
    }

    [HarmonyPatch]
    internal static class WarehouseLabel
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(Bridge.Type("VillageEnterpriseMenus"), "CanOpenEnterpriseWarehouse");
        private static void Postfix(MenuCallbackArgs __0, bool __result)
        {
            Ent e = Bridge.Current;
            // Leaves the menu option untouched when the native check failed or no current
            // enterprise is known.
            if (!__result || e == null) return;
            __0.Text = new TextObject("Open warehouse (" + Stock.Count(e) + " / 9,999 items)");
            // The tooltip names the active mode, using the same Enabled check as the shipment
            // patches.
            __0.Tooltip = new TextObject(Stock.Enabled(e)
                ? "Stockpiling: production stays here. Outbound goods return without sale."
                : "Automatic shipping: valuable warehouse goods are sold by the enterprise courier.");
        }
    }
}
