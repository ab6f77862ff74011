using System.Collections.Generic;

namespace RunAwards
{
    /// <summary>The party's numbers at one moment, and which of the stats are actually known.</summary>
    internal sealed class Snapshot
    {
        internal readonly List<HeroStats> Heroes = new List<HeroStats>();
        /// <summary>
        /// Bitmask, one bit per Stat at its enum value.
        /// </summary>
        internal int Known;
        internal bool Roguelike;
        internal string Source;
        /// <summary>
        /// A random id from 1 to 999,999 that tags this snapshot's network messages.
        /// </summary>
        internal int Seed = UnityEngine.Random.Range(1, 1000000);

        internal bool Knows(Stat s)
        {
            return (Known & 1 << (int)s) != 0;
        }

        internal static int AllKnown
        {
            // All stat bits set, e.g. 23 stats give 2^23 - 1; only fits an int while there are
            // fewer than 31 stats.
            get { return (1 << HeroStats.Count) - 1; }
        }

        // What a client can count on its own.
        internal static int ClientKnown
        {
            get
            {
                return Bit(Stat.Damage) | Bit(Stat.Healing) | Bit(Stat.Gold) | Bit(Stat.Loot) | Bit(Stat.Deaths) | Bit(Stat.Tiles);
            }
        }

        internal static int Bit(Stat s)
        {
            return 1 << (int)s;
        }
    }
}
