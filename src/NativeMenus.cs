/*
 * Intercepts menu and option registration on CampaignGameStarter so that selected menus from the
 * enterprise dependency get their text from variables set at runtime. A registration is only
 * rewritten when its ids match a fixed list and its callback is declared in the dependency's menu
 * types. Rewritten option conditions run the original and then set the option's variable to the
 * text the original chose, or else the registered text. Rewritten menu init callbacks run the
 * original first; the management menu then gets its own title and the summary built by
 * ManageSummary.
 */
using System;
using HarmonyLib;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class NativeMenus
    {
        static bool IsDependencyDelegate(Delegate callback)
        {
            // Walks up to the outermost declaring type, so callbacks defined in types nested
            // inside the dependency's menu classes still match; a null delegate gives false.
            Type type = callback?.Method.DeclaringType;
            while (type?.DeclaringType != null) type = type.DeclaringType;
            return type?.FullName == "VillageEnterprise.VillageEnterpriseMenus" || type?.FullName == "VillageEnterprise.VillageEnterpriseMenuBehavior";
        }

        internal static bool IsDynamicOption(string menuId, string optionId)
        {
            if (menuId == "village") return optionId == "village_enterprise_option";
            if (menuId == "village_enterprise_manage") return optionId == "manage_warehouse" || optionId == "manage_upgrade" || optionId == "manage_invest_capital" || optionId == "manage_development_focus" || optionId == "manage_sell";
            // Any "village_enterprise_choose_" menu except the product menu counts when its option
            // id starts with "choose_"; for example, menu "village_enterprise_choose_x" with
            // option "choose_y" matches.
            return menuId != null && menuId.StartsWith("village_enterprise_choose_", StringComparison.Ordinal) && menuId != "village_enterprise_choose_product" && optionId != null && optionId.StartsWith("choose_", StringComparison.Ordinal);
        }

        internal static void WrapOption(string menuId, string optionId, ref string optionText, ref GameMenuOption.OnConditionDelegate condition)
        {
            // Options that are not listed, or whose condition comes from elsewhere, are registered
            // unchanged.
            if (!IsDynamicOption(menuId, optionId) || !IsDependencyDelegate(condition)) return;
            // The variable name is built from both ids, so each wrapped option writes its own
            // variable.
            string initialText = optionText, variable = "DRADATO_VE_NATIVE_" + menuId + "_" + optionId;
            GameMenuOption.OnConditionDelegate original = condition;
            optionText = "{=!}{" + variable + "}";
            condition = args =>
            {
                // The text is captured before the original runs; if the original leaves the same
                // object or null, the registered text is used instead.
                TextObject shared = args.Text;
                bool available = original(args);
                // Unavailable options are hidden, so their variable is left as it was.
                if (available)
                {
                    TextObject current = args.Text;
                    MBTextManager.SetTextVariable(variable, current == null || ReferenceEquals(current, shared) ? new TextObject(initialText) : current, false);
                }
                return available;
            };
        }

        internal static void WrapMenu(string menuId, ref string menuText, ref OnInitDelegate initDelegate)
        {
            // Only the buy and manage menus are rewritten, and only when their init callback is
            // the dependency's.
            if ((menuId != "village_enterprise_buy" && menuId != "village_enterprise_manage") || !IsDependencyDelegate(initDelegate)) return;
            string initialText = menuText, variable = "DRADATO_VE_NATIVE_BODY_" + menuId;
            OnInitDelegate original = initDelegate;
            menuText = "{=!}{" + variable + "}";
            initDelegate = args =>
            {
                // The original init runs first, so its work and any title it sets happen before
                // the body variable is filled.
                original(args);
                if (menuId == "village_enterprise_manage")
                {
                    args.MenuTitle = new TextObject("Manage Enterprise");
                    MBTextManager.SetTextVariable(variable, ManageSummary(), false);
                }
                else MBTextManager.SetTextVariable(variable, new TextObject(initialText), false);
            };
        }

        static TextObject ManageSummary()
        {
            // Only a null enterprise gives the fallback text; ownership is not checked here.
            Ent e = Bridge.Current;
            if (e == null) return new TextObject("You do not own an enterprise in this village.");
            Entry o = Options.For(e);
            // Product name falls back to the stored "ProducedItemId" value, then to a fixed
            // placeholder.
            string product = e.Product?.Name?.ToString() ?? e.Get<string>("ProducedItemId") ?? "Unknown product";
            // The pause note appears only when Policy.CanProduce rejects the product's id.
            string text = e.Village.Settlement.Name + " — " + product + ", level " + e.Get<int>("Level") + ".\nWarehouse: " + Stock.Count(e) + " / 9,999 items. Cargo: " + Stock.Cargo(e) + ".\nPatrol: " + (e.Patrol?.MemberRoster.TotalManCount ?? 0) + " / " + Patrols.Target(e) + " troops. Reserve: " + o.PatrolReserve + ". Unpaid wages: " + o.WageDebt + " gold." + (Policy.CanProduce(e.Product?.StringId) ? "" : "\nProduction is paused by your enterprise product settings.") + "\nView enterprise information for production and development details.";
            return new TextObject("{=!}" + text);
        }
    }

    [HarmonyPatch(typeof(CampaignGameStarter), nameof(CampaignGameStarter.AddGameMenuOption))]
    internal static class NativeEnterpriseOptionText
    {
        static void Prefix(string menuId, string optionId, ref string optionText, ref GameMenuOption.OnConditionDelegate condition)
        { NativeMenus.WrapOption(menuId, optionId, ref optionText, ref condition); }
    }

    [HarmonyPatch(typeof(CampaignGameStarter), nameof(CampaignGameStarter.AddGameMenu))]
    internal static class NativeEnterpriseBodyText
    {
        static void Prefix(string menuId, ref string menuText, ref OnInitDelegate initDelegate)
        { NativeMenus.WrapMenu(menuId, ref menuText, ref initDelegate); }
    }
}
