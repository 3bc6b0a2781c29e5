/*
 * Runs a paid patrol party for each player-owned village enterprise. Daily makes sure the patrol
 * exists and, once per campaign day, adds its wages to a debt paid from the patrol reserve. Hourly
 * steers the party every campaign hour: it first recovers stalled movement, then handles a stay in
 * a safe settlement, then sends the party to a market, home or shelter when it needs money, men,
 * food or a sale. Otherwise it hunts weak bandits or shuttles between the village and its trade
 * town. Per-party route memory sits in a static dictionary keyed by party id, and Create spawns
 * the party with one paid recruit, refunding the cost if setup throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch {
    internal static class Patrols {
        /// <summary>
        /// Movement memory for one patrol: where and when it last moved, the rest and detour
        /// deadlines, whether a repath was already tried, and ids of settlements or parties blocked
        /// until a given hour. LastCheckHour starts at -1 so the first stall check always runs.
        /// </summary>
        private sealed class Route { internal Vec2 LastPosition; internal double LastMovementHour; internal double RestUntil; internal double RecoveryUntil; internal bool RepathTried; internal double LastCheckHour = -1; internal CampaignVec2 RecoveryPoint; internal readonly Dictionary<string, double> Blocked = new Dictionary<string, double>(); }
        private const MobileParty.NavigationType Land = MobileParty.NavigationType.Default;
        private static readonly Dictionary<string, Route> Routes = new Dictionary<string, Route>();
        /// <summary>
        /// Keys of the form "enterpriseId:key" for notices already shown, so each one appears once
        /// until its key is removed.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// The campaign instance that Routes and Reported belong to; State clears both when it
        /// changes.
        /// </summary>
        private static Campaign _campaign;
        /// <summary>
        /// Throws MissingMethodException instead of returning null, so a missing dependency fails
        /// at the call rather than later.
        /// </summary>
        internal static MethodBase DependencyMethod(string type, string name) { return AccessTools.Method(AccessTools.TypeByName("VillageEnterprise." + type), name) ?? throw new MissingMethodException("VillageEnterprise." + type, name); }
        /// <summary>
        /// Patrols are recognised by the full type name of their component, so a null party or
        /// component gives false.
        /// </summary>
        internal static bool IsPatrol(MobileParty party) { return party?.PartyComponent?.GetType().FullName == "VillageEnterprise.EnterprisePatrolComponent"; }
        internal static Ent GetEnterprise(MobileParty party) { return IsPatrol(party) ? Bridge.ForPatrol(party) : null; }
        internal static bool SafeForOrders(MobileParty party) { return party != null && party.IsActive && !party.IsDisbanding && party.MapEvent == null && party.SiegeEvent == null && party.Army == null && !party.IsTransitionInProgress && MobileParty.ConversationParty != party; }
        /// <summary>
        /// An explicit limit is clamped to 1..500; otherwise 8 + LocalSecurity/3 + Level*5, clamped
        /// the same way. Example: security 30 and level 2 give 8+10+10 = 28.
        /// </summary>
        internal static int Target(Ent e) { if (e == null) return 0; int limit = Options.For(e).PatrolLimit; return limit > 0 ? Math.Max(1, Math.Min(500, limit)) : Math.Max(1, Math.Min(500, 8 + (int)(e.Get<float>("LocalSecurity") / 3) + e.Get<int>("Level") * 5)); }
        internal static int DailyCost(Ent e) { return e?.Patrol == null || !e.Patrol.IsActive ? 0 : CalculateWage(e.Patrol.TotalWage, e.Patrol.MemberRoster.TotalManCount, Policy.FreePatrolTroops, Policy.DailyWageMultiplier); }
        /// <summary>
        /// Scales the native wage by the share of troops beyond the free ones and by the clamped
        /// multiplier, then rounds up. Example: wage 100, 10 troops, 2 free, multiplier 1.5 gives
        /// 100*0.8*1.5 = 120. A NaN multiplier or no troops gives 0.
        /// </summary>
        internal static int CalculateWage(int nativeWage, int troops, int freeTroops, float multiplier) { if (troops <= 0 || nativeWage <= 0 || float.IsNaN(multiplier)) return 0; int paid = Math.Max(0, troops - Math.Max(0, Math.Min(500, freeTroops))); double cost = Math.Max(0, nativeWage) * ((double)paid / troops) * Math.Max(0, Math.Min(5f, multiplier)); return (int)Math.Min(int.MaxValue, Math.Ceiling(cost)); }
        /// <summary>
        /// Daily wage the patrol would cost after hiring one more troop. With no active patrol this
        /// is that troop's own wage; otherwise the troop is added to a clone of the roster and the
        /// wage model totals it.
        /// </summary>
        private static int ProjectedRecruitWage(Ent e, CharacterObject troop) {
            int count = 1, nativeWage = Campaign.Current.Models.PartyWageModel.GetCharacterWage(troop);
            if (e.Patrol?.IsActive == true) {
                TroopRoster projected = e.Patrol.MemberRoster.CloneRosterData();
                projected.AddToCounts(troop, 1);
                count = projected.TotalManCount;
                nativeWage = (int)Campaign.Current.Models.PartyWageModel.GetTotalWage(e.Patrol, projected, false).ResultNumber;
            }
            return CalculateWage(nativeWage, count, Policy.FreePatrolTroops, Policy.DailyWageMultiplier);
        }
        /// <summary>
        /// The reserve must cover the recruit price plus the projected daily wage. The sum is taken
        /// as long so it cannot overflow.
        /// </summary>
        private static bool CanFundRecruit(Ent e) { var troop = RecruitType(e); return troop != null && Options.For(e).PatrolReserve >= (long)RecruitCost(e, troop) + ProjectedRecruitWage(e, troop); }
        /// <summary>
        /// Rounded up, and never below 1 gold.
        /// </summary>
        internal static int RecruitCost(Ent e, CharacterObject troop) { return troop == null ? 0 : Math.Max(1, (int)Math.Ceiling(Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(troop, e.Owner).ResultNumber)); }
        /// <summary>
        /// Only player enterprises are handled. The patrol is created first if it is missing, so
        /// this also retries creation every day.
        /// </summary>
        internal static void Daily(Ent e) {
            if (e == null || !e.IsPlayer) return;
            if (e.Patrol == null || !e.Patrol.IsActive) Create(e);
            if (e.Patrol == null || !e.Patrol.IsActive) return;
            Entry options = Options.For(e); int today = (int)CampaignTime.Now.ToDays;
            // The LastWageDay guard charges wages once per day, however often Daily runs.
            if (options.LastWageDay == today) return;
            options.LastWageDay = today;
            PatrolCash.Collect(e);
            if (SafeForOrders(e.Patrol) && IsSafeSettlement(e.Patrol, e.Patrol.CurrentSettlement)) BuyFood(e, e.Patrol, e.Patrol.CurrentSettlement);
            int cost = DailyCost(e);
            // A negative stored debt counts as 0. The sum is taken as long and capped at
            // int.MaxValue so a large debt cannot wrap to negative.
            long debt = (long)Math.Max(0, options.WageDebt) + cost; options.WageDebt = (int)Math.Min(int.MaxValue, debt);
            SettleDebt(e);
            // Removing the key lets the unpaid notice show again the next time debt appears.
            if (options.WageDebt > 0) Notice(e, "unpaid", "Patrol wages are unpaid. The patrol is returning to shelter; add gold to its reserve."); else Reported.Remove(e.Id + ":unpaid");
        }
        /// <summary>
        /// Pays min(debt, reserve), but only if TrySpend succeeds. It then sets HasUnpaidWages to
        /// the debt over the daily cost, capped at 1. Example: debt 30 against a cost of 60 gives
        /// 0.5. With a cost of 0, any debt gives 1.
        /// </summary>
        private static void SettleDebt(Ent e) { Entry o = Options.For(e); int amount = Math.Min(Math.Max(0, o.WageDebt), Math.Max(0, o.PatrolReserve)); if (amount > 0 && Bridge.TrySpend(e, amount)) o.WageDebt -= amount; if (e.Patrol != null) e.Patrol.HasUnpaidWages = o.WageDebt == 0 ? 0 : (float)Math.Min(1, (double)o.WageDebt / Math.Max(1, DailyCost(e))); }
        internal static void Hourly(Ent e) {
            MobileParty party=e?.Patrol; if(!IsPatrol(party)||!party.IsActive)return;
            Route route=State(party); double now=CampaignTime.Now.ToHours;
            // While the party is busy or in an event, it counts as having moved, so no stall time
            // builds up.
            if(!SafeForOrders(party)){route.LastMovementHour=now;route.LastPosition=party.GetPosition2D;return;}
            // Outside settlements debt is paid here; inside one, it is paid later, after food is
            // bought.
            if(e.IsPlayer){PatrolCash.Collect(e);if(party.CurrentSettlement==null)SettleDebt(e);}
            // A true result means a repath or detour owns this hour, so no other order is given.
            if(RecoverStall(e,party,route,now))return;
            Settlement home=e.Village?.Settlement; if(home==null)return;
            var o=Options.For(e);
            if(party.CurrentSettlement!=null){
                // A settlement that has become unsafe (war, siege, raid) is left at once.
                Settlement current=party.CurrentSettlement;if(!IsSafeSettlement(party,current))LeaveSettlementAction.ApplyForParty(party);else{
                if(e.IsPlayer&&o.AutoSellLoot&&current.IsTown)PatrolCash.SellLoot(e,party,current);if(o.AutoRansom&&current.IsTown)RansomRegulars(party,current);
                // Recruiting happens only at home and only with no debt. The party stays put while
                // debt remains, or while it has no food and an empty reserve.
                if(e.IsPlayer){BuyFood(e,party,current);SettleDebt(e);if(current==home&&o.WageDebt==0)Muster(e,party,route,now);if(o.WageDebt>0||(party.Food<1&&o.PatrolReserve==0)){Hold(party);return;}}
                // With fewer than half healthy (at least 1), the party stays to recover. Example:
                // 9 men need 4 healthy.
                if(party.Party.NumberOfHealthyMembers<Math.Max(1,party.MemberRoster.TotalManCount/2)){Hold(party);return;}
                // RestUntil of 0 means no rest has started: the first hour inside starts a
                // two-hour rest, and leaving resets it.
                if(route.RestUntil==0)route.RestUntil=now+2; if(now<route.RestUntil){Hold(party);return;}
                LeaveSettlementAction.ApplyForParty(party);route.RestUntil=0;route.LastMovementHour=now;}
            }
            // Needs that override patrolling. Tired means food is no more than the size of one
            // food change, with a minimum of 1. A sale counts only when loot, room in the reserve
            // and a buying town all exist.
            bool needsMoney=e.IsPlayer&&o.WageDebt>0,small=e.IsPlayer&&party.MemberRoster.TotalManCount<Target(e)&&now>=o.PatrolNextRecruitHour&&CanFundRecruit(e),wounded=party.Party.NumberOfHealthyMembers<Math.Max(1,party.MemberRoster.TotalManCount/2),tired=e.IsPlayer&&party.Food<=Math.Max(1,-party.FoodChange),ransom=o.AutoRansom&&CountSaleablePrisoners(party)>0&&(!e.IsPlayer||party.PrisonRoster.GetTroopRoster().Any(p=>!p.Character.IsHero&&!p.Character.IsNotTransferableInPartyScreen&&Campaign.Current.Models.RansomValueCalculationModel.PrisonerRansomValue(p.Character,party.LeaderHero)<=PatrolCash.Room(e)));Settlement sell=e.IsPlayer&&o.AutoSellLoot&&PatrolCash.HasLoot(party)&&PatrolCash.Room(e)>0?FindMarket(e,party,route,tired,true):null;
            if(needsMoney||wounded||small||tired||ransom||sell!=null){
                Hideouts.Cancel(party,false);
                // Destination order: the buying market, then a market (with food in stock if
                // tired) for ransom or food, then home if it is safe, reachable and not blocked,
                // then the nearest safe settlement; otherwise hold. Debt, wounds and low numbers
                // lead home.
                Settlement destination=sell;if(destination==null&&(ransom||tired))destination=FindMarket(e,party,route,tired);
                if(destination==null&&CanReach(party,home)&&IsSafeSettlement(party,home)&&!IsBlocked(route,home.StringId,now))destination=home;if(destination==null)destination=NearestSafeSettlement(party,route,now);if(destination!=null)Go(party,destination);else Hold(party);return;
            }
            // Hideout handling runs only once no need is pending.
            if(Hideouts.TryHandle(e.Raw,party))return;
            // The engage order is reissued only when the target changes, so the pursuit path is
            // not reset every hour.
            MobileParty target=FindBandit(e,party,route,now);if(target!=null){party.Ai.SetDoNotMakeNewDecisions(true);if(party.TargetParty!=target)party.SetMoveEngageParty(target,Land);return;}
            // The trade town is the reference only if the stored target already was the trade
            // town; otherwise home.
            Settlement trade=e.Village.TradeBound,reference=e.Get<string>("PatrolRouteTargetSettlementId")==trade?.StringId?trade:home;
            if(reference==null||!IsSafeSettlement(party,reference)||!CanReach(party,reference)||IsBlocked(route,reference.StringId,now))reference=home;
            if(!IsSafeSettlement(party,reference)||!CanReach(party,reference)||IsBlocked(route,reference.StringId,now))reference=NearestSafeSettlement(party,route,now);
            if(reference==null){Hold(party);return;}
            // Arrival means being within 4 map units of the gate.
            bool arrived=party.GetPosition2D.Distance(reference.GatePosition.ToVec2())<=4;double switchHour=e.Get<double>("PatrolRouteSwitchHour");
            // The first hour at the reference sets the switch 8 hours ahead.
            if(arrived&&switchHour<=0){e.Set("PatrolRouteSwitchHour",now+8);switchHour=now+8;}
            // When the switch hour passes, the party heads for the other end if it is usable.
            // Example: arriving home at hour 100 gives a switch at 108, then a heading for the
            // trade town.
            if(arrived&&now>=switchHour){Settlement destination=reference==home&&trade!=null?trade:home;if(IsSafeSettlement(party,destination)&&CanReach(party,destination)&&!IsBlocked(route,destination.StringId,now))reference=destination;e.Set("PatrolRouteSwitchHour",0d);arrived=false;}
            e.Set("PatrolRouteTargetSettlementId",reference.StringId);e.Set("PatrolRouteArrived",arrived);party.Ai.SetDoNotMakeNewDecisions(true);
            // Once arrived, it patrols around the reference. The order is reissued only if it is
            // not already patrolling or is chasing a party.
            if(!arrived) Go(party,reference); else if(party.DefaultBehavior!=AiBehavior.PatrolAroundPoint||party.TargetParty!=null)party.SetMovePatrolAroundSettlement(reference,Land,false);
        }
        private static Route State(MobileParty party) {
            // A different Campaign instance means a new or loaded game, so stored ids no longer
            // apply and all state is dropped.
            if(!ReferenceEquals(_campaign,Campaign.Current)){_campaign=Campaign.Current;Routes.Clear();Reported.Clear();}
            if(!Routes.TryGetValue(party.StringId,out Route route)){route=new Route{LastPosition=party.GetPosition2D,LastMovementHour=CampaignTime.Now.ToHours};Routes[party.StringId]=route;}
            return route;
        }
        /// <summary>
        /// Returns true when it has taken control this hour. After 4 stalled hours it asks for one
        /// path recalculation. After 8, it blocks the target for 24 hours and orders a detour, or
        /// else sends the party to the nearest safe settlement.
        /// </summary>
        private static bool RecoverStall(Ent e,MobileParty party,Route route,double now){
            // Being inside a settlement or having no behaviour is not a stall, so tracking
            // restarts.
            if(party.CurrentSettlement!=null||party.DefaultBehavior==AiBehavior.None) {route.LastMovementHour=now;route.LastPosition=party.GetPosition2D;route.RepathTried=false;return false;}
            // Checks run about once per hour; between them, only a running detour keeps control.
            if(now-route.LastCheckHour<.90)return route.RecoveryUntil>now;route.LastCheckHour=now;
            // Moving more than 0.25 units (0.0625 squared) counts as progress and clears the
            // repath flag.
            if(route.LastPosition.DistanceSquared(party.GetPosition2D)>.0625f){route.LastPosition=party.GetPosition2D;route.LastMovementHour=now;route.RepathTried=false;}
            // A detour runs until the party is within 0.3 units (0.09 squared) of its point or the
            // 4-hour deadline passes.
            if(route.RecoveryUntil>now){if(party.Position.DistanceSquared(route.RecoveryPoint)>.09f)return true;route.RecoveryUntil=0;}
            double stalled=now-route.LastMovementHour;if(stalled<4)return false;
            if(!route.RepathTried){party.ForceAiNoPathMode=false;party.RecalculateLongTermPath();route.RepathTried=true;return true;}
            // Blocked ids feed IsBlocked, which every settlement and bandit search respects for
            // the next 24 hours.
            if(stalled<8)return false;string target=party.TargetParty?.StringId??party.TargetSettlement?.StringId;Hideouts.Cancel(party,true);if(target!=null)route.Blocked[target]=now+24;
            // Timers are reset so a new stall cycle starts from this hour.
            var point=Helpers.NavigationHelper.FindReachablePointAroundPosition(party.Position,Land,3,.6f,false);route.LastMovementHour=now;route.LastPosition=party.GetPosition2D;route.RepathTried=false;
            // The detour point must be reachable and more than 0.3 units away, or ordering it
            // would not count as movement.
            if(point.IsValid()&&CanReach(party,point)&&point.DistanceSquared(party.Position)>.09f){route.RecoveryPoint=point;route.RecoveryUntil=now+4;party.Ai.SetDoNotMakeNewDecisions(true);party.ForceAiNoPathMode=false;party.SetMoveGoToPoint(point,Land);StartupLog.Write("Patrol route recovery: "+e.Id+"; target="+target+"; reachable detour ordered.");return true;}
            var safe=NearestSafeSettlement(party,route,now);if(safe!=null)Go(party,safe);else Hold(party);Notice(e,"route","The patrol could not reach its route and is seeking a safe detour.");return true;
        }
        /// <summary>
        /// Expired entries stay in the dictionary but are ignored.
        /// </summary>
        private static bool IsBlocked(Route route,string id,double now){return id!=null&&route.Blocked.TryGetValue(id,out double until)&&until>now;}
        internal static bool CanReach(MobileParty party,Settlement settlement){return settlement!=null&&CanReach(party,settlement.GatePosition);}
        /// <summary>
        /// The destination must be a valid land position with a path from the party's current
        /// position.
        /// </summary>
        private static bool CanReach(MobileParty party,CampaignVec2 destination){if(party==null||!destination.IsValid()||!Helpers.NavigationHelper.IsPositionValidForNavigationType(destination,Land))return false;CampaignVec2 position=party.Position;return Campaign.Current.Models.MapDistanceModel.PathExistBetweenPoints(ref position,ref destination,Land);}
        /// <summary>
        /// Excludes hideouts, besieged or raided places, villages not in normal state, and factions
        /// at war with the party.
        /// </summary>
        private static bool IsSafeSettlement(MobileParty party,Settlement settlement){return settlement!=null&&!settlement.IsHideout&&(settlement.IsVillage||settlement.IsTown||settlement.IsCastle)&&!settlement.IsUnderSiege&&!settlement.IsUnderRaid&&(settlement.Village==null||settlement.Village.VillageState==Village.VillageStates.Normal)&&(party.MapFaction==null||settlement.MapFaction==null||!party.MapFaction.IsAtWarWith(settlement.MapFaction));}
        /// <summary>
        /// Sorts by straight-line distance and checks paths only for the 20 nearest, so a reachable
        /// settlement farther away can be missed.
        /// </summary>
        private static Settlement NearestSafeSettlement(MobileParty party,Route route,double now){return Settlement.All.Where(s=>IsSafeSettlement(party,s)&&!IsBlocked(route,s.StringId,now)).OrderBy(s=>party.GetPosition2D.DistanceSquared(s.GatePosition.ToVec2())).Take(20).FirstOrDefault(s=>CanReach(party,s));}
        /// <summary>
        /// Towns only. Food is required when tired, and a buyer when selling loot; paths are
        /// checked for the 12 nearest.
        /// </summary>
        private static Settlement FindMarket(Ent e,MobileParty party,Route route,bool requireFood,bool requireBuyer=false){double now=CampaignTime.Now.ToHours;return Settlement.All.Where(s=>s.IsTown&&IsSafeSettlement(party,s)&&!IsBlocked(route,s.StringId,now)&&(!requireFood||s.ItemRoster.TotalFood>0)&&(!requireBuyer||PatrolCash.CanSellAt(e,party,s))).OrderBy(s=>party.GetPosition2D.DistanceSquared(s.GatePosition.ToVec2())).Take(12).FirstOrDefault(s=>CanReach(party,s));}
        /// <summary>
        /// A bandit qualifies when it is inside the village or town radius (0 turns that area off)
        /// and its strength times the ratio (at least 1) is no more than the patrol's. Example:
        /// with ratio 2, a patrol of strength 100 hunts bandits up to 50.
        /// </summary>
        private static MobileParty FindBandit(Ent e,MobileParty party,Route route,double now){Settlement home=e.Village.Settlement,town=e.Village.TradeBound;var config=Bridge.Config;float homeRadius=Math.Max(0,Bridge.Get<float>(config,"PatrolHuntVillageRadius")),townRadius=Math.Max(0,Bridge.Get<float>(config,"PatrolHuntTownRadius")),ratio=Math.Max(1,Bridge.Get<float>(config,"PatrolHuntStrengthRatio"));return MobileParty.All.Where(p=>p!=party&&p.IsActive&&!p.IsDisbanding&&p.IsBandit&&p.MapEvent==null&&p.CurrentSettlement==null&&!p.IsCurrentlyUsedByAQuest&&!p.IsCurrentlyAtSea&&!IsBlocked(route,p.StringId,now)&&p.Party.EstimatedStrength*ratio<=party.Party.EstimatedStrength&&((homeRadius>0&&p.GetPosition2D.Distance(home.GatePosition.ToVec2())<=homeRadius)||(town!=null&&townRadius>0&&p.GetPosition2D.Distance(town.GatePosition.ToVec2())<=townRadius))).OrderBy(p=>party.GetPosition2D.DistanceSquared(p.GetPosition2D)).Take(6).FirstOrDefault(p=>CanReach(party,p.Position));}
        /// <summary>
        /// The order is skipped when it is already in effect, so the path is not rebuilt every
        /// hour.
        /// </summary>
        private static void Go(MobileParty party,Settlement destination){party.Ai.SetDoNotMakeNewDecisions(true);if(party.TargetSettlement!=destination||party.DefaultBehavior!=AiBehavior.GoToSettlement){party.ForceAiNoPathMode=false;party.SetMoveGoToSettlement(destination,Land);}}
        private static void Hold(MobileParty party){party.Ai.SetDoNotMakeNewDecisions(true);if(party.DefaultBehavior!=AiBehavior.None)party.SetMoveModeHold();}
        /// <summary>
        /// Calls the external helper by reflection on every call; a result that is not a
        /// CharacterObject becomes null.
        /// </summary>
        private static CharacterObject RecruitType(Ent e){return DependencyMethod("PatrolPartyHelper","GetPatrolTroopForEnterpriseLevel").Invoke(null,new object[]{e.Raw,Bridge.Config})as CharacterObject;}
        /// <summary>
        /// Hires up to min(missing, max(5, Target/5)) troops per call. Example: target 28 with 10
        /// men gives 18 missing and a limit of 5. Each hire needs the reserve to cover its cost
        /// plus the projected wage. The next try comes 24 hours later after any hire or at full
        /// strength, otherwise after 1 hour.
        /// </summary>
        private static void Muster(Ent e,MobileParty party,Route route,double now){Entry o=Options.For(e);if(now<o.PatrolNextRecruitHour)return;int target=Math.Max(0,Target(e)-party.MemberRoster.TotalManCount),limit=Math.Min(target,Math.Max(5,Target(e)/5));int count=0,paid=0;for(int i=0;i<limit;i++){CharacterObject troop=RecruitType(e);if(troop==null||troop.IsHero)break;int cost=RecruitCost(e,troop),wage=ProjectedRecruitWage(e,troop);if(Options.For(e).PatrolReserve<(long)cost+wage||!Bridge.TrySpend(e,cost))break;party.MemberRoster.AddToCounts(troop,1,false);paid+=cost;count++;}o.PatrolNextRecruitHour=now+(count>0||target==0?24:1);if(count>0)StartupLog.Write("Patrol recruits: "+e.Id+"; count="+count+"; paid="+paid+".");}
        /// <summary>
        /// Aims for max(3, ceil(-FoodChange*3)) food minus the current stock, buying the cheapest
        /// food one unit at a time. Each unit is paid from the reserve and the gold goes to the
        /// settlement. Example: a FoodChange of -2 wants 6; with 4 in stock, 2 are bought.
        /// </summary>
        private static void BuyFood(Ent e,MobileParty party,Settlement settlement){int daily=Math.Max(3,(int)Math.Ceiling(Math.Max(3,-party.FoodChange*3))),need=Math.Max(0,daily-party.ItemRoster.TotalFood);if(need==0||settlement.SettlementComponent==null)return;foreach(ItemRosterElement item in settlement.ItemRoster.ToList().Where(x=>x.EquipmentElement.Item!=null&&x.EquipmentElement.Item.IsFood&&x.Amount>0).OrderBy(x=>x.EquipmentElement.Item.Value)){int amount=Math.Min(need,item.Amount);for(int i=0;i<amount;i++){int price=Math.Max(1,settlement.SettlementComponent.GetItemPrice(item.EquipmentElement.Item,party));if(!Bridge.TrySpend(e,price))return;settlement.ItemRoster.AddToCounts(item.EquipmentElement,-1);party.ItemRoster.AddToCounts(item.EquipmentElement,1);GiveGoldAction.ApplyForPartyToSettlement(null,settlement,price,true);if(--need==0)return;}}}
        private static int CountSaleablePrisoners(MobileParty party){return party.PrisonRoster.GetTroopRoster().Where(p=>!p.Character.IsHero&&!p.Character.IsNotTransferableInPartyScreen).Sum(p=>p.Number);}
        /// <summary>
        /// For player patrols, the ransom is limited by reserve room: each stack sells
        /// floor(budget/value) men, and zero-value prisoners sell in full. Example: budget 100,
        /// value 30, 5 men gives 3 sold and 10 left.
        /// </summary>
        private static void RansomRegulars(MobileParty party,Settlement town){Ent enterprise=GetEnterprise(party);if(enterprise?.IsPlayer==true)PatrolCash.Collect(enterprise);int budget=enterprise?.IsPlayer==true?PatrolCash.Room(enterprise):int.MaxValue;TroopRoster sale=TroopRoster.CreateDummyTroopRoster();foreach(TroopRosterElement p in party.PrisonRoster.GetTroopRoster()){if(p.Character.IsHero||p.Character.IsNotTransferableInPartyScreen)continue;int value=Math.Max(0,Campaign.Current.Models.RansomValueCalculationModel.PrisonerRansomValue(p.Character,party.LeaderHero));int count=value>0?Math.Min(p.Number,budget/value):p.Number;if(count>0){sale.AddToCounts(p.Character,count,false,Math.Min(count,p.WoundedNumber));budget-=count*value;}}if(sale.TotalManCount==0)return;int moved=sale.TotalManCount;SellPrisonersAction.ApplyForSelectedPrisoners(party.Party,town.Party,sale);StartupLog.Write("Patrol ransom: "+party.StringId+"; town="+town.StringId+"; prisoners="+moved+(enterprise?.IsPlayer==true?"; income credited to patrol reserve.":"; native payout to owner."));}
        internal static void Create(Ent e){
            // Debt is settled first; no patrol is created while any debt remains.
            if(e==null||!e.IsPlayer||e.Village?.Settlement==null||e.Owner==null||(e.Patrol!=null&&e.Patrol.IsActive)||!Bridge.Get<bool>(Bridge.Config,"EnableVillagePatrol"))return;SettleDebt(e);if(Options.For(e).WageDebt>0)return;
            Settlement home=e.Village.Settlement;
            if(home.IsUnderRaid||home.Village.VillageState!=Village.VillageStates.Normal||(e.Owner.MapFaction!=null&&home.MapFaction!=null&&e.Owner.MapFaction.IsAtWarWith(home.MapFaction)))return;
            // The first recruit is paid before the party exists; the catch below credits it back.
            CharacterObject troop=RecruitType(e);if(troop==null||troop.IsHero)return;int cost=RecruitCost(e,troop);if(Options.For(e).PatrolReserve<(long)cost+ProjectedRecruitWage(e,troop)||!Bridge.TrySpend(e,cost))return;
            MobileParty created=null;
            try{
                // The component is built by reflection with the enterprise id and the owner's id.
                var component=(PartyComponent)Activator.CreateInstance(AccessTools.TypeByName("VillageEnterprise.EnterprisePatrolComponent"),new object[]{e.Id,e.Owner.StringId});
                created=MobileParty.CreateParty("enterprise_patrol_"+e.Id,component);
                TroopRoster troops=TroopRoster.CreateDummyTroopRoster();troops.AddToCounts(troop,1);
                // The new party starts inside its home village.
                created.InitializeMobilePartyAtPosition(troops,TroopRoster.CreateDummyTroopRoster(),home.GatePosition);created.InitializePartyTrade(0);e.Set("PatrolParty",created);e.Set("PatrolPartyId",created.StringId);EnterSettlementAction.ApplyForParty(created,home);
            }catch{if(created!=null&&created.IsActive)DestroyPartyAction.Apply(null,created);e.Set("PatrolParty",null);e.Set("PatrolPartyId",null);Bridge.Credit(e,cost);throw;}
            // Food is bought again after Muster because new recruits raise daily use. The party
            // then rests two hours.
            Route state=State(created);BuyFood(e,created,home);Muster(e,created,state,CampaignTime.Now.ToHours);BuyFood(e,created,home);state.RestUntil=CampaignTime.Now.ToHours+2;Hold(created);StartupLog.Write("Paid patrol created: "+e.Id+"; initial recruit="+cost+".");
        }
        /// <summary>
        /// Logs and shows each key only once per enterprise, until its entry is removed from
        /// Reported.
        /// </summary>
        private static void Notice(Ent e,string key,string text){if(!Reported.Add(e.Id+":"+key))return;StartupLog.Write(e.Id+": "+text);if(e.IsPlayer)InformationManager.DisplayMessage(new InformationMessage(e.Village.Settlement.Name+": "+text,Colors.Yellow));}
    }
}
