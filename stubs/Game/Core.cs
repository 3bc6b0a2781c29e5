/*
 * Stand-in for the game's engine-side assemblies (TaleWorlds.Core, .Library, .Localization,
 * .ObjectSystem, .MountAndBlade): items, text with variables, messages and inquiries shown to the
 * player, the object registry and the module base class. Plain state only; the host part
 * (StandIn.Host) reads what was shown.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase { public string StringId { get; set; } }

    /// <summary>Registry of game objects by id; the host registers what its world holds.</summary>
    public sealed class MBObjectManager
    {
        public static MBObjectManager Instance { get; internal set; }
        readonly Dictionary<string, MBObjectBase> _objects = new Dictionary<string, MBObjectBase>(StringComparer.Ordinal);
        public T RegisterObject<T>(T obj) where T : MBObjectBase { _objects[obj.StringId] = obj; return obj; }
        public T GetObject<T>(string id) where T : MBObjectBase { return id != null && _objects.TryGetValue(id, out MBObjectBase o) ? o as T : null; }
    }
}

namespace TaleWorlds.Core
{
    using TaleWorlds.ObjectSystem;

    public sealed class ItemObject : MBObjectBase
    {
        public ItemObject(string id, string name, int value) { StringId = id; Name = new TextObject(name); Value = value; }
        public TextObject Name { get; set; }
        public int Value { get; set; }
        public bool IsFood { get; set; }
        public bool HasHorseComponent { get; set; }
        public bool HasSaddleComponent { get; set; }
        public bool IsUniqueItem { get; set; }
        public bool IsCraftedByPlayer { get; set; }
        public bool HasBannerComponent { get; set; }
        public bool NotMerchandise { get; set; }
        public bool IsTransferable { get; set; } = true;
        public override string ToString() { return Name.ToString(); }
    }

    public enum BattleSideEnum { None = -1, Defender, Attacker }

    public struct EquipmentElement : IEquatable<EquipmentElement>
    {
        public EquipmentElement(ItemObject item) { Item = item; }
        public ItemObject Item { get; }
        public bool Equals(EquipmentElement other) { return Item == other.Item; }
        public override bool Equals(object obj) { return obj is EquipmentElement other && Equals(other); }
        public override int GetHashCode() { return Item?.GetHashCode() ?? 0; }
    }

    public interface IGameStarter { }
    public abstract class GameType { }
    public abstract class GameState { }
    public sealed class GameStateManager { public GameState ActiveState { get; set; } }

    public sealed class Game
    {
        public static Game Current { get; internal set; }
        public Game(GameType type, GameState state) { GameType = type; GameStateManager = new GameStateManager { ActiveState = state }; }
        public GameType GameType { get; }
        public GameStateManager GameStateManager { get; }
    }

    /// <summary>The game's string table; the host loads the strings it ships.</summary>
    public static class GameTexts
    {
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        public static void SetText(string id, string text) { Texts[id] = text; }
        public static TextObject FindText(string id) { return new TextObject(Texts.TryGetValue(id, out string text) ? text : "ERROR: " + id + " not found"); }
    }
}

namespace TaleWorlds.Localization
{
    /// <summary>
    /// A text with an optional "{=id}" prefix and {NAME} placeholders filled from MBTextManager's
    /// variables when it is read.
    /// </summary>
    public class TextObject
    {
        static readonly Regex Prefix = new Regex(@"^\{=[^}]*\}"), Variable = new Regex(@"\{([A-Za-z0-9_]+)\}");
        internal readonly string Raw;
        public TextObject(string value = "") { Raw = value ?? ""; }
        public override string ToString() { return Resolve(Raw, 0); }
        internal static string Resolve(string text, int depth)
        {
            // The {=id} prefix is only dropped here, so the inline text is always used; the game
            // looks the id up in the active language's strings first.
            text = Prefix.Replace(text, "");
            return depth > 8 ? text : Variable.Replace(text, m => MBTextManager.Lookup(m.Groups[1].Value, depth) ?? m.Value);
        }
    }

    public static class MBTextManager
    {
        static readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
        public static void SetTextVariable(string variableName, string content, bool sendClients = false) { Variables[variableName] = content; }
        public static void SetTextVariable(string variableName, TextObject content, bool sendClients = false) { Variables[variableName] = content; }
        internal static string Lookup(string name, int depth)
        {
            if (!Variables.TryGetValue(name, out object value)) return null;
            return value is TextObject text ? TextObject.Resolve(text.Raw, depth + 1) : value as string;
        }
        internal static void Clear() { Variables.Clear(); }
    }
}

namespace TaleWorlds.Library
{
    public struct Color
    {
        public Color(float r, float g, float b) { Red = r; Green = g; Blue = b; }
        public float Red, Green, Blue;
    }

    public static class Colors
    {
        public static readonly Color Green = new Color(0, 1, 0), Red = new Color(1, 0, 0), Yellow = new Color(1, 1, 0), White = new Color(1, 1, 1);
    }

    public struct Vec2
    {
        public float X, Y;
        public Vec2(float x, float y) { X = x; Y = y; }
        public float DistanceSquared(Vec2 v) { return (X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y); }
        public float Distance(Vec2 v) { return (float)Math.Sqrt(DistanceSquared(v)); }
    }

    public class InformationMessage
    {
        public InformationMessage(string information) : this(information, Colors.White) { }
        public InformationMessage(string information, Color color) { Information = information; Color = color; }
        public string Information { get; }
        public Color Color { get; }
    }

    public class TextInquiryData
    {
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction, bool shouldInputBeObfuscated = false, Func<string, Tuple<bool, string>> textCondition = null, string soundEventPath = "", string defaultInputText = "")
        {
            TitleText = titleText; Text = text; AffirmativeText = affirmativeText; NegativeText = negativeText;
            AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; TextCondition = textCondition; DefaultInputText = defaultInputText;
        }
        public string TitleText, Text, AffirmativeText, NegativeText, DefaultInputText;
        public Action<string> AffirmativeAction;
        public Action NegativeAction;
        public Func<string, Tuple<bool, string>> TextCondition;
    }

    /// <summary>Keeps every message shown and the one open text inquiry, for the host to read and answer.</summary>
    public static class InformationManager
    {
        public static readonly List<InformationMessage> Shown = new List<InformationMessage>();
        public static TextInquiryData OpenInquiry { get; internal set; }
        public static void DisplayMessage(InformationMessage message) { Shown.Add(message); }
        /// <summary>
        /// Only the latest inquiry is kept, replacing any still open, and the pause and priority
        /// arguments do nothing here; the game shows the inquiry as a pop-up.
        /// </summary>
        public static void ShowTextInquiry(TextInquiryData textData, bool pauseGameActiveState = false, bool prioritize = false) { OpenInquiry = textData; }
    }

    public static class Debug
    {
        public enum DebugColor { White, Red, Green, Yellow }
        /// <summary>
        /// Prints nothing in this stub, while the game writes the message to its debug output.
        /// </summary>
        public static void Print(string message, int logLevel = 0, DebugColor color = DebugColor.White, ulong debugFilter = 17592186044416UL) { }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    /// <summary>Base of every module's entry class; the host calls these at the game's moments.</summary>
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }
        protected virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected virtual void OnSubModuleUnloaded() { }
        protected virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
        internal void Load() { OnSubModuleLoad(); }
        internal void StartScreen() { OnBeforeInitialModuleScreenSetAsRoot(); }
        internal void Unload() { OnSubModuleUnloaded(); }
        internal void GameStart(Game game, IGameStarter starter) { OnGameStart(game, starter); }
    }
}
