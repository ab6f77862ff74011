/*
 * Holds the running per-hero totals of the current adventure, keyed by Heroes.Key, and turns them
 * into Snapshots. Callers such as Runner feed Add and Max during play; Reset empties the table and
 * bumps Generation so Runner drops its per-hero memory too. BuildLocal copies the totals for the
 * current party and overlays the game's quest stats, BuildDemo invents numbers for previews, and
 * ResolveNames puts local names on snapshots that came from elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RunAwards
{
    /// <summary>The numbers of the adventure in progress, per hero.</summary>
    internal static class RunStats
    {
        /// <summary>
        /// An entry is created on a hero's first Add or Max and lives until Reset.
        /// </summary>
        internal static readonly Dictionary<string, HeroStats> Heroes = new Dictionary<string, HeroStats>();
        internal static int Generation;
        internal static float StartedAt;
        internal static bool FirstBloodTaken;

        internal static void Reset(string why)
        {
            Heroes.Clear();
            FirstBloodTaken = false;
            Tracker.ResetBattleState();
            // Runner keeps its own copy of this number and clears its last-cell and last-dead maps
            // when the two differ.
            Generation++;
            StartedAt = Time.unscaledTime;
            Plugin.ModLog.LogInfo("Tracking a new adventure (" + why + ").");
        }

        internal static HeroStats Of(Character hero)
        {
            string key = RunAwards.Heroes.Key(hero);
            // The name is taken on first touch only; BuildLocal refreshes names on its copies.
            if (!Heroes.TryGetValue(key, out HeroStats h))
            {
                h = new HeroStats(key, RunAwards.Heroes.SafeName(hero));
                Heroes[key] = h;
            }
            return h;
        }

        internal static void Add(Character hero, Stat s, float v)
        {
            // Zero is skipped so it doesn't create an empty entry for the hero.
            if (hero is null || v == 0f) return;
            Of(hero)[s] += v;
        }

        internal static void Max(Character hero, Stat s, float v)
        {
            if (hero is null) return;
            HeroStats h = Of(hero);
            // Keeps the largest value seen: hits of 120, 300 and 90 leave 300. Values at or below
            // 0 never replace the starting 0.
            if (v > h[s]) h[s] = v;
        }

        /// <summary>What this machine knows: its own counts plus the game's quest stats.</summary>
        internal static Snapshot BuildLocal()
        {
            // The host counts every stat, so its snapshot claims all bits; a client claims only
            // the ClientKnown subset.
            bool server = RunAwards.Heroes.IsServer;
            var snap = new Snapshot
            {
                Known = server ? Snapshot.AllKnown : Snapshot.ClientKnown,
                Source = server ? "host" : "local (no host data)"
            };
            Root root = RunAwards.Heroes.Root;
            snap.Roguelike = !(root is null) && root.PlayingRoguelike;
            foreach (Character c in RunAwards.Heroes.Party())
            {
                string key = RunAwards.Heroes.Key(c);
                // A copy, so merging game stats and renaming never change the running totals;
                // party members with nothing tracked start at zero.
                HeroStats h = Heroes.TryGetValue(key, out HeroStats tracked)
                    ? tracked.Copy()
                    : new HeroStats(key, RunAwards.Heroes.SafeName(c));
                h.Name = RunAwards.Heroes.SafeName(c);
                MergeGameStats(root, c, h);
                snap.Heroes.Add(h);
            }
            return snap;
        }

        private static void MergeGameStats(Root root, Character c, HeroStats h)
        {
            if (root is null || root.QuestStats is null) return;
            CharacterQuestStats stats = null;
            foreach (CharacterQuestStats q in root.QuestStats)
            {
                // Quest stats are matched to the hero by object reference, not by key.
                if (!(q is null) && ReferenceEquals(q.Character, c))
                {
                    stats = q;
                    break;
                }
            }
            if (stats is null) return;

            var quest = stats.QuestStats;
            if (!(quest is null))
            {
                // Values found under these keys replace the counted damage, healing and gold
                // rather than add to them; a missing key keeps the counted value.
                if (quest.TryGetValue(7, out float damage)) h[Stat.Damage] = damage;
                if (quest.TryGetValue(8, out float healing)) h[Stat.Healing] = healing;
                if (quest.TryGetValue(1, out float gold)) h[Stat.Gold] = gold;
            }
            // Loot is the number of entries in the game's item list for this hero.
            if (!(stats.Items is null)) h[Stat.Loot] = stats.Items.Count;
        }

        /// <summary>Made-up numbers for the party (or four stand-ins) to preview the show with.</summary>
        internal static Snapshot BuildDemo()
        {
            var snap = new Snapshot { Known = Snapshot.AllKnown, Source = "demo" };
            List<Character> party = RunAwards.Heroes.Party();
            List<(string, string)> names = party.Count <= 0
                ? new[] { "Aldric", "Brynn", "Cora", "Dax" }.Select(n => ("n:" + n, n)).ToList()
                : party.Select(c => (RunAwards.Heroes.Key(c), RunAwards.Heroes.SafeName(c))).ToList();

            // Seeded from the tick count, so each preview draws new numbers.
            var rng = new System.Random(Environment.TickCount);
            foreach ((string key, string name) in names)
            {
                var h = new HeroStats(key, name);
                // The upper bound of Next is exclusive, so damage falls in 800 to 8999; the
                // `Next(0, 3) == 0` guards below make a stat nonzero about one time in three.
                h[Stat.Damage] = rng.Next(800, 9000);
                h[Stat.Kills] = rng.Next(0, 14);
                h[Stat.BossKills] = rng.Next(0, 3) == 0 ? 1 : 0;
                h[Stat.Healing] = rng.Next(0, 3) == 0 ? rng.Next(200, 3000) : 0;
                h[Stat.BiggestHit] = rng.Next(60, 700);
                h[Stat.SummonDamage] = rng.Next(0, 4) == 0 ? rng.Next(100, 1500) : 0;
                h[Stat.Deaths] = rng.Next(0, 4);
                h[Stat.DamageTaken] = rng.Next(300, 5000);
                h[Stat.FriendlyFire] = rng.Next(0, 3) == 0 ? rng.Next(10, 300) : 0;
                h[Stat.Gold] = rng.Next(50, 900);
                h[Stat.Loot] = rng.Next(0, 9);
                h[Stat.Blocked] = rng.Next(100, 2500);
                h[Stat.Crits] = rng.Next(0, 12);
                h[Stat.Tiles] = rng.Next(40, 400);
                h[Stat.Thorns] = rng.Next(0, 4) == 0 ? rng.Next(10, 200) : 0;
                h[Stat.Potions] = rng.Next(0, 6);
                h[Stat.Dodges] = rng.Next(0, 7);
                h[Stat.Misses] = rng.Next(0, 3) == 0 ? rng.Next(1, 4) : 0;
                h[Stat.Overkill] = rng.Next(0, 400);
                h[Stat.CloseCalls] = rng.Next(0, 3);
                h[Stat.HealingReceived] = rng.Next(0, 2500);
                h[Stat.Smashed] = rng.Next(0, 5);
                h[Stat.KillSteals] = rng.Next(0, 3);
                snap.Heroes.Add(h);
            }
            snap.Heroes[rng.Next(snap.Heroes.Count)][Stat.FirstBlood] = 1f;
            return snap;
        }

        /// <summary>Puts this machine's names on heroes whose numbers came from elsewhere.</summary>
        internal static void ResolveNames(Snapshot s)
        {
            var byKey = new Dictionary<string, Character>();
            foreach (Character c in RunAwards.Heroes.Party())
            {
                // A later character with the same key overwrites an earlier one.
                byKey[RunAwards.Heroes.Key(c)] = c;
            }
            foreach (HeroStats h in s.Heroes)
            {
                // Heroes with no local match keep the name they arrived with, such as the "Hero"
                // that AwardSync gives received stats.
                if (byKey.TryGetValue(h.Key, out Character c)) h.Name = RunAwards.Heroes.SafeName(c);
            }
        }

        internal static bool IsEmpty(Snapshot s)
        {
            // Also true for a snapshot with no heroes at all.
            return s.Heroes.All(h => h.Values.All(v => v == 0f));
        }

        internal static void Log(Snapshot s, string title)
        {
            if (!Plugin.LogStats.Value) return;
            var lines = new List<string>
            {
                string.Format("{0}: {1} heroes, source {2}, roguelike {3}", title, s.Heroes.Count, s.Source, s.Roguelike)
            };
            List<Stat> stats = Enum.GetValues(typeof(Stat)).Cast<Stat>().ToList();
            // Columns for stats the snapshot doesn't know get a "(?)" so they can be told apart
            // from real numbers.
            lines.Add("  " + string.Join(" | ", stats.Select(st => s.Knows(st) ? st.ToString() : st.ToString() + "(?)")));
            foreach (HeroStats h in s.Heroes)
            {
                lines.Add("  " + h.Name + ": " + string.Join(" | ", stats.Select(st => h[st].ToString("0"))));
            }
            Plugin.ModLog.LogInfo(string.Join("\n", lines));
        }
    }
}
