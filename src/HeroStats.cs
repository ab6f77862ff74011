using System;

namespace RunAwards
{
    /// <summary>One hero's numbers, one slot per stat.</summary>
    internal sealed class HeroStats
    {
        /// <summary>
        /// One slot per Stat value; assumes Stat values run from 0 upward without gaps, since they
        /// index V.
        /// </summary>
        internal static readonly int Count = Enum.GetValues(typeof(Stat)).Length;

        internal readonly string Key;
        internal string Name;
        internal readonly float[] V = new float[Count];

        internal HeroStats(string key, string name)
        {
            Key = key;
            Name = name;
        }

        internal float this[Stat s]
        {
            get { return V[(int)s]; }
            set { V[(int)s] = value; }
        }

        /// <summary>
        /// A copy with its own array, so changes to it leave the tracked numbers as they are.
        /// </summary>
        internal HeroStats Copy()
        {
            var copy = new HeroStats(Key, Name);
            Array.Copy(V, copy.V, Count);
            return copy;
        }
    }
}
