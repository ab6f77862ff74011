using UnityHost;
using Xunit;

namespace RunAwards.Tests
{
    // Runner watches the level between frames.
    public class RunnerTests
    {
        [Fact]
        public void TilesAreWalkedByHexDistanceFromAFirstCellAndLongJumpsAreLeftOut()
        {
            Character a = Host.Hero("A");
            Host.Start(true, false, a);

            foreach (HexCell cell in new[] { new HexCell(5, 5), new HexCell(7, 4), new HexCell(7, 13), new HexCell(8, 13) })
            {
                a.Cell = cell;
                // Each position is held for 0.2 simulated seconds, so Runner sees it before the
                // hero moves again.
                PlayerLoop.Run(0.2f);
            }

            // (5,5) is the baseline, 2 steps to (7,4), a jump of 9 is left out, 1 step to (8,13).
            Assert.Equal(3f, Host.Stat(a, Stat.Tiles));
        }

        [Theory]
        [InlineData(false, 1f)]
        [InlineData(true, 0f)]
        public void KnockoutsAreSeenByAClientOnly(bool server, float deaths)
        {
            Character a = Host.Hero("A"), b = Host.Hero("B");
            // B is already knocked out when the adventure starts and is never counted. A is seen
            // alive first, so only A's change from alive to dead counts.
            b.IsDead = true;
            Host.Start(server, !server, a, b);
            PlayerLoop.Run(0.2f);

            a.IsDead = true;
            PlayerLoop.Run(0.5f);

            Assert.Equal(deaths, Host.Stat(a, Stat.Deaths));
            Assert.Equal(0f, Host.Stat(b, Stat.Deaths));
        }

        [Fact]
        public void ThePreviewKeyIsIgnoredWhileTypingInChat()
        {
            Host.Start(true, false, Host.Hero("A"));
            MessageWindowManager.instance = new MessageWindowManager { TextInputIsFocused = true };

            Host.PressPreviewKey();
            PlayerLoop.Step();
            Assert.False(Host.Playing);

            MessageWindowManager.instance.TextInputIsFocused = false;
            // Pressing A alone after chat loses focus still starts nothing, so the modifier keys
            // are required.
            PlayerLoop.Press(UnityEngine.KeyCode.A);
            PlayerLoop.Step();
            Assert.False(Host.Playing);
        }
    }
}
