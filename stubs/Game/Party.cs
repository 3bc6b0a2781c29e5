/*
 * Stand-in for the game's parties and rosters (TaleWorlds.CampaignSystem.Party, .Roster,
 * .Party.PartyComponents): mobile parties with their orders, rosters, food, wages and trade gold;
 * the party base shared with settlements; party components; troop and item rosters. Orders are
 * only recorded here; the host moves parties toward them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Party
{
    public sealed class MobilePartyAi
    {
        public bool DoNotMakeNewDecisions { get; private set; }
        public int DoNotAttackMainPartyHours { get; private set; }
        /// <summary>
        /// Both setters only store the value in this stub, while in the game the party AI acts on
        /// them: it keeps its current orders, or holds off attacking the main party for the given
        /// hours.
        /// </summary>
        public void SetDoNotMakeNewDecisions(bool doNotMakeNewDecisions) { DoNotMakeNewDecisions = doNotMakeNewDecisions; }
        public void SetDoNotAttackMainParty(int hours) { DoNotAttackMainPartyHours = hours; }
    }

    public sealed class MobileParty
    {
        public enum NavigationType { Default }
        MobileParty(string id) { StringId = id; Party = new PartyBase(this); }

        public static IEnumerable<MobileParty> All { get { return Campaign.Current?.Parties.ToList() ?? new List<MobileParty>(); } }
        public static MobileParty MainParty { get; internal set; }
        public static MobileParty ConversationParty { get; internal set; }

        /// <summary>Creates an active party with the component, which is then initialized with it.</summary>
        public static MobileParty CreateParty(string stringId, PartyComponent component)
        {
            var party = new MobileParty(stringId) { IsActive = true, PartyComponent = component };
            Campaign.Current.Parties.Add(party);
            component?.Initialize(party);
            return party;
        }

        public string StringId { get; }
        public bool IsActive { get; internal set; }
        public bool IsDisbanding { get; set; }
        public bool IsTransitionInProgress { get; set; }
        public bool IsCurrentlyAtSea { get; set; }
        public bool IsCurrentlyUsedByAQuest { get; set; }
        public bool IsBandit { get { return PartyComponent is PartyComponents.BanditPartyComponent; } }
        public bool IsBanditBossParty { get { return (PartyComponent as PartyComponents.BanditPartyComponent)?.IsBossParty == true; } }
        public PartyBase Party { get; }
        public PartyComponent PartyComponent { get; private set; }
        public Hero Owner { get { return PartyComponent?.PartyOwner; } }
        public Hero LeaderHero { get; set; }
        public Clan ActualClan { get; set; }
        /// <summary>
        /// Gives the party's clan itself, whereas in the game a party whose clan belongs to a
        /// kingdom has that kingdom as its map faction.
        /// </summary>
        public IFaction MapFaction { get { return (IFaction)ActualClan ?? Owner?.Clan ?? LeaderHero?.Clan; } }
        public MapEvent MapEvent { get; internal set; }
        public object SiegeEvent { get; set; }
        public object Army { get; set; }
        public Settlement CurrentSettlement { get; internal set; }
        public Settlement TargetSettlement { get; private set; }
        public MobileParty TargetParty { get; private set; }
        public MobileParty ShortTermTargetParty { get; set; }
        public CampaignVec2 TargetPosition { get; private set; }
        public AiBehavior DefaultBehavior { get; private set; }
        public AiBehavior ShortTermBehavior { get; set; }
        public CampaignVec2 Position { get; set; }
        public Vec2 GetPosition2D { get { return Position.ToVec2(); } }
        public PathFaceRecord CurrentNavigationFace { get { return Position.Face; } }
        public TroopRoster MemberRoster { get; } = TroopRoster.CreateDummyTroopRoster();
        public TroopRoster PrisonRoster { get; } = TroopRoster.CreateDummyTroopRoster();
        public ItemRoster ItemRoster { get; } = new ItemRoster();
        public MobilePartyAi Ai { get; } = new MobilePartyAi();
        public float Food { get { return ItemRoster.TotalFood; } }
        /// <summary>One unit of food feeds ten men for a day.</summary>
        public float FoodChange { get { return -MemberRoster.TotalManCount / 10f; } }
        public int TotalWage { get { return (int)Campaign.Current.Models.PartyWageModel.GetTotalWage(this, MemberRoster).ResultNumber; } }
        public float HasUnpaidWages { get; set; }
        public int PartyTradeGold { get; set; }
        public bool ForceAiNoPathMode { get; set; }
        public float Morale { get; set; } = 50;

        public void SetMoveModeHold() { DefaultBehavior = AiBehavior.None; TargetSettlement = null; TargetParty = null; }
        public void SetMoveGoToPoint(CampaignVec2 point, NavigationType navigationType) { DefaultBehavior = AiBehavior.GoToPoint; TargetPosition = point; TargetSettlement = null; TargetParty = null; }
        public void SetMoveGoToSettlement(Settlement settlement, NavigationType navigationType, bool isTargetingThePort = false) { DefaultBehavior = AiBehavior.GoToSettlement; TargetSettlement = settlement; TargetParty = null; TargetPosition = settlement.GatePosition; }
        public void SetMoveEngageParty(MobileParty party, NavigationType navigationType) { DefaultBehavior = AiBehavior.EngageParty; TargetParty = party; TargetSettlement = null; }
        public void SetMovePatrolAroundSettlement(Settlement settlement, NavigationType navigationType, bool isTargetingPort) { DefaultBehavior = AiBehavior.PatrolAroundPoint; TargetSettlement = settlement; TargetParty = null; TargetPosition = settlement.GatePosition; }
        /// <summary>
        /// Empty in this stub, whereas the game recomputes the party's long-range path toward its
        /// current target here.
        /// </summary>
        public void RecalculateLongTermPath() { }

        public void InitializeMobilePartyAtPosition(TroopRoster memberRoster, TroopRoster prisonerRoster, CampaignVec2 position)
        {
            MemberRoster.Add(memberRoster); PrisonRoster.Add(prisonerRoster); Position = position;
        }
        public void InitializePartyTrade(int initialGold) { PartyTradeGold = initialGold; }
        internal void Remove() { IsActive = false; Campaign.Current?.Parties.Remove(this); }
        public override string ToString() { return StringId; }
    }

    /// <summary>The party side of a mobile party or of a settlement (its garrison or bandits' lair).</summary>
    public sealed class PartyBase
    {
        readonly TroopRoster _members, _prisoners; readonly ItemRoster _items;
        MapEvent _mapEvent;
        internal PartyBase(MobileParty party) { MobileParty = party; }
        internal PartyBase(Settlement settlement) { Settlement = settlement; _members = TroopRoster.CreateDummyTroopRoster(); _prisoners = TroopRoster.CreateDummyTroopRoster(); _items = new ItemRoster(); }
        public static PartyBase MainParty { get { return MobileParty.MainParty?.Party; } }
        public MobileParty MobileParty { get; }
        public Settlement Settlement { get; }
        public bool IsMobile { get { return MobileParty != null; } }
        public bool IsSettlement { get { return Settlement != null; } }
        public TroopRoster MemberRoster { get { return MobileParty?.MemberRoster ?? _members; } }
        public TroopRoster PrisonRoster { get { return MobileParty?.PrisonRoster ?? _prisoners; } }
        public ItemRoster ItemRoster { get { return MobileParty?.ItemRoster ?? _items; } }
        public Hero LeaderHero { get { return MobileParty?.LeaderHero; } }
        public Hero Owner { get { return MobileParty?.Owner; } }
        public MapEvent MapEvent
        {
            get { return MobileParty != null ? MobileParty.MapEvent : _mapEvent; }
            internal set { if (MobileParty != null) MobileParty.MapEvent = value; else _mapEvent = value; }
        }
        public int NumberOfHealthyMembers { get { return MemberRoster.TotalHealthyCount; } }
        public float EstimatedStrength { get { return MemberRoster.GetTroopRoster().Sum(t => t.Character.Strength * (t.Number - t.WoundedNumber)); } }
        /// <summary>Parties led by a hero may grow larger.</summary>
        public int PartySizeLimit { [MethodImpl(MethodImplOptions.NoInlining)] get { return LeaderHero != null ? 100 : 30; } }
        public override string ToString() { return MobileParty?.StringId ?? Settlement?.StringId; }
    }

    public class PartyComponent
    {
        public MobileParty MobileParty { get; private set; }
        public virtual Hero PartyOwner { get { return null; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(MobileParty party) { MobileParty = party; OnInitialize(); }
        protected virtual void OnInitialize() { }
    }
}

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public sealed class BanditPartyComponent : PartyComponent
    {
        public BanditPartyComponent(Settlement hideout, bool isBossParty) { Hideout = hideout; IsBossParty = isBossParty; }
        public Settlement Hideout { get; }
        public bool IsBossParty { get; }
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public struct TroopRosterElement
    {
        public TroopRosterElement(CharacterObject character, int number, int woundedNumber) { Character = character; Number = number; WoundedNumber = woundedNumber; }
        public CharacterObject Character { get; }
        public int Number { get; }
        public int WoundedNumber { get; }
    }

    public sealed class TroopRoster
    {
        readonly List<TroopRosterElement> _troops = new List<TroopRosterElement>();
        TroopRoster() { }
        public static TroopRoster CreateDummyTroopRoster() { return new TroopRoster(); }
        public int TotalManCount { get { return _troops.Sum(t => t.Number); } }
        public int TotalHealthyCount { get { return _troops.Sum(t => t.Number - t.WoundedNumber); } }
        public IEnumerable<TroopRosterElement> GetTroopRoster() { return _troops.ToList(); }
        public TroopRoster CloneRosterData() { var clone = new TroopRoster(); clone.Add(this); return clone; }
        public void Add(TroopRoster other) { foreach (TroopRosterElement t in other._troops) AddToCounts(t.Character, t.Number, false, t.WoundedNumber); }
        public void Clear() { _troops.Clear(); }

        /// <summary>Adds (or with a negative count removes) men of a troop; a stack that empties goes.</summary>
        public int AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0)
        {
            int index = _troops.FindIndex(t => t.Character == character);
            var old = index < 0 ? new TroopRosterElement(character, 0, 0) : _troops[index];
            int number = Math.Max(0, old.Number + count), wounded = Math.Max(0, Math.Min(number, old.WoundedNumber + woundedCount));
            var updated = new TroopRosterElement(character, number, wounded);
            if (index >= 0) { if (number == 0) _troops.RemoveAt(index); else _troops[index] = updated; }
            else if (number > 0) { if (insertAtFront) _troops.Insert(0, updated); else _troops.Add(updated); index = insertAtFront ? 0 : _troops.Count - 1; }
            return index;
        }
        /// <summary>Wounds every man of the roster (a lost battle).</summary>
        internal void WoundAll() { for (int i = 0; i < _troops.Count; i++) if (!_troops[i].Character.IsHero) _troops[i] = new TroopRosterElement(_troops[i].Character, _troops[i].Number, _troops[i].Number); }
    }

    /// <summary>A roster given as prisoners; only a parameter of the game's donation event here.</summary>
    public sealed class FlattenedTroopRoster : IEnumerable<TroopRosterElement>
    {
        readonly List<TroopRosterElement> _troops;
        public FlattenedTroopRoster(TroopRoster roster) { _troops = roster.GetTroopRoster().ToList(); }
        public IEnumerator<TroopRosterElement> GetEnumerator() { return _troops.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct ItemRosterElement
    {
        public ItemRosterElement(EquipmentElement element, int amount) { EquipmentElement = element; Amount = amount; }
        public EquipmentElement EquipmentElement { get; }
        public int Amount { get; }
    }

    public sealed class ItemRoster : IEnumerable<ItemRosterElement>
    {
        readonly List<ItemRosterElement> _items = new List<ItemRosterElement>();
        public int TotalFood { get { return _items.Where(i => i.EquipmentElement.Item?.IsFood == true).Sum(i => i.Amount); } }
        public int GetItemNumber(ItemObject item) { return _items.Where(i => i.EquipmentElement.Item == item).Sum(i => i.Amount); }
        public int FindIndexOfElement(EquipmentElement element) { return _items.FindIndex(i => i.EquipmentElement.Equals(element)); }
        public int GetElementNumber(int index) { return index < 0 || index >= _items.Count ? 0 : _items[index].Amount; }
        public void Clear() { _items.Clear(); }

        /// <summary>Adds (or with a negative number removes) units; an element that empties goes.</summary>
        public int AddToCounts(EquipmentElement rosterElement, int number)
        {
            int index = FindIndexOfElement(rosterElement);
            int amount = Math.Max(0, (index < 0 ? 0 : _items[index].Amount) + number);
            if (index >= 0) { if (amount == 0) _items.RemoveAt(index); else _items[index] = new ItemRosterElement(rosterElement, amount); }
            else if (amount > 0) { _items.Add(new ItemRosterElement(rosterElement, amount)); index = _items.Count - 1; }
            return index;
        }
        public IEnumerator<ItemRosterElement> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
