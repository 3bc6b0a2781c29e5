/*
 * Replaces the native hideout "Send troops" option with one that starts an ordinary player-led
 * hideout battle and resolves it through the encounter menu's attack order. A Harmony prefix on
 * AddGameMenuOption intercepts each option as it is registered. WrapOption recognises the native
 * option by menu id, option id and delegate identity, then swaps in its own text, condition and
 * consequence while still calling the native condition inside them. Validate confirms the native
 * methods still exist with the expected signatures before the name-based matching is relied on.
 * The consequence re-runs the checks on fresh arguments before calling Start.
 */
using System;
using System.Linq;
using HarmonyLib;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class PlayerAssault
    {
        private const string ConditionName = "game_menu_send_troops_hideout_on_condition";
        private const string ConsequenceName = "game_menu_encounter_send_troops_on_consequence";

        /// <summary>
        /// A missing method yields a null ReturnType, which fails the comparison, so absence and
        /// signature changes are both reported. When the hideout methods pass, the result and error
        /// come from QuestAssault.Validate.
        /// </summary>
        internal static bool Validate(out string error)
        {
            Type behavior = typeof(HideoutCampaignBehavior);
            if (AccessTools.Method(behavior, ConditionName, new[] { typeof(MenuCallbackArgs) })?.ReturnType != typeof(bool) ||
                AccessTools.Method(behavior, ConsequenceName, new[] { typeof(MenuCallbackArgs) })?.ReturnType != typeof(void))
            {
                error = "The native hideout Send troops menu no longer matches the audited game API.";
                return false;
            }
            return QuestAssault.Validate(out error);
        }

        /// <summary>
        /// Matches only the two hideout menus and only delegates whose methods are exactly the
        /// native condition and consequence; options with delegates declared anywhere else,
        /// including ones already wrapped, return false.
        /// </summary>
        internal static bool IsNativeOption(string menuId, string optionId, Delegate condition, Delegate consequence)
        {
            if ((menuId != "hideout_place" && menuId != "hideout_after_wait") || optionId != "send_troops" ||
                condition == null || consequence == null || condition.Method.DeclaringType != typeof(HideoutCampaignBehavior) ||
                condition.Method.Name != ConditionName || consequence.Method.DeclaringType != typeof(HideoutCampaignBehavior) ||
                consequence.Method.Name != ConsequenceName) return false;
            return true;
        }

        /// <summary>
        /// The option text becomes a per-menu text variable, so the condition can set the label on
        /// every evaluation. The native text is kept for the fresh args the consequence builds.
        /// </summary>
        internal static void WrapOption(string menuId, string optionId, ref string optionText, ref GameMenuOption.OnConditionDelegate condition, ref GameMenuOption.OnConsequenceDelegate consequence)
        {
            if (!IsNativeOption(menuId, optionId, condition, consequence)) return;
            string nativeText = optionText;
            string variable = "DRADATO_VE_ASSAULT_" + menuId;
            GameMenuOption.OnConditionDelegate nativeCondition = condition;
            optionText = "{=!}{" + variable + "}";
            // Hides the option outside a hideout encounter or whenever the native condition hides
            // it. When it is enabled, CheckReady may still disable it and set a tooltip, but the
            // option stays visible.
            condition = delegate(MenuCallbackArgs args)
            {
                Settlement settlement = Settlement.CurrentSettlement;
                if (settlement?.Hideout == null || PlayerEncounter.Current == null) return false;
                if (!nativeCondition(args)) return false;
                MBTextManager.SetTextVariable(variable, new TextObject("Send troops (battle simulation)"), false);
                if (args.IsEnabled)
                {
                    args.Tooltip = new TextObject("Fight using your troops' strength and the campaign's battle models. Troops can be wounded or killed. Normal battle experience, loot and prisoner rewards apply.");
                    CheckReady(settlement, args);
                }
                return true;
            };
            consequence = delegate(MenuCallbackArgs args)
            {
                Settlement settlement = Settlement.CurrentSettlement;
                if (settlement?.Hideout == null || PlayerEncounter.Current == null) return;
                // Fresh args mean the native condition and CheckReady write enablement and tooltip
                // into a scratch object; on failure that scratch tooltip is the message shown.
                var native = new MenuCallbackArgs(args.MenuContext, new TextObject(nativeText));
                if (!nativeCondition(native) || !native.IsEnabled) return;
                if (!CheckReady(settlement, native))
                {
                    InformationManager.DisplayMessage(new InformationMessage(native.Tooltip.ToString()));
                    return;
                }
                Start(settlement, args);
            };
        }

        /// <summary>
        /// Accepts only an unresolved hideout battle at this hideout in which the main party leads
        /// the attack against the hideout's own party, is itself in the battle, and the component
        /// is not flagged as a send-troops battle.
        /// </summary>
        private static bool IsPlayerBattle(MapEvent battle, Settlement hideout)
        {
            return battle != null && !battle.IsFinalized && !battle.HasWinner && battle.IsHideoutBattle &&
                battle.MapEventSettlement == hideout && battle.PlayerSide == BattleSideEnum.Attacker &&
                battle.AttackerSide.LeaderParty == PartyBase.MainParty && battle.DefenderSide.LeaderParty == hideout.Party &&
                MobileParty.MainParty.MapEvent == battle && battle.Component is HideoutEventComponent component && !component.IsSendTroops;
        }

        /// <summary>
        /// Checks in order: no special encounter mode is forced; the hideout is free; a fighter
        /// other than the player exists; morale allows an attack; the faction is attackable. Each
        /// failure disables the option, sets a tooltip and returns false.
        /// </summary>
        private static bool CheckReady(Settlement hideout, MenuCallbackArgs args)
        {
            PlayerEncounter encounter = PlayerEncounter.Current;
            MobileParty party = MobileParty.MainParty;
            MapEvent encounterBattle = PlayerEncounter.Battle;
            bool eligible = encounter != null && party != null && party.IsActive && !party.IsCurrentlyAtSea &&
                Game.Current?.GameStateManager.ActiveState is MapState && party.CurrentSettlement == hideout &&
                PlayerEncounter.EncounteredParty == hideout.Party && encounter.PlayerSide == BattleSideEnum.Attacker &&
                encounter.BattleSimulation == null && !encounter.ForceRaid && !encounter.ForceSallyOut &&
                !encounter.ForceSupplies && !encounter.ForceVolunteers && !encounter.ForceBlockadeAttack && !encounter.ForceBlockadeSallyOutAttack;
            // With no battle yet, neither the main party, the hideout party, nor any party at the
            // hideout may be in a map event; with an existing battle, it must be the player's own
            // battle as IsPlayerBattle defines it.
            bool available = eligible && (encounterBattle == null ? party.MapEvent == null && hideout.Party.MapEvent == null &&
                hideout.Parties.All(delegate(MobileParty candidate) { return candidate.MapEvent == null; }) :
                IsPlayerBattle(encounterBattle, hideout));
            if (!available)
            {
                args.IsEnabled = false;
                args.Tooltip = new TextObject("This hideout is already involved in another encounter. Finish that encounter before sending troops.");
                return false;
            }
            // A hero counts when not wounded, and a regular stack counts when some of its men are
            // unwounded. Example: 5 men with 5 wounded do not count, while 5 with 4 wounded do.
            bool canFight = party.MemberRoster.GetTroopRoster().Any(delegate(TroopRosterElement troop)
            {
                return troop.Character != CharacterObject.PlayerCharacter &&
                    (troop.Character.IsHero ? !troop.Character.HeroObject.IsWounded : troop.Number > troop.WoundedNumber);
            });
            if (!canFight)
            {
                args.IsEnabled = false;
                args.Tooltip = new TextObject("You need healthy troops other than yourself to send into battle.");
                return false;
            }
            if (!MobilePartyHelper.CanPartyAttackWithCurrentMorale(party))
            {
                args.IsEnabled = false;
                args.Tooltip = new TextObject("{=xnRtINwH}Your men lack the courage to continue the battle without you. (Low Morale)");
                return false;
            }
            if (hideout.MapFaction?.NotAttackableByPlayerUntilTime.IsFuture == true)
            {
                args.IsEnabled = false;
                args.Tooltip = GameTexts.FindText("str_enemy_not_attackable_tooltip");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears ForceHideoutSendTroops so the battle is treated as a normal one, then reuses the
        /// encounter's battle or starts a new one.
        /// </summary>
        private static void Start(Settlement hideout, MenuCallbackArgs args)
        {
            PlayerEncounter.Current.ForceHideoutSendTroops = false;
            MapEvent battle = PlayerEncounter.Battle ?? PlayerEncounter.StartBattle();
            if (!IsPlayerBattle(battle, hideout))
            {
                InformationManager.DisplayMessage(new InformationMessage("The hideout battle could not start because its encounter changed."));
                return;
            }
            // Switching menus can change the encounter, so the battle's identity and ownership are
            // re-checked afterwards. The attack order's condition is then tested on fresh args
            // before its consequence runs with the original args.
            GameMenu.SwitchToMenu("encounter");
            if (PlayerEncounter.Current == null || PlayerEncounter.Battle != battle || !IsPlayerBattle(battle, hideout)) return;
            var order = new MenuCallbackArgs(Campaign.Current.CurrentMenuContext, new TextObject("Send troops"));
            if (!Helpers.MenuHelper.EncounterOrderAttackCondition(order) || !order.IsEnabled) return;
            Helpers.MenuHelper.EncounterOrderAttackConsequence(args);
        }
    }

    [HarmonyPatch(typeof(CampaignGameStarter), "AddGameMenuOption")]
    internal static class NativeHideoutAssaultOption
    {
        private static void Prefix(string menuId, string optionId, ref string optionText, ref GameMenuOption.OnConditionDelegate condition, ref GameMenuOption.OnConsequenceDelegate consequence)
        {
            PlayerAssault.WrapOption(menuId, optionId, ref optionText, ref condition, ref consequence);
        }
    }
}
