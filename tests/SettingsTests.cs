// Jobs 8 (product policy) and 9 (settings through the settings library), and the rules under them.
using System;
using System.Linq;
using DRADATO.VillageEnterprisePatch;
using MCM.Abstractions.Base.Global;
using MCM.Abstractions.FluentBuilder;
using StandIn;
using TaleWorlds.Core;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class SettingsTests
    {
        /// <summary>
        /// Both the greyed option's tooltip and the message shown when founding is refused are
        /// compared against this exact text.
        /// </summary>
        const string Disabled = "This enterprise product is disabled in [DRADATO] Village Enterprise Patch settings.";

        [Fact]
        public void SessionLaunchRegistersTheSettingsThatPolicyReads()
        {
            World.Start();
            // Assert.Single requires exactly one registered settings object after the world
            // starts.
            FluentGlobalSettings settings = Assert.Single(FluentGlobalSettings.Registered);
            Assert.Equal("[DRADATO] Village Enterprise Patch", settings.DisplayName);
            SettingsProperty free = settings.Properties.Single(p => p.Id == "FreePatrolTroops"), wage = settings.Properties.Single(p => p.Id == "DailyWageMultiplier");
            // FreePatrolTroops runs from 0 to 500 with a default of 50; the wage multiplier runs
            // from 0 to 5 with a default of 0.5.
            Assert.Equal((0m, 500m, (object)50), (free.Min, free.Max, free.Ref.Value));
            Assert.Equal((0m, 5m, (object)0.5f), (wage.Min, wage.Max, wage.Ref.Value));
            Assert.Contains(settings.Properties, p => p.Id == "produce_iron" && p.Group == "Raw materials and ingots");
            settings.ScreenSet("build_grain", false); settings.ScreenSet("FreePatrolTroops", 120); settings.ScreenSet("DailyWageMultiplier", 2.5f);
            // Turning off build_grain changes CanBuild but not CanProduce, so building and
            // producing are read from separate keys.
            Assert.Equal((false, true, 120, 2.5f), (Policy.CanBuild("grain"), Policy.CanProduce("grain"), Policy.FreePatrolTroops, Policy.DailyWageMultiplier));
            World.Start();
            // Starting the world a second time still leaves exactly one registration.
            Assert.Single(FluentGlobalSettings.Registered).ScreenSet("FreePatrolTroops", 120);
            Host.UnloadModules();
            Assert.Empty(FluentGlobalSettings.Registered);
            // Once the modules are unloaded, nothing is registered and Policy falls back to true
            // and 50.
            Assert.Equal((true, 50), (Policy.CanBuild("grain"), Policy.FreePatrolTroops));
            // LoadAll loads the modules again, so the tests that follow in the collection start
            // with them in place.
            GameFixture.LoadAll();
        }

        [Fact]
        public void DisabledProductsAreGreyedRefusedAndStopProducing()
        {
            World w = World.Start();
            Assert.Contains(Products.Choices, c => c.Id == "grain" && c.Group == "Food");
            Assert.Contains(Products.Choices, c => c.Id == "charger" && c.Group == "War horses");
            FluentGlobalSettings settings = FluentGlobalSettings.Registered.Single();
            settings.ScreenSet("build_clay", false);
            w.EnterVillage(); Host.ChooseOption("village_enterprise_option"); Host.ChooseOption("buy_raw");
            // The clay option is still listed after build_clay is switched off, but it is disabled
            // and carries the refusal text.
            MenuOptionView clay = Host.MenuOptions().Single(o => o.Id == "choose_clay");
            Assert.Equal((false, Disabled), (clay.IsEnabled, clay.Tooltip));
            Assert.False(Host.ChooseOption("choose_clay"));
            // Calling CreateEnterpriseWithItem directly is refused as well, with the message shown
            // and no enterprise created, so the check does not live only in the menu.
            VillageEnterpriseMenus.CreateEnterpriseWithItem(World.Item("clay"));
            Assert.Contains(Disabled, w.Messages);
            Assert.Empty(EnterpriseStateBehavior.Instance.Enterprises);
            Host.ChooseOption("back"); Host.ChooseOption("buy_food");
            Enterprise e = w.Found("grain");
            settings.ScreenSet("produce_grain", false);
            Host.AdvanceDays(1);
            // While produce_grain is off, a day adds nothing to the warehouse or the shipment;
            // once it is back on, a day adds 20.
            Assert.Equal(0, e.GetWarehouseTotalUnits() + e.GetShipmentTotalUnits());
            settings.ScreenSet("produce_grain", true);
            Host.AdvanceDays(1);
            Assert.Equal(20, e.GetWarehouseTotalUnits() + e.GetShipmentTotalUnits());
        }

        [Fact]
        public void PolicyClampsAndFallsBack()
        {
            World.Start();
            object value = null;
            // The lambda captures value as a variable, so each assignment below changes what the
            // next read returns; only the key "boom" throws.
            Policy.SetProvider(key => key == "boom" ? throw new InvalidOperationException() : value);
            // 800 is cut to 500 and −3 raised to 0, and a multiplier of 9 is cut to 5.
            value = 800; Assert.Equal(500, Policy.FreePatrolTroops);
            value = -3; Assert.Equal(0, Policy.FreePatrolTroops);
            value = 9f; Assert.Equal(5f, Policy.DailyWageMultiplier);
            // NaN gives the default 0.5, and so does the double 2.0, which is not taken as a
            // multiplier.
            value = float.NaN; Assert.Equal(0.5f, Policy.DailyWageMultiplier);
            value = 2.0; Assert.Equal(0.5f, Policy.DailyWageMultiplier);
            // A string value for a yes-or-no key gives true, while a null or empty product id
            // gives false.
            value = "no"; Assert.True(Policy.CanBuild("grain"));
            Assert.False(Policy.CanProduce(null) || Policy.CanBuild(""));
            // When the provider throws for every key, FreePatrolTroops falls back to its default
            // of 50.
            Policy.SetProvider(key => throw new InvalidOperationException());
            Assert.Equal(50, Policy.FreePatrolTroops);
        }

        [Fact]
        public void NamedGroupsReplaceTheFallbackGroupButNeverTheReverse()
        {
            World.Start();
            ItemObject olives = new ItemObject("olives", "Olives", 5), hay = new ItemObject("hay", "", 1) { Name = null };
            // ObserveExisting takes a hay item whose Name is null and a null entry without
            // throwing.
            Products.ObserveExisting(new[] { olives, hay, null });
            Products.Observe("village_enterprise_choose_food", new[] { olives });
            Products.Observe("some_other_menu", new[] { olives });
            Products.ObserveExisting(new[] { olives });
            // Once the food menu has named olives as Food, the later observation from another menu
            // and the repeated ObserveExisting leave that group unchanged.
            Assert.Equal("Food", Products.Choices.Single(c => c.Id == "olives").Group);
            ProductChoice fallback = Products.Choices.Single(c => c.Id == "hay");
            // An item seen only through ObserveExisting goes into the fallback group, and with a
            // null name it uses its id as its name.
            Assert.Equal(("Other enterprise products", "hay"), (fallback.Group, fallback.Name));
        }
    }
}
