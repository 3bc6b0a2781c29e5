// The game's part, in short: loads the modules from their SubModule.xml files (the ids given as
// arguments, else all), shows the start screen, starts a campaign on a tiny world, founds a grain
// enterprise through the village menus, runs a few days and prints what was shown and logged.
using System;
using System.IO;
using System.Linq;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

// Modules are looked up under this folder, each as Modules/<id>/SubModule.xml.
string bin = AppContext.BaseDirectory;
string home = Path.Combine(Path.GetTempPath(), "alnefen-example");
Environment.SetEnvironmentVariable("HOME", home);
Directory.CreateDirectory(Path.Combine(home, "Documents"));
// The add-on logs to AlneFen.log under the user's documents folder (Personal).
string documents = Path.Combine(home, "Documents");
// Searches every subfolder of documents on each call and gives null when no log exists yet, so the
// add-on may write it at any depth below Documents.
string Log() => Directory.GetFiles(documents, "AlneFen.log", SearchOption.AllDirectories).FirstOrDefault();
// A log left by an earlier run is removed so the printout at the end shows only this run.
if (Log() != null) File.Delete(Log());
// With no arguments, the three default modules are loaded in this order.
string[] modules = args.Length > 0 ? args : new[] { "VillageEnterprise", "MCMv5", "AlneFen" };
int shown = 0;
// shown counts the messages already printed, so each call prints only those added since the last
// call and then moves the count to the end of Host.Messages.
void PrintMessages() { foreach (InformationMessage m in Host.Messages.Skip(shown)) Console.WriteLine("  message: " + m.Information); shown = Host.Messages.Count; }

Host.LoadModules(bin, modules.Select(id => Path.Combine(bin, "Modules", id, "SubModule.xml")).ToArray());
Host.ShowStartScreen();
Console.WriteLine("Start screen:");
PrintMessages();

// The world built here has two clans at peace and a bandit clan, a town, a village tied to that
// town, a forest hideout, the trade goods, two village troops, eight looters and the main hero
// with 20000 gold at the village gate.
Host.StartCampaign(() =>
{
    var player = new Clan("player_clan", "Your clan");
    var empire = new Clan("empire", "Empire");
    var looters = new Clan("looters", "Looters", true);
    var town = new Settlement("town_ortysia", "Ortysia", new Vec2(30, 0), new Town { Gold = 50000 }, empire);
    var village = new Settlement("village_amitatys", "Amitatys", new Vec2(0, 0), new Village(town), empire);
    var hideout = new Settlement("hideout_forest", "Forest hideout", new Vec2(15, 15), new Hideout(), looters);
    foreach (var (id, name, value) in new[] { ("grain", "Grain", 10), ("fish", "Fish", 12), ("cow", "Cow", 200), ("sheep", "Sheep", 100), ("hardwood", "Hardwood", 20), ("clay", "Clay", 15), ("flax", "Flax", 18), ("steppe_horse", "Steppe horse", 600), ("noble_horse", "Noble horse", 2500), ("iron", "Iron ore", 40), ("charcoal", "Charcoal", 30), ("sumpter_horse", "Sumpter horse", 300), ("charger", "Charger", 3000) })
        Host.Register(new ItemObject(id, name, value) { IsFood = id == "grain" || id == "fish", HasHorseComponent = id.Contains("horse") || id == "charger" });
    var bread = new EquipmentElement(Host.Register(new ItemObject("bread", "Bread", 8) { IsFood = true }));
    town.ItemRoster.AddToCounts(bread, 200); village.ItemRoster.AddToCounts(bread, 50);
    Host.Register(new CharacterObject("village_militia", "Village militia", 1));
    Host.Register(new CharacterObject("village_guard", "Village guard", 3));
    Host.CreateBanditParty("looters_forest", hideout, looters, Host.Register(new CharacterObject("looter", "Looter", 0)), 8);
    Host.CreateMainParty(new Hero("main_hero", "You", player, 20000), village.GatePosition.ToVec2());
});

Console.WriteLine("Campaign started. At the village:");
// Amitatys is the only village, so the encounter opens its menu.
TaleWorlds.CampaignSystem.Encounters.EncounterManager.StartSettlementEncounter(TaleWorlds.CampaignSystem.Party.MobileParty.MainParty, Settlement.All.First(s => s.IsVillage));
foreach (MenuOptionView option in Host.MenuOptions()) Console.WriteLine("  option " + option);
foreach (string step in new[] { "village_enterprise_option", "buy_food", "choose_grain" })
    if (Host.MenuOptions().Any(o => o.Id == step)) Host.ChooseOption(step);
Console.WriteLine(Host.MenuTitle + ": " + Host.MenuText);
Host.ChooseOption("dradato_enterprise_controls");
Host.ChooseOption("dradato_fund");
// The fund inquiry takes its amount as text.
Host.AnswerInquiry("3000");
Console.WriteLine("Controls: " + Host.MenuText.Replace("\n", "\n  "));
PrintMessages();

for (int day = 1; day <= 4; day++)
{
    Host.AdvanceDays(1);
    // The patrol is found by its id prefix; before one exists the line prints "none".
    var patrol = TaleWorlds.CampaignSystem.Party.MobileParty.All.FirstOrDefault(p => p.StringId.StartsWith("enterprise_patrol_"));
    Console.WriteLine("Day " + day + ": your gold " + Hero.MainHero.Gold + "; patrol " + (patrol == null ? "none" : patrol.MemberRoster.TotalManCount + " men, " + patrol.DefaultBehavior + " " + patrol.TargetSettlement) + ".");
    PrintMessages();
}
Host.OpenMenu("village_enterprise_manage");
Console.WriteLine(Host.MenuTitle + ": " + Host.MenuText);
foreach (MenuOptionView option in Host.MenuOptions()) Console.WriteLine("  option " + option);

// Unloading comes before reading the log, so anything written while unloading is printed too.
Host.UnloadModules();
string log = Log();
Console.WriteLine("Log (" + log + "):");
if (log != null) foreach (string line in File.ReadAllLines(log)) Console.WriteLine("  " + line);
