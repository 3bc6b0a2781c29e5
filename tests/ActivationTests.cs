// Job 1 (activation) and job 2 (campaign start), through the host part.
using System.Linq;
using DRADATO.VillageEnterprisePatch;
using HarmonyLib;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class ActivationTests
    {
        readonly GameFixture _fixture;
        public ActivationTests(GameFixture fixture) { _fixture = fixture; }
        const string Owner = "dradato.villageenterpriseresourcepatch";
        static int OwnPatches() { return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Owner)); }

        [Fact]
        public void WithoutTheEnterpriseAddOnItStaysInactive()
        {
            InformationMessage message = Assert.Single(_fixture.BlockedMessages);
            Assert.Equal("[DRADATO] Village Enterprise Patch did not activate: Village Enterprise types were not loaded. Confirm that Village Enterprise is enabled before this patch.", message.Information);
            Assert.Equal(Colors.Red.Red, message.Color.Red);
            Assert.Contains("OnSubModuleLoad BLOCKED: Village Enterprise types were not loaded.", _fixture.BlockedLog);
            Assert.Equal(0, _fixture.BlockedPatches);
        }

        [Fact]
        public void LoadingAppliesEveryPatchAndUnloadingRemovesThem()
        {
            Assert.Contains("OnSubModuleLoad PASS: Validated VillageEnterprise assembly 1.0.0.0; product, shipment, patrol and courier safety targets are present.", GameFixture.Log);
            Host.Messages.Clear(); Host.ShowStartScreen();
            InformationMessage message = Assert.Single(Host.Messages);
            Assert.Equal("[DRADATO] Village Enterprise Patch loaded: products, stockpiling and patrol management available.", message.Information);
            Assert.Equal(Colors.Green.Green, message.Color.Green);
            int patched = OwnPatches();
            int classes = typeof(SubModule).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            Assert.True(patched >= classes - 1, patched + " methods patched for " + classes + " patch classes");
            Host.UnloadModules();
            Assert.Equal(0, OwnPatches());
            GameFixture.LoadAll();
            Assert.Equal(patched, OwnPatches());
        }

        [Fact]
        public void CampaignStartAddsOptionsAndRegistersTheControls()
        {
            World w = World.Start();
            Assert.Same(Options.Current, w.Campaign.GetCampaignBehavior<Options>());
            Assert.Contains("Courier ownership checked on campaign launch; repaired=0.", w.Log);
            Assert.Contains("Campaign settings and enterprise controls initialized.", w.Log);
            Host.OpenMenu("dradato_enterprise_controls");
            Assert.Equal("No player enterprise here.", Host.MenuText);
            Assert.Equal(new[] { "dradato_back" }, Host.MenuOptions().Select(o => o.Id));
        }
    }
}
