/*
 * Adds a Mods Menu section that, each time it is built, takes a fresh local snapshot and prints
 * one line per hero with the stats this machine knows. It also adds a button that plays the awards
 * show preview. Plugin calls Register only when Mods Menu is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RunAwards
{
    /// <summary>
    /// A panel in Mods Menu: the numbers the awards are drawn from, and a button to
    /// watch them on the spot. Only exists when Mods Menu is installed.
    /// </summary>
    internal static class MenuCard
    {
        private const string Dim = "#9A8F85";

        internal static void Register()
        {
            ModsMenu.ModsMenuApi.AddSection(Plugin.PluginGuid, Build);
        }

        private static void Build(ModsMenu.SectionBuilder b)
        {
            b.AddSubheader("This adventure so far");
            // BuildLocal works on copies, so nothing done here touches the running totals.
            Snapshot snap = RunStats.BuildLocal();
            if (snap.Heroes.Count == 0)
            {
                b.AddLabel("<color=" + Dim + ">No party yet.</color>");
            }
            else
            {
                foreach (HeroStats h in snap.Heroes)
                {
                    string Part(Stat s, string one, string many)
                    {
                        // Stats the snapshot doesn't know give null and are dropped by the Where
                        // below, so a client's lines leave out kills and potions.
                        if (!snap.Knows(s)) return null;
                        // The singular word is used only when the value is about 1: 1 kill, but 0
                        // kills and 2 kills. N0 rounds to a whole number with group separators.
                        return string.Format("{0:N0} {1}", h[s], Mathf.Approximately(h[s], 1f) ? one : many);
                    }
                    IEnumerable<string> parts = new[]
                    {
                        Part(Stat.Damage, "damage", "damage"),
                        Part(Stat.Kills, "kill", "kills"),
                        Part(Stat.Healing, "healed", "healed"),
                        Part(Stat.Deaths, "knockout", "knockouts"),
                        Part(Stat.Potions, "potion", "potions"),
                        Part(Stat.Tiles, "tile", "tiles"),
                    }.Where(p => p != null);
                    b.AddLabel(h.Name + ": <color=" + Dim + ">" + string.Join(" · ", parts) + "</color>");
                }
                // Unknown kills mark a client snapshot, whose combat numbers only come from the
                // host at the end.
                if (!snap.Knows(Stat.Kills))
                {
                    b.AddLabel("<color=" + Dim + ">Kills and the other combat stats come from the host when the adventure ends.</color>");
                }
            }

            // If the show component isn't there yet, the button does nothing.
            b.AddButton("Preview the awards show", () => AwardShow.Instance?.Preview(),
                "Plays the show now with these numbers (made-up ones if nothing was tracked yet).");
        }
    }
}
