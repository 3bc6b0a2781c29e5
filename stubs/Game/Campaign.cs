/*
 * Stand-in for the game's campaign core (TaleWorlds.CampaignSystem and the namespaces it owns):
 * the campaign with its clock, models, quests, menus and conversations; heroes, clans and troops;
 * the event hub; the game starter that modules register behaviours, menus and dialog lines on.
 * Everything is computed from the state the host builds; nothing moves unless the host or a
 * caller moves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public sealed class Campaign : GameType
    {
        public static Campaign Current { get; internal set; }
        internal double Hours;
        internal readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();
        internal readonly List<Settlement> Settlements = new List<Settlement>();
        internal readonly List<MobileParty> Parties = new List<MobileParty>();
        internal readonly List<Hero> Heroes = new List<Hero>();
        internal readonly List<MapEvent> MapEvents = new List<MapEvent>();
        internal readonly Dictionary<string, GameMenu> GameMenus = new Dictionary<string, GameMenu>();
        internal Clan PlayerClan;
        public GameModels Models { get; } = new GameModels();
        public QuestManager QuestManager { get; } = new QuestManager();
        public ConversationManager ConversationManager { get; } = new ConversationManager();
        public MenuContext CurrentMenuContext { get; internal set; }
        public T GetCampaignBehavior<T>() where T : CampaignBehaviorBase { return Behaviors.OfType<T>().FirstOrDefault(); }
        internal GameMenu Menu(string id) { if (!GameMenus.TryGetValue(id, out GameMenu menu)) GameMenus[id] = menu = new GameMenu(id); return menu; }
    }

    public sealed class GameModels
    {
        public MapDistanceModel MapDistanceModel { get; } = new MapDistanceModel();
        public HideoutModel HideoutModel { get; } = new HideoutModel();
        public PartyWageModel PartyWageModel { get; } = new PartyWageModel();
        public RansomValueCalculationModel RansomValueCalculationModel { get; } = new RansomValueCalculationModel();
    }

    /// <summary>
    /// Only the final value is carried here; the game's ExplainedNumber also collects the named
    /// additions and factors that make it up.
    /// </summary>
    public struct ExplainedNumber
    {
        public ExplainedNumber(float value) { ResultNumber = value; }
        public float ResultNumber { get; }
    }

    /// <summary>Campaign time in hours since the campaign began.</summary>
    public struct CampaignTime
    {
        readonly double _hours;
        CampaignTime(double hours) { _hours = hours; }
        public static CampaignTime Now { get { return new CampaignTime(Campaign.Current?.Hours ?? 0); } }
        public static CampaignTime Days(double days) { return new CampaignTime(days * 24); }
        public static CampaignTime operator +(CampaignTime a, CampaignTime b) { return new CampaignTime(a._hours + b._hours); }
        public double ToHours { get { return _hours; } }
        public double ToDays { get { return _hours / 24; } }
        public bool IsPast { get { return _hours < Now._hours; } }
        public bool IsFuture { get { return _hours > Now._hours; } }
    }

    public struct PathFaceRecord
    {
        public PathFaceRecord(int index) { FaceIndex = index; }
        public int FaceIndex { get; }
    }

    /// <summary>A map position; the whole stand-in map is one navigation face of land.</summary>
    public struct CampaignVec2
    {
        readonly Vec2 _position; readonly bool _valid;
        public CampaignVec2(Vec2 position) { _position = position; _valid = true; }
        public static CampaignVec2 Invalid { get { return default(CampaignVec2); } }
        public bool IsValid() { return _valid; }
        public Vec2 ToVec2() { return _position; }
        public float Distance(CampaignVec2 other) { return _position.Distance(other._position); }
        public float DistanceSquared(CampaignVec2 other) { return _position.DistanceSquared(other._position); }
        public PathFaceRecord Face { get { return new PathFaceRecord(_valid ? 0 : -1); } }
    }

    public enum AiBehavior { None, Hold, GoToSettlement, GoToPoint, PatrolAroundPoint, EngageParty }

    public interface IFaction
    {
        bool IsBanditFaction { get; }
        bool IsAtWarWith(IFaction other);
        CampaignTime NotAttackableByPlayerUntilTime { get; }
    }

    public sealed class Clan : MBObjectBase, IFaction
    {
        public Clan(string id, string name, bool isBanditFaction = false) { StringId = id; Name = new TextObject(name); IsBanditFaction = isBanditFaction; }
        public static Clan PlayerClan { get { return Campaign.Current?.PlayerClan; } }
        public TextObject Name { get; }
        public bool IsBanditFaction { get; }
        public CampaignTime NotAttackableByPlayerUntilTime { get; set; }
        /// <summary>Bandits are at war with every other faction; other clans are at peace.</summary>
        public bool IsAtWarWith(IFaction other) { return other != null && other != this && (IsBanditFaction || other.IsBanditFaction); }
    }

    public sealed class Hero : MBObjectBase
    {
        Clan _clan;
        public Hero(string id, string name, Clan clan, int gold = 0)
        {
            StringId = id; Name = new TextObject(name); _clan = clan; Gold = gold;
            CharacterObject = new CharacterObject(id, name, 6) { HeroObject = this };
            Campaign.Current?.Heroes.Add(this);
        }
        public static Hero MainHero { get; internal set; }
        public TextObject Name { get; }
        public CharacterObject CharacterObject { get; }
        public int Gold { get; set; }
        public bool IsNotable { get; set; }
        public bool IsWounded { get; set; }
        public IFaction MapFaction { get { return Clan; } }
        /// <summary>A change of clan is announced through OnHeroChangedClanEvent with the old clan.</summary>
        public Clan Clan
        {
            get { return _clan; }
            set { Clan old = _clan; if (old == value) return; _clan = value; CampaignEvents.OnHeroChangedClanEvent.Invoke(this, old); }
        }
        public static Hero Find(string id) { return Campaign.Current?.Heroes.FirstOrDefault(h => h.StringId == id); }
        public override string ToString() { return Name.ToString(); }
    }

    public sealed class CharacterObject : MBObjectBase
    {
        public CharacterObject(string id, string name, int tier) { StringId = id; Name = new TextObject(name); Tier = tier; }
        public static CharacterObject PlayerCharacter { get { return Hero.MainHero?.CharacterObject; } }
        public TextObject Name { get; }
        public int Tier { get; }
        public Hero HeroObject { get; internal set; }
        public bool IsHero { get { return HeroObject != null; } }
        public bool IsNotTransferableInPartyScreen { get; set; }
        public CharacterObject UpgradeTarget { get; set; }
        /// <summary>Plain battle strength of one healthy man of this troop.</summary>
        public float Strength { get { return 1 + Tier; } }
    }

    public abstract class QuestBase
    {
        protected QuestBase(string id) { StringId = id; Campaign.Current?.QuestManager.Quests.Add(this); }
        public string StringId { get; }
        public bool IsFinalized { get; private set; }
        public bool IsSuccessful { get; private set; }
        public bool IsOngoing { get { return !IsFinalized; } }
        protected void AddTrackedObject(object tracked)
        {
            var map = Campaign.Current.QuestManager.TrackedObjects;
            if (!map.TryGetValue(tracked, out List<QuestBase> list)) map[tracked] = list = new List<QuestBase>();
            list.Add(this);
        }
        protected void CompleteQuestWithSuccess() { IsFinalized = true; IsSuccessful = true; }
    }

    public sealed class QuestManager
    {
        public List<QuestBase> Quests { get; } = new List<QuestBase>();
        public Dictionary<object, List<QuestBase>> TrackedObjects { get; } = new Dictionary<object, List<QuestBase>>();
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        bool IsSaving { get; }
        bool IsLoading { get; }
        bool SyncData<T>(string key, ref T data);
    }

    public delegate void ReferenceAction<T1, T2, T3>(T1 t1, T2 t2, ref T3 t3);

    /// <summary>An event whose listeners are kept with their owner, called in the order added.</summary>
    public class MbEventBase<TDelegate> where TDelegate : Delegate
    {
        protected readonly List<KeyValuePair<object, TDelegate>> Listeners = new List<KeyValuePair<object, TDelegate>>();
        public void AddNonSerializedListener(object owner, TDelegate action) { Listeners.Add(new KeyValuePair<object, TDelegate>(owner, action)); }
        protected IEnumerable<TDelegate> Each() { return Listeners.Select(l => l.Value).ToList(); }
    }
    public sealed class MbEvent : MbEventBase<Action> { public void Invoke() { foreach (var a in Each()) a(); } }
    public sealed class MbEvent<T> : MbEventBase<Action<T>> { public void Invoke(T t) { foreach (var a in Each()) a(t); } }
    public sealed class MbEvent<T1, T2> : MbEventBase<Action<T1, T2>> { public void Invoke(T1 t1, T2 t2) { foreach (var a in Each()) a(t1, t2); } }
    public sealed class MbEvent<T1, T2, T3> : MbEventBase<Action<T1, T2, T3>> { public void Invoke(T1 t1, T2 t2, T3 t3) { foreach (var a in Each()) a(t1, t2, t3); } }
    public sealed class ReferenceMbEvent<T1, T2, T3> : MbEventBase<ReferenceAction<T1, T2, T3>> { public void Invoke(T1 t1, T2 t2, ref T3 t3) { foreach (var a in Each()) a(t1, t2, ref t3); } }

    /// <summary>The campaign's event hub; a new campaign starts with no listeners.</summary>
    public static class CampaignEvents
    {
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent { get; private set; }
        public static MbEvent HourlyTickEvent { get; private set; }
        public static MbEvent DailyTickEvent { get; private set; }
        public static MbEvent<Settlement> DailyTickSettlementEvent { get; private set; }
        public static MbEvent<Hero, Clan> OnHeroChangedClanEvent { get; private set; }
        public static ReferenceMbEvent<Settlement, object, int> IsSettlementBusyEvent { get; private set; }
        public static MbEvent<MobileParty, Settlement, Hero> SettlementEntered { get; private set; }
        public static MbEvent<MapEvent> MapEventEnded { get; private set; }
        public static MbEvent<MobileParty, FlattenedTroopRoster, Settlement> OnPrisonerDonatedToSettlementEvent { get; private set; }
        static CampaignEvents() { Reset(); }
        internal static void Reset()
        {
            OnSessionLaunchedEvent = new MbEvent<CampaignGameStarter>(); HourlyTickEvent = new MbEvent(); DailyTickEvent = new MbEvent();
            DailyTickSettlementEvent = new MbEvent<Settlement>(); OnHeroChangedClanEvent = new MbEvent<Hero, Clan>();
            IsSettlementBusyEvent = new ReferenceMbEvent<Settlement, object, int>(); SettlementEntered = new MbEvent<MobileParty, Settlement, Hero>();
            MapEventEnded = new MbEvent<MapEvent>(); OnPrisonerDonatedToSettlementEvent = new MbEvent<MobileParty, FlattenedTroopRoster, Settlement>();
        }
    }

    /// <summary>What modules register on when a campaign starts: behaviours, menus and dialog lines.</summary>
    public sealed class CampaignGameStarter : IGameStarter
    {
        internal readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();
        public void AddBehavior(CampaignBehaviorBase campaignBehavior) { Behaviors.Add(campaignBehavior); Campaign.Current.Behaviors.Add(campaignBehavior); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGameMenu(string menuId, string menuText, OnInitDelegate initDelegate, GameMenu.MenuOverlayType overlay = GameMenu.MenuOverlayType.None)
        {
            // The overlay argument is ignored in this stub, while the game shows the chosen
            // overlay with the menu.
            GameMenu menu = Campaign.Current.Menu(menuId);
            menu.Text = menuText; menu.Init = initDelegate;
        }

        /// <summary>An index inserts the option there (or last when past the end); -1 appends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition, GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1, bool isRepeatable = false)
        {
            var options = Campaign.Current.Menu(menuId).Options;
            var option = new GameMenuOption(optionId, optionText, condition, consequence);
            // isLeave and isRepeatable are ignored in this stub, while the game keeps both on the
            // option, the first marking it as a way out of the menu.
            if (index < 0 || index >= options.Count) options.Add(option); else options.Insert(index, option);
        }

        public void AddDialogLine(string id, string inputToken, string outputToken, string text, ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100)
        {
            Campaign.Current.ConversationManager.Add(new ConversationSentence(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate, priority, false));
        }

        public void AddPlayerLine(string id, string inputToken, string outputToken, string text, ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100)
        {
            Campaign.Current.ConversationManager.Add(new ConversationSentence(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate, priority, true));
        }
    }
}

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    /// <summary>Straight-line distances over one connected land face.</summary>
    public sealed class MapDistanceModel
    {
        public float GetDistance(MobileParty fromParty, Settlement toSettlement, bool isFromPort, MobileParty.NavigationType navigationType, out float estimatedLandRatio)
        {
            estimatedLandRatio = fromParty.Position.IsValid() && toSettlement.GatePosition.IsValid() ? 1f : 0f;
            return fromParty.Position.Distance(toSettlement.GatePosition);
        }
        public bool PathExistBetweenPoints(ref CampaignVec2 fromPoint, ref CampaignVec2 toPoint, MobileParty.NavigationType navigationType) { return fromPoint.IsValid() && toPoint.IsValid(); }
    }

    public sealed class HideoutModel
    {
        public CampaignTime HideoutHiddenDuration { get { return CampaignTime.Days(7); } }
    }

    /// <summary>Wages and recruitment prices grow with the troop's tier; heroes draw no wage.</summary>
    public sealed class PartyWageModel
    {
        public int GetCharacterWage(CharacterObject character) { return character.IsHero ? 0 : 2 + 3 * character.Tier; }
        public ExplainedNumber GetTotalWage(MobileParty mobileParty, TroopRoster troopRoster, bool includeDescriptions = false) { return new ExplainedNumber(troopRoster.GetTroopRoster().Sum(t => GetCharacterWage(t.Character) * t.Number)); }
        public ExplainedNumber GetTroopRecruitmentCost(CharacterObject troop, Hero buyerHero) { return new ExplainedNumber(20 + 40 * troop.Tier); }
    }

    public sealed class RansomValueCalculationModel
    {
        public int PrisonerRansomValue(CharacterObject prisoner, Hero sellerHero) { return prisoner.IsHero ? 1000 : 10 * (prisoner.Tier + 1); }
    }
}

namespace TaleWorlds.CampaignSystem.Conversation
{
    public sealed class ConversationSentence
    {
        public delegate bool OnConditionDelegate();
        public delegate void OnConsequenceDelegate();
        internal ConversationSentence(string id, string input, string output, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence, int priority, bool isPlayer)
        { Id = id; Input = input; Output = output; Text = text; Condition = condition; Consequence = consequence; Priority = priority; IsPlayer = isPlayer; }
        public readonly string Id, Input, Output, Text;
        public readonly OnConditionDelegate Condition;
        public readonly OnConsequenceDelegate Consequence;
        public readonly int Priority;
        public readonly bool IsPlayer;
    }

    /// <summary>
    /// Runs a conversation over the registered lines: the first NPC line (highest priority) whose
    /// condition holds speaks, its consequence runs, and the player's lines for its output token
    /// are offered; "close_window" ends it and fires ConversationEndOneShot once.
    /// </summary>
    public sealed class ConversationManager
    {
        readonly List<ConversationSentence> _lines = new List<ConversationSentence>();
        string _token;
        public event Action ConversationEndOneShot;
        public bool IsActive { get { return _token != null; } }
        public List<string> Spoken { get; } = new List<string>();
        internal void Add(ConversationSentence line) { _lines.Add(line); }

        public void Start(MobileParty party) { MobileParty.ConversationParty = party; Spoken.Clear(); Advance("start"); }

        /// <summary>The player lines offered now, as id and text.</summary>
        public List<KeyValuePair<string, string>> PlayerOptions()
        {
            return !IsActive ? new List<KeyValuePair<string, string>>() : _lines.Where(l => l.IsPlayer && l.Input == _token && (l.Condition == null || l.Condition()))
                .OrderByDescending(l => l.Priority).Select(l => new KeyValuePair<string, string>(l.Id, new TextObject(l.Text).ToString())).ToList();
        }

        public void Choose(string lineId)
        {
            ConversationSentence line = _lines.First(l => l.IsPlayer && l.Input == _token && l.Id == lineId);
            Spoken.Add(new TextObject(line.Text).ToString());
            line.Consequence?.Invoke();
            Advance(line.Output);
        }

        void Advance(string token)
        {
            _token = token;
            while (_token != null && _token != "close_window")
            {
                ConversationSentence npc = _lines.Where(l => !l.IsPlayer && l.Input == _token).OrderByDescending(l => l.Priority).FirstOrDefault(l => l.Condition == null || l.Condition());
                if (npc == null) { if (_lines.Any(l => l.IsPlayer && l.Input == _token)) return; break; }
                Spoken.Add(new TextObject(npc.Text).ToString());
                npc.Consequence?.Invoke();
                _token = npc.Output;
                if (_lines.Any(l => l.IsPlayer && l.Input == _token)) return;
            }
            End();
        }

        void End()
        {
            _token = null; MobileParty.ConversationParty = null;
            Action oneShot = ConversationEndOneShot; ConversationEndOneShot = null; oneShot?.Invoke();
        }
    }
}

namespace TaleWorlds.CampaignSystem.Issues { public abstract class IssueBase { } }
namespace TaleWorlds.CampaignSystem.Settlements.Buildings { public sealed class Building { } }
namespace TaleWorlds.Core.ImageIdentifiers { public class ImageIdentifier { } }
