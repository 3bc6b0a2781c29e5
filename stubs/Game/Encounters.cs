/*
 * Stand-in for the game's encounters, battles, menus, inventory screen logic, native campaign
 * behaviours and helpers (TaleWorlds.CampaignSystem.Encounters, .MapEvents, .GameMenus,
 * .Inventory, .GameState, .CampaignBehaviors, Helpers), and for the two banner-piece quests of the
 * story mode (StoryMode.Quests.FirstPhase). A battle is decided plainly by strength; the losing
 * side's men are wounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Encounters
{
    public sealed class PlayerEncounter
    {
        MapEvent _battle; PartyBase _encountered; Settlement _settlement;
        public static PlayerEncounter Current { get; private set; }
        public static MapEvent Battle { get { return Current?._battle; } internal set { Current._battle = value; } }
        public static PartyBase EncounteredParty { get { return Current?._encountered; } }
        public static Settlement EncounterSettlement { get { return Current?._settlement; } }
        public static bool LeaveEncounter { get { return Current?.Leaving == true; } set { if (Current != null) Current.Leaving = value; } }
        internal bool Leaving;
        public BattleSideEnum PlayerSide { get; internal set; } = BattleSideEnum.Attacker;
        public object BattleSimulation { get; set; }
        public bool ForceRaid { get; set; }
        public bool ForceSallyOut { get; set; }
        public bool ForceSupplies { get; set; }
        public bool ForceVolunteers { get; set; }
        public bool ForceBlockadeAttack { get; set; }
        public bool ForceBlockadeSallyOutAttack { get; set; }
        public bool ForceHideoutSendTroops { get; set; }

        internal static void Start(PartyBase encountered, Settlement settlement) { Current = new PlayerEncounter { _encountered = encountered, _settlement = settlement }; }
        /// <summary>Ends the encounter; a player who was inside the encountered hideout leaves it.</summary>
        internal static void Finish()
        {
            if (Current?._settlement?.IsHideout == true && MobileParty.MainParty?.CurrentSettlement == Current._settlement) LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
            Current = null;
        }
        /// <summary>The player's battle against the encountered party: at a hideout, a hideout battle, the send-troops kind when ForceHideoutSendTroops asks for it (the request is used up).</summary>
        public static MapEvent StartBattle()
        {
            Settlement hideout = EncounterSettlement?.IsHideout == true ? EncounterSettlement : null;
            Battle = hideout != null ? HideoutEventComponent.CreateHideoutEvent(PartyBase.MainParty, hideout.Party, Current.ForceHideoutSendTroops).MapEvent : new MapEvent(PartyBase.MainParty, EncounteredParty, null);
            Current.ForceHideoutSendTroops = false;
            return Battle;
        }
    }

    public static class EncounterManager
    {
        /// <summary>Starts the encounter a moving party has reached: its engaged party or its target settlement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleEncounterForMobileParty(MobileParty mobileParty, float dt)
        {
            if (!mobileParty.IsActive || mobileParty.MapEvent != null || mobileParty.CurrentSettlement != null) return;
            if (mobileParty.DefaultBehavior == AiBehavior.EngageParty && mobileParty.TargetParty?.IsActive == true && mobileParty.Position.Distance(mobileParty.TargetParty.Position) <= 1f)
                StartPartyEncounter(mobileParty.Party, mobileParty.TargetParty.Party);
            else if (mobileParty.DefaultBehavior == AiBehavior.GoToSettlement && mobileParty.TargetSettlement != null && mobileParty.Position.Distance(mobileParty.TargetSettlement.GatePosition) <= 1f)
                StartSettlementEncounter(mobileParty, mobileParty.TargetSettlement);
        }

        /// <summary>With the player, an encounter opens; between other parties a field battle starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartPartyEncounter(PartyBase attackerParty, PartyBase defenderParty)
        {
            if (attackerParty == PartyBase.MainParty || defenderParty == PartyBase.MainParty) { PlayerEncounter.Start(attackerParty == PartyBase.MainParty ? defenderParty : attackerParty, null); GameMenu.SwitchToMenu("encounter"); return; }
            new MapEvent(attackerParty, defenderParty, null);
        }

        /// <summary>The player meets the settlement's menu; other parties go in, except into hideouts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartSettlementEncounter(MobileParty attackerParty, Settlement settlement)
        {
            if (attackerParty == MobileParty.MainParty)
            {
                PlayerEncounter.Start(settlement.Party, settlement);
                EnterSettlementAction.ApplyForParty(attackerParty, settlement);
                GameMenu.SwitchToMenu(settlement.IsHideout ? "hideout_place" : settlement.IsVillage ? "village" : "town");
                return;
            }
            if (!settlement.IsHideout) EnterSettlementAction.ApplyForParty(attackerParty, settlement);
        }
    }
}

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public enum BattleState { None, DefenderVictory, AttackerVictory }

    public sealed class MapEventSide
    {
        internal MapEventSide(PartyBase leader) { LeaderParty = leader; Parties.Add(leader); }
        public PartyBase LeaderParty { get; }
        internal readonly List<PartyBase> Parties = new List<PartyBase>();
        internal float Strength { get { return Parties.Sum(p => p.EstimatedStrength); } }
    }

    public abstract class MapEventComponent
    {
        public MapEvent MapEvent { get; internal set; }
        internal virtual void BeforeFinalize() { }
    }

    public sealed class MapEvent
    {
        internal MapEvent(PartyBase attacker, PartyBase defender, Settlement settlement)
        {
            AttackerSide = new MapEventSide(attacker); DefenderSide = new MapEventSide(defender); MapEventSettlement = settlement;
            if (settlement != null) foreach (MobileParty inside in settlement.Parties.Where(p => p != attacker.MobileParty && p.MapEvent == null)) DefenderSide.Parties.Add(inside.Party);
            foreach (PartyBase party in AttackerSide.Parties.Concat(DefenderSide.Parties)) party.MapEvent = this;
            CreatedHour = Campaign.Current.Hours;
            Campaign.Current.MapEvents.Add(this);
        }
        internal readonly double CreatedHour;
        public MapEventComponent Component { get; internal set; }
        public MapEventSide AttackerSide { get; }
        public MapEventSide DefenderSide { get; }
        public Settlement MapEventSettlement { get; }
        public bool IsHideoutBattle { get { return Component is HideoutEventComponent; } }
        public bool IsPlayerMapEvent { get { return PlayerSide != BattleSideEnum.None; } }
        public bool IsPlayerSimulation { get; internal set; }
        public bool IsFinalized { get; private set; }
        public BattleState BattleState { get; private set; }
        public bool HasWinner { get { return BattleState != BattleState.None; } }
        public BattleSideEnum PlayerSide { get { return AttackerSide.Parties.Contains(PartyBase.MainParty) ? BattleSideEnum.Attacker : DefenderSide.Parties.Contains(PartyBase.MainParty) ? BattleSideEnum.Defender : BattleSideEnum.None; } }
        public BattleSideEnum WinningSide { get { return BattleState == BattleState.AttackerVictory ? BattleSideEnum.Attacker : BattleState == BattleState.DefenderVictory ? BattleSideEnum.Defender : BattleSideEnum.None; } }

        /// <summary>The stronger side wins (the defender on a tie); every man of the losing side is wounded.</summary>
        internal void Simulate()
        {
            BattleState = AttackerSide.Strength > DefenderSide.Strength ? BattleState.AttackerVictory : BattleState.DefenderVictory;
            foreach (PartyBase loser in (BattleState == BattleState.AttackerVictory ? DefenderSide : AttackerSide).Parties) loser.MemberRoster.WoundAll();
        }

        /// <summary>The component finalizes first; then the parties leave the battle and listeners hear it ended.</summary>
        internal void FinalizeEvent()
        {
            Component?.BeforeFinalize();
            IsFinalized = true;
            foreach (PartyBase party in AttackerSide.Parties.Concat(DefenderSide.Parties)) if (party.MapEvent == this) party.MapEvent = null;
            Campaign.Current.MapEvents.Remove(this);
            CampaignEvents.MapEventEnded.Invoke(this);
        }
    }

    public sealed class HideoutEventComponent : MapEventComponent
    {
        HideoutEventComponent(bool isSendTroops) { IsSendTroops = isSendTroops; }
        public bool IsSendTroops { get; }

        public static HideoutEventComponent CreateHideoutEvent(PartyBase attackerParty, PartyBase defenderParty, bool isSendTroops)
        {
            var component = new HideoutEventComponent(isSendTroops);
            component.MapEvent = new MapEvent(attackerParty, defenderParty, defenderParty.Settlement) { Component = component };
            return component;
        }

        internal override void BeforeFinalize() { OnBeforeMapEventFinalize(); }

        /// <summary>After the attackers' victory the bandits inside are destroyed and the hideout hides.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeforeMapEventFinalize()
        {
            Settlement hideout = MapEvent.MapEventSettlement;
            if (MapEvent.BattleState != BattleState.AttackerVictory || hideout == null) return;
            foreach (MobileParty bandit in hideout.Parties.Where(p => p.IsBandit).ToList()) DestroyPartyAction.Apply(MapEvent.AttackerSide.LeaderParty, bandit);
            hideout.IsVisible = false;
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public delegate void OnInitDelegate(MenuCallbackArgs args);

    public sealed class MenuContext
    {
        public GameMenu GameMenu { get; private set; }
        public TextObject MenuTitle { get; private set; }
        /// <summary>Opens a menu: its init runs with fresh arguments, whose title is kept.</summary>
        internal void SwitchToMenu(string menuId)
        {
            GameMenu = Campaign.Current.Menu(menuId);
            var args = new MenuCallbackArgs(this, new TextObject(GameMenu.Text));
            GameMenu.Init?.Invoke(args);
            MenuTitle = args.MenuTitle;
        }
        internal void Close() { GameMenu = null; MenuTitle = null; }
    }

    public sealed class MenuCallbackArgs
    {
        public MenuCallbackArgs(MenuContext menuContext, TextObject text) { MenuContext = menuContext; Text = text; }
        public MenuContext MenuContext { get; }
        public bool IsEnabled { get; set; } = true;
        public TextObject Tooltip { get; set; }
        public TextObject Text { get; set; }
        public TextObject MenuTitle { get; set; }
        public GameMenuOption.LeaveType optionLeaveType;
    }

    public sealed class GameMenu
    {
        public enum MenuOverlayType { None }
        internal GameMenu(string id) { StringId = id; }
        public string StringId { get; }
        internal string Text = "";
        internal OnInitDelegate Init;
        internal readonly List<GameMenuOption> Options = new List<GameMenuOption>();
        public static void SwitchToMenu(string menuId)
        {
            Campaign campaign = Campaign.Current;
            (campaign.CurrentMenuContext ?? (campaign.CurrentMenuContext = new MenuContext())).SwitchToMenu(menuId);
        }
        public static void ExitToLast() { Campaign.Current.CurrentMenuContext?.Close(); }
    }

    public sealed class GameMenuOption
    {
        public delegate bool OnConditionDelegate(MenuCallbackArgs args);
        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);
        public enum LeaveType { Default, Manage, Leave, Mission, HostileAction }
        internal GameMenuOption(string id, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence)
        { Id = id; Text = text; Condition = condition; Consequence = consequence; }
        public readonly string Id, Text;
        public readonly OnConditionDelegate Condition;
        public readonly OnConsequenceDelegate Consequence;
    }
}

namespace TaleWorlds.CampaignSystem.Inventory
{
    /// <summary>
    /// The trade screen's logic: the player moves items between the other side and the player's
    /// side on working copies; Done writes both copies back to the rosters it was opened with.
    /// </summary>
    public sealed class InventoryLogic
    {
        public enum InventorySide { OtherInventory, PlayerInventory }
        ItemRoster _other, _player, _otherWork, _playerWork;

        /// <summary>
        /// isTrading is ignored: items move with no prices and no gold changing hands, unlike the
        /// game's trade screen, where trading costs or earns gold.
        /// </summary>
        public void Initialize(ItemRoster leftItemRoster, ItemRoster rightItemRoster, bool isTrading = false)
        {
            _other = leftItemRoster; _player = rightItemRoster;
            _otherWork = Copy(leftItemRoster); _playerWork = Copy(rightItemRoster);
        }
        static ItemRoster Copy(ItemRoster roster) { var copy = new ItemRoster(); foreach (ItemRosterElement e in roster) copy.AddToCounts(e.EquipmentElement, e.Amount); return copy; }
        public IEnumerable<ItemRosterElement> GetElementsInRoster(InventorySide side) { return side == InventorySide.OtherInventory ? _otherWork : _playerWork; }

        /// <summary>Moves up to count units from one side to the other; returns how many moved.</summary>
        public int Transfer(ItemObject item, int count, InventorySide from)
        {
            ItemRoster source = from == InventorySide.OtherInventory ? _otherWork : _playerWork, target = source == _otherWork ? _playerWork : _otherWork;
            int moved = Math.Min(count, source.GetItemNumber(item));
            source.AddToCounts(new EquipmentElement(item), -moved); target.AddToCounts(new EquipmentElement(item), moved);
            return moved;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoneLogic()
        {
            Commit(_other, _otherWork); Commit(_player, _playerWork);
            return true;
        }
        static void Commit(ItemRoster roster, ItemRoster work) { roster.Clear(); foreach (ItemRosterElement e in work) roster.AddToCounts(e.EquipmentElement, e.Amount); }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public sealed class MapState : TaleWorlds.Core.GameState { }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    /// <summary>Parties other than the player's sell their ordinary prisoners in the towns they enter.</summary>
    public sealed class PartiesSellPrisonerCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered); }
        public override void SyncData(IDataStore dataStore) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero)
        {
            if (mobileParty == null || mobileParty == MobileParty.MainParty || !settlement.IsTown) return;
            TroopRoster sale = TroopRoster.CreateDummyTroopRoster();
            foreach (TroopRosterElement p in mobileParty.PrisonRoster.GetTroopRoster()) if (!p.Character.IsHero) sale.AddToCounts(p.Character, p.Number, false, p.WoundedNumber);
            if (sale.TotalManCount > 0) SellPrisonersAction.ApplyForSelectedPrisoners(mobileParty.Party, settlement.Party, sale);
        }
    }

    /// <summary>Each day, healthy troops that have an upgrade become it.</summary>
    public sealed class PartyUpgraderCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, () => { foreach (MobileParty party in MobileParty.All) if (party.IsActive) UpgradeReadyTroops(party.Party); }); }
        public override void SyncData(IDataStore dataStore) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpgradeReadyTroops(PartyBase party)
        {
            foreach (TroopRosterElement troop in party.MemberRoster.GetTroopRoster())
            {
                // Every healthy man of a troop with an upgrade target is upgraded at once, with no
                // experience, gold or item cost. In the game a troop upgrades only after it has
                // gathered enough experience, and the upgrade has a cost.
                int ready = troop.Number - troop.WoundedNumber;
                if (troop.Character.UpgradeTarget == null || ready <= 0) continue;
                party.MemberRoster.AddToCounts(troop.Character, -ready);
                party.MemberRoster.AddToCounts(troop.Character.UpgradeTarget, ready);
            }
        }
    }

    /// <summary>When a party gives prisoners to a settlement, its clan reviews the hero prisoners for execution.</summary>
    public sealed class ExecutionCampaignBehavior : CampaignBehaviorBase
    {
        public readonly List<string> Reviews = new List<string>();
        public override void RegisterEvents() { CampaignEvents.OnPrisonerDonatedToSettlementEvent.AddNonSerializedListener(this, OnPrisonerDonatedToSettlement); }
        public override void SyncData(IDataStore dataStore) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPrisonerDonatedToSettlement(MobileParty oldOwner, FlattenedTroopRoster donatedPrisoners, Settlement donatedSettlement)
        {
            Clan clan = oldOwner.ActualClan;
            Reviews.Add(clan.StringId + " reviewed " + donatedPrisoners.Count(t => t.Character.IsHero) + " hero prisoners at " + donatedSettlement.StringId);
        }
    }

    /// <summary>The hideout's menus and the native "Send troops" option that sends the party without the player.</summary>
    public sealed class HideoutCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched); }
        public override void SyncData(IDataStore dataStore) { }
        void OnSessionLaunched(CampaignGameStarter starter)
        {
            foreach (string menu in new[] { "hideout_place", "hideout_after_wait" })
            {
                starter.AddGameMenu(menu, "You are at the hideout.", null);
                starter.AddGameMenuOption(menu, "send_troops", "Send troops.", game_menu_send_troops_hideout_on_condition, game_menu_encounter_send_troops_on_consequence);
                starter.AddGameMenuOption(menu, "leave", "Leave", a => true, a => { PlayerEncounter.Finish(); GameMenu.ExitToLast(); }, true);
            }
        }
        bool game_menu_send_troops_hideout_on_condition(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.Mission;
            if (MobileParty.MainParty.MemberRoster.TotalManCount > 1) return true;
            args.IsEnabled = false; args.Tooltip = new TextObject("You have no troops to send.");
            return true;
        }
        void game_menu_encounter_send_troops_on_consequence(MenuCallbackArgs args)
        {
            PlayerEncounter.Current.ForceHideoutSendTroops = true;
            MapEvent battle = PlayerEncounter.StartBattle();
            battle.IsPlayerSimulation = true;
            Helpers.MenuHelper.Resolve(battle);
        }
    }

    /// <summary>The settlement and encounter menus every campaign has.</summary>
    public sealed class EncounterGameMenuBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched); }
        public override void SyncData(IDataStore dataStore) { }
        void OnSessionLaunched(CampaignGameStarter starter)
        {
            foreach (string menu in new[] { "village", "town" })
            {
                starter.AddGameMenu(menu, "{=!}{CURRENT_SETTLEMENT_NAME}", a => MBTextManager.SetTextVariable("CURRENT_SETTLEMENT_NAME", Settlement.CurrentSettlement?.Name ?? new TextObject(""), false));
                starter.AddGameMenuOption(menu, "leave", "Leave", a => true, a => { LeaveSettlementAction.ApplyForParty(MobileParty.MainParty); PlayerEncounter.Finish(); GameMenu.ExitToLast(); }, true);
            }
            starter.AddGameMenu("encounter", "You face your enemy.", null);
            starter.AddGameMenuOption("encounter", "attack", "Send troops", Helpers.MenuHelper.EncounterOrderAttackCondition, Helpers.MenuHelper.EncounterOrderAttackConsequence);
            starter.AddGameMenuOption("encounter", "leave", "Leave", a => true, a => { PlayerEncounter.Finish(); GameMenu.ExitToLast(); }, true);
        }
    }
}

namespace Helpers
{
    public static class NavigationHelper
    {
        static int _turn;
        /// <summary>A point between the two distances from the center, each call turning a little further round.</summary>
        public static CampaignVec2 FindReachablePointAroundPosition(CampaignVec2 centerPosition, MobileParty.NavigationType navigationCapability, float maxDistance, float minDistance = 0f, bool useUniformDistribution = false)
        {
            if (!centerPosition.IsValid()) return CampaignVec2.Invalid;
            // navigationCapability and useUniformDistribution are ignored, and no reachability
            // check is made: each call turns _turn one step further round, so the result depends
            // on how many calls came before. The game instead picks a random point and checks that
            // it is reachable for the given navigation type.
            double angle = ++_turn * 2.4, distance = (minDistance + maxDistance) / 2;
            Vec2 c = centerPosition.ToVec2();
            return new CampaignVec2(new Vec2(c.X + (float)(Math.Cos(angle) * distance), c.Y + (float)(Math.Sin(angle) * distance)));
        }
        /// <summary>
        /// Only the position's own validity is checked and navigationType is ignored, whereas the
        /// game also tests whether that kind of party can move on the terrain there.
        /// </summary>
        public static bool IsPositionValidForNavigationType(CampaignVec2 vec2, MobileParty.NavigationType navigationType) { return vec2.IsValid(); }
    }

    public static class MenuHelper
    {
        public static bool EncounterOrderAttackCondition(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            if (PlayerEncounter.Current == null) return false;
            args.IsEnabled = MobileParty.MainParty.MemberRoster.GetTroopRoster().Any(t => !t.Character.IsHero && t.Number > t.WoundedNumber);
            return true;
        }
        /// <summary>The player's troops fight the encounter's battle without the player.</summary>
        public static void EncounterOrderAttackConsequence(MenuCallbackArgs args)
        {
            MapEvent battle = PlayerEncounter.Battle ?? PlayerEncounter.StartBattle();
            battle.IsPlayerSimulation = true;
            Resolve(battle);
        }
        internal static void Resolve(MapEvent battle)
        {
            battle.Simulate();
            battle.FinalizeEvent();
            InformationManager.DisplayMessage(new InformationMessage(battle.WinningSide == battle.PlayerSide ? "Your troops won the battle." : "Your troops lost the battle."));
            PlayerEncounter.Finish(); GameMenu.ExitToLast();
        }
    }

    public static class MobilePartyHelper
    {
        public static bool CanPartyAttackWithCurrentMorale(MobileParty party) { return party.Morale >= 20; }
    }

    public static class PartyScreenHelper
    {
        public static void OpenScreenAsManageTroopsAndPrisoners(MobileParty leftParty) { StandIn.Host.PartyScreen = leftParty; }
    }

    public static class InventoryScreenHelper
    {
        /// <summary>Opens the trade screen between the stash and the player's party.</summary>
        public static void OpenScreenAsStash(ItemRoster stash)
        {
            var logic = new InventoryLogic();
            logic.Initialize(stash, MobileParty.MainParty.ItemRoster);
            StandIn.Host.InventoryScreen = logic;
        }
    }
}

namespace StoryMode.Quests.FirstPhase
{
    /// <summary>
    /// A banner-piece quest: it records the player's battle result at its hideout when the battle
    /// ends, and completes when the player next opens a game menu after a victory.
    /// </summary>
    public abstract class BannerPieceQuestBase : QuestBase
    {
        protected enum HideoutBattleEndState { None, Defeated, Victory }
        protected Settlement _hideout;
        protected HideoutBattleEndState _hideoutBattleEndState;
        protected BannerPieceQuestBase(string id, Settlement hideout) : base(id) { _hideout = hideout; AddTrackedObject(hideout); }
        protected void Record(MapEvent mapEvent)
        {
            if (mapEvent.MapEventSettlement != _hideout || !mapEvent.IsPlayerMapEvent || IsFinalized) return;
            _hideoutBattleEndState = mapEvent.WinningSide == mapEvent.PlayerSide ? HideoutBattleEndState.Victory : HideoutBattleEndState.Defeated;
        }
        protected void Complete() { if (_hideoutBattleEndState == HideoutBattleEndState.Victory && !IsFinalized) CompleteQuestWithSuccess(); }
    }

    public sealed class ArzagosBannerPieceQuest : BannerPieceQuestBase
    {
        public ArzagosBannerPieceQuest(Settlement hideout) : base("arzagos_banner_piece_quest", hideout) { CampaignEvents.MapEventEnded.AddNonSerializedListener(this, OnMapEventEnded); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnMapEventEnded(MapEvent mapEvent) { Record(mapEvent); }
        private void OnGameMenuOpened(MenuCallbackArgs args) { Complete(); }
    }

    public sealed class IstianasBannerPieceQuest : BannerPieceQuestBase
    {
        public IstianasBannerPieceQuest(Settlement hideout) : base("istianas_banner_piece_quest", hideout) { CampaignEvents.MapEventEnded.AddNonSerializedListener(this, OnMapEventEnded); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnMapEventEnded(MapEvent mapEvent) { Record(mapEvent); }
        private void OnGameMenuOpened(MenuCallbackArgs args) { Complete(); }
    }
}
