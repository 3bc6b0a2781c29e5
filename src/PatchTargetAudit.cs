/*
 * Checks by reflection that the loaded business module still exposes every type, property getter
 * and method the add-on's patches target, and reports the first one missing as a readable status.
 * The accessor properties resolve their targets again on every read and return null, not a member,
 * when a type or member is absent, so Validate can test them with plain null checks. Validate
 * stops at the first failure and passes further checks to PlayerAssault, PatrolCash and Couriers.
 * Only when all of them pass does it return true, with a message naming the loaded assembly and
 * its version.
 */
using System;
using HarmonyLib;
using System.Reflection;
using TaleWorlds.Core;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class PatchTargetAudit
    {
        /// <summary>
        /// These properties are looked up by full type name on every read and are null when no
        /// loaded type has that name.
        /// </summary>
        internal static Type MenusType { get { return AccessTools.TypeByName("VillageEnterprise.VillageEnterpriseMenus"); } }
        internal static Type ProductionModelType { get { return AccessTools.TypeByName("VillageEnterprise.EnterpriseProductionModel"); } }

        /// <summary>
        /// Each lookup returns null at once when MenusType is missing, so no lookup runs against a
        /// null type.
        /// </summary>
        internal static MethodBase RawProductsGetter { get { return MenusType == null ? null : AccessTools.PropertyGetter(MenusType, "RawProducts"); } }
        internal static MethodBase HorseProductsGetter { get { return MenusType == null ? null : AccessTools.PropertyGetter(MenusType, "HorseProducts"); } }
        internal static MethodBase WarHorseProductsGetter { get { return MenusType == null ? null : AccessTools.PropertyGetter(MenusType, "WarHorseProducts"); } }
        /// <summary>
        /// The parameter list selects the single-ItemObject overload, so a method with any other
        /// signature counts as missing.
        /// </summary>
        internal static MethodBase BaseOutputMethod { get { return ProductionModelType == null ? null : AccessTools.Method(ProductionModelType, "GetBaseOutput", new[] { typeof(ItemObject) }); } }
        internal static MethodBase MapSpriteMethod { get { return GetSpriteMethod("VillageEnterprise.MapEnterpriseMarkerPatch"); } }
        internal static MethodBase TownSpriteMethod { get { return GetSpriteMethod("VillageEnterprise.TownManagementEnterpriseBadgePatch"); } }

        /// <summary>
        /// Returns false with status set by the first check that fails, in the order below, and
        /// returns true only after every check passes.
        /// </summary>
        internal static bool Validate(out string status)
        {
            if (MenusType == null || ProductionModelType == null)
            {
                status = "Village Enterprise types were not loaded. Confirm that Village Enterprise is enabled before this patch.";
                return false;
            }
            if (RawProductsGetter == null)
            {
                status = "VillageEnterpriseMenus.RawProducts was not found; the installed original does not match the supported product API.";
                return false;
            }
            if (HorseProductsGetter == null || WarHorseProductsGetter == null)
            {
                status = "One or both Village Enterprise horse-product getters were not found.";
                return false;
            }
            if (BaseOutputMethod == null)
            {
                status = "EnterpriseProductionModel.GetBaseOutput(ItemObject) was not found.";
                return false;
            }
            if (MapSpriteMethod == null || TownSpriteMethod == null)
            {
                status = "One or both Village Enterprise production-sprite methods were not found.";
                return false;
            }
            Assembly assembly = MenusType.Assembly;
            // Each name must resolve as a method on the type returned by Bridge.Type, and a single
            // miss fails the whole audit.
            string[] logic = { "StartShipmentWhenWarehouseIsReady", "UpdatePhysicalShipment", "SellShipmentAtMarket", "ReturnShipmentToWarehouse", "FinishCourierShipment", "UpdatePatrolBehavior", "ProcessEnterprise" };
            foreach (string method in logic)
            {
                if (AccessTools.Method(Bridge.Type("EnterpriseLogicBehavior"), method) == null)
                {
                    status = "The installed Village Enterprise is missing required enterprise method " + method + ".";
                    return false;
                }
            }
            // These calls write status themselves, so their failure message passes through
            // unchanged; a success value is overwritten below.
            if (!PlayerAssault.Validate(out status)) return false;
            if (!PatrolCash.Validate(out status)) return false;
            if (!Couriers.Validate(out status)) return false;
            string[] ui = { "AddChooseMenu", "SetProductPurchaseOptionText", "CreateEnterpriseWithItem" };
            foreach (string method in ui)
            {
                if (AccessTools.Method(MenusType, method) == null)
                {
                    status = "The enterprise product controls require missing native callback " + method + ".";
                    return false;
                }
            }
            // Version?.ToString gives null when the assembly name has no version, and string
            // concatenation renders that as nothing.
            status = "Validated " + assembly.GetName().Name + " assembly " + assembly.GetName().Version?.ToString() + "; product, shipment, patrol and courier safety targets are present.";
            return true;
        }

        /// <summary>
        /// Returns null when either the type or its GetProductionSprite(string) is absent, so one
        /// null check covers both cases.
        /// </summary>
        private static MethodBase GetSpriteMethod(string typeName)
        {
            Type type = AccessTools.TypeByName(typeName);
            return type == null ? null : AccessTools.Method(type, "GetProductionSprite", new[] { typeof(string) });
        }
    }
}
