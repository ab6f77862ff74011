/*
 * Checks how RunStats.BuildLocal assembles a Snapshot: the game's own per-character quest stats
 * take the place of the combat counts, and the number of items becomes Loot, while values the game
 * does not store, such as the biggest hit, still come from tracking. The second test checks which
 * stats a snapshot marks as known on a host and on a client.
 */
using Xunit;

namespace RunAwards.Tests
{
    public class SnapshotTests
    {
        [Fact]
        public void TheGamesQuestStatsReplaceTheCountedOnesOnACopy()
        {
            Character a = Host.Hero("A"), b = Host.Hero("B"), e = Host.Enemy("E", 1000f);
            Root root = Host.Start(true, false, a, b);
            var quest = new CharacterQuestStats { Character = a };
            // Indices 7, 8 and 1 are the ones read back as Damage, Healing and Gold below.
            quest.QuestStats[7] = 500f;
            quest.QuestStats[8] = 60f;
            quest.QuestStats[1] = 42f;
            quest.Items.Add(new Burst2Flame.Item());
            quest.Items.Add(new Burst2Flame.Item());
            root.QuestStats.Add(quest);
            Character.ApplyAction(a, e, null, 30f);
            Character.ApplyAction(b, e, null, 20f);
            // Renamed after the stats exist, yet the snapshot carries the new name, so names are
            // read when the snapshot is built.
            a.CharacterName = "Renamed";

            Snapshot snap = RunStats.BuildLocal();

            HeroStats sa = snap.Heroes[0], sb = snap.Heroes[1];
            Assert.Equal("Renamed", sa.Name);
            Assert.Equal(500f, sa[Stat.Damage]);
            Assert.Equal(60f, sa[Stat.Healing]);
            Assert.Equal(42f, sa[Stat.Gold]);
            Assert.Equal(2f, sa[Stat.Loot]);
            Assert.Equal(30f, sa[Stat.BiggestHit]);
            Assert.Equal(20f, sb[Stat.Damage]);
            // The live tracked damage stays 30, so building the snapshot leaves the counted stats
            // unchanged.
            Assert.Equal(30f, Host.Stat(a, Stat.Damage));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheHostKnowsEveryStatAndAClientOnlyItsOwn(bool server)
        {
            Host.Start(server, true, Host.Hero("A"));

            Snapshot snap = RunStats.BuildLocal();

            // Kills and kill steals are known only on the host.
            Assert.Equal(server, snap.Knows(Stat.Kills));
            Assert.Equal(server, snap.Knows(Stat.KillSteals));
            foreach (Stat own in new[] { Stat.Damage, Stat.Healing, Stat.Gold, Stat.Loot, Stat.Deaths, Stat.Tiles })
                Assert.True(snap.Knows(own));
        }
    }
}
