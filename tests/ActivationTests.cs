// Job 1 (activation) and job 2 (campaign start), through the host part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DRADATO.VillageEnterprisePatch;
using HarmonyLib;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using Xunit;

namespace AlneFen.Tests
{
    /// <summary>
    /// Tests in the "game" collection share one GameFixture, and GameFixture.cs turns off parallel
    /// runs for the assembly, so they run one at a time against the same process-wide Harmony
    /// state.
    /// </summary>
    [Collection("game")]
    public sealed class ActivationTests
    {
        readonly GameFixture _fixture;
        public ActivationTests(GameFixture fixture) { _fixture = fixture; }
        /// <summary>
        /// This Harmony owner id is how the add-on's patches are told apart from any others in the
        /// process.
        /// </summary>
        const string Owner = "dradato.villageenterpriseresourcepatch";
        /// <summary>
        /// The count is of patched methods that have at least one patch from Owner, not of patches,
        /// so a method patched twice by the add-on counts once.
        /// </summary>
        static int OwnPatches() { return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Owner)); }
        /// <summary>The methods a patch class targets, as Harmony finds them; none when its Prepare declines.</summary>
        static IEnumerable<MethodBase> Targets(Type patch)
        {
            // Targets are resolved in this order: Prepare first, then TargetMethods, then
            // TargetMethod, and only when neither exists, the HarmonyPatch attribute.
            MethodInfo prepare = AccessTools.Method(patch, "Prepare"), many = AccessTools.Method(patch, "TargetMethods"), one = AccessTools.Method(patch, "TargetMethod");
            if (prepare != null && !(bool)prepare.Invoke(null, null)) return Enumerable.Empty<MethodBase>();
            if (many != null) return (IEnumerable<MethodBase>)many.Invoke(null, null);
            if (one != null) return new[] { (MethodBase)one.Invoke(null, null) };
            // Only the first HarmonyPatch attribute is read, and its method is looked up by
            // declaring type and name alone, with no parameter types.
            HarmonyMethod info = ((HarmonyPatch)patch.GetCustomAttributes(typeof(HarmonyPatch), false)[0]).info;
            return new[] { AccessTools.Method(info.declaringType, info.methodName) };
        }

        [Fact]
        public void WithoutTheEnterpriseAddOnItStaysInactive()
        {
            // The fixture recorded this during its first load, when only the add-on's module was
            // loaded, and exactly one message must have been shown.
            InformationMessage message = Assert.Single(_fixture.BlockedMessages);
            Assert.Equal("[DRADATO] Village Enterprise Patch did not activate: Village Enterprise types were not loaded. Confirm that Village Enterprise is enabled before this patch.", message.Information);
            Assert.Equal(Colors.Red.Red, message.Color.Red);
            Assert.Contains("OnSubModuleLoad BLOCKED: Village Enterprise types were not loaded.", _fixture.BlockedLog);
            // BlockedPatches counted every patched method in the process at that moment, from any
            // owner, so zero means nothing was patched at all.
            Assert.Equal(0, _fixture.BlockedPatches);
        }

        [Fact]
        public void LoadingAppliesEveryPatchAndUnloadingRemovesThem()
        {
            Assert.Contains("OnSubModuleLoad PASS: Validated VillageEnterprise assembly 1.0.0.0; product, shipment, patrol and courier safety targets are present.", GameFixture.Log);
            // Messages are cleared first so that Assert.Single sees only what this start screen
            // shows.
            Host.Messages.Clear(); Host.ShowStartScreen();
            InformationMessage message = Assert.Single(Host.Messages);
            Assert.Equal("[DRADATO] Village Enterprise Patch loaded: products, stockpiling and patrol management available.", message.Information);
            Assert.Equal(Colors.Green.Green, message.Color.Green);
            // Each type in the add-on's assembly that carries a HarmonyPatch attribute is checked
            // against every target Targets returns, and a patch whose Prepare declines contributes
            // no targets and so is not checked.
            foreach (Type patch in typeof(SubModule).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
                foreach (MethodBase target in Targets(patch))
                {
                    Patches info = Harmony.GetPatchInfo(target);
                    // A target passes only if a prefix, postfix, transpiler or finalizer on it
                    // belongs to Owner and is declared by this very patch class.
                    Assert.True(info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Any(p => p.owner == Owner && p.PatchMethod.DeclaringType == patch), patch.Name + " left " + target + " unpatched");
                }
            // Unloading must leave no method patched by Owner, and reloading through LoadAll must
            // restore the same count, which also leaves the shared fixture ready for the other
            // tests.
            int patched = OwnPatches();
            Host.UnloadModules();
            Assert.Equal(0, OwnPatches());
            GameFixture.LoadAll();
            Assert.Equal(patched, OwnPatches());
        }

        [Fact]
        public void CampaignStartAddsOptionsAndRegistersTheControls()
        {
            World w = World.Start();
            // Options must be both the behavior registered with the campaign and the static
            // Current instance.
            Assert.Same(Options.Current, w.Campaign.GetCampaignBehavior<Options>());
            Assert.Contains("Courier ownership checked on campaign launch; repaired=0.", w.Log);
            Assert.Contains("Campaign settings and enterprise controls initialized.", w.Log);
            // No enterprise has been founded yet, so the controls menu offers only its back
            // option.
            Host.OpenMenu("dradato_enterprise_controls");
            Assert.Equal("No player enterprise here.", Host.MenuText);
            Assert.Equal(new[] { "dradato_back" }, Host.MenuOptions().Select(o => o.Id));
        }
    }
}
