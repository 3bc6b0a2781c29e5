/*
 * Stand-in only (not game API): the host part that does what the game itself does around an
 * add-on. It loads modules from their SubModule.xml files in dependency order, shows the start
 * screen, starts a campaign on a world the caller builds, advances campaign time hour by hour
 * (moving parties toward their orders and resolving battles plainly), saves and loads through the
 * behaviours' SyncData, and lets a caller use menus, inquiries, conversations and screens as the
 * player would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace StandIn
{
    public sealed class MenuOptionView
    {
        public string Id, Text, Tooltip;
        public bool IsEnabled;
        public override string ToString() { return Id + ": " + Text + (IsEnabled ? "" : " (disabled: " + Tooltip + ")"); }
    }

    public static class Host
    {
        /// <summary>How far a party walks in one campaign hour.</summary>
        public const float Speed = 5f;
        static readonly List<MBSubModuleBase> Modules = new List<MBSubModuleBase>();
        public static InventoryLogic InventoryScreen { get; internal set; }
        public static MobileParty PartyScreen { get; internal set; }
        public static List<InformationMessage> Messages { get { return InformationManager.Shown; } }

        /// <summary>
        /// Loads the modules whose SubModule.xml files are given, dependencies first (a dependency
        /// that is not given is skipped, as the game lets a module load and fail on its own): each
        /// DLL from binDirectory, its SubModuleClassType created and OnSubModuleLoad called.
        /// </summary>
        public static void LoadModules(string binDirectory, params string[] subModuleFiles)
        {
            var modules = subModuleFiles.Select(f => XDocument.Load(f).Root).ToList();
            string Id(XElement m) => m.Element("Id")?.Attribute("value")?.Value;
            var loaded = new HashSet<string>(StringComparer.Ordinal);
            while (modules.Count > 0)
            {
                XElement next = modules.FirstOrDefault(m => m.Descendants("DependedModule").All(d => loaded.Contains(d.Attribute("Id").Value) || !modules.Any(o => Id(o) == d.Attribute("Id").Value))) ?? modules[0];
                modules.Remove(next); loaded.Add(Id(next));
                foreach (XElement sub in next.Descendants("SubModule"))
                {
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(binDirectory, sub.Element("DLLName").Attribute("value").Value));
                    var module = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(sub.Element("SubModuleClassType").Attribute("value").Value, true), true);
                    Modules.Add(module);
                    module.Load();
                }
            }
        }

        public static void ShowStartScreen() { foreach (MBSubModuleBase module in Modules) module.StartScreen(); }

        public static void UnloadModules()
        {
            for (int i = Modules.Count - 1; i >= 0; i--) Modules[i].Unload();
            Modules.Clear();
        }

        /// <summary>
        /// Starts a campaign: buildWorld makes the world (use CreateMainParty for the player), then
        /// the game's behaviours and every module's OnGameStart are added, each behaviour registers
        /// its events, and the session-launched event fires.
        /// </summary>
        public static Campaign StartCampaign(Action buildWorld)
        {
            CampaignEvents.Reset(); MBTextManager.Clear();
            Hero.MainHero = null; MobileParty.MainParty = null; MobileParty.ConversationParty = null; PlayerEncounter.Finish();
            InformationManager.OpenInquiry = null; InventoryScreen = null; PartyScreen = null;
            var campaign = new Campaign();
            Campaign.Current = campaign; Game.Current = new Game(campaign, new MapState()); MBObjectManager.Instance = new MBObjectManager();
            GameTexts.SetText("str_enemy_not_attackable_tooltip", "You cannot attack this faction yet.");
            buildWorld?.Invoke();
            var starter = new CampaignGameStarter();
            foreach (CampaignBehaviorBase native in new CampaignBehaviorBase[] { new EncounterGameMenuBehavior(), new HideoutCampaignBehavior(), new PartiesSellPrisonerCampaignBehavior(), new PartyUpgraderCampaignBehavior(), new ExecutionCampaignBehavior() })
                starter.AddBehavior(native);
            foreach (MBSubModuleBase module in Modules) module.GameStart(Game.Current, starter);
            foreach (CampaignBehaviorBase behavior in campaign.Behaviors.ToList()) behavior.RegisterEvents();
            CampaignEvents.OnSessionLaunchedEvent.Invoke(starter);
            return campaign;
        }

        public static MobileParty CreateMainParty(Hero hero, Vec2 position)
        {
            Hero.MainHero = hero; Campaign.Current.PlayerClan = hero.Clan;
            MobileParty party = MobileParty.CreateParty("player_party", null);
            party.LeaderHero = hero; party.ActualClan = hero.Clan; party.Position = new CampaignVec2(position);
            party.MemberRoster.AddToCounts(hero.CharacterObject, 1);
            return MobileParty.MainParty = party;
        }

        public static MobileParty CreateBanditParty(string id, Settlement hideout, Clan bandits, CharacterObject troop, int count, bool isBossParty = false)
        {
            MobileParty party = MobileParty.CreateParty(id, new BanditPartyComponent(hideout, isBossParty));
            party.ActualClan = bandits; party.MemberRoster.AddToCounts(troop, count); party.Position = hideout.GatePosition;
            TaleWorlds.CampaignSystem.Actions.EnterSettlementAction.ApplyForParty(party, hideout);
            return party;
        }

        public static T Register<T>(T obj) where T : MBObjectBase { return MBObjectManager.Instance.RegisterObject(obj); }

        /// <summary>
        /// Each hour: parties outside settlements walk toward their orders and meet what they
        /// reached, battles begun earlier are resolved, the hourly tick runs, and every 24 hours
        /// the daily ticks run (for every settlement too).
        /// </summary>
        public static void AdvanceHours(int hours)
        {
            Campaign campaign = Campaign.Current;
            for (int h = 0; h < hours; h++)
            {
                campaign.Hours += 1;
                foreach (MobileParty party in MobileParty.All.Where(p => p.IsActive && p.CurrentSettlement == null && p.MapEvent == null))
                {
                    Move(party);
                    EncounterManager.HandleEncounterForMobileParty(party, 1f);
                }
                foreach (MapEvent battle in campaign.MapEvents.Where(b => !b.IsPlayerMapEvent && b.CreatedHour < campaign.Hours).ToList()) { battle.Simulate(); battle.FinalizeEvent(); }
                CampaignEvents.HourlyTickEvent.Invoke();
                if ((long)campaign.Hours % 24 != 0) continue;
                CampaignEvents.DailyTickEvent.Invoke();
                foreach (Settlement settlement in Settlement.All) CampaignEvents.DailyTickSettlementEvent.Invoke(settlement);
            }
        }
        public static void AdvanceDays(int days) { AdvanceHours(days * 24); }

        static void Move(MobileParty party)
        {
            CampaignVec2 target;
            switch (party.DefaultBehavior)
            {
                case AiBehavior.GoToSettlement: case AiBehavior.GoToPoint: target = party.TargetPosition; break;
                case AiBehavior.PatrolAroundPoint:
                    // Circles the point three units out, a little further round each hour.
                    double angle = Campaign.Current.Hours * 0.8; Vec2 center = party.TargetPosition.ToVec2();
                    target = new CampaignVec2(new Vec2(center.X + 3 * (float)Math.Cos(angle), center.Y + 3 * (float)Math.Sin(angle))); break;
                case AiBehavior.EngageParty: if (party.TargetParty == null) return; target = party.TargetParty.Position; break;
                default: return;
            }
            Vec2 from = party.GetPosition2D, to = target.ToVec2();
            float distance = from.Distance(to);
            if (distance <= Speed) { party.Position = target; return; }
            float f = Speed / distance;
            party.Position = new CampaignVec2(new Vec2(from.X + (to.X - from.X) * f, from.Y + (to.Y - from.Y) * f));
        }

        /// <summary>A plain in-memory save: what each behaviour syncs under its keys.</summary>
        sealed class DataStore : IDataStore
        {
            internal readonly Dictionary<string, object> Values;
            internal DataStore(Dictionary<string, object> values, bool saving) { Values = values; IsSaving = saving; }
            public bool IsSaving { get; }
            public bool IsLoading { get { return !IsSaving; } }
            public bool SyncData<T>(string key, ref T data)
            {
                if (IsSaving) { Values[key] = data is Array array ? array.Clone() : data; return true; }
                if (!Values.TryGetValue(key, out object value)) return false;
                data = value is Array stored ? (T)stored.Clone() : (T)value;
                return true;
            }
        }

        public static Dictionary<string, object> Save()
        {
            var store = new DataStore(new Dictionary<string, object>(), true);
            foreach (CampaignBehaviorBase behavior in Campaign.Current.Behaviors) behavior.SyncData(store);
            return store.Values;
        }

        public static void Load(Dictionary<string, object> save)
        {
            var store = new DataStore(save, false);
            foreach (CampaignBehaviorBase behavior in Campaign.Current.Behaviors) behavior.SyncData(store);
        }

        public static void OpenMenu(string menuId) { GameMenu.SwitchToMenu(menuId); }
        public static string CurrentMenuId { get { return Campaign.Current.CurrentMenuContext?.GameMenu?.StringId; } }
        public static string MenuTitle { get { return Campaign.Current.CurrentMenuContext?.MenuTitle?.ToString(); } }
        public static string MenuText { get { GameMenu menu = Campaign.Current.CurrentMenuContext?.GameMenu; return menu == null ? null : new TextObject(menu.Text).ToString(); } }

        /// <summary>
        /// The current menu's options as the player sees them: each condition runs, hidden ones are
        /// left out, and the registered text is read after it (so its variables are filled).
        /// </summary>
        public static List<MenuOptionView> MenuOptions()
        {
            var views = new List<MenuOptionView>();
            MenuContext context = Campaign.Current.CurrentMenuContext;
            if (context?.GameMenu == null) return views;
            foreach (GameMenuOption option in context.GameMenu.Options.ToList())
            {
                var initial = new TextObject(option.Text);
                var args = new MenuCallbackArgs(context, initial);
                if (option.Condition != null && !option.Condition(args)) continue;
                views.Add(new MenuOptionView { Id = option.Id, Text = initial.ToString(), IsEnabled = args.IsEnabled, Tooltip = args.Tooltip?.ToString() });
            }
            return views;
        }

        /// <summary>Chooses a visible, enabled option of the current menu; false when it can't be chosen.</summary>
        public static bool ChooseOption(string optionId)
        {
            MenuContext context = Campaign.Current.CurrentMenuContext;
            GameMenuOption option = context?.GameMenu?.Options.FirstOrDefault(o => o.Id == optionId);
            if (option == null) return false;
            var args = new MenuCallbackArgs(context, new TextObject(option.Text));
            if (option.Condition != null && !option.Condition(args) || !args.IsEnabled) return false;
            option.Consequence?.Invoke(args);
            return true;
        }

        public static TextInquiryData Inquiry { get { return InformationManager.OpenInquiry; } }
        /// <summary>Types the text and presses Apply; false (inquiry still open) when the input is refused.</summary>
        public static bool AnswerInquiry(string input)
        {
            TextInquiryData inquiry = InformationManager.OpenInquiry;
            if (inquiry == null || inquiry.TextCondition != null && !inquiry.TextCondition(input).Item1) return false;
            InformationManager.OpenInquiry = null;
            inquiry.AffirmativeAction?.Invoke(input);
            return true;
        }
        public static void CancelInquiry() { TextInquiryData inquiry = InformationManager.OpenInquiry; InformationManager.OpenInquiry = null; inquiry?.NegativeAction?.Invoke(); }

        /// <summary>Meets a party and starts the conversation with it; returns what was said so far.</summary>
        public static List<string> StartConversation(MobileParty party)
        {
            PlayerEncounter.Start(party.Party, null);
            Campaign.Current.ConversationManager.Start(party);
            EndEncounterIfLeft();
            return Campaign.Current.ConversationManager.Spoken;
        }
        public static List<KeyValuePair<string, string>> ConversationOptions() { return Campaign.Current.ConversationManager.PlayerOptions(); }
        public static List<string> Say(string lineId)
        {
            Campaign.Current.ConversationManager.Choose(lineId);
            EndEncounterIfLeft();
            return Campaign.Current.ConversationManager.Spoken;
        }
        static void EndEncounterIfLeft() { if (!Campaign.Current.ConversationManager.IsActive && PlayerEncounter.Current?.Leaving == true) PlayerEncounter.Finish(); }

        /// <summary>Presses Done on the open inventory screen; it closes only when the logic accepts.</summary>
        public static bool PressInventoryDone()
        {
            if (InventoryScreen == null || !InventoryScreen.DoneLogic()) return false;
            InventoryScreen = null;
            return true;
        }
    }
}
