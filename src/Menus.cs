/*
 * Adds an owner-only controls menu to the existing enterprise management menu, showing and
 * changing the per-enterprise settings that Options.For returns. Each option's condition goes
 * through Own or Label: the option is hidden unless Bridge.Current is the player's enterprise, and
 * Label also fills the text variable that the option's label reads. Each action fetches the
 * enterprise again, applies a toggle or a number typed into an inquiry, and then switches back to
 * this menu so every label is rebuilt. Funding and withdrawing move gold between the main hero's
 * purse and the reserve through Bridge.Credit and Bridge.TrySpend.
 */
using System;
using HarmonyLib;
using Newtonsoft.Json;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class Menus
    {
        const string Id = "dradato_enterprise_controls";

        internal static void Register(CampaignGameStarter starter)
        {
            // The menu body is only a variable placeholder; Init fills it each time the menu
            // opens.
            starter.AddGameMenu(Id, "{=!}{DRADATO_VE_SUMMARY}", Init, GameMenu.MenuOverlayType.None);
            // Adds the way in to the existing manage menu at index 5; Own hides it for enterprises
            // the player does not own.
            starter.AddGameMenuOption("village_enterprise_manage", Id, "Warehouse and patrol controls", Own, args => GameMenu.SwitchToMenu(Id), false, 5, false);
            // Toggling calls Stock.Hourly straight away, so the stock step runs under the new
            // setting before the next hourly tick.
            starter.AddGameMenuOption(Id, "dradato_stock", "{=!}{DRADATO_VE_STOCK}",
                a => Label(a, "DRADATO_VE_STOCK", e => "Stockpile production: " + On(Options.For(e).Stockpile)),
                a => Change(e => { Entry x = Options.For(e); x.Stockpile = !x.Stockpile; Stock.Hourly(e); }));
            // A stored limit of 0 means automatic, so the label shows the limit Patrols.Target
            // computes and adds the "(automatic)" suffix.
            starter.AddGameMenuOption(Id, "dradato_limit", "{=!}{DRADATO_VE_LIMIT}",
                a => Label(a, "DRADATO_VE_LIMIT", e => "Patrol size limit: " + Patrols.Target(e) + (Options.For(e).PatrolLimit == 0 ? " (automatic)" : "")),
                a => AskNumber("Patrol size limit", "Choose 1–500 troops, or 0 for the enterprise's automatic limit. Recruitment and wages are paid from the patrol reserve; raising the limit does not create free troops.", 0, 500, e => Options.For(e).PatrolLimit,
                    (e, n) => Options.For(e).PatrolLimit = n));
            // The field starts at the smaller of 5000 and the purse; with an empty purse it starts
            // at 0, which the 1-minimum check will not accept.
            starter.AddGameMenuOption(Id, "dradato_fund", "Fund patrol reserve", Own,
                a => AskNumber("Fund patrol reserve", "Transfer gold from your purse to this patrol's reserve. The reserve pays recruitment, supplies and wages; unpaid wages recall the patrol until funded.", 1, int.MaxValue, e => Math.Min(5000, Hero.MainHero.Gold), (e, n) =>
                {
                    // Room left before the reserve would pass int.MaxValue; for example, a reserve
                    // of 2,147,483,000 leaves 647, so funding 1000 is refused rather than
                    // overflowing.
                    int room = int.MaxValue - Options.For(e).PatrolReserve;
                    if (n > Hero.MainHero.Gold || n > room) { Notice("You do not have enough gold, or the patrol reserve is full."); return; }
                    // Gold given to a null recipient leaves the hero's purse first, and only then
                    // is the reserve credited.
                    GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, null, n, false); Bridge.Credit(e, n);
                }));
            starter.AddGameMenuOption(Id, "dradato_withdraw", "{=!}{DRADATO_VE_WITHDRAW}",
                a => Label(a, "DRADATO_VE_WITHDRAW", e => "Withdraw unused patrol funds (" + Math.Max(0, Options.For(e).PatrolReserve - Options.For(e).WageDebt) + " gold available)"),
                a => AskNumber("Withdraw patrol funds", "Unpaid wages remain reserved. Withdrawing all available funds can prevent new recruitment and future upkeep.", 1, int.MaxValue, e => Math.Max(0, Options.For(e).PatrolReserve - Options.For(e).WageDebt), (e, n) =>
                {
                    Entry f = Options.For(e);
                    // The inquiry only enforces 1 to int.MaxValue, so the available amount is
                    // checked again here with fresh values.
                    if (n > Math.Max(0, f.PatrolReserve - f.WageDebt)) { Notice("Those funds are needed for unpaid wages."); return; }
                    // The hero receives gold only when the reserve spend succeeds.
                    if (Bridge.TrySpend(e, n)) GiveGoldAction.ApplyBetweenCharacters(null, Hero.MainHero, n, false);
                }));
            starter.AddGameMenuOption(Id, "dradato_hideouts", "{=!}{DRADATO_VE_HIDEOUTS}",
                a => Label(a, "DRADATO_VE_HIDEOUTS", e => "Clear nearby hideouts: " + On(Options.For(e).ClearHideouts)),
                a => Change(e => Options.For(e).ClearHideouts = !Options.For(e).ClearHideouts));
            starter.AddGameMenuOption(Id, "dradato_hideout_radius", "{=!}{DRADATO_VE_HIDEOUT_RADIUS}",
                a => Label(a, "DRADATO_VE_HIDEOUT_RADIUS", e => "Hideout search radius: " + Options.For(e).HideoutRadius),
                a => AskNumber("Hideout search radius", "Choose 10–100 map units from this enterprise's village. The default is 40. Longer searches take patrols farther from home; normal bandit patrol range is unchanged.", 10, 100, e => Options.For(e).HideoutRadius,
                    (e, n) => Options.For(e).HideoutRadius = n));
            starter.AddGameMenuOption(Id, "dradato_ransom", "{=!}{DRADATO_VE_RANSOM}",
                a => Label(a, "DRADATO_VE_RANSOM", e => "Ransom ordinary prisoners in town: " + On(Options.For(e).AutoRansom)),
                a => Change(e => Options.For(e).AutoRansom = !Options.For(e).AutoRansom));
            starter.AddGameMenuOption(Id, "dradato_sell_loot", "{=!}{DRADATO_VE_SELL_LOOT}",
                a => Label(a, "DRADATO_VE_SELL_LOOT", e => "Sell patrol loot in town: " + On(Options.For(e).AutoSellLoot)),
                a => Change(e => Options.For(e).AutoSellLoot = !Options.For(e).AutoSellLoot));
            // Marked as a leave option; it returns to the native management menu.
            starter.AddGameMenuOption(Id, "dradato_back", "Back", a => true, a => GameMenu.SwitchToMenu("village_enterprise_manage"), true);
        }
        static string On(bool value) { return value ? "On" : "Off"; }
        /// <summary>
        /// Sets the manage icon and is true only when a current enterprise exists and belongs to
        /// the player.
        /// </summary>
        static bool Own(MenuCallbackArgs a) { a.optionLeaveType = GameMenuOption.LeaveType.Manage; return Bridge.Current?.IsPlayer == true; }
        static bool Label(MenuCallbackArgs a, string variable, Func<Ent, string> label)
        {
            // Ownership is checked first, so the label function never receives null or a
            // non-player enterprise.
            if (!Own(a)) return false;
            MBTextManager.SetTextVariable(variable, label(Bridge.Current), false);
            return true;
        }
        static void Init(MenuCallbackArgs a)
        {
            // With no player enterprise, only the fallback text is set and no settings are
            // touched.
            Ent e = Bridge.Current; if (e == null || !e.IsPlayer) { MBTextManager.SetTextVariable("DRADATO_VE_SUMMARY", "No player enterprise here.", false); return; }
            Entry o = Options.For(e);
            MBTextManager.SetTextVariable("DRADATO_VE_SUMMARY", "Warehouse: " + Stock.Count(e) + " / 9,999 items. Cargo reserved: " + Stock.Cargo(e) + ".\nStockpiling: " + On(o.Stockpile) + ". Full storage pauses new production.\nPatrol: " + (e.Patrol?.MemberRoster.TotalManCount ?? 0) + " / " + Patrols.Target(e) + " troops. Reserve: " + o.PatrolReserve + " gold. Unpaid wages: " + o.WageDebt + " gold. Daily wages: " + Patrols.DailyCost(e) + " gold (first " + Policy.FreePatrolTroops + " troops free; " + Policy.DailyWageMultiplier.ToString("0.##") + "x rate).\nLoot sales and ransom fund this reserve. Talk to your patrol to collect remaining loot or prisoners. Patrols avoid quest hideouts and active player battles.", false);
        }
        static void Change(Action<Ent> action)
        {
            // The enterprise is fetched again at click time; if it is not the player's, nothing
            // changes and the menu is not refreshed.
            Ent e = Bridge.Current; if (e?.IsPlayer != true) return;
            action(e); GameMenu.SwitchToMenu(Id);
        }
        static void AskNumber(string title, string text, int min, int max, Func<Ent, int> initial, Action<Ent, int> action)
        {
            // The enterprise is captured when the dialog opens and its initial value is read from
            // it.
            Ent e = Bridge.Current; if (e?.IsPlayer != true) return;
            InformationManager.ShowTextInquiry(new TextInquiryData(title, text, true, true, "Apply", "Cancel", value =>
            {
                // Ownership is checked again when Apply is pressed, so a change of owner while the
                // dialog is open skips the action; the menu is refreshed either way.
                int n; if (e.IsPlayer && int.TryParse(value, out n) && n >= min && n <= max) action(e, n);
                GameMenu.SwitchToMenu(Id);
            }, () => { }, false, value =>
            {
                // The validator returns whether the input is valid together with the hint text;
                // input outside min–max keeps Apply disabled.
                int n; return Tuple.Create(int.TryParse(value, out n) && n >= min && n <= max, "Enter a whole number from " + min + " to " + max + ".");
            }, "", initial(e).ToString()), false, false);
        }
        internal static void Notice(string text) { InformationManager.DisplayMessage(new InformationMessage(text)); }
    }
}
