/*
 * Chooses which end-of-run awards to show for a party and formats them. Pick filters a fixed
 * catalog by config toggles and by what the snapshot Knows, scores each entry with Evaluate to
 * find the leading heroes, then uses Draw to fill a limited number of slots with a seeded weighted
 * roll, trying to give each hero one award first. The chosen awards are sorted by kind and catalog
 * order, and an MVP is derived from them. Log prints the outcome when stat logging is on. All
 * settings are read from Plugin at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RunAwards
{
    /// <summary>
    /// Describes one award: the stat it reads, whether the lowest or highest value wins, how its
    /// value is worded, and its relative draw weight.
    /// </summary>
    internal sealed class AwardDef
    {
        internal string Id, Title, Blurb, Singular, Plural;
        internal AwardKind Kind;
        internal Stat Stat;
        /// <summary>
        /// When true, the smallest stat value wins instead of the largest.
        /// </summary>
        internal bool Lowest;
        /// <summary>
        /// When set, this replaces the number-and-unit text entirely; First Blood uses it.
        /// </summary>
        internal string FixedText;
        /// <summary>
        /// Relative chance in Draw, so within one pool a weight-6 award is drawn six times as often
        /// as a weight-1 award.
        /// </summary>
        internal float Weight = 1f;

        internal string Format(float v)
        {
            if (FixedText != null) return FixedText;
            // Rounds to a whole number and adds thousands separators, so 1234.6 becomes "1,235
            // damage". Only a value that rounds to exactly 1 takes the singular, so 0.6 gives "1
            // kill" and 0 gives "0 kills".
            var n = (long)Math.Round(v);
            return n.ToString("N0") + " " + (n == 1 ? Singular : Plural);
        }
    }

    /// <summary>
    /// Winners can hold several heroes when their values tie within half a point. Value is the
    /// winning stat value before rounding.
    /// </summary>
    internal sealed class AwardResult
    {
        internal AwardDef Def;
        internal List<HeroStats> Winners;
        internal float Value;
        internal string ValueText;
    }

    internal static class Awards
    {
        internal static int Count { get { return Catalog.Length; } }

        static AwardDef Def(string id, string title, string blurb, AwardKind kind, Stat stat, string one, string many, bool lowest = false, float weight = 1f, string fixedText = null)
        {
            return new AwardDef { Id = id, Title = title, Blurb = blurb, Kind = kind, Stat = stat, Singular = one, Plural = many, Lowest = lowest, Weight = weight, FixedText = fixedText };
        }

        /// <summary>
        /// Catalog order also breaks ties between awards of the same kind when Pick sorts its
        /// result, so reordering entries changes the display order.
        /// </summary>
        static readonly AwardDef[] Catalog =
        {
            Def("heavy_hitter", "Heavy Hitter", "Most damage dealt", AwardKind.Brag, Stat.Damage, "damage", "damage", false, 6f),
            Def("slayer", "Slayer", "Finished off the most enemies", AwardKind.Brag, Stat.Kills, "kill", "kills", false, 4f),
            Def("guardian_angel", "Guardian Angel", "Most healing done", AwardKind.Brag, Stat.Healing, "healed", "healed", false, 3f),
            Def("one_punch", "One-Punch", "Biggest single hit", AwardKind.Brag, Stat.BiggestHit, "damage in one hit", "damage in one hit", false, 2f),
            Def("giant_slayer", "Giant Slayer", "Finished off the most bosses and champions", AwardKind.Brag, Stat.BossKills, "big one", "big ones", false, 3f),
            Def("beastmaster", "Beastmaster", "Most damage dealt by summons", AwardKind.Brag, Stat.SummonDamage, "summon damage", "summon damage", false, 1.5f),
            Def("untouchable", "Untouchable", "Dodged the most attacks", AwardKind.Brag, Stat.Dodges, "dodge", "dodges", false, 1.5f),
            Def("first_blood", "First Blood", "Landed the first kill of the adventure", AwardKind.Brag, Stat.FirstBlood, null, null, false, 1.5f, "Struck first"),

            Def("floor_inspector", "Floor Inspector", "Got knocked out the most", AwardKind.Roast, Stat.Deaths, "knockout", "knockouts", false, 3f),
            Def("punching_bag", "Punching Bag", "Took the most damage", AwardKind.Roast, Stat.DamageTaken, "damage taken", "damage taken", false, 1.5f),
            Def("friendly_fire", "Friendly Fire", "Most damage dealt to their own party", AwardKind.Roast, Stat.FriendlyFire, "damage to friends", "damage to friends", false, 2.5f),
            Def("kill_stealer", "Kill Stealer", "Finished off enemies a teammate had mostly beaten", AwardKind.Roast, Stat.KillSteals, "stolen kill", "stolen kills", false, 2f),
            Def("stormtrooper", "Stormtrooper", "Missed the most attacks", AwardKind.Roast, Stat.Misses, "miss", "misses", false, 2f),
            Def("high_maintenance", "High Maintenance", "Received the most healing", AwardKind.Roast, Stat.HealingReceived, "healing received", "healing received", false, 1f),
            Def("pacifist", "Pacifist", "Dealt the least damage", AwardKind.Roast, Stat.Damage, "damage", "damage", true, 1f),
            Def("couch_potato", "Couch Potato", "Walked the fewest tiles", AwardKind.Roast, Stat.Tiles, "tile", "tiles", true, 0.7f),

            Def("potion_addict", "Potion Addict", "Drank the most potions, brews and tonics", AwardKind.Odd, Stat.Potions, "potion", "potions", false, 2f),
            Def("treasure_hunter", "Treasure Hunter", "Found the most gold", AwardKind.Odd, Stat.Gold, "gold", "gold", false, 1f),
            Def("loot_goblin", "Loot Goblin", "Got the most items", AwardKind.Odd, Stat.Loot, "item", "items", false, 1f),
            Def("lucky_streak", "Lucky Streak", "Most critical hits", AwardKind.Odd, Stat.Crits, "critical hit", "critical hits", false, 1.5f),
            Def("iron_wall", "Iron Wall", "Most damage blocked by armor, resistances and shields", AwardKind.Odd, Stat.Blocked, "blocked", "blocked", false, 1f),
            Def("overkill", "Overkill", "Most extra damage on finishing blows", AwardKind.Odd, Stat.Overkill, "wasted damage", "wasted damage", false, 1.5f),
            Def("close_call", "Close Call", "Survived the most hits with under 10% health left", AwardKind.Odd, Stat.CloseCalls, "close call", "close calls", false, 2f),
            Def("vandal", "Vandal", "Smashed the most barrels and shrines", AwardKind.Odd, Stat.Smashed, "object smashed", "objects smashed", false, 1f),
            Def("marathon", "Marathon Runner", "Walked the most tiles", AwardKind.Odd, Stat.Tiles, "tile", "tiles", false, 0.7f),
            Def("prickly", "Prickly", "Most damage reflected back at attackers", AwardKind.Odd, Stat.Thorns, "reflected", "reflected", false, 1f),
        };

        /// <summary>
        /// Sort key for display: Odd awards come first, then Roast, then Brag and any other kind.
        /// </summary>
        internal static int Rank(AwardKind k)
        {
            return k == AwardKind.Odd ? 0 : k == AwardKind.Roast ? 1 : 2;
        }

        /// <summary>
        /// With no heroes, returns an empty list and leaves mvp null. The Random is seeded from the
        /// snapshot, so the same snapshot and settings draw the same awards.
        /// </summary>
        internal static List<AwardResult> Pick(Snapshot s, out AwardResult mvp)
        {
            mvp = null;
            var heroes = s.Heroes;
            if (heroes.Count == 0) return new List<AwardResult>();

            var rng = new Random(s.Seed);
            var evaluated = new List<AwardResult>();
            foreach (var def in Catalog)
            {
                if (def.Kind == AwardKind.Roast && !Plugin.Roasts.Value) continue;
                if (def.Kind == AwardKind.Odd && !Plugin.OddStats.Value) continue;
                if (!s.Knows(def.Stat)) continue;

                var result = Evaluate(def, heroes);
                if (result != null) evaluated.Add(result);
            }

            // Guarantees at least one slot even when the setting is zero or negative.
            int maxAwards = Math.Max(1, Plugin.MaxAwards.Value);
            var chosen = new List<AwardResult>();

            // First pass: walk the heroes in order and give each hero one award they won,
            // preferring non-roast awards. A hero falls back to roasts only when they won nothing
            // else, and a hero who won nothing gets no draw.
            foreach (var h in heroes)
            {
                if (chosen.Count >= maxAwards) break;
                // Shared wins count, so a hero tied on an already chosen award is skipped.
                if (chosen.Any(c => c.Winners.Contains(h))) continue;

                var pool = evaluated.Where(r => !chosen.Contains(r) && r.Winners.Contains(h)).ToList();
                var brags = pool.Where(r => r.Def.Kind != AwardKind.Roast).ToList();
                var pick = Draw(brags.Count > 0 ? brags : pool, rng);
                if (pick != null) chosen.Add(pick);
            }

            // Second pass fills any remaining slots from all evaluated awards; stops early when
            // the pool runs out, so fewer than maxAwards awards can come back.
            while (chosen.Count < maxAwards)
            {
                var pick = Draw(evaluated.Where(r => !chosen.Contains(r)).ToList(), rng);
                if (pick == null) break;
                chosen.Add(pick);
            }

            var sorted = chosen.OrderBy(r => Rank(r.Def.Kind)).ThenBy(r => Array.IndexOf(Catalog, r.Def)).ToList();
            // The MVP is computed from the final list, so awards dropped by the slot limit don't
            // count toward it.
            mvp = Mvp(heroes, sorted, s.Roguelike);
            return sorted;
        }

        /// <summary>
        /// Weighted roulette: roll in [0, total weight) and subtract weights in list order until
        /// the roll reaches zero. With weights 6 and 4, a roll of 7 leaves 1, then -3, so the
        /// second entry is picked.
        /// </summary>
        static AwardResult Draw(List<AwardResult> from, Random rng)
        {
            if (from.Count == 0) return null;
            var total = from.Sum(r => r.Def.Weight);
            var roll = rng.NextDouble() * total;
            foreach (var r in from)
            {
                roll -= r.Def.Weight;
                if (roll <= 0) return r;
            }
            // Covers floating-point rounding leaving the roll just above zero after the last
            // weight.
            return from[from.Count - 1];
        }

        /// <summary>
        /// Returns null when the award shouldn't appear: nobody reached 1 on the stat, a
        /// lowest-wins award has only one hero, or two or more heroes all tie.
        /// </summary>
        static AwardResult Evaluate(AwardDef def, List<HeroStats> heroes)
        {
            var values = heroes.Select(h => h[def.Stat]).ToList();
            float best = def.Lowest ? values.Min() : values.Max();
            // Checks the maximum even for lowest-wins awards. So Pacifist needs someone with at
            // least 1 damage, and its winner may show "0 damage".
            if (values.Max() < 1f) return null;
            if (def.Lowest && heroes.Count < 2) return null;

            // Heroes within 0.5 of the best share the award. For example, damage of 120, 80 and
            // 120.3 gives best 120.3 and two winners, shown as "120 damage".
            var winners = heroes.Where(h => Math.Abs(h[def.Stat] - best) < 0.5f).ToList();
            // A single hero still wins any award that passed the checks above.
            if (heroes.Count >= 2 && winners.Count == heroes.Count) return null;

            return new AwardResult { Def = def, Winners = winners, Value = best, ValueText = def.Format(best) };
        }

        /// <summary>
        /// Picks the hero who won the most shown non-roast awards, with Odd awards counting. Ties
        /// go to the higher damage plus healing, then to the earlier hero, because LINQ ordering is
        /// stable. First relies on Pick having returned early for an empty party.
        /// </summary>
        static AwardResult Mvp(List<HeroStats> heroes, List<AwardResult> shown, bool roguelike)
        {
            int Won(HeroStats h) => shown.Count(r => r.Def.Kind != AwardKind.Roast && r.Winners.Contains(h));
            var winner = heroes.OrderByDescending(Won).ThenByDescending(h => h[Stat.Damage] + h[Stat.Healing]).First();
            int won = Won(winner);
            // The MVP definition is built on each call rather than kept in the catalog, so it
            // never enters draws or Count.
            var def = new AwardDef
            {
                Id = "mvp",
                Title = roguelike ? "Hero of the Run" : "Hero of the Adventure",
                Blurb = "Won the most awards",
                Kind = AwardKind.Mvp,
                Stat = Stat.Damage,
            };

            // With no non-roast wins, the text falls back to combined damage and healing while
            // Value stays 0.
            var text = won > 0 ? $"{won} award{(won == 1 ? "" : "s")}" : $"{(winner[Stat.Damage] + winner[Stat.Healing]):N0} damage and healing";
            return new AwardResult { Def = def, Winners = new List<HeroStats> { winner }, Value = won, ValueText = text };
        }

        /// <summary>
        /// Does nothing unless stat logging is enabled. The header always says "+ MVP" and reports
        /// the seed used for the draw.
        /// </summary>
        internal static void Log(List<AwardResult> list, AwardResult mvp, int seed)
        {
            if (!Plugin.LogStats.Value) return;
            var lines = list.Select(r => "  " + r.Def.Title + ": " + string.Join(", ", r.Winners.Select(w => w.Name)) + " (" + r.ValueText + ")").ToList();
            if (mvp != null) lines.Add("  " + mvp.Def.Title + ": " + mvp.Winners[0].Name + " (" + mvp.ValueText + ")");
            Plugin.ModLog.LogInfo($"Awards ({list.Count} + MVP, draw {seed}):\n" + string.Join("\n", lines));
        }
    }
}
