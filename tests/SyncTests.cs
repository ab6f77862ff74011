/*
 * Exercises AwardSync over ModNet inside one process: the host sends its final stats when its
 * rewards screen opens, and a client started afterwards in the same process shows those numbers
 * against its own hero names. A client that receives nothing waits about six seconds, then plays
 * its own snapshot and logs a warning. The last test feeds raw message lines to check number
 * parsing under a comma-decimal culture and that a newer id drops lines left from an older one.
 */
using System.Globalization;
using System.Linq;
using ModNet;
using UnityHost;
using Xunit;

namespace RunAwards.Tests
{
    // Multiplayer over ModNet: one process plays the host and the client.
    public class SyncTests
    {
        [Fact]
        public void AWaitingClientPlaysTheHostsNumbersUnderItsOwnNames()
        {
            Character onHost = Host.Hero("A");
            Host.Start(true, true, onHost);
            // 40.4 damage is shown rounded as "40 damage" below, while the received snapshot keeps
            // 40.4, so rounding happens only in the display.
            Character.ApplyAction(onHost, Host.Enemy("E"), null, 40.4f);
            int mark = Host.Log.Length;
            AdventureRewards.OpenAdventureRewards(true);
            Assert.Contains("Sent the final stats (1 heroes) to the other players.", Host.LogSince(mark));

            Character onClient = Host.Hero("A");
            onClient.CharacterName = "Alda";
            // Restarting with the first argument false switches this process to the client role
            // for the rest of the test.
            Host.Start(false, true, onClient);
            AdventureRewards.OpenAdventureRewards(true);
            while (!Host.Playing) PlayerLoop.Step(1f / 30f);
            Assert.Equal(new[] { "Alda" }, Host.SlotNames);
            while (Host.Text("Value") == "") PlayerLoop.Step(1f / 30f);

            Assert.Equal("Heavy Hitter", Host.Text("AwardTitle"));
            Assert.Equal("40 damage", Host.Text("Value"));
            Assert.Equal(40.4f, AwardSync.Received(60f).Heroes.Single()[Stat.Damage]);
        }

        [Fact]
        public void AClientWithoutTheHostsNumbersPlaysItsOwnAfterSixSecondsWithAWarning()
        {
            Host.Start(false, true, Host.Hero("A"));
            PlayerLoop.Step(61f);
            int mark = Host.Log.Length;

            AdventureRewards.OpenAdventureRewards(true);
            PlayerLoop.Run(5.5f);
            Assert.False(Host.Playing);
            // Not playing at 5.5 s but playing at 6.1 s: the fallback fires between the two.
            PlayerLoop.Run(0.6f);

            Assert.True(Host.Playing);
            Assert.Contains("No stats from the host", Host.LogSince(mark));
        }

        [Fact]
        public void TheHostsLinesAreReadInvariantlyAndANewIdDropsLeftovers()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so a culture-sensitive parse would misread
            // "12.5" and clash with the comma that separates values.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            ModNetApi.IsMultiplayer = true;
            try
            {
                // Id 31 is older than the 32 used by the rest, so this hero must not appear in the
                // result.
                ModNetApi.Send("runawards", "hero|31|old|9", null);
                ModNetApi.Send("runawards", "hero|32|k1|12.5,3", null);
                ModNetApi.Send("runawards", "hero|32|k2|" + string.Join(",", Enumerable.Repeat("1", 30)), null);
                // Fields after the id line up with the asserts below: two heroes, roguelike on, 5
                // known stats, and the id itself comes back as the Seed.
                ModNetApi.Send("runawards", "done|32|2|1|5", null);

                Snapshot got = AwardSync.Received(60f);
                Assert.Equal(new[] { "k1", "k2" }, got.Heroes.Select(h => h.Key));
                // k1 sent only two values; every value past them reads as 0.
                Assert.Equal(new[] { 12.5f, 3f, 0f }, got.Heroes[0].Values.Take(3));
                // All 30 values sent for k2 are read, each as 1.
                Assert.All(got.Heroes[1].Values, v => Assert.Equal(1f, v));
                Assert.True(got.Roguelike);
                Assert.Equal(5, got.Known);
                Assert.Equal(32, got.Seed);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                ModNetApi.IsMultiplayer = false;
            }
        }
    }
}
