/*
 * Sends the money a player-owned patrol earns from selling loot or prisoners into its business's
 * reserve, and lets such a patrol sell loot one unit at a time in a town. Two Harmony transpilers
 * rewrite the single gold-payment call inside the game's item and prisoner sale actions so that it
 * calls PayLoot or PayRansom instead. Those methods pay the selling party, and then Collect sweeps
 * the party's trade gold through Bridge.Credit. Validate confirms that each sale method still
 * holds exactly one such call, which is the condition Redirect enforces, so a mismatch shows up as
 * a status message and not as a transpiler exception.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class PatrolCash
    {
        internal static bool Validate(out string status)
        {
            try
            {
                // Each sale action's ApplyInternal is found by its exact parameter list and
                // checked against the payment method its transpiler replaces; any mismatch throws
                // and is caught below.
                ValidatePayment(typeof(SellItemsAction), new[] { typeof(PartyBase), typeof(PartyBase), typeof(ItemRosterElement), typeof(int), typeof(Settlement) }, AccessTools.Method(typeof(GiveGoldAction), "ApplyForSettlementToCharacter", new[] { typeof(Settlement), typeof(TaleWorlds.CampaignSystem.Hero), typeof(int), typeof(bool) }));
                ValidatePayment(typeof(SellPrisonersAction), new[] { typeof(PartyBase), typeof(PartyBase), typeof(TroopRoster), typeof(bool) }, AccessTools.Method(typeof(GiveGoldAction), "ApplyBetweenCharacters", new[] { typeof(TaleWorlds.CampaignSystem.Hero), typeof(TaleWorlds.CampaignSystem.Hero), typeof(int), typeof(bool) }));
                status = null;
                return true;
            }
            catch (Exception error)
            {
                status = "The native patrol sale/payment API no longer matches the audited layout: " + error.Message;
                return false;
            }
        }

        private static void ValidatePayment(Type type, Type[] parameters, System.Reflection.MethodInfo payment)
        {
            System.Reflection.MethodInfo original = AccessTools.Method(type, "ApplyInternal", parameters);
            // Besides existing and returning void, the payment must be called exactly once in the
            // IL, because Redirect rewrites one call site and rejects zero or several.
            if (original == null || original.ReturnType != typeof(void) || payment == null || payment.ReturnType != typeof(void) || System.Linq.Enumerable.Count(PatchProcessor.GetOriginalInstructions(original), code => code.Calls(payment)) != 1)
                throw new MissingMethodException(type.FullName, "ApplyInternal payment");
        }

        /// <summary>
        /// Returns the headroom left below int.MaxValue in PatrolReserve, never negative; with a
        /// reserve of 2,147,483,000 it is 647, so at most 647 gold can move at once.
        /// </summary>
        internal static int Room(Ent e) { return Math.Max(0, int.MaxValue - Options.For(e).PatrolReserve); }
        internal static int Collect(Ent e)
        {
            // Only player businesses with a patrol collect, and negative trade gold counts as
            // zero. Any gold beyond Room stays with the party: 1,000 gold against a Room of 647
            // moves 647 and leaves 353.
            if (e == null || !e.IsPlayer || e.Patrol == null) return 0;
            int amount = Math.Min(Room(e), Math.Max(0, e.Patrol.PartyTradeGold));
            if (amount > 0) { e.Patrol.PartyTradeGold -= amount; Bridge.Credit(e, amount); }
            return amount;
        }

        internal static bool IsSaleable(ItemObject item)
        {
            // Food, mounts, saddles, banners, unique, player-crafted, non-merchandise and
            // non-transferable items are excluded, so SellLoot and CanSellAt only consider the
            // rest.
            return item != null && !item.IsFood && !item.HasHorseComponent && !item.HasSaddleComponent && !item.IsUniqueItem && !item.IsCraftedByPlayer && !item.HasBannerComponent && !item.NotMerchandise && item.IsTransferable;
        }
        internal static bool HasLoot(MobileParty party)
        {
            return party != null && System.Linq.Enumerable.Any(party.ItemRoster, item => item.Amount > 0 && IsSaleable(item.EquipmentElement.Item));
        }
        internal static bool CanSellAt(Ent e, MobileParty party, Settlement town)
        {
            if (town == null || !town.IsTown || town.Town.Gold <= 0 || Room(e) == 0) return false;
            // A sale counts as possible only if some saleable unit's price fits within the smaller
            // of the town's gold and Room; with 5,000 town gold and a Room of 300, a 450-gold item
            // does not qualify.
            int available = Math.Min(town.Town.Gold, Room(e));
            return System.Linq.Enumerable.Any(party.ItemRoster, item => item.Amount > 0 && IsSaleable(item.EquipmentElement.Item) && Affordable(town.Town.GetItemPrice(item.EquipmentElement, party, true), available));
        }

        private static bool Affordable(int price, int available) { return price > 0 && price <= available; }
        internal static int SellLoot(Ent e, MobileParty party, Settlement town)
        {
            // Sells nothing unless auto-selling is on and this player business's patrol is inside
            // this town, with no battle, siege or raid and no war between their factions.
            if (e == null || !e.IsPlayer || !Options.For(e).AutoSellLoot || party != e.Patrol || party.CurrentSettlement != town || town == null || !town.IsTown || town.IsUnderSiege || town.IsUnderRaid || party.MapEvent != null || party.MapFaction != null && town.MapFaction != null && party.MapFaction.IsAtWarWith(town.MapFaction)) return 0;
            // Gold the party already holds is swept before the reserve baseline is read, so the
            // logged income covers only this round of sales.
            Collect(e);
            int sold = 0;
            int reserveBefore = Options.For(e).PatrolReserve;
            // The loop runs over a copy because each sale changes party.ItemRoster; item.Amount is
            // the count at the moment the copy was made.
            foreach (ItemRosterElement item in System.Linq.Enumerable.Where(new List<ItemRosterElement>(party.ItemRoster), x => x.Amount > 0 && IsSaleable(x.EquipmentElement.Item)))
            {
                for (int i = 0; i < item.Amount; i++)
                {
                    // Affordability is rechecked for each unit because the price, the town's gold
                    // and Room can change after every sale; an unaffordable unit ends this item,
                    // but later items are still tried.
                    if (!Affordable(town.Town.GetItemPrice(item.EquipmentElement, party, true), Math.Min(town.Town.Gold, Room(e)))) break;
                    int before = party.ItemRoster.GetItemNumber(item.EquipmentElement.Item);
                    SellItemsAction.Apply(party.Party, town.Party, item, 1, town);
                    // If the roster did not drop by exactly one, the sale is not counted and
                    // selling this item stops.
                    if (party.ItemRoster.GetItemNumber(item.EquipmentElement.Item) != before - 1) break;
                    sold++;
                }
            }
            if (sold > 0) StartupLog.Write("Patrol loot sold: " + e.Id + "; town=" + town.StringId + "; items=" + sold + "; reserve income=" + (Options.For(e).PatrolReserve - reserveBefore) + ".");
            return sold;
        }

        internal static void PayLoot(Settlement settlement, TaleWorlds.CampaignSystem.Hero recipient, int amount, bool disableNotification, PartyBase seller)
        {
            // Replaces the settlement-to-hero payment in SellItemsAction.ApplyInternal, with
            // seller supplied by Redirect. Sellers other than player patrols get the native
            // payment unchanged. For a player patrol the gold goes to the selling party without a
            // notification, and Collect then moves the party's whole trade gold, not just amount,
            // into the reserve.
            Ent e = Patrols.GetEnterprise(seller == null ? null : seller.MobileParty);
            if (e == null || !e.IsPlayer) { GiveGoldAction.ApplyForSettlementToCharacter(settlement, recipient, amount, disableNotification); return; }
            GiveGoldAction.ApplyForSettlementToParty(settlement, seller, amount, true);
            Collect(e);
        }
        internal static void PayRansom(TaleWorlds.CampaignSystem.Hero giver, TaleWorlds.CampaignSystem.Hero recipient, int amount, bool disableNotification, PartyBase seller)
        {
            // Reroutes payment for prisoner sales in the same way, replacing the hero-to-hero
            // payment in SellPrisonersAction.ApplyInternal.
            Ent e = Patrols.GetEnterprise(seller == null ? null : seller.MobileParty);
            if (e == null || !e.IsPlayer) { GiveGoldAction.ApplyBetweenCharacters(giver, recipient, amount, disableNotification); return; }
            GiveGoldAction.ApplyForCharacterToParty(giver, seller, amount, true);
            Collect(e);
        }

        internal static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions,
            MethodInfo from, MethodInfo to)
        {
            List<CodeInstruction> list = System.Linq.Enumerable.ToList(instructions);
            int index = list.FindIndex(code => code.Calls(from));
            // Exactly one call to from is required, the same rule as in ValidatePayment; otherwise
            // it throws instead of rewriting an unexpected layout.
            if (index < 0 || System.Linq.Enumerable.Count(list, code => code.Calls(from)) != 1)
                throw new InvalidOperationException("Native patrol sale payment no longer matches the audited API: " + from.Name);
            CodeInstruction old = list[index];
            // Pushes ApplyInternal's argument 0 just before the call, so to receives from's
            // arguments plus that value as an extra last parameter, which PayLoot and PayRansom
            // take as seller.
            CodeInstruction sender = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception-block markers move to the inserted load, so a branch that
            // targeted the call now also pushes the extra argument.
            sender.labels.AddRange(old.labels); old.labels.Clear();
            sender.blocks.AddRange(old.blocks); old.blocks.Clear();
            list.Insert(index, sender);
            // The call is rewritten in place, keeping its position directly after the inserted
            // load.
            old.opcode = OpCodes.Call; old.operand = to;
            return list;
        }
    }

    [HarmonyPatch(typeof(SellItemsAction), "ApplyInternal")]
    internal static class PatrolLootPayment
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // PayLoot takes the same parameters as ApplyForSettlementToCharacter plus a trailing
            // PartyBase, which the inserted argument fills.
            return PatrolCash.Redirect(instructions, AccessTools.Method(typeof(GiveGoldAction), "ApplyForSettlementToCharacter"), AccessTools.Method(typeof(PatrolCash), "PayLoot"));
        }
    }

    [HarmonyPatch(typeof(SellPrisonersAction), "ApplyInternal")]
    internal static class PatrolRansomPayment
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // PayRansom takes the same parameters as ApplyBetweenCharacters plus the trailing
            // PartyBase pushed by Redirect.
            return PatrolCash.Redirect(instructions, AccessTools.Method(typeof(GiveGoldAction), "ApplyBetweenCharacters"), AccessTools.Method(typeof(PatrolCash), "PayRansom"));
        }
    }
}
