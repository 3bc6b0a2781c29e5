// Job 3: per-enterprise entries go into the save as chunked JSON and come back clamped.
using System.Collections.Generic;
using System.Linq;
using DRADATO.VillageEnterprisePatch;
using StandIn;
using VillageEnterprise;
using Xunit;

namespace AlneFen.Tests
{
    [Collection("game")]
    public sealed class SaveTests
    {
        /// <summary>
        /// The entries are written under this save key, and the load test hands in data under it
        /// directly.
        /// </summary>
        const string Key = "dradato_enterprise_options_v2";

        [Fact]
        public void EntriesRoundTripThroughChunkedSaves()
        {
            World w = World.Start();
            // A hundred and twenty entries with distinct village ids make the JSON long enough to
            // need more than one chunk.
            var ents = Enumerable.Range(0, 120).Select(i => new Ent(new Enterprise(w.Village.Village, w.Hero, World.Item("grain")) { VillageId = "village_" + i })).ToList();
            foreach (Ent e in ents) { Entry o = Options.For(e); o.PatrolReserve = 1000 + ents.IndexOf(e); o.Stockpile = true; o.WageDebt = 7; }
            Dictionary<string, object> save = Host.Save();
            var chunks = (string[])save[Key];
            // There are at least two chunks, every chunk except the last is exactly 24000
            // characters, and the last is no longer than that.
            Assert.True(chunks.Length >= 2 && chunks.All(c => c.Length <= 24000) && chunks.Take(chunks.Length - 1).All(c => c.Length == 24000));
            // The reserves are zeroed before loading, so the 1119 (1000 + 119) read back for the
            // last entry can only come from the save.
            foreach (Ent e in ents) Options.For(e).PatrolReserve = 0;
            Host.Load(save);
            Assert.Equal(1119, Options.For(ents[119]).PatrolReserve);
            Assert.True(Options.For(ents[0]).Stockpile);
            Assert.Equal(7, Options.For(ents[0]).WageDebt);
        }

        [Fact]
        public void LoadedEntriesAreClampedAndOldDebtIsForgivenOnce()
        {
            World w = World.Start();
            // The JSON is split in the middle of an object, so the loader must join the chunks
            // before parsing.
            Host.Load(new Dictionary<string, object> { [Key] = new[] {
                "{\"old\":{\"PatrolLimit\":900,\"HideoutRadius\":3,\"PatrolReserve\":-5,\"WageDebt\":70},",
                "\"new\":{\"FinanceVersion\":1,\"PatrolLimit\":-2,\"HideoutRadius\":400,\"WageDebt\":70},\"neg\":{\"FinanceVersion\":1,\"WageDebt\":-9},\"\":{}}" } });
            Entry For(string id) { return Options.For(new Ent(new Enterprise(w.Village.Village, w.Hero, World.Item("grain")) { VillageId = id })); }
            Entry old = For("old"), recent = For("new");
            // The entry without FinanceVersion has its limit cut from 900 to 500, its radius
            // raised from 3 to 10 and its reserve raised from −5 to 0, while its debt of 70 is
            // dropped and its version set to 1.
            Assert.Equal((500, 10, 0, 0, 1), (old.PatrolLimit, old.HideoutRadius, old.PatrolReserve, old.WageDebt, old.FinanceVersion));
            // With FinanceVersion 1 the debt of 70 is kept; the limit rises from −2 to 0 and the
            // radius falls from 400 to 100.
            Assert.Equal((0, 100, 70), (recent.PatrolLimit, recent.HideoutRadius, recent.WageDebt));
            Assert.Equal(0, For("neg").WageDebt);
            // Loading a save without the key discards the loaded entries, so "old" then comes back
            // with a radius of 40 instead of 10.
            Host.Load(new Dictionary<string, object>());
            Assert.Equal(40, For("old").HideoutRadius);
        }
    }
}
