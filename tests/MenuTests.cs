/*
 * Reads the Mods Menu panel Run Awards registers as rows of text, after Host.Start has set up a
 * party. With no party the panel says so, and its last row starts a preview with four made-up
 * heroes. With a party, each hero gets one line of stats; a machine that is not the server shows
 * fewer stats and adds a note about the host.
 */
using System.Linq;
using ModsMenu;
using UnityHost;
using Xunit;

namespace RunAwards.Tests
{
    // The Mods Menu panel, opened as Mods Menu opens it.
    public class MenuTests
    {
        private static string[] Rows() => ModsMenuApi.Open(Plugin.PluginGuid).Rows.Select(r => r.Text).ToArray();

        [Fact]
        public void WithNoPartyThePanelSaysSoAndItsButtonPreviewsWithMadeUpHeroes()
        {
            Host.Start(true, false);

            Assert.Equal(new[] { "This adventure so far", "<color=#9A8F85>No party yet.</color>", "Preview the awards show" }, Rows());

            ModsMenuApi.Open(Plugin.PluginGuid).Rows.Last().OnClick();
            PlayerLoop.Step();
            Assert.True(Host.Playing);
            Assert.Equal(new[] { "Aldric", "Brynn", "Cora", "Dax" }, Host.SlotNames);
        }

        [Theory]
        [InlineData(true, "A: <color=#9A8F85>100 damage · 1 kill · 0 healed · 0 knockouts · 1 potion · 0 tiles</color>",
            "B: <color=#9A8F85>0 damage · 0 kills · 0 healed · 0 knockouts · 0 potions · 0 tiles</color>")]
        [InlineData(false, "A: <color=#9A8F85>100 damage · 0 healed · 0 knockouts · 0 tiles</color>",
            "B: <color=#9A8F85>0 damage · 0 healed · 0 knockouts · 0 tiles</color>",
            "<color=#9A8F85>Kills and the other combat stats come from the host when the adventure ends.</color>")]
        public void EachHeroGetsALineOfTheStatsThisMachineKnows(bool server, params string[] lines)
        {
            Character a = Host.Hero("A"), b = Host.Hero("B");
            Root root = Host.Start(server, !server, a, b);
            var quest = new CharacterQuestStats { Character = a };
            quest.QuestStats[7] = 100f;
            root.QuestStats.Add(quest);
            // A kill of a 10-health enemy and a potion. The server's line shows them as 1 kill and
            // 1 potion, and the client's line has no kills or potions at all.
            Character.ApplyAction(a, Host.Enemy("E", 10f), null, 10f);
            a.PerformAction(Host.Potion, a, 0);

            string[] rows = Rows();

            // Skips the heading row and the preview button, leaving only the hero lines and any
            // note.
            Assert.Equal(lines, rows.Skip(1).Take(rows.Length - 2));
        }
    }
}
