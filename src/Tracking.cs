using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using HarmonyLib;

namespace RunAwards
{
    /// <summary>
    /// Reads the battle through the game's own stat calls rather than re-deriving
    /// anything, so every number here is the number the game itself used.
    /// </summary>
    internal static class Tracker
    {
        /// <summary>
        /// Team 0 is left out throughout; 1 is enemies, 2 breakable objects.
        /// </summary>
        private const int EnemyTeam = 1;
        private const int ObjectTeam = 2;
        /// <summary>
        /// A close call is at most 10% of max health left after a hit that was survived.
        /// </summary>
        private const float CloseCallRatio = 0.1f;

        /// <summary>
        /// The acting character of each ApplyAction in progress, innermost on top.
        /// </summary>
        internal static readonly Stack<Character> Sources = new();

        /// <summary>
        /// The acting character of each ApplyActionMeasured in progress; a miss shown
        /// during it is credited to that character.
        /// </summary>
        internal static readonly Stack<Character> MeasuredSources = new();

        /// <summary>Each target's health before the current action, lowered as damage lands.</summary>
        internal static readonly Dictionary<Character, float> HealthBefore = new();
        private static readonly Dictionary<Character, Character> LastHitter = new();
        private static readonly Dictionary<Character, Dictionary<string, float>> Landed = new();
        private static readonly HashSet<string> Logged = new();
        /// <summary>
        /// Null until the item list has loaded; after that it is fixed for the session.
        /// </summary>
        private static HashSet<Burst2Flame.ActionInfo> _consumableActions;

        private static Character CurrentSource => Sources.Count > 0 ? Sources.Peek() : null;

        /// <summary>
        /// Counted only on the server, so stats are tallied once.
        /// </summary>
        private static bool Tracking => Plugin.Enabled.Value && Heroes.IsServer;

        internal static void ResetBattleState()
        {
            LastHitter.Clear();
            Landed.Clear();
        }

        internal static void OnBattleStat(Character c, BattleStat stat, float amount)
        {
            // Zero and negative amounts are ignored, so every stat only grows.
            if (c is null || amount <= 0 || !Tracking) return;
            bool hero = Heroes.IsHero(c);

            switch (stat)
            {
                case BattleStat.DamageDealt:
                    if (!hero) return;
                    RunStats.Add(c, Stat.Damage, amount);
                    RunStats.Max(c, Stat.BiggestHit, amount);
                    return;

                case BattleStat.SummonDamageDealt:
                    if (!hero) return;
                    RunStats.Add(c, Stat.SummonDamage, amount);
                    // Also counts as the owner's damage.
                    RunStats.Add(c, Stat.Damage, amount);
                    return;

                case BattleStat.DamageReflected:
                    if (!hero) return;
                    RunStats.Add(c, Stat.Thorns, amount);
                    // Also counts as damage dealt.
                    RunStats.Add(c, Stat.Damage, amount);
                    return;

                case BattleStat.DamageTaken:
                    var credit = Heroes.Credit(CurrentSource);

                    // Health before the hit comes from ApplyAction's prefix when there is
                    // one; it is lowered here so later hits in the same action see it.
                    // Without a prefix value, health before is reconstructed from health now plus
                    // the amount, which assumes the hit was already applied.
                    float hpBefore = HealthBefore.TryGetValue(c, out var prev) ? prev : c.Health + amount;
                    // Clamped at zero so a later hit in the same action never sees negative
                    // health.
                    HealthBefore[c] = Math.Max(0, hpBefore - amount);

                    if (hero)
                    {
                        RunStats.Add(c, Stat.DamageTaken, amount);
                        // Damage a hero takes from another credited character is charged to that
                        // character as friendly fire.
                        if (credit is not null && !ReferenceEquals(credit, c)) RunStats.Add(credit, Stat.FriendlyFire, amount);

                        // Survived with at most a tenth of max health left.
                        var left = hpBefore - amount;
                        if (left > 0 && left <= c.MaxHealth * CloseCallRatio) RunStats.Add(c, Stat.CloseCalls, 1);
                        return;
                    }

                    // Only damage to non-team-0 targets with a credited attacker feeds last-hitter
                    // and landed-damage tracking.
                    if (c.TeamIndex == 0 || credit is null) return;

                    LastHitter[c] = credit;

                    // For an enemy still alive before this hit, record how much each
                    // hero actually took off it, and any damage past its health.
                    if (c.TeamIndex == EnemyTeam && hpBefore > 0)
                    {
                        // Overkill is the part past the remaining health: 30 damage on 20 health
                        // gives 10.
                        if (amount > hpBefore) RunStats.Add(credit, Stat.Overkill, amount - hpBefore);
                        if (!Landed.TryGetValue(c, out var by)) Landed[c] = by = new Dictionary<string, float>();
                        var key = Heroes.Key(credit);
                        by.TryGetValue(key, out var sofar);
                        by[key] = sofar + Math.Min(amount, hpBefore); // a blow counts only what it took off
                    }
                    return;

                case BattleStat.HealingReceived:
                    if (!hero) return;
                    RunStats.Add(c, Stat.HealingReceived, amount);
                    return;

                case BattleStat.DamageBlockedAll:
                case BattleStat.DamageBlockedRanged:
                case BattleStat.DamageBlockedMelee:
                case BattleStat.DamageIgnored:
                case BattleStat.DamageIgnoredRanged:
                    if (!hero) return;
                    RunStats.Add(c, Stat.Blocked, amount);
                    return;

                case BattleStat.Healing:
                    if (!hero) return;
                    RunStats.Add(c, Stat.Healing, amount);
                    return;
            }
        }

        internal static void OnDeath(Character victim)
        {
            // Deaths are not counted when tracking is off or on a client.
            if (!Tracking) return;

            if (Heroes.IsHero(victim))
            {
                RunStats.Add(victim, Stat.Deaths, 1);
                if (Plugin.LogStats.Value) Plugin.ModLog.LogInfo($"Knocked out: {Heroes.SafeName(victim)}");
                return;
            }

            if (victim.TeamIndex == 0) return;

            // The acting character gets the kill; failing that, whoever hit last.
            var killer = Heroes.Credit(CurrentSource);
            // Used when no action is in progress, for deaths from damage over time and the like.
            if (killer is null) LastHitter.TryGetValue(victim, out killer);
            LastHitter.Remove(victim);
            Landed.TryGetValue(victim, out var landed);
            // Both maps are cleared for this victim before any return below.
            Landed.Remove(victim); // consume the evidence - a second death must not read it again

            if (killer is null) return;

            if (victim.TeamIndex == ObjectTeam)
            {
                RunStats.Add(killer, Stat.Smashed, 1);
                return;
            }
            if (victim.TeamIndex != EnemyTeam) return;

            RunStats.Add(killer, Stat.Kills, 1);

            var enemyType = victim.EnemyType;
            if (enemyType == EnemyType.MiniBoss || enemyType == EnemyType.Boss)
                RunStats.Add(killer, Stat.BossKills, 1);

            // Only the first enemy kill of the run counts as first blood.
            if (!RunStats.FirstBloodTaken)
            {
                RunStats.FirstBloodTaken = true;
                RunStats.Add(killer, Stat.FirstBlood, 1);
            }

            // A kill is stolen when another hero took more off the enemy than the killer did.
            var stolen = false;
            if (landed != null)
            {
                var killerKey = Heroes.Key(killer);
                landed.TryGetValue(killerKey, out var mine);
                // mine is 0 if the killer never landed damage; then any other hero's landed damage
                // makes it stolen.
                stolen = landed.Any(kv => kv.Key != killerKey && kv.Value > mine);
                if (stolen) RunStats.Add(killer, Stat.KillSteals, 1);
            }

            if (Plugin.LogStats.Value)
                Plugin.ModLog.LogInfo($"Kill: {Heroes.SafeName(killer)} finished {Heroes.SafeName(victim)} ({enemyType}){(stolen ? ", stolen" : "")}");
        }

        internal static void OnTrigger(Character c, TriggerType trigger)
        {
            if (!Tracking) return;

            var credit = Heroes.Credit(c);
            if (credit is null) return;

            if (trigger == TriggerType.OnCriticalSkillUsedDelayed)
            {
                RunStats.Add(credit, Stat.Crits, 1);
                return;
            }
            if (trigger == TriggerType.OnEvadeOrDeflect)
                RunStats.Add(credit, Stat.Dodges, 1);
        }

        internal static void OnOverheadText(string message)
        {
            // Compares against the literal text "Miss"; only a miss during a measured action can
            // be credited.
            if (message != "Miss" || MeasuredSources.Count == 0 || !Tracking) return;

            var credit = Heroes.Credit(MeasuredSources.Peek());
            if (credit is not null) RunStats.Add(credit, Stat.Misses, 1);
        }

        // Only the first hit of a consumable's action counts as one use.
        internal static void OnPerformAction(Character c, Burst2Flame.ActionInfo action, int multipleHitIndex)
        {
            // Only the first hit (index 0) counts, so a multi-hit consumable is one use.
            if (action == null || multipleHitIndex != 0 || !Tracking || !Heroes.IsHero(c)) return;
            if (!ConsumableActions().Contains(action)) return;

            RunStats.Add(c, Stat.Potions, 1);
            if (Plugin.LogStats.Value)
                Plugin.ModLog.LogInfo($"Consumable: {Heroes.SafeName(c)} used {action.name}");
        }

        // Built once the game's item list is loaded; until then an empty set is returned
        // and the lookup is tried again next time.
        private static HashSet<Burst2Flame.ActionInfo> ConsumableActions()
        {
            if (_consumableActions != null) return _consumableActions;

            var actions = new HashSet<Burst2Flame.ActionInfo>();
            var items = Burst2Flame.Game.Instance != null ? Burst2Flame.Game.Instance.Items : null;
            // Not cached here, so the next call tries again once the items exist.
            if (items == null || items.Count == 0) return actions;

            foreach (var item in items)
            {
                if (item != null && item.IsConsumable && item.ConsumableAction != null)
                    actions.Add(item.ConsumableAction);
            }
            Plugin.ModLog.LogInfo($"Found {actions.Count} consumable actions.");
            return _consumableActions = actions;
        }

        // Each distinct failure is logged once.
        internal static void Fail(string where, Exception e)
        {
            // The key is place, type and message, so the same failure from another place is logged
            // separately.
            if (Logged.Add(where + e.GetType().Name + e.Message))
                Plugin.ModLog.LogError($"{where}: {e}");
        }
    }

    // ApplyAction is overloaded; the static one taking source and target first is patched.
    [HarmonyPatch]
    internal static class ApplyActionPatch
    {
        /// <summary>
        /// Picks the first static overload with more than three parameters whose first two are both
        /// Character.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.GetDeclaredMethods(typeof(Character))
                .First(m => m.Name == "ApplyAction" && m.IsStatic && m.GetParameters().Length > 3
                    && m.GetParameters()[0].ParameterType == typeof(Character) && m.GetParameters()[1].ParameterType == typeof(Character));

        private static void Prefix(Character source, Character target)
        {
            // Pushed before the try, so the finalizer's pop always has something to match.
            Tracker.Sources.Push(source);
            try
            {
                // The target's health before the action, so damage taken can be capped
                // at what the target actually had.
                if (target is not null)
                    Tracker.HealthBefore[target] = target.Health;
            }
            catch (Exception e) { Tracker.Fail("ApplyAction prefix", e); }
        }

        private static Exception Finalizer(Exception __exception)
        {
            // A finalizer runs even when the method throws, so the stack stays balanced.
            if (Tracker.Sources.Count > 0) Tracker.Sources.Pop();
            if (Tracker.Sources.Count == 0) Tracker.HealthBefore.Clear(); // nothing outlives the outermost action
            // The original exception is passed on unchanged.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StatManager), nameof(StatManager.ModifyBattleStat))]
    internal static class ModifyBattleStatPatch
    {
        private static void Prefix(Character character, BattleStat battleStat, float amount)
        {
            try { Tracker.OnBattleStat(character, battleStat, amount); }
            catch (Exception e) { Tracker.Fail("ModifyBattleStat", e); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ProcessDeath))]
    internal static class ProcessDeathPatch
    {
        private static void Prefix(Character __instance, out bool __state)
        {
            // Defaults to dead, so a failed read can never count a death.
            __state = true;
            try { __state = __instance.IsDead; }
            catch (Exception e) { Tracker.Fail("ProcessDeath prefix", e); }
        }

        // A death counts only when ProcessDeath turns a living character dead.
        private static void Postfix(Character __instance, bool __state)
        {
            try { if (!__state && __instance.IsDead) Tracker.OnDeath(__instance); }
            catch (Exception e) { Tracker.Fail("ProcessDeath", e); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ProcessSkillTriggers))]
    internal static class TriggerPatch
    {
        // Only crits and dodges are counted.
        private static void Prefix(Character __instance, TriggerType triggerType)
        {
            // Checked before the try to keep this frequently called method cheap for other
            // triggers.
            if (triggerType != TriggerType.OnCriticalSkillUsedDelayed && triggerType != TriggerType.OnEvadeOrDeflect) return;
            try { Tracker.OnTrigger(__instance, triggerType); }
            catch (Exception e) { Tracker.Fail("ProcessSkillTriggers", e); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyActionMeasured))]
    internal static class ApplyActionMeasuredPatch
    {
        private static void Prefix(Character source)
        {
            Tracker.MeasuredSources.Push(source);
        }
        // Popped even when the action throws, so the stack stays balanced.
        private static Exception Finalizer(Exception __exception)
        {
            // The count check guards against a pop after an earlier failed push.
            if (Tracker.MeasuredSources.Count > 0) Tracker.MeasuredSources.Pop();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ShowOverheadMessage))]
    internal static class OverheadMessagePatch
    {
        private static void Prefix(string message)
        {
            try { Tracker.OnOverheadText(message); }
            catch (Exception e) { Tracker.Fail("ShowOverheadMessage", e); }
        }
    }

    // Every overload of PerformAction is patched.
    [HarmonyPatch]
    internal static class PerformActionPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(typeof(Character)).Where(m => m.Name == nameof(Character.PerformAction));

        private static void Prefix(Character __instance, Burst2Flame.ActionInfo actionInfo, int multipleHitIndex)
        {
            try { Tracker.OnPerformAction(__instance, actionInfo, multipleHitIndex); }
            catch (Exception e) { Tracker.Fail("PerformAction", e); }
        }
    }
}
