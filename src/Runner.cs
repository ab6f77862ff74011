/*
 * A persistent component that every tenth of a second walks the party, adding to Tiles the hex
 * distance each hero has moved and, on clients, adding a knockout each time a hero goes from alive
 * to dead. It also plays the preview when the configured key is pressed outside chat. Each hero's
 * last cell and last dead state are stored by key and cleared whenever RunStats.Generation
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunAwards
{
    /// <summary>
    /// Watches the level from the outside: who's where, where they've been, who's down.
    /// </summary>
    internal class Runner : MonoBehaviour
    {
        private const float PollInterval = 0.1f;
        private const int MaxStep = 8; // bigger jumps are teleports and other ways the game moves a hero

        private readonly Dictionary<string, HexCell> _lastCell = new Dictionary<string, HexCell>();
        private readonly Dictionary<string, bool> _lastDead = new Dictionary<string, bool>();
        private int _generation = -1;
        private float _nextPoll;
        private string _lastError;

        private void Update()
        {
            try
            {
                // The key is checked every frame and before the Enabled test, so the preview works
                // with tracking off.
                if (Plugin.PreviewKey.Value.IsDown() && !TypingInChat()) AwardShow.Instance?.Preview();
                if (!Plugin.Enabled.Value || Time.unscaledTime < _nextPoll) return;
                // Unscaled time, so polling keeps its pace while game time is paused or slowed.
                _nextPoll = Time.unscaledTime + PollInterval;
                Poll();
            }
            catch (Exception e)
            {
                // Only a new exception text is logged, so an error that repeats every frame
                // appears once until a different one occurs.
                if (e.ToString() != _lastError)
                {
                    _lastError = e.ToString();
                    Plugin.ModLog.LogError(e);
                }
            }
        }

        private void Poll()
        {
            if (_generation != RunStats.Generation)
            {
                _generation = RunStats.Generation;
                _lastCell.Clear();
                _lastDead.Clear();
            }
            if (Heroes.Root is null) return;
            bool server = Heroes.IsServer;

            foreach (Character c in Heroes.Party())
            {
                string k = Heroes.Key(c);

                HexCell cell = c.Cell;
                if (cell != null)
                {
                    // The first cell seen for a hero only sets the baseline; steps count from the
                    // next change on.
                    if (_lastCell.TryGetValue(k, out HexCell prev) && prev != null && !ReferenceEquals(prev, cell))
                    {
                        int steps = Distance(prev.Coordinates, cell.Coordinates);
                        // Moves of 1 to 8 cells count: from (0,0,0) to (2,-1,-1) adds 2. A 9-cell
                        // jump adds nothing, but its cell still becomes the new baseline.
                        if (steps > 0 && steps <= MaxStep) RunStats.Add(c, Stat.Tiles, steps);
                    }
                    _lastCell[k] = cell;
                }

                // On the host knockouts are counted where they happen; a client only
                // sees them here.
                if (!server)
                {
                    bool dead = c.IsDead;
                    // Only an alive-to-dead change counts, and the first sighting only sets the
                    // baseline, so a hero already down when first seen isn't counted.
                    if (_lastDead.TryGetValue(k, out bool was) && !was && dead) RunStats.Add(c, Stat.Deaths, 1);
                    _lastDead[k] = dead;
                }
            }
        }

        private static int Distance(HexMapTools.HexCoordinates a, HexMapTools.HexCoordinates b)
        {
            // Cube-coordinate hex distance: half the sum of the three axis differences.
            return (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Z - b.Z)) / 2;
        }

        // Leave the preview key out of it while someone's typing in the chat.
        private static bool TypingInChat()
        {
            MessageWindowManager m = MessageWindowManager.instance;
            return m != null && m.TextInputIsFocused;
        }
    }
}
