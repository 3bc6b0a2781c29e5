/*
 * Reaches the Village Enterprise mod's types by name through reflection and changes three of their
 * behaviours with Harmony patches. Bridge finds the campaign behaviour that holds the enterprise
 * list, and Ent wraps each entry so its members are read and written by name. Categories makes a
 * product-group menu check report true when that group has an enabled added product that the
 * native list lacks. Couriers keeps each courier party's clan in step with its owner's clan: when
 * the party is created, when its owner is set, when a hero changes clan, and in a full sweep. It
 * also lets a clanless courier skip the clan-only execution step when it gives prisoners to a
 * settlement.
 */
using System;
using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection;
using TaleWorlds.CampaignSystem; using TaleWorlds.CampaignSystem.Party; using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Core; using TaleWorlds.ObjectSystem;
using HarmonyLib;
using TaleWorlds.CampaignSystem.CampaignBehaviors; using TaleWorlds.CampaignSystem.Roster; using TaleWorlds.CampaignSystem.Settlements;
namespace DRADATO.VillageEnterprisePatch {
    /// <summary>
    /// Wraps one enterprise object from the mod. Every property is a lookup by member name, so a
    /// renamed member gives a default value rather than a compile error.
    /// </summary>
    internal sealed class Ent {
        internal readonly object Raw;
        /// <summary>
        /// Rejects null so that the Get, Set and Call methods below always have an object to
        /// reflect on.
        /// </summary>
        internal Ent(object raw) { Raw = raw ?? throw new ArgumentNullException("raw"); }
        internal string Id { get { return Get<string>("VillageId"); } }
        internal Village Village { get { return Get<Village>("Village"); } } internal Hero Owner { get { return Get<Hero>("OwnerHero"); } }
        internal MobileParty Patrol { get { return Get<MobileParty>("PatrolParty"); } } internal ItemObject Product { get { return Get<ItemObject>("ProducedItem"); } }
        /// <summary>
        /// Writes go straight back to the wrapped object, so a change to Capital is seen by the mod
        /// at once.
        /// </summary>
        internal float Capital { get { return Get<float>("Capital"); } set { Set("Capital", value); } }
        /// <summary>
        /// False when there is no owner or no player clan. Only an owner whose clan is the player's
        /// clan counts.
        /// </summary>
        internal bool IsPlayer { get { return Owner != null && Clan.PlayerClan != null && Owner.Clan == Clan.PlayerClan; } }
        internal T Get<T>(string name) { return Bridge.Get<T>(Raw, name); }
        internal void Set(string name, object value) { Bridge.Set(Raw, name, value); }
        internal object Call(string name, params object[] args) { return Bridge.Call(Raw, name, args); }
    }
    internal static class Bridge {
        internal static Type Type(string name) { return AccessTools.TypeByName("VillageEnterprise." + name); }
        internal static object Config { get { return CallStatic(AccessTools.TypeByName("MyMod.MyModConfigLoader"), "Load"); } }
        /// <summary>
        /// Tries a field first, then a property. It returns default(T) for a null object, a missing
        /// member or a null value. Other types go through Convert.ChangeType, so a double field
        /// read as float is converted rather than failing the cast.
        /// </summary>
        internal static T Get<T>(object obj, string name) {
            if (obj == null) return default(T);
            Type type = obj.GetType(); FieldInfo field = AccessTools.Field(type, name);
            object value = field != null ? field.GetValue(obj) : AccessTools.Property(type, name)?.GetValue(obj);
            if (value == null) return default(T); if (value is T) return (T)value; return (T)Convert.ChangeType(value, typeof(T));
        }
        internal static void Set(object obj, string name, object value) {
            // Unlike Get, a missing member here throws instead of being ignored.
            if (obj == null) throw new ArgumentNullException("obj"); FieldInfo field = AccessTools.Field(obj.GetType(), name);
            if (field != null) { field.SetValue(obj, value); return; }
            (AccessTools.Property(obj.GetType(), name) ?? throw new MissingMemberException(obj.GetType().FullName, name)).SetValue(obj, value);
        }
        internal static object Call(object obj, string name, params object[] args) { return Invoke(obj.GetType(), obj, name, args); }
        internal static object CallStatic(Type type, string name, params object[] args) { return Invoke(type, null, name, args); }
        private static object Invoke(Type type, object obj, string name, object[] args) {
            if (type == null) throw new TypeLoadException("Required Village Enterprise type was not loaded.");
            // Takes the first method declared on the type itself that has the right name and
            // argument count. A null argument matches any parameter, and a non-null one must be an
            // instance of the parameter type. Inherited methods are not searched.
            MethodInfo method = AccessTools.GetDeclaredMethods(type).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters().Select((p,i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(x => x));
            if (method == null) throw new MissingMethodException(type.FullName, name); return method.Invoke(obj, args);
        }
        internal static object State {
            // Returns null outside a campaign. The generic GetCampaignBehavior<T>() is built by
            // reflection because the behaviour type is only known at run time.
            get { if (Campaign.Current == null) return null; Type type = Type("EnterpriseStateBehavior");
                MethodInfo get = typeof(Campaign).GetMethods().Single(m => m.Name == "GetCampaignBehavior" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
                return get.MakeGenericMethod(type).Invoke(Campaign.Current, null); } }
        /// <summary>
        /// Enumerates lazily on each call and skips null entries. It yields nothing when there is
        /// no campaign or no Enterprises member.
        /// </summary>
        internal static IEnumerable<Ent> All() { var items = Get<IEnumerable>(State, "Enterprises"); if (items == null) yield break; foreach (object item in items) if (item != null) yield return new Ent(item); }
        internal static Ent Current { get { return All().FirstOrDefault(e => e.Village?.Settlement == Settlement.CurrentSettlement); } }
        internal static Ent ForPatrol(MobileParty party) { return party == null ? null : All().FirstOrDefault(e => e.Patrol == party); }
        /// <summary>
        /// Rejects a negative amount, and an amount of zero succeeds with no change. With a reserve
        /// of 100, spending 30 leaves 70, while spending 150 returns false and leaves 100.
        /// </summary>
        internal static bool TrySpend(Ent e, int amount) { if (e == null || amount < 0) return false; Entry o = Options.For(e); if (o.PatrolReserve < amount) return false; o.PatrolReserve -= amount; return true; }
        /// <summary>
        /// Adds in long arithmetic and clamps the sum, so a reserve of int.MaxValue − 10 credited
        /// 50 stays at int.MaxValue instead of wrapping negative.
        /// </summary>
        internal static void Credit(Ent e, int amount) { if (e == null || amount <= 0) return; Entry o = Options.For(e); o.PatrolReserve = (int)Math.Min(int.MaxValue, (long)o.PatrolReserve + amount); }
    }
    internal static class Categories {
        internal static MethodInfo Target { get { return AccessTools.DeclaredMethod(PatchTargetAudit.MenusType, "HasEnabledProducts", new[] { typeof(IEnumerable<string>) }); } }
        internal static bool HasEnabledAddition(IEnumerable<string> itemIds) {
            if (itemIds == null) return false;
            try {
                string group;
                Type menusType = PatchTargetAudit.MenusType;
                // The native lists are told apart by reference identity with the menu type's
                // static fields, so a copied list matches no group and returns false.
                if (ReferenceEquals(itemIds, AccessTools.Field(menusType, "RawProductIds")?.GetValue(null))) group = "Raw materials and ingots";
                else if (ReferenceEquals(itemIds, AccessTools.Field(menusType, "HorseProductIds")?.GetValue(null))) group = "Riding and pack animals";
                else if (ReferenceEquals(itemIds, AccessTools.Field(menusType, "WarHorseProductIds")?.GetValue(null))) group = "War horses";
                else return false;
                HashSet<string> originalIds = new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase);
                // Keeps only the choices in this group whose ids are missing from the native list.
                // These are the added products.
                ProductChoice[] additions = Products.Choices.Where(choice => choice.Group == group && !originalIds.Contains(choice.Id)).ToArray();
                if (additions.Length == 0) return false;
                // A missing config list is treated as empty, which counts every addition as
                // enabled.
                HashSet<string> disabled = new HashSet<string>(Bridge.Get<IEnumerable<string>>(Bridge.Config, "DisabledEnterpriseProductIds") ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                return additions.Any(choice => !disabled.Contains(choice.Id));
            } catch (Exception ex) { StartupLog.Write("Expanded enterprise category check deferred: " + ex.Message); return false; }
        }
    }
    [HarmonyPatch]
    internal static class ExpandedEnterpriseCategoryAvailability {
        /// <summary>
        /// Harmony skips this patch unless the menu method exists, is static and returns bool.
        /// </summary>
        private static bool Prepare() { return Categories.Target?.ReturnType == typeof(bool) && Categories.Target.IsStatic; }
        private static MethodBase TargetMethod() { return Categories.Target; }
        /// <summary>
        /// Harmony binds itemIds by parameter name, so it must match the target's parameter. A
        /// native true is never changed, and only a false can become true.
        /// </summary>
        private static void Postfix(IEnumerable<string> itemIds, ref bool __result) { if (!__result) __result = Categories.HasEnabledAddition(itemIds); }
    }
    internal static class Couriers {
        /// <summary>
        /// The type is cached once found. A null lookup is not cached and is tried again on the
        /// next access.
        /// </summary>
        private static Type _courierType; internal static Type CourierType { get { return _courierType ?? (_courierType = Bridge.Type("EnterpriseCourierComponent")); } }
        internal static MethodInfo OwnerMethod { get { return AccessTools.DeclaredMethod(CourierType, "SetOwner", new[] { typeof(Hero) }); } }
        internal static MethodInfo InitMethod { get { return AccessTools.DeclaredMethod(typeof(PartyComponent), "Initialize", new[] { typeof(MobileParty) }); } }
        internal static MethodInfo ExecutionMethod { get { return AccessTools.DeclaredMethod(typeof(ExecutionCampaignBehavior), "OnPrisonerDonatedToSettlement", new[] { typeof(MobileParty), typeof(FlattenedTroopRoster), typeof(Settlement) }); } }
        internal static bool Validate(out string status) {
            // Fails if any reflected target is missing or has changed shape, including a settable
            // ActualClan on MobileParty.
            if (CourierType == null || !typeof(PartyComponent).IsAssignableFrom(CourierType) || OwnerMethod?.ReturnType != typeof(void) || InitMethod?.ReturnType != typeof(void) || ExecutionMethod?.ReturnType != typeof(void) || AccessTools.PropertySetter(typeof(MobileParty), "ActualClan") == null) {
                status = "The courier ownership or native prisoner-donation API no longer matches the inspected layout."; return false;
            }
            status = null; return true;
        }
        /// <summary>
        /// Needs an exact type match, so a subclass of the courier component is not treated as a
        /// courier.
        /// </summary>
        internal static bool IsCourier(MobileParty party) { return party?.PartyComponent != null && party.PartyComponent.GetType() == CourierType; }
        internal static bool Repair(MobileParty party) {
            if (!IsCourier(party)) return false;
            // A notable owner, or no owner at all, gives no clan.
            Hero owner = party.Owner; Clan owningClan = owner == null || owner.IsNotable ? null : owner.Clan;
            // Returns false without writing when the clan already matches, so true means a change
            // was made.
            if (party.ActualClan == owningClan) return false;
            party.ActualClan = owningClan;
            StartupLog.Write("Courier ownership synchronized: " + party.StringId + "; clan=" + (owningClan?.StringId ?? "none (native faction fallback)") + ".");
            return true;
        }
        internal static bool TryRepair(MobileParty party) {
            try { return Repair(party); }
            catch (Exception ex) { StartupLog.Write("Courier ownership repair deferred: " + party?.StringId + "; " + ex.Message); return false; }
        }
        internal static bool AllowsExecution(MobileParty party) {
            if (!IsCourier(party)) return true;
            TryRepair(party);
            // A courier that still has no clan after repair returns false, which makes the Harmony
            // prefix skip the native method.
            if (party.ActualClan != null) return true;
            StartupLog.Write("Courier prisoner delivery: skipped clan-only execution check for " + party.StringId + " (no owning clan).");
            return false;
        }
        internal static void RepairAll() {
            int repaired = 0;
            // Counts only the parties whose clan was changed. Failures are logged and not counted.
            foreach (MobileParty party in MobileParty.All) if (TryRepair(party)) repaired++;
            StartupLog.Write("Courier ownership checked on campaign launch; repaired=" + repaired + ".");
        }
        internal static void RegisterEvents(object listener) {
            TaleWorlds.CampaignSystem.CampaignEvents.OnHeroChangedClanEvent.AddNonSerializedListener(listener, OnHeroChangedClan);
        }
        private static void OnHeroChangedClan(Hero hero, Clan oldClan) {
            if (hero == null) return;
            // Each party has its own try, so one failing repair does not stop the others from
            // being checked.
            foreach (MobileParty party in MobileParty.All) if (IsCourier(party)) try { if (party.Owner == hero) Repair(party); } catch (Exception ex) { StartupLog.Write("Courier clan change repair deferred: " + party.StringId + "; " + ex.Message); }
        }
    }
    [HarmonyPatch]
    internal static class CourierInitPatch { private static MethodBase TargetMethod() { return Couriers.InitMethod; } private static void Postfix(MobileParty party) { Couriers.TryRepair(party); } }
    [HarmonyPatch]
    internal static class CourierOwnerPatch { private static MethodBase TargetMethod() { return Couriers.OwnerMethod; } private static void Postfix(PartyComponent __instance) { Couriers.TryRepair(__instance.MobileParty); } }
    [HarmonyPatch]
    internal static class CourierExecutionPatch { private static MethodBase TargetMethod() { return Couriers.ExecutionMethod; }
        /// <summary>
        /// The name oldOwner must match the native parameter for Harmony to bind it. Non-courier
        /// parties always let the native method run.
        /// </summary>
        private static bool Prefix(MobileParty oldOwner) { return Couriers.AllowsExecution(oldOwner); } }
}
