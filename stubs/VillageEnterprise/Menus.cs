/*
 * Stand-in for the enterprise add-on's menus: the village option, the buy menu with its product
 * categories and choosers, and the manage menu (warehouse, upgrade, capital, focus, sale). The
 * menu callbacks are declared here, as the patch add-on expects of the original.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Helpers;
using MyMod;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace VillageEnterprise
{
    public sealed class VillageEnterpriseMenuBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, VillageEnterpriseMenus.AddMenus); }
        public override void SyncData(IDataStore dataStore) { }
    }

    public static class VillageEnterpriseMenus
    {
        public const int EnterpriseCost = 5000;
        public static readonly string[] FoodProductIds = { "grain", "fish" };
        public static readonly string[] AnimalProductIds = { "cow", "sheep" };
        public static readonly string[] RawProductIds = { "hardwood", "clay", "flax" };
        public static readonly string[] HorseProductIds = { "steppe_horse" };
        public static readonly string[] WarHorseProductIds = { "noble_horse" };
        public static ItemObject[] FoodProducts { get { return Resolve(FoodProductIds); } }
        public static ItemObject[] AnimalProducts { get { return Resolve(AnimalProductIds); } }
        public static ItemObject[] RawProducts { [MethodImpl(MethodImplOptions.NoInlining)] get { return Resolve(RawProductIds); } }
        public static ItemObject[] HorseProducts { [MethodImpl(MethodImplOptions.NoInlining)] get { return Resolve(HorseProductIds); } }
        public static ItemObject[] WarHorseProducts { [MethodImpl(MethodImplOptions.NoInlining)] get { return Resolve(WarHorseProductIds); } }
        static ItemObject[] Resolve(string[] ids) { return ids.Select(id => MBObjectManager.Instance.GetObject<ItemObject>(id)).Where(item => item != null).ToArray(); }

        static Enterprise Current { get { return EnterpriseStateBehavior.Instance?.For(Settlement.CurrentSettlement); } }
        static bool IsOwner(Enterprise e) { return e != null && e.OwnerHero == Hero.MainHero; }
        static int UpgradeCost(Enterprise e) { return 2000 * e.Level; }
        static int SaleValue(Enterprise e) { return 2500 * e.Level + (int)e.Capital / 2; }

        /// <summary>A category is offered while one of its products exists and is not disabled in the settings.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasEnabledProducts(IEnumerable<string> itemIds)
        {
            List<string> disabled = MyModConfigLoader.Load().DisabledEnterpriseProductIds;
            return itemIds.Any(id => MBObjectManager.Instance.GetObject<ItemObject>(id) != null && !disabled.Contains(id));
        }

        internal static void AddMenus(CampaignGameStarter starter)
        {
            starter.AddGameMenuOption("village", "village_enterprise_option", "Village enterprise", args =>
            {
                if (Settlement.CurrentSettlement?.IsVillage != true) return false;
                Enterprise e = Current; args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                args.Text = new TextObject(e == null ? "Start an enterprise here" : IsOwner(e) ? "Manage your enterprise" : "Visit the enterprise of " + e.OwnerHero.Name);
                return true;
            }, args => GameMenu.SwitchToMenu(Current == null ? "village_enterprise_buy" : "village_enterprise_manage"), false, 0);

            starter.AddGameMenu("village_enterprise_buy", "Choose what kind of enterprise to found here for " + EnterpriseCost + " gold.", args => args.MenuTitle = new TextObject("Found an Enterprise"));
            AddCategory(starter, "buy_food", "Food", "village_enterprise_choose_food", FoodProductIds);
            AddCategory(starter, "buy_animal", "Animals", "village_enterprise_choose_animal", AnimalProductIds);
            AddCategory(starter, "buy_raw", "Raw materials", "village_enterprise_choose_raw", RawProductIds);
            AddCategory(starter, "buy_horses", "Riding and pack animals", "village_enterprise_choose_horses", HorseProductIds);
            AddCategory(starter, "buy_war_horses", "War horses", "village_enterprise_choose_war_horses", WarHorseProductIds);
            starter.AddGameMenuOption("village_enterprise_buy", "buy_back", "Back", args => true, args => GameMenu.SwitchToMenu("village"), true);
            AddChooseMenu("village_enterprise_choose_food", FoodProducts, starter);
            AddChooseMenu("village_enterprise_choose_animal", AnimalProducts, starter);
            AddChooseMenu("village_enterprise_choose_raw", RawProducts, starter);
            AddChooseMenu("village_enterprise_choose_horses", HorseProducts, starter);
            AddChooseMenu("village_enterprise_choose_war_horses", WarHorseProducts, starter);

            starter.AddGameMenu("village_enterprise_manage", "{=!}{VE_MANAGE_TEXT}", ManageInit);
            starter.AddGameMenuOption("village_enterprise_manage", "manage_warehouse", "Open warehouse", CanOpenEnterpriseWarehouse, args => OpenEnterpriseWarehouse());
            starter.AddGameMenuOption("village_enterprise_manage", "manage_upgrade", "Upgrade", args =>
            {
                Enterprise e = Current; if (!IsOwner(e)) return false;
                args.Text = new TextObject("Upgrade to level " + (e.Level + 1) + " (" + UpgradeCost(e) + " gold)");
                if (Hero.MainHero.Gold < UpgradeCost(e)) { args.IsEnabled = false; args.Tooltip = new TextObject("You cannot afford the upgrade."); }
                return true;
            }, args => { Enterprise e = Current; GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, null, UpgradeCost(e), false); e.Level++; GameMenu.SwitchToMenu("village_enterprise_manage"); });
            starter.AddGameMenuOption("village_enterprise_manage", "manage_invest_capital", "Invest capital", args =>
            {
                Enterprise e = Current; if (!IsOwner(e)) return false;
                args.Text = new TextObject("Invest 1,000 gold (capital " + (int)e.Capital + ")");
                if (Hero.MainHero.Gold < 1000) { args.IsEnabled = false; args.Tooltip = new TextObject("You need 1,000 gold."); }
                return true;
            }, args => { GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, null, 1000, false); Current.Capital += 1000; GameMenu.SwitchToMenu("village_enterprise_manage"); });
            starter.AddGameMenuOption("village_enterprise_manage", "manage_development_focus", "Development focus", args =>
            {
                Enterprise e = Current; if (!IsOwner(e)) return false;
                args.Text = new TextObject("Development focus: " + (e.SecurityFocus ? "security" : "production"));
                return true;
            }, args => { Current.SecurityFocus = !Current.SecurityFocus; GameMenu.SwitchToMenu("village_enterprise_manage"); });
            starter.AddGameMenuOption("village_enterprise_manage", "manage_sell", "Sell enterprise", args =>
            {
                Enterprise e = Current; if (!IsOwner(e)) return false;
                args.Text = new TextObject("Sell the enterprise (" + SaleValue(e) + " gold)");
                return true;
            }, args => SellEnterprise());
            starter.AddGameMenuOption("village_enterprise_manage", "manage_back", "Back", args => true, args => GameMenu.SwitchToMenu("village"), true);
        }

        static void AddCategory(CampaignGameStarter starter, string optionId, string label, string menuId, string[] itemIds)
        {
            starter.AddGameMenuOption("village_enterprise_buy", optionId, label, args => HasEnabledProducts(itemIds), args => GameMenu.SwitchToMenu(menuId));
        }

        static void ManageInit(MenuCallbackArgs args)
        {
            Enterprise e = Current;
            args.MenuTitle = new TextObject("Enterprise");
            MBTextManager.SetTextVariable("VE_MANAGE_TEXT", e == null ? "There is no enterprise here." : e.ProducedItem.Name + " enterprise of " + e.OwnerHero.Name + ", level " + e.Level + ". Warehouse: " + e.GetWarehouseTotalUnits() + " units.", false);
        }

        /// <summary>One chooser menu: an option per product, each founding an enterprise that makes it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddChooseMenu(string menuId, ItemObject[] items, CampaignGameStarter starter)
        {
            starter.AddGameMenu(menuId, "Choose what the enterprise will produce.", args => args.MenuTitle = new TextObject("Choose a Product"));
            foreach (ItemObject item in items)
                starter.AddGameMenuOption(menuId, "choose_" + item.StringId, item.Name.ToString(), args =>
                {
                    if (MyModConfigLoader.Load().DisabledEnterpriseProductIds.Contains(item.StringId)) return false;
                    SetProductPurchaseOptionText(args, item);
                    return true;
                }, args => CreateEnterpriseWithItem(item));
            starter.AddGameMenuOption(menuId, "back", "Back", args => true, args => GameMenu.SwitchToMenu("village_enterprise_buy"), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetProductPurchaseOptionText(MenuCallbackArgs args, ItemObject item)
        {
            args.Text = new TextObject(item.Name + " (" + EnterpriseCost + " gold)");
            if (Hero.MainHero.Gold >= EnterpriseCost) return;
            args.IsEnabled = false; args.Tooltip = new TextObject("You need " + EnterpriseCost + " gold.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateEnterpriseWithItem(ItemObject item)
        {
            Settlement village = Settlement.CurrentSettlement;
            if (village?.Village == null || Current != null || Hero.MainHero.Gold < EnterpriseCost) return;
            GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, null, EnterpriseCost, false);
            EnterpriseStateBehavior.Instance.AddEnterprise(new Enterprise(village.Village, Hero.MainHero, item) { Capital = EnterpriseCost });
            InformationManager.DisplayMessage(new InformationMessage("You founded a " + item.Name + " enterprise in " + village.Name + "."));
            GameMenu.SwitchToMenu("village_enterprise_manage");
        }

        /// <summary>The owner sells: the enterprise, its patrol and its courier go and the owner is paid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SellEnterprise()
        {
            Enterprise e = Current; if (!IsOwner(e)) return;
            int value = SaleValue(e);
            EnterpriseStateBehavior.Instance.RemoveEnterprise(e);
            if (e.PatrolParty?.IsActive == true) DestroyPartyAction.Apply(null, e.PatrolParty);
            if (e.CourierParty?.IsActive == true) DestroyPartyAction.Apply(null, e.CourierParty);
            GiveGoldAction.ApplyBetweenCharacters(null, e.OwnerHero, value, false);
            InformationManager.DisplayMessage(new InformationMessage("You sold your enterprise for " + value + " gold."));
            GameMenu.SwitchToMenu("village");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenEnterpriseWarehouse()
        {
            Enterprise e = Current; if (!IsOwner(e)) return;
            InventoryScreenHelper.OpenScreenAsStash(e.GetWarehouseRoster());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanOpenEnterpriseWarehouse(MenuCallbackArgs args)
        {
            Enterprise e = Current; if (!IsOwner(e)) return false;
            args.Text = new TextObject("Open warehouse (" + e.GetWarehouseTotalUnits() + " items)");
            return true;
        }
    }
}
