using System;

namespace RunAwards
{
    /// <summary>One hero's numbers, one slot per stat.</summary>
    internal sealed class HeroStats
    {
        /// <summary>
        /// One slot per Stat value; assumes Stat values run from 0 upward without gaps, since they
        /// index Values.
        /// </summary>
        internal static readonly int Count = Enum.GetValues(typeof(Stat)).Length;

        internal readonly string Key;
        internal string Name;
        internal readonly float[] Values = new float[Count];

        internal HeroStats(string key, string name)
        {
            Key = key;
            Name = name;
        }

        internal float this[Stat s]
        {
            get { return Values[(int)s]; }
            set { Values[(int)s] = value; }
        }

        /// <summary>
        /// A copy with its own array, so changes to it leave the tracked numbers as they are.
        /// </summary>
        internal HeroStats Copy()
        {
            var copy = new HeroStats(Key, Name);
            Array.Copy(Values, copy.Values, Count);
            return copy;
        }
    }
}
