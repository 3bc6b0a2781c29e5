// Loads the modules once through the host part, as the game does (Harmony patches are process-wide):
// first the add-on alone, to record the blocked start, then the enterprise stand-in and the add-on.
// Each test starts its own campaign on a small world (World.Start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneFen.Tests
{
    /// <summary>
    /// xUnit builds one GameFixture for every test class in the "game" collection and shares it
    /// among them.
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    public sealed class GameFixture
    {
        /// <summary>
        /// Module manifests and binaries are found under the test output directory.
        /// </summary>
        public static readonly string Bin = AppContext.BaseDirectory;
        public readonly List<InformationMessage> BlockedMessages;
        public readonly string BlockedLog;
        public readonly int BlockedPatches;

        /// <summary>
        /// The add-on is loaded alone, its blocked start recorded, and everything unloaded before
        /// the full load, since BlockedPatches counts every patched method in the process.
        /// </summary>
        public GameFixture()
        {
            // A temporary home for each process, with a Documents folder, is set as HOME, so the
            // log search below starts under it wherever the personal folder follows HOME.
            string home = Path.Combine(Path.GetTempPath(), "alnefen-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            Host.LoadModules(Bin, Module("AlneFen"));
            Host.ShowStartScreen();
            // The messages are copied with ToList because Host.Messages is cleared on the next
            // line.
            BlockedMessages = Host.Messages.ToList(); BlockedLog = Log; BlockedPatches = HarmonyLib.Harmony.GetAllPatchedMethods().Count();
            Host.UnloadModules(); Host.Messages.Clear();
            LoadAll();
        }

        public static string Module(string id) { return Path.Combine(Bin, "Modules", id, "SubModule.xml"); }
        /// <summary>
        /// ActivationTests also calls this after unloading, so it must leave the host as the
        /// constructor did.
        /// </summary>
        public static void LoadAll() { Host.LoadModules(Bin, Module("AlneFen"), Module("MCMv5"), Module("VillageEnterprise")); Host.ShowStartScreen(); }
        public static string Log
        {
            get
            {
                // Every folder under the personal folder is searched, and the first AlneFen.log
                // found is read, with an empty string while no log exists yet.
                string path = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AlneFen.log", SearchOption.AllDirectories).FirstOrDefault();
                return path == null ? "" : File.ReadAllText(path);
            }
        }
    }

    /// <summary>A small world: the player's clan and hero, a town, a village bound to it, a hideout with looters.</summary>
    public sealed class World
    {
        public Clan PlayerClan, Empire, Looters;
        public Hero Hero;
        public Settlement Town, Village, Hideout;
        public MobileParty Bandits;
        public CharacterObject Militia, Looter;
        public Campaign Campaign;
        /// <summary>
        /// This holds the log length at the time the world started, and Log returns only what came
        /// after it.
        /// </summary>
        int _logStart;

        public static World Start(Action<World> extra = null)
        {
            // The length is taken before the campaign starts, so lines written during the start
            // count as this world's.
            var w = new World { _logStart = GameFixture.Log.Length };
            // Clearing here means Messages shows only what this campaign produced.
            Host.Messages.Clear();
            w.Campaign = Host.StartCampaign(() =>
            {
                w.PlayerClan = new Clan("player_clan", "Your clan"); w.Empire = new Clan("empire", "Empire"); w.Looters = new Clan("looters", "Looters", true);
                w.Hero = new Hero("main_hero", "You", w.PlayerClan, 20000);
                w.Town = new Settlement("town_a", "Ortysia", new Vec2(30, 0), new Town { Gold = 50000 }, w.Empire);
                w.Village = new Settlement("village_a", "Amitatys", new Vec2(0, 0), new Village(w.Town), w.Empire);
                w.Hideout = new Settlement("hideout_a", "Forest hideout", new Vec2(12, 12), new Hideout(), w.Looters);
                // Horses, the charger and the mule are worth 500 and everything else 20, only
                // grain and fish are food, and each name is the id with its first letter in upper
                // case.
                foreach (string id in new[] { "grain", "fish", "hardwood", "clay", "flax", "iron", "charcoal", "ironIngot1", "sumpter_horse", "mule", "steppe_horse", "noble_horse", "charger" })
                    Host.Register(new ItemObject(id, char.ToUpper(id[0]) + id.Substring(1), id.Contains("horse") || id == "charger" || id == "mule" ? 500 : 20) { IsFood = id == "grain" || id == "fish" });
                w.Town.ItemRoster.AddToCounts(new EquipmentElement(Item("grain")), 100);
                w.Militia = Host.Register(new CharacterObject("village_militia", "Village militia", 1));
                Host.Register(new CharacterObject("village_guard", "Village guard", 3));
                w.Looter = Host.Register(new CharacterObject("looter", "Looter", 0));
                // Eight looters wait at the hideout.
                w.Bandits = Host.CreateBanditParty("looters_a", w.Hideout, w.Looters, w.Looter, 8);
                // The player's party starts at the village gate.
                Host.CreateMainParty(w.Hero, w.Village.GatePosition.ToVec2());
                // The optional callback runs inside campaign setup, after the default world has
                // been built.
                extra?.Invoke(w);
            });
            return w;
        }

        public static ItemObject Item(string id) { return TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObject<ItemObject>(id); }
        /// <summary>What the add-on logged since this world started.</summary>
        public string Log { get { string log = GameFixture.Log; return log.Length >= _logStart ? log.Substring(_logStart) : log; } }
        public IEnumerable<string> Messages { get { return Host.Messages.Select(m => m.Information); } }

        /// <summary>Walks the player into the village and opens its menu, as arriving there does.</summary>
        public void EnterVillage() { EncounterManager.StartSettlementEncounter(MobileParty.MainParty, Village); }

        /// <summary>Founds the player's enterprise through the village menus.</summary>
        public VillageEnterprise.Enterprise Found(string product = "grain")
        {
            EnterVillage();
            Assert.True(Host.ChooseOption("village_enterprise_option"));
            Assert.True(Host.ChooseOption(product == "grain" ? "buy_food" : "buy_raw"));
            Assert.True(Host.ChooseOption("choose_" + product));
            // Single requires exactly one enterprise in this village.
            return VillageEnterprise.EnterpriseStateBehavior.Instance.Enterprises.Single(e => e.Village.Settlement == Village);
        }
    }
}
