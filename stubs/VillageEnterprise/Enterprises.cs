/*
 * Stand-in for the enterprise add-on (VillageEnterprise, MyMod): its module class, its settings
 * object, the enterprise record with warehouse and shipment, the campaign behaviours that hold the
 * enterprises and run them each hour (daily production and costs, courier shipments to the trade
 * town, native patrols), its production model and badge sprites. Small and plain: only what the
 * patch add-on reaches, doing the real work on the game stand-in's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MyMod;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace MyMod
{
    public sealed class MyModConfig
    {
        public List<string> DisabledEnterpriseProductIds = new List<string>();
        public bool EnableVillagePatrol = true;
        public float PatrolHuntStrengthRatio = 1.5f, PatrolHuntVillageRadius = 15f, PatrolHuntTownRadius = 10f;
        public float PatrolDailyCostPerTroop = 1f, PatrolCostMultiplier = 1f;
        public int ShipmentThreshold = 20;
    }

    /// <summary>The add-on's settings, kept for the session; every reader gets the current object.</summary>
    public static class MyModConfigLoader
    {
        static MyModConfig _config;
        public static MyModConfig Load() { return _config ?? (_config = new MyModConfig()); }
    }
}

namespace VillageEnterprise
{
    public sealed class VillageEnterpriseSubModule : MBSubModuleBase
    {
        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            if (!(game.GameType is Campaign) || !(gameStarterObject is CampaignGameStarter starter)) return;
            starter.AddBehavior(new EnterpriseStateBehavior());
            starter.AddBehavior(new EnterpriseLogicBehavior(new EnterpriseProductionModel()));
            starter.AddBehavior(new VillageEnterpriseMenuBehavior());
        }
    }

    /// <summary>One village's enterprise: what it makes, its warehouse, its shipment and its patrol.</summary>
    public sealed class Enterprise
    {
        public Enterprise(Village village, Hero owner, ItemObject item)
        {
            Village = village; VillageId = village.Settlement.StringId; OwnerHero = owner; ProducedItem = item; ProducedItemId = item.StringId;
        }
        public string VillageId, ProducedItemId, PatrolPartyId, PatrolRouteTargetSettlementId;
        public Village Village;
        public Hero OwnerHero;
        public ItemObject ProducedItem;
        public MobileParty PatrolParty, CourierParty;
        public float Capital, LocalSecurity = 30, AccruedOperatingCosts, ProductionProgress;
        public int Level = 1, ShipmentState;
        public bool SecurityFocus, PatrolRouteArrived;
        public double PatrolRouteSwitchHour;
        readonly Dictionary<EquipmentElement, int> _warehouse = new Dictionary<EquipmentElement, int>(), _shipment = new Dictionary<EquipmentElement, int>();
        ItemRoster _warehouseRoster;

        public int GetWarehouseTotalUnits() { return _warehouse.Values.Sum(); }
        public int GetShipmentTotalUnits() { return _shipment.Values.Sum(); }
        public IEnumerable<KeyValuePair<EquipmentElement, int>> GetShipmentItems() { return _shipment.ToList(); }
        public IEnumerable<KeyValuePair<EquipmentElement, int>> GetWarehouseItems() { return _warehouse.ToList(); }
        public void AddToWarehouse(EquipmentElement item, int count) { Change(_warehouse, item, count); }
        public void AddToShipment(EquipmentElement item, int count) { Change(_shipment, item, count); }
        public void RemoveFromShipment(EquipmentElement item, int count) { Change(_shipment, item, -count); }
        static void Change(Dictionary<EquipmentElement, int> store, EquipmentElement item, int count)
        {
            store.TryGetValue(item, out int old);
            if (old + count > 0) store[item] = old + count; else store.Remove(item);
        }
        /// <summary>The warehouse as a roster for the inventory screen: always the same roster, refilled from the stock.</summary>
        public ItemRoster GetWarehouseRoster()
        {
            if (_warehouseRoster == null) _warehouseRoster = new ItemRoster();
            _warehouseRoster.Clear();
            foreach (var pair in _warehouse) _warehouseRoster.AddToCounts(pair.Key, pair.Value);
            return _warehouseRoster;
        }
        /// <summary>Takes the roster back as the stock after the screen changed it.</summary>
        public void SynchronizeWarehouseRoster()
        {
            _warehouse.Clear();
            foreach (ItemRosterElement element in _warehouseRoster ?? new ItemRoster()) Change(_warehouse, element.EquipmentElement, element.Amount);
        }
    }

    public sealed class EnterpriseStateBehavior : CampaignBehaviorBase
    {
        public readonly List<Enterprise> Enterprises = new List<Enterprise>();
        public override void RegisterEvents() { }
        // Enterprises stay in memory for the session; the host's load reuses the running behaviours.
        public override void SyncData(IDataStore dataStore) { }
        public static EnterpriseStateBehavior Instance { get { return Campaign.Current?.GetCampaignBehavior<EnterpriseStateBehavior>(); } }
        public Enterprise For(Settlement settlement) { return Enterprises.FirstOrDefault(e => e.Village.Settlement == settlement); }
        public void AddEnterprise(Enterprise enterprise) { Enterprises.Add(enterprise); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveEnterprise(Enterprise enterprise) { Enterprises.Remove(enterprise); }
    }

    public sealed class EnterpriseProductionModel
    {
        static readonly Dictionary<string, float> Outputs = new Dictionary<string, float>
        {
            { "grain", 20 }, { "fish", 15 }, { "cow", 2 }, { "sheep", 3 }, { "hardwood", 10 }, { "clay", 10 }, { "flax", 10 }, { "steppe_horse", 1 }, { "noble_horse", 1 }
        };
        /// <summary>Units per day at level 1; 6 for products it has no entry for.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseOutput(ItemObject item) { return item != null && Outputs.TryGetValue(item.StringId, out float output) ? output : 6f; }
        /// <summary>Each level past the first adds half the base output; a raided village makes nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateDailyProduction(Enterprise enterprise)
        {
            if (enterprise.Village.Settlement.IsUnderRaid) return 0f;
            return GetBaseOutput(enterprise.ProducedItem) * (1 + 0.5f * (enterprise.Level - 1));
        }
    }

    public static class MapEnterpriseMarkerPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetProductionSprite(string itemId) { return "General\\Icons\\Production\\" + itemId; }
    }

    public static class TownManagementEnterpriseBadgePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetProductionSprite(string itemId) { return "Town\\Enterprise\\Badges\\" + itemId; }
    }

    public sealed class EnterpriseCourierComponent : PartyComponent
    {
        Hero _owner;
        public EnterpriseCourierComponent(string villageId, Hero owner) { _owner = owner; }
        public override Hero PartyOwner { get { return _owner; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOwner(Hero owner) { _owner = owner; }
    }

    public sealed class EnterprisePatrolComponent : PartyComponent
    {
        readonly string _ownerHeroId;
        public EnterprisePatrolComponent(string villageId, string ownerHeroId) { _ownerHeroId = ownerHeroId; }
        public override Hero PartyOwner { get { return Hero.Find(_ownerHeroId); } }
    }

    /// <summary>The enterprise's own patrol: a few men of the level's troop that guard the village.</summary>
    public static class PatrolPartyHelper
    {
        static int Size(Enterprise e) { return 4 + 2 * e.Level; }
        /// <summary>Militia up to level 2, guards from level 3; registered troops of the world.</summary>
        public static CharacterObject GetPatrolTroopForEnterpriseLevel(Enterprise e, MyModConfig config)
        {
            return MBObjectManager.Instance.GetObject<CharacterObject>(e.Level >= 3 ? "village_guard" : "village_militia");
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePatrolParty(Enterprise e)
        {
            CharacterObject troop = GetPatrolTroopForEnterpriseLevel(e, MyModConfigLoader.Load());
            if (troop == null || e.OwnerHero == null) return;
            MobileParty party = MobileParty.CreateParty("enterprise_patrol_" + e.VillageId, new EnterprisePatrolComponent(e.VillageId, e.OwnerHero.StringId));
            TroopRoster members = TroopRoster.CreateDummyTroopRoster(); members.AddToCounts(troop, Size(e));
            party.InitializeMobilePartyAtPosition(members, TroopRoster.CreateDummyTroopRoster(), e.Village.Settlement.GatePosition);
            e.PatrolParty = party; e.PatrolPartyId = party.StringId;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdatePatrolSize(Enterprise e)
        {
            CharacterObject troop = GetPatrolTroopForEnterpriseLevel(e, MyModConfigLoader.Load());
            int missing = Size(e) - e.PatrolParty.MemberRoster.TotalManCount;
            if (troop != null && missing > 0) e.PatrolParty.MemberRoster.AddToCounts(troop, missing);
        }
        /// <summary>Healthy men of another troop are retrained as the level's troop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdatePatrolQuality(Enterprise e)
        {
            CharacterObject troop = GetPatrolTroopForEnterpriseLevel(e, MyModConfigLoader.Load());
            if (troop == null) return;
            foreach (TroopRosterElement t in e.PatrolParty.MemberRoster.GetTroopRoster())
                if (t.Character != troop && !t.Character.IsHero && t.Number > t.WoundedNumber) { int n = t.Number - t.WoundedNumber; e.PatrolParty.MemberRoster.AddToCounts(t.Character, -n); e.PatrolParty.MemberRoster.AddToCounts(troop, n); }
        }
        /// <summary>Tops up the party's grain to three days of food by adding the missing grain to its roster.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsurePartySupplies(MobileParty party)
        {
            ItemObject grain = MBObjectManager.Instance.GetObject<ItemObject>("grain");
            int want = (int)Math.Ceiling(-party.FoodChange * 3) - party.ItemRoster.TotalFood;
            if (grain != null && want > 0) party.ItemRoster.AddToCounts(new EquipmentElement(grain), want);
        }
    }

    /// <summary>
    /// Runs every enterprise each hour: once a day production and costs (ProcessEnterprise), then
    /// the courier's shipment step and the patrol's step.
    /// </summary>
    public sealed class EnterpriseLogicBehavior : CampaignBehaviorBase
    {
        readonly EnterpriseProductionModel _model;
        public EnterpriseLogicBehavior(EnterpriseProductionModel model) { _model = model; }
        public override void RegisterEvents() { CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, HourlyTick); }
        public override void SyncData(IDataStore dataStore) { }

        void HourlyTick()
        {
            bool newDay = (long)CampaignTime.Now.ToHours % 24 == 0;
            foreach (Enterprise e in EnterpriseStateBehavior.Instance.Enterprises.ToList())
            {
                if (newDay) ProcessEnterprise(e);
                if (e.ShipmentState == 0) StartShipmentWhenWarehouseIsReady(e); else UpdatePhysicalShipment(e);
                UpdatePatrolBehavior(e);
            }
        }

        /// <summary>
        /// Bills yesterday's costs to the owner, stores the day's output, accrues today's costs (with
        /// the patrol's upkeep) and keeps the patrol up.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessEnterprise(Enterprise e)
        {
            MyModConfig config = MyModConfigLoader.Load();
            int bill = (int)Math.Ceiling(e.AccruedOperatingCosts);
            if (bill > 0 && e.OwnerHero != null) GiveGoldAction.ApplyBetweenCharacters(e.OwnerHero, null, bill, true);
            e.AccruedOperatingCosts = 10 * e.Level;
            e.ProductionProgress += _model.CalculateDailyProduction(e);
            int units = (int)Math.Floor(e.ProductionProgress);
            if (units > 0) { e.AddToWarehouse(new EquipmentElement(e.ProducedItem), units); e.ProductionProgress -= units; }
            if (e.SecurityFocus) e.LocalSecurity = Math.Min(100, e.LocalSecurity + 1);
            if (!config.EnableVillagePatrol) return;
            if (e.PatrolParty == null || !e.PatrolParty.IsActive) { PatrolPartyHelper.CreatePatrolParty(e); return; }
            e.AccruedOperatingCosts += (8 + (int)(e.LocalSecurity / 3) + e.Level * 5) * config.PatrolDailyCostPerTroop * config.PatrolCostMultiplier;
            PatrolPartyHelper.UpdatePatrolSize(e);
            PatrolPartyHelper.UpdatePatrolQuality(e);
            KeepPatrolAlive(e);
            PatrolPartyHelper.EnsurePartySupplies(e.PatrolParty);
        }

        /// <summary>With enough stock and a trade town, a courier loads the whole warehouse and sets out (state 2).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartShipmentWhenWarehouseIsReady(Enterprise e)
        {
            Settlement town = e.Village.TradeBound;
            CharacterObject porter = PatrolPartyHelper.GetPatrolTroopForEnterpriseLevel(e, MyModConfigLoader.Load());
            if (e.ShipmentState != 0 || town == null || porter == null || e.GetWarehouseTotalUnits() < MyModConfigLoader.Load().ShipmentThreshold) return false;
            MobileParty courier = MobileParty.CreateParty("enterprise_courier_" + e.VillageId, new EnterpriseCourierComponent(e.VillageId, e.OwnerHero));
            TroopRoster members = TroopRoster.CreateDummyTroopRoster(); members.AddToCounts(porter, 2);
            courier.InitializeMobilePartyAtPosition(members, TroopRoster.CreateDummyTroopRoster(), e.Village.Settlement.GatePosition);
            foreach (var pair in e.GetWarehouseItems()) { e.AddToShipment(pair.Key, pair.Value); e.AddToWarehouse(pair.Key, -pair.Value); courier.ItemRoster.AddToCounts(pair.Key, pair.Value); }
            e.CourierParty = courier; e.ShipmentState = 2;
            courier.SetMoveGoToSettlement(town, MobileParty.NavigationType.Default);
            return true;
        }

        /// <summary>Outbound, the courier sells on reaching the town; returning, it unloads at home and the shipment closes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePhysicalShipment(Enterprise e)
        {
            MobileParty courier = e.CourierParty;
            if (courier == null || !courier.IsActive) { FinishCourierShipment(e); return; }
            if (courier.Owner != e.OwnerHero) ((EnterpriseCourierComponent)courier.PartyComponent).SetOwner(e.OwnerHero);
            if (e.ShipmentState == 2 && courier.CurrentSettlement == e.Village.TradeBound) SellShipmentAtMarket(e);
            else if (e.ShipmentState == 3 && courier.CurrentSettlement == e.Village.Settlement) { ReturnShipmentToWarehouse(e, courier); FinishCourierShipment(e); }
            else if (e.ShipmentState == 3 && courier.TargetSettlement != e.Village.Settlement && courier.CurrentSettlement == null) courier.SetMoveGoToSettlement(e.Village.Settlement, MobileParty.NavigationType.Default);
        }

        /// <summary>The town buys the cargo at its prices and pays the owner; the courier heads home (state 3).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SellShipmentAtMarket(Enterprise e)
        {
            Settlement town = e.Village.TradeBound; MobileParty courier = e.CourierParty;
            foreach (var pair in e.GetShipmentItems())
            {
                GiveGoldAction.ApplyForSettlementToCharacter(town, e.OwnerHero, town.Town.GetItemPrice(pair.Key, courier, true) * pair.Value, true);
                courier.ItemRoster.AddToCounts(pair.Key, -pair.Value); town.ItemRoster.AddToCounts(pair.Key, pair.Value);
                e.RemoveFromShipment(pair.Key, pair.Value);
            }
            e.ShipmentState = 3;
            LeaveSettlementAction.ApplyForParty(courier);
            courier.SetMoveGoToSettlement(e.Village.Settlement, MobileParty.NavigationType.Default);
            return true;
        }

        /// <summary>Whatever the shipment still holds goes back into the warehouse.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnShipmentToWarehouse(Enterprise e, MobileParty courier)
        {
            foreach (var pair in e.GetShipmentItems()) { e.AddToWarehouse(pair.Key, pair.Value); e.RemoveFromShipment(pair.Key, pair.Value); courier.ItemRoster.AddToCounts(pair.Key, -pair.Value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishCourierShipment(Enterprise e)
        {
            if (e.CourierParty != null && e.CourierParty.IsActive) DestroyPartyAction.Apply(null, e.CourierParty);
            e.CourierParty = null; e.ShipmentState = 0;
        }

        /// <summary>The native patrol circles its village.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePatrolBehavior(Enterprise e)
        {
            MobileParty patrol = e.PatrolParty;
            if (patrol == null || !patrol.IsActive || patrol.MapEvent != null || patrol.CurrentSettlement != null) return;
            if (patrol.DefaultBehavior != AiBehavior.PatrolAroundPoint) patrol.SetMovePatrolAroundSettlement(e.Village.Settlement, MobileParty.NavigationType.Default, false);
        }

        /// <summary>A patrol with no healthy man left is disbanded and raised again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KeepPatrolAlive(Enterprise e)
        {
            if (e.PatrolParty.Party.NumberOfHealthyMembers > 0) return;
            DestroyPartyAction.Apply(null, e.PatrolParty);
            e.PatrolParty = null; e.PatrolPartyId = null;
            PatrolPartyHelper.CreatePatrolParty(e);
        }
    }
}
