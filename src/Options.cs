/*
 * Keeps one Entry of settings and patrol finances per enterprise id, creating defaults on first
 * use, and saves them as JSON split into chunks. Reads and writes go through a lock; on load every
 * entry is clamped to the ranges the menus allow and the wage-debt upgrade is applied. The same
 * behavior registers the hourly and daily handlers that run the stock, patrol and courier steps
 * for each enterprise, logging a failure without stopping the loop. Current is set when the
 * behavior is constructed, and For throws until then.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DRADATO.VillageEnterprisePatch
{
    internal sealed class Entry
    {
        /// <summary>
        /// 0 on new and older entries, so UpgradeFinance clears WageDebt the first time an entry is
        /// read.
        /// </summary>
        public int FinanceVersion;
        public bool Stockpile;
        /// <summary>
        /// 0 selects the automatic limit; menus and load keep it within 0–500.
        /// </summary>
        public int PatrolLimit;
        public bool ClearHideouts = true;
        // Search radius defaults to 40 and is clamped 10-100 on load.
        public int HideoutRadius = 40;
        public bool AutoRansom = true;
        public int PatrolReserve;
        /// <summary>
        /// Funds reserved for unpaid wages; withdrawal and refund use reserve minus this debt,
        /// floored at 0.
        /// </summary>
        public int WageDebt;
        public int LastWageDay = -1;
        public bool AutoSellLoot = true;
        public double PatrolNextRecruitHour;
    }

    internal sealed class Options : CampaignBehaviorBase
    {
        /// <summary>
        /// Points to the most recently constructed instance, which the static helpers use.
        /// </summary>
        internal static Options Current;
        readonly object _sync = new object();
        Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        internal Options() { Current = this; }
        internal static Entry For(Ent e)
        {
            if (e == null || string.IsNullOrEmpty(e.Id)) throw new ArgumentException("Enterprise has no village identity.");
            Options options = Current;
            if (options == null) throw new InvalidOperationException("Enterprise campaign settings are not initialized.");
            lock (options._sync)
            {
                // A missing or null stored entry is replaced with defaults, so callers always
                // receive a usable entry.
                Entry value; if (!options._entries.TryGetValue(e.Id, out value) || value == null) options._entries[e.Id] = value = new Entry();
                UpgradeFinance(value);
                return value;
            }
        }

        internal static void Remove(Ent e)
        {
            Options options = Current; if (options == null || e == null || string.IsNullOrEmpty(e.Id)) return;
            int available = 0;
            lock (options._sync)
            {
                // The refund is computed and the entry removed under the lock; for example, a
                // reserve of 500 with 200 owed refunds 300.
                Entry value; if (options._entries.TryGetValue(e.Id, out value)) { if (value != null) available = Math.Max(0, value.PatrolReserve - value.WageDebt); options._entries.Remove(e.Id); }
            }
            // Gold is paid after the lock is released; with no owner, the entry is removed without
            // payment.
            if (available > 0 && e.Owner != null) GiveGoldAction.ApplyBetweenCharacters(null, e.Owner, available, false);
        }

        internal string Export() { lock (_sync) return JsonConvert.SerializeObject(_entries); }
        internal static void UpgradeFinance(Entry entry)
        {
            // Forgive existing wage debt once, then mark the entry as upgraded.
            if (entry.FinanceVersion >= 1) return;
            entry.WageDebt = 0;
            entry.FinanceVersion = 1;
        }

        public override void SyncData(IDataStore dataStore)
        {
            const int ChunkSize = 24000;
            string[] chunks = null;
            if (dataStore.IsSaving)
            {
                string json = Export();
                // Rounds up to whole chunks: 50,000 characters give 3 chunks of 24,000, 24,000 and
                // 2,000, and an empty map's "{}" gives one.
                chunks = new string[(json.Length + ChunkSize - 1) / ChunkSize];
                for (int i = 0; i < chunks.Length; i++) chunks[i] = json.Substring(i * ChunkSize, Math.Min(ChunkSize, json.Length - i * ChunkSize));
            }
            // The same key is used for saving and loading; on load the array is filled from the
            // save, or stays null when the save has no such key.
            dataStore.SyncData("dradato_enterprise_options_v2", ref chunks);
            if (dataStore.IsLoading)
            {
                // Missing data or a null result gives an empty map.
                Dictionary<string, Entry> loaded = chunks != null && chunks.Length > 0 ? JsonConvert.DeserializeObject<Dictionary<string, Entry>>(string.Concat(chunks)) ?? new Dictionary<string, Entry>(StringComparer.Ordinal) : new Dictionary<string, Entry>(StringComparer.Ordinal);
                // Loops over a copy of the keys because the body removes and replaces entries.
                foreach (string key in new List<string>(loaded.Keys))
                {
                    if (string.IsNullOrEmpty(key)) { loaded.Remove(key); continue; }
                    Entry value = loaded[key] ?? (loaded[key] = new Entry());
                    value.PatrolLimit = Math.Max(0, Math.Min(500, value.PatrolLimit));
                    value.HideoutRadius = Math.Max(10, Math.Min(100, value.HideoutRadius));
                    value.PatrolReserve = Math.Max(0, value.PatrolReserve);
                    value.WageDebt = Math.Max(0, value.WageDebt);
                    UpgradeFinance(value);
                }
                // The whole map is swapped under the lock once all entries are clean.
                lock (_sync) _entries = loaded;
            }
        }

        public override void RegisterEvents()
        {
            Hideouts.RegisterEvents(this);
            Couriers.RegisterEvents(this);
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSession);
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, Hourly);
            CampaignEvents.DailyTickSettlementEvent.AddNonSerializedListener(this, Daily);
        }
        /// <summary>
        /// Couriers are repaired before the menus, the patrol dialogue and the settings loader are
        /// registered.
        /// </summary>
        void OnSession(CampaignGameStarter starter) { Couriers.RepairAll(); Menus.Register(starter); PatrolTalk.Register(starter); McmLoader.Register(); StartupLog.Write("Campaign settings and enterprise controls initialized."); }
        /// <summary>
        /// Every enterprise runs courier repair, stock, then patrols; an exception is logged with
        /// the enterprise id and the loop moves on.
        /// </summary>
        void Hourly() { foreach (Ent e in Bridge.All()) { try { Couriers.TryRepair(e.Get<MobileParty>("CourierParty")); Stock.Hourly(e); Patrols.Hourly(e); } catch (Exception exception) { StartupLog.Write("Hourly " + e.Id + ": " + exception); } } }
        /// <summary>
        /// The event fires once for each settlement, and only enterprises in that settlement's
        /// village run their daily patrol step.
        /// </summary>
        void Daily(Settlement settlement) { if (settlement == null || settlement.Village == null) return; foreach (Ent e in Bridge.All()) if (e.Village == settlement.Village) { try { Patrols.Daily(e); } catch (Exception exception) { StartupLog.Write("Daily " + e.Id + ": " + exception); } } }
    }
}
