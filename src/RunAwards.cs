/*
 * Declares the award kinds and the per-run statistic kinds that the award code refers to.
 */
namespace RunAwards;

internal enum AwardKind { Brag, Roast, Odd, Mvp }

internal enum Stat
{
    Damage, Kills, BossKills, Healing, BiggestHit, SummonDamage,
    Deaths, DamageTaken, FriendlyFire,
    Gold, Loot,
    Blocked, Crits, Tiles, Thorns,
    Potions, Dodges, Misses, Overkill, CloseCalls, HealingReceived,
    Smashed, FirstBlood, KillSteals,
}
