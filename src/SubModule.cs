/*
 * Activates the add-on only after its patch-target audit passes. Load validates the targets,
 * applies every Harmony patch in the assembly, and sets _ready only after both succeed. _ready
 * then decides which start-screen message appears and whether campaign games get the Options
 * behavior. _status carries the audit or error text that is logged and shown on failure. Any
 * exception during load goes through Fail, which removes patches already applied.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using System.Reflection;
using HarmonyLib;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DRADATO.VillageEnterprisePatch
{
    public sealed class SubModule : MBSubModuleBase
    {
        private HarmonyLib.Harmony _harmony;
        private bool _ready;
        private string _status = "Not initialized.";

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            try
            {
                // Validate fills _status on both paths, so the same text is logged whether loading
                // passes or is blocked; returning here leaves _ready false and _harmony null.
                if (!PatchTargetAudit.Validate(out _status))
                {
                    StartupLog.Write("OnSubModuleLoad BLOCKED: " + _status);
                    return;
                }
                _harmony = new HarmonyLib.Harmony("dradato.villageenterpriseresourcepatch");
                _harmony.PatchAll(typeof(SubModule).Assembly);
                // _ready is set only after PatchAll returns, so an exception during patching
                // reaches Fail with _ready still false.
                _ready = true;
                StartupLog.Write("OnSubModuleLoad PASS: " + _status);
                Debug.Print("[AlneFen] Enterprise product, warehouse, patrol and courier safety hooks attached.", 0, Debug.DebugColor.White, 17592186044416UL);
            }
            catch (Exception ex) { Fail("OnSubModuleLoad", ex); }
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();
            if (_ready)
            {
                StartupLog.Write("OnBeforeInitialModuleScreenSetAsRoot PASS: startup completed; item IDs will be resolved when Village Enterprise builds its campaign menus.");
                InformationManager.DisplayMessage(new InformationMessage("[DRADATO] Village Enterprise Patch loaded: products, stockpiling and patrol management available.", Colors.Green));
            }
            else InformationManager.DisplayMessage(new InformationMessage("[DRADATO] Village Enterprise Patch did not activate: " + _status, Colors.Red));
        }

        protected override void OnSubModuleUnloaded()
        {
            McmLoader.Unregister();
            // The null check covers a blocked or failed load, where no Harmony instance remains.
            if (_harmony != null) { _harmony.UnpatchAll(_harmony.Id); _harmony = null; }
            base.OnSubModuleUnloaded();
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);
            // These resets run on every game start, before the ready and campaign checks, so they
            // happen even when no behavior is added.
            Options.Current = null;
            Products.Reset();
            if (!_ready || !(game.GameType is Campaign)) return;
            if (gameStarterObject is CampaignGameStarter starter) starter.AddBehavior(new Options());
        }

        private void Fail(string phase, Exception ex)
        {
            if (_harmony != null) { _harmony.UnpatchAll(_harmony.Id); _harmony = null; }
            _ready = false;
            // Walks to the innermost exception so the status text names the root cause, while the
            // log keeps the full chain.
            var root = ex; while (root.InnerException != null) root = root.InnerException;
            _status = phase + ": " + root.GetType().Name + ": " + root.Message;
            StartupLog.Write(phase + " FAIL:" + Environment.NewLine + ex);
        }
    }
}
