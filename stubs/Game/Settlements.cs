/*
 * Stand-in for the game's settlements and the campaign actions that move gold, goods, prisoners
 * and parties (TaleWorlds.CampaignSystem.Settlements, .Actions). Each action changes exactly the
 * state its name says: purses, trade gold, town gold, rosters, who is inside a settlement.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Settlements
{
    public abstract class SettlementComponent
    {
        public Settlement Settlement { get; internal set; }
        public int Gold { get; set; }
        /// <summary>Prices are the item's value; the market is not simulated further.</summary>
        public int GetItemPrice(ItemObject item, MobileParty tradingParty = null, bool isSelling = false) { return item.Value; }
    }

    public sealed class Town : SettlementComponent
    {
        public bool IsCastle { get; set; }
        /// <summary>
        /// As with the base method, the price is the item's value whatever the modifiers, party or
        /// direction of trade.
        /// </summary>
        public int GetItemPrice(EquipmentElement itemRosterElement, MobileParty tradingParty = null, bool isSelling = false) { return itemRosterElement.Item.Value; }
    }

    public sealed class Village : SettlementComponent
    {
        public enum VillageStates { Normal }
        public Village(Settlement tradeBound) { TradeBound = tradeBound; }
        public Settlement TradeBound { get; set; }
        public VillageStates VillageState { get; set; }
    }

    public sealed class Hideout : SettlementComponent
    {
        public static IEnumerable<Hideout> All { get { return Settlement.All.Where(s => s.Hideout != null).Select(s => s.Hideout).ToList(); } }
        /// <summary>A hideout is infested while bandit parties stay in it.</summary>
        public bool IsInfested { get { return Settlement.Parties.Any(p => p.IsBandit); } }
        public CampaignTime NextPossibleAttackTime { get; private set; }
        public void SetNextPossibleAttackTime(CampaignTime time) { NextPossibleAttackTime = CampaignTime.Now + time; }
    }

    public sealed class Settlement
    {
        readonly List<MobileParty> _parties = new List<MobileParty>();
        public Settlement(string id, string name, Vec2 position, SettlementComponent component, Clan owner)
        {
            StringId = id; Name = new TextObject(name); GatePosition = Position = new CampaignVec2(position);
            SettlementComponent = component; component.Settlement = this; OwnerClan = owner; Party = new PartyBase(this);
            Campaign.Current.Settlements.Add(this);
        }
        public static IEnumerable<Settlement> All { get { return Campaign.Current?.Settlements.ToList() ?? new List<Settlement>(); } }
        /// <summary>Where the player is: the settlement the main party is in, else the one it encounters.</summary>
        public static Settlement CurrentSettlement { get { return MobileParty.MainParty?.CurrentSettlement ?? Encounters.PlayerEncounter.EncounterSettlement; } }
        public string StringId { get; }
        public TextObject Name { get; }
        public CampaignVec2 Position { get; }
        public CampaignVec2 GatePosition { get; }
        public SettlementComponent SettlementComponent { get; }
        public Town Town { get { return SettlementComponent as Town; } }
        public Village Village { get { return SettlementComponent as Village; } }
        public Hideout Hideout { get { return SettlementComponent as Hideout; } }
        public Clan OwnerClan { get; set; }
        public IFaction MapFaction { get { return OwnerClan; } }
        public PartyBase Party { get; }
        public IEnumerable<MobileParty> Parties { get { return _parties; } }
        internal List<MobileParty> PartyList { get { return _parties; } }
        public ItemRoster ItemRoster { get { return Party.ItemRoster; } }
        public bool IsTown { get { return Town != null && !Town.IsCastle; } }
        public bool IsCastle { get { return Town?.IsCastle == true; } }
        public bool IsVillage { get { return Village != null; } }
        public bool IsHideout { get { return Hideout != null; } }
        public bool IsUnderSiege { get; set; }
        public bool IsUnderRaid { get; set; }
        public bool IsVisible { get; set; } = true;
        /// <summary>Asks every listener; busy when one raises the priority above 0.</summary>
        public bool IsSettlementBusy(object asker)
        {
            int priority = 0;
            CampaignEvents.IsSettlementBusyEvent.Invoke(this, asker, ref priority);
            return priority > 0;
        }
        public override string ToString() { return Name.ToString(); }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class GiveGoldAction
    {
        /// <summary>A null giver creates the gold; a null recipient only takes it from the giver.</summary>
        public static void ApplyBetweenCharacters(Hero giverHero, Hero recipientHero, int amount, bool disableNotification = false)
        {
            if (giverHero != null) giverHero.Gold -= amount;
            if (recipientHero != null) recipientHero.Gold += amount;
        }
        public static void ApplyForSettlementToCharacter(Settlement giverSettlement, Hero recipientHero, int amount, bool disableNotification = false)
        {
            if (giverSettlement?.SettlementComponent != null) giverSettlement.SettlementComponent.Gold -= amount;
            if (recipientHero != null) recipientHero.Gold += amount;
        }
        public static void ApplyForSettlementToParty(Settlement giverSettlement, PartyBase recipientParty, int amount, bool disableNotification = false)
        {
            if (giverSettlement?.SettlementComponent != null) giverSettlement.SettlementComponent.Gold -= amount;
            if (recipientParty?.MobileParty != null) recipientParty.MobileParty.PartyTradeGold += amount;
        }
        public static void ApplyForCharacterToParty(Hero giverHero, PartyBase recipientParty, int amount, bool disableNotification = false)
        {
            if (giverHero != null) giverHero.Gold -= amount;
            if (recipientParty?.MobileParty != null) recipientParty.MobileParty.PartyTradeGold += amount;
        }
        public static void ApplyForPartyToSettlement(PartyBase giverParty, Settlement settlement, int amount, bool disableNotification = false)
        {
            if (giverParty?.MobileParty != null) giverParty.MobileParty.PartyTradeGold -= amount;
            if (settlement?.SettlementComponent != null) settlement.SettlementComponent.Gold += amount;
        }
    }

    public static class SellItemsAction
    {
        public static void Apply(PartyBase receiverParty, PartyBase payerParty, ItemRosterElement subject, int number, Settlement currentSettlement = null)
        {
            ApplyInternal(receiverParty, payerParty, subject, number, currentSettlement);
        }

        /// <summary>The goods move from seller to buyer and the settlement pays the seller's hero once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyInternal(PartyBase receiverParty, PartyBase payerParty, ItemRosterElement subject, int number, Settlement currentSettlement)
        {
            int price = (currentSettlement?.SettlementComponent?.GetItemPrice(subject.EquipmentElement.Item, receiverParty.MobileParty, true) ?? subject.EquipmentElement.Item.Value) * number;
            receiverParty.ItemRoster.AddToCounts(subject.EquipmentElement, -number);
            payerParty.ItemRoster.AddToCounts(subject.EquipmentElement, number);
            GiveGoldAction.ApplyForSettlementToCharacter(currentSettlement, receiverParty.LeaderHero ?? receiverParty.Owner, price, false);
        }
    }

    public static class SellPrisonersAction
    {
        public static void ApplyForSelectedPrisoners(PartyBase sellerParty, PartyBase buyerParty, TroopRoster prisoners)
        {
            ApplyInternal(sellerParty, buyerParty, prisoners, true);
        }

        /// <summary>The prisoners move to the buyer and their ransom is paid to the seller's hero once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyInternal(PartyBase sellerParty, PartyBase buyerParty, TroopRoster prisoners, bool applyGoldChange)
        {
            var model = Campaign.Current.Models.RansomValueCalculationModel;
            Hero seller = sellerParty.LeaderHero ?? sellerParty.Owner;
            int total = 0;
            foreach (TroopRosterElement troop in prisoners.GetTroopRoster())
            {
                total += model.PrisonerRansomValue(troop.Character, seller) * troop.Number;
                sellerParty.PrisonRoster.AddToCounts(troop.Character, -troop.Number, false, -troop.WoundedNumber);
                buyerParty.PrisonRoster.AddToCounts(troop.Character, troop.Number, false, troop.WoundedNumber);
            }
            if (applyGoldChange) GiveGoldAction.ApplyBetweenCharacters(null, seller, total, false);
        }
    }

    public static class LeaveSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty)
        {
            mobileParty.CurrentSettlement?.PartyList.Remove(mobileParty);
            mobileParty.CurrentSettlement = null;
        }
    }

    public static class EnterSettlementAction
    {
        /// <summary>The party stands at the gate inside; the game's behaviours hear of the entry.</summary>
        public static void ApplyForParty(MobileParty mobileParty, Settlement settlement)
        {
            if (mobileParty.CurrentSettlement != null) LeaveSettlementAction.ApplyForParty(mobileParty);
            mobileParty.CurrentSettlement = settlement; settlement.PartyList.Add(mobileParty); mobileParty.Position = settlement.GatePosition;
            CampaignEvents.SettlementEntered.Invoke(mobileParty, settlement, mobileParty.LeaderHero);
        }
    }

    public static class DestroyPartyAction
    {
        public static void Apply(PartyBase destroyerParty, MobileParty destroyedParty)
        {
            LeaveSettlementAction.ApplyForParty(destroyedParty);
            destroyedParty.Remove();
        }
    }
}
