/*
 * Checks the award rules through Awards.Pick on hand-built snapshots: which awards appear, who
 * wins ties, how many are kept, and how the MVP is chosen and labelled. Tests that change the
 * shared static settings Plugin.Roasts, OddStats or MaxAwards put them back to their defaults in a
 * finally block, because the other tests read the same values.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RunAwards.Tests
{
    // The rules that pick the awards from a snapshot.
    public class AwardsTests
    {
        /// <summary>
        /// Builds a hero whose id is "n:" plus the name, and sets only the listed stats through the
        /// indexer.
        /// </summary>
        private static HeroStats H(string name, params (Stat, float)[] values)
        {
            var h = new HeroStats("n:" + name, name);
            foreach ((Stat s, float v) in values) h[s] = v;
            return h;
        }

        private static Snapshot Snap(params HeroStats[] heroes)
        {
            // Marks every stat as known, so no award is held back for an unknown stat unless a
            // test narrows Known.
            var s = new Snapshot { Known = Snapshot.AllKnown, Source = "test" };
            s.Heroes.AddRange(heroes);
            return s;
        }

        /// <summary>
        /// Award ids in the order Pick returns them; the MVP result is thrown away.
        /// </summary>
        private static List<string> Ids(Snapshot s) => Awards.Pick(s, out _).Select(r => r.Def.Id).ToList();

        /// <summary>
        /// Two heroes who lead different stats, enough for Pick to produce both roasts and odd-stat
        /// awards and to exceed a cap of three.
        /// </summary>
        private static Snapshot Busy() => Snap(
            H("A", (Stat.Damage, 900), (Stat.Kills, 5), (Stat.Deaths, 3), (Stat.Potions, 4), (Stat.Crits, 2)),
            H("B", (Stat.Damage, 100), (Stat.Healing, 300), (Stat.Misses, 2), (Stat.Tiles, 40), (Stat.Gold, 10)));

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void RoastsAndOddStatsAreLeftOutWhenTurnedOff(bool roasts, bool odd)
        {
            Plugin.Roasts.Value = roasts;
            Plugin.OddStats.Value = odd;
            try
            {
                List<AwardResult> picked = Awards.Pick(Busy(), out _);
                Assert.NotEmpty(picked);
                Assert.Equal(roasts, picked.Any(r => r.Def.Kind == AwardKind.Roast));
                Assert.Equal(odd, picked.Any(r => r.Def.Kind == AwardKind.Odd));
            }
            finally { Plugin.Roasts.Value = Plugin.OddStats.Value = true; }
        }

        [Fact]
        public void UnknownStatsGiveNoAward()
        {
            Snapshot s = Snap(H("A", (Stat.Damage, 90), (Stat.Kills, 5)), H("B", (Stat.Damage, 10)));
            // Kills are set, but no slayer award appears, so ClientKnown leaves kills out; only
            // the two listed ids come back, in that order.
            s.Known = Snapshot.ClientKnown;

            Assert.Equal(new[] { "pacifist", "heavy_hitter" }, Ids(s));
        }

        [Fact]
        public void AtMostMaxAwardsAreShownSpreadOverThePartyFirst()
        {
            Plugin.MaxAwards.Value = 3;
            try
            {
                Snapshot s = Busy();
                // A third hero with only Smashed set. With a cap of three, each of the three
                // heroes must still win one of the awards kept.
                s.Heroes.Add(H("C", (Stat.Smashed, 1)));
                List<AwardResult> picked = Awards.Pick(s, out _);

                Assert.Equal(3, picked.Count);
                foreach (HeroStats h in s.Heroes) Assert.Contains(picked, r => r.Winners.Contains(h));
            }
            finally { Plugin.MaxAwards.Value = 8; }
        }

        [Theory]
        [InlineData(100.2f, new[] { "A", "B" })]
        [InlineData(100f, new[] { "B" })]
        public void ValuesWithinHalfAUnitOfTheBestTie(float a, string[] winners)
        {
            // B's 100.6 is the best. With A at 100.2 the gap is 0.4, within half a unit, so both
            // win; at 100 the gap is 0.6 and B wins alone. The value text rounds the best, 100.6,
            // to "101 kills".
            Snapshot s = Snap(H("A", (Stat.Kills, a)), H("B", (Stat.Kills, 100.6f)), H("C", (Stat.Kills, 10)));

            AwardResult slayer = Awards.Pick(s, out _).Single(r => r.Def.Id == "slayer");

            Assert.Equal(winners, slayer.Winners.Select(w => w.Name));
            Assert.Equal("101 kills", slayer.ValueText);
        }

        [Fact]
        public void ALoneHeroGetsNoLowestWinsAwardAndAPartyAllTiedGetsNone()
        {
            // A lone hero with 0.4 tiles gets no lowest-wins award, only heavy_hitter. In the
            // second party both heroes have 2 kills, so no kills award is given.
            Assert.Equal(new[] { "heavy_hitter" }, Ids(Snap(H("A", (Stat.Damage, 50), (Stat.Tiles, 0.4f)))));
            Assert.Equal(new[] { "pacifist", "heavy_hitter" }, Ids(Snap(H("A", (Stat.Damage, 50), (Stat.Kills, 2)), H("B", (Stat.Kills, 2)))));
        }

        [Fact]
        public void TheSameSnapshotDrawsTheSameAwards()
        {
            // The cap of three forces a choice among the candidates, and two calls on one snapshot
            // must make the same choice.
            Plugin.MaxAwards.Value = 3;
            try
            {
                Snapshot s = Busy();
                Assert.Equal(Ids(s), Ids(s));
            }
            finally { Plugin.MaxAwards.Value = 8; }
        }

        [Theory]
        // A wins two brags; B's three roasts don't count.
        [InlineData(3f, 0f, "A", "2 awards")]
        // One brag each: damage plus healing breaks the tie.
        [InlineData(0f, 150f, "B", "1 award")]
        public void TheMvpWinsTheMostAwardsWithDamageAndHealingBreakingTies(float kills, float healing, string mvp, string text)
        {
            // In the second case A's damage plus healing is 100 and B's is 150, so B takes the tie
            // of one brag each.
            Snapshot s = Snap(H("A", (Stat.Damage, 100), (Stat.Kills, kills)), H("B", (Stat.Healing, healing), (Stat.Deaths, 2), (Stat.Misses, 1)));

            Awards.Pick(s, out AwardResult winner);

            Assert.Equal(mvp, winner.Winners.Single().Name);
            Assert.Equal(text, winner.ValueText);
            Assert.Equal("Hero of the Adventure", winner.Def.Title);
        }

        [Fact]
        public void WithNoBragAwardTheMvpTextIsTheDamageAndHealing()
        {
            Snapshot s = Snap(H("A", (Stat.Deaths, 1), (Stat.Damage, 10)), H("B", (Stat.DamageTaken, 30), (Stat.Damage, 500), (Stat.Healing, 5)));
            // Only deaths and damage taken are known, so no brag award is possible. The MVP text
            // still sums damage and healing, 500 + 5 = 505, and Roguelike changes the title from
            // Adventure to Run.
            s.Known = Snapshot.Bit(Stat.Deaths) | Snapshot.Bit(Stat.DamageTaken);
            s.Roguelike = true;

            Awards.Pick(s, out AwardResult winner);

            Assert.Equal("B", winner.Winners.Single().Name);
            Assert.Equal("505 damage and healing", winner.ValueText);
            Assert.Equal("Hero of the Run", winner.Def.Title);
        }
    }
}
