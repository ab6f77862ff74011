using UnityHost;
using Xunit;

namespace RunAwards.Tests
{
    public class AdventureTests
    {
        [Fact]
        public void PatchedGameTracksAnAdventureAndPlaysTheShowAtItsEnd()
        {
            Character hero = Host.Hero("Aldric"), enemy = Host.Enemy("Goblin");
            int mark = Host.Log.Length;
            Host.Start(true, false, hero);
            Assert.Contains("Tracking a new adventure (adventure started).", Host.LogSince(mark));

            Character.ApplyAction(hero, enemy, null, 30f);
            Assert.Equal(30f, RunStats.Heroes[hero.Guid][Stat.Damage]);

            AdventureRewards.OpenAdventureRewards(true);
            PlayerLoop.Run(2f);
            Assert.True(AwardShow.Instance.Playing);
        }
    }
}
