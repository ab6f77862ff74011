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
            Assert.Equal(30f, Host.Stat(hero, Stat.Damage));

            AdventureRewards.OpenAdventureRewards(true);
            PlayerLoop.Run(2f);
            Assert.True(Host.Playing);
        }

        [Theory]
        [InlineData(false, 2)]
        [InlineData(true, 0)]
        public void QuestDataResetsAClientOnlyWhenAQuestAppears(bool server, int resets)
        {
            Character a = Host.Hero("A"), e = Host.Enemy("E");
            Root root = Host.Start(true, false, a);
            // A null first clears any quest, so the next non-null data counts as a quest
            // appearing.
            root.ObservableQuestDataDidSet(null);
            Character.ApplyAction(a, e, null, 30f);
            NetworkingManager.Instance.IsServer = server;
            int mark = Host.Log.Length;

            root.ObservableQuestDataDidSet(new ObservableQuestData());
            root.ObservableQuestDataDidSet(new ObservableQuestData());
            Assert.Equal(server ? 30f : 0f, Host.Stat(a, Stat.Damage));
            root.ObservableQuestDataDidSet(null);
            root.ObservableQuestDataDidSet(new ObservableQuestData());

            // On a client, the first new quest data and the one after the null each reset, and the
            // second in a row does not, giving two. A server logs none and keeps its 30 damage.
            Assert.Equal(resets, System.Text.RegularExpressions.Regex.Matches(Host.LogSince(mark), "seen as a client").Count);
        }
    }
}
