/*
 * Drives the awards show end to end through the host harness: each test ends an adventure, lets
 * the rewards screen open, then steps the player loop in 1/30 s frames or fixed spans while
 * reading on-screen text by element name. The shared helper builds a two-hero party where only A
 * fights, so the list and order of awards is the same in every test. Together the tests pin down
 * the start delay, award order, input that advances or skips, speed scaling, teardown when the
 * rewards screen closes, and the preview key. Plugin settings a test changes are set back in
 * finally blocks so a failed assertion does not leave them changed for later tests.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityHost;
using Xunit;

namespace RunAwards.Tests
{
    // The awards show, played as the game ends an adventure.
    public class ShowTests
    {
        // A finishes one enemy with one blow and B does nothing: five awards, all of them shown.
        private static void EndAdventure(bool roguelike = false)
        {
            Character a = Host.Hero("A"), b = Host.Hero("B");
            Root root = Host.Start(true, false, a, b);
            // Set before the rewards open, so the header and MVP title use the run wording listed
            // in the theory data.
            root.PlayingRoguelike = roguelike;
            Character.ApplyAction(a, Host.Enemy("E"), null, 100f);
            // The show does not start on this call; callers must step the loop until Host.Playing
            // turns true.
            AdventureRewards.OpenAdventureRewards(true);
        }

        /// <summary>
        /// The first wait is for the show to begin, the second for the first award's value text to
        /// appear, which marks the first reveal; neither loop is capped, so a show that never
        /// reveals hangs the test.
        /// </summary>
        private static void StepUntilRevealed()
        {
            while (!Host.Playing) PlayerLoop.Step(1f / 30f);
            while (Host.Text("Value") == "") PlayerLoop.Step(1f / 30f);
        }

        [Theory]
        [InlineData(false, "Adventure Awards", "Hero of the Adventure")]
        [InlineData(true, "Run Awards", "Hero of the Run")]
        public void PlaysEachAwardThenTheMvp(bool roguelike, string header, string mvp)
        {
            EndAdventure(roguelike);
            while (!Host.Playing) PlayerLoop.Step(1f / 30f);
            Assert.Equal(header, Host.Text("Header"));
            // Slots follow the order the heroes were passed to Host.Start.
            Assert.Equal(new[] { "A", "B" }, Host.SlotNames);
            var titles = new List<string>();
            // Capped at 3000 frames, 100 s of game clock at 1/30 s each, so a stuck show fails
            // rather than hangs; Space is pressed every frame to hurry each award along.
            for (int i = 0; i < 3000 && Host.Playing; i++)
            {
                string t = Host.Text("AwardTitle");
                // One award stays on screen over many frames, so only a change of title is
                // recorded, and the empty text between awards is skipped.
                if (t != "" && (titles.Count == 0 || titles[titles.Count - 1] != t)) titles.Add(t);
                PlayerLoop.Press(KeyCode.Space);
                PlayerLoop.Step(1f / 30f);
            }

            Assert.Equal(new[] { "Pacifist", "Heavy Hitter", "Slayer", "One-Punch", "First Blood", mvp }, titles);
            Assert.False(Host.Playing);
        }

        [Fact]
        public void StartsAfterABeatAndOneEndingGivesOneShow()
        {
            EndAdventure();
            // Marked before the wait so LogSince only sees messages from this show.
            int mark = Host.Log.Length;
            PlayerLoop.Run(1.1f);
            Assert.False(Host.Playing);
            // After 1.1 s nothing plays and after 1.3 s the show is on, so the opening beat ends
            // between those two times.
            PlayerLoop.Run(0.2f);
            Assert.True(Host.Playing);

            // A second opening while the show runs must neither restart it nor stop it.
            AdventureRewards.OpenAdventureRewards(true);
            PlayerLoop.Run(2f);

            Assert.True(Host.Playing);
            Assert.DoesNotContain("Awards show stopped", Host.LogSince(mark));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AClickOrSpaceMovesOn(bool space)
        {
            EndAdventure();
            StepUntilRevealed();
            Assert.Equal("Pacifist", Host.Text("AwardTitle"));

            if (space) PlayerLoop.Press(KeyCode.Space);
            else Host.Click("Backdrop");
            // Half a second is enough for the next award's title to be on screen.
            PlayerLoop.Run(0.5f);

            Assert.Equal("Heavy Hitter", Host.Text("AwardTitle"));
        }

        [Fact]
        public void SkipAllEndsTheShow()
        {
            EndAdventure();
            PlayerLoop.Run(2f);

            Host.Click("SkipAll");
            // Within 0.6 s of the click the show has ended and every hero slot is gone.
            PlayerLoop.Run(0.6f);

            Assert.False(Host.Playing);
            Assert.Empty(Host.SlotNames);
        }

        [Fact]
        public void SpeedScalesTheShowsClock()
        {
            // Each call sets the speed, plays a fresh ending and times the first reveal on the
            // unscaled clock, from the moment the show starts.
            float TimeToFirstReveal(float speed)
            {
                Plugin.Speed.Value = speed;
                EndAdventure();
                while (!Host.Playing) PlayerLoop.Step(1f / 30f);
                float start = Time.unscaledTime;
                StepUntilRevealed();
                return Time.unscaledTime - start;
            }

            try
            {
                float normal = TimeToFirstReveal(1f), fast = TimeToFirstReveal(2f);
                // Doubling the speed should roughly halve the wait: if the normal wait were 2 s,
                // the fast one must land between 0.8 and 1.2 s.
                Assert.InRange(fast / normal, 0.4f, 0.6f);
            }
            finally { Plugin.Speed.Value = 1f; }
        }

        [Fact]
        public void ClosingTheRewardsScreenStopsTheShow()
        {
            EndAdventure();
            PlayerLoop.Run(2f);
            int mark = Host.Log.Length;

            // The stop is immediate: no step runs between closing and the checks, yet the show is
            // off, the reason is logged and no audio source is still playing.
            AdventureRewards.CloseAdventureRewards();

            Assert.False(Host.Playing);
            Assert.Contains("Awards show stopped (rewards screen closed).", Host.LogSince(mark));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.isPlaying);
        }

        [Fact]
        public void ThePreviewPlaysMadeUpNumbersAndASecondPressStopsIt()
        {
            // No adventure is ended here, so the preview runs without any tracked stats.
            Host.Start(true, false, Host.Hero("A"), Host.Hero("B"));

            Host.PressPreviewKey();
            // One step after the key press lets the loop act on it.
            PlayerLoop.Step();
            Assert.True(Host.Playing);
            Assert.Equal("Awards Preview", Host.Text("Header"));
            Assert.Equal("Made-up numbers: nothing tracked yet", Host.Text("Counter"));
            Assert.Equal(new[] { "A", "B" }, Host.SlotNames);

            // The same key toggles the preview off again.
            Host.PressPreviewKey();
            PlayerLoop.Step();
            Assert.False(Host.Playing);
        }
    }
}
