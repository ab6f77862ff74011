/*
 * Calls the game's patched combat methods on a started game and reads each hero's counters through
 * Host.Stat, checking what every event adds: damage and its splits, damage taken, healing and
 * blocks, kills and their extras, knockouts, and triggered events such as crits and potions.
 * Host.Start clears the counts, as the kills test shows by restarting partway and seeing A's kills
 * begin again at 1. The last test checks that nothing at all is recorded on a client or while the
 * plugin is disabled.
 */
using Xunit;

namespace RunAwards.Tests
{
    // Combat tracking on the host, through the game's patched methods.
    public class TrackingTests
    {
        [Fact]
        public void DamageCountsSummonAndReflectedDamageAndKeepsTheBiggestHit()
        {
            Character a = Host.Hero("A"), e = Host.Enemy("E", 1000f);
            var wolf = new Character { CharacterName = "Wolf", IsSummon = true, SummonMaster = a };
            Host.Start(true, false, a);

            Character.ApplyAction(a, e, null, 30f);
            Character.ApplyAction(a, e, null, 50f);
            // The wolf's 20 is credited to its master A.
            Character.ApplyAction(wolf, e, null, 20f);
            StatManager.ModifyBattleStat(a, BattleStat.DamageReflected, 5f);

            // 105 = 30 + 50 from A's own hits + 20 from the wolf + 5 reflected; the biggest hit is
            // A's 50, and the wolf's and reflected parts are also kept on their own.
            Assert.Equal(105f, Host.Stat(a, Stat.Damage));
            Assert.Equal(50f, Host.Stat(a, Stat.BiggestHit));
            Assert.Equal(20f, Host.Stat(a, Stat.SummonDamage));
            Assert.Equal(5f, Host.Stat(a, Stat.Thorns));
        }

        [Fact]
        public void DamageTakenChargesFriendlyFireAndCountsCloseCalls()
        {
            Character a = Host.Hero("A"), b = Host.Hero("B"), e = Host.Enemy("E");
            Host.Start(true, false, a, b);

            // A takes 20 + 10 + 62 = 92; B's 10 is charged to B as friendly fire rather than to A,
            // and A ends with 8 of its 100.
            Character.ApplyAction(e, a, null, 20f);
            Character.ApplyAction(b, a, null, 10f);
            Character.ApplyAction(e, a, null, 62f);
            Character.ApplyAction(e, b, null, 100f);

            Assert.Equal(92f, Host.Stat(a, Stat.DamageTaken));
            Assert.Equal(10f, Host.Stat(b, Stat.FriendlyFire));
            Assert.Equal(0f, Host.Stat(a, Stat.FriendlyFire));
            // A left with 8 of 100 is a close call; B, left with nothing, is not.
            Assert.Equal(1f, Host.Stat(a, Stat.CloseCalls));
            Assert.Equal(0f, Host.Stat(b, Stat.CloseCalls));
        }

        [Fact]
        public void HealingAndBlockedDamageAreCountedAndNothingShrinks()
        {
            Character a = Host.Hero("A"), b = Host.Hero("B");
            a.Health = 50f;
            Host.Start(true, false, a, b);

            // A negative amount is a heal: B heals A for 25, counted as B's healing and A's
            // healing received.
            Character.ApplyAction(b, a, null, -25f);
            // Five blocked or ignored kinds at 2 each add up to the 10 Blocked.
            foreach (BattleStat s in new[] { BattleStat.DamageBlockedAll, BattleStat.DamageBlockedRanged, BattleStat.DamageBlockedMelee, BattleStat.DamageIgnored, BattleStat.DamageIgnoredRanged })
                StatManager.ModifyBattleStat(a, s, 2f);
            // A negative change to Healing is ignored, so B's healing stays 25.
            StatManager.ModifyBattleStat(b, BattleStat.Healing, -10f);

            Assert.Equal(25f, Host.Stat(b, Stat.Healing));
            Assert.Equal(25f, Host.Stat(a, Stat.HealingReceived));
            Assert.Equal(10f, Host.Stat(a, Stat.Blocked));
        }

        [Fact]
        public void KillsCreditTheFinisherWithBossKillsFirstBloodStealsOverkillAndSmashedObjects()
        {
            Character a = Host.Hero("A"), b = Host.Hero("B");
            Character goblin = Host.Enemy("Goblin", 50f), mini = Host.Enemy("Mini", 30f, EnemyType.MiniBoss);
            Character boss = Host.Enemy("Boss", 100f, EnemyType.Boss), barrel = Host.Enemy("Barrel", 10f, team: 2);
            Host.Start(true, false, a, b);

            // Goblin has 50 health: A's 40 leaves 10 and B's 30 finishes it, so B gets the kill
            // and first blood.
            Character.ApplyAction(a, goblin, null, 40f);
            Character.ApplyAction(b, goblin, null, 30f);
            // Mini has 30 health: A's 50 kills it, a boss kill with 20 overkill.
            Character.ApplyAction(a, mini, null, 50f);
            // The team-2 barrel counts as smashed, not as a kill, so A has one kill.
            Character.ApplyAction(a, barrel, null, 10f);
            // Boss has 100 health; B's exact 100 is B's second kill and a boss kill.
            Character.ApplyAction(b, boss, null, 100f);

            Assert.Equal(1f, Host.Stat(a, Stat.Kills));
            Assert.Equal(2f, Host.Stat(b, Stat.Kills));
            Assert.Equal(1f, Host.Stat(a, Stat.BossKills));
            Assert.Equal(1f, Host.Stat(b, Stat.BossKills));
            Assert.Equal(1f, Host.Stat(b, Stat.FirstBlood));
            Assert.Equal(0f, Host.Stat(a, Stat.FirstBlood));
            // B took 10 off the goblin after A's 40: stolen, with 20 past its health.
            Assert.Equal(1f, Host.Stat(b, Stat.KillSteals));
            Assert.Equal(0f, Host.Stat(a, Stat.KillSteals));
            Assert.Equal(20f, Host.Stat(b, Stat.Overkill));
            Assert.Equal(20f, Host.Stat(a, Stat.Overkill));
            Assert.Equal(1f, Host.Stat(a, Stat.Smashed));

            // A death outside any action goes to whoever hit last; first blood is once per adventure.
            Character slow = Host.Enemy("Slow");
            // Restarting clears every count, including first blood, so the next kill starts over.
            Host.Start(true, false, a, b);
            Character.ApplyAction(a, slow, null, 10f);
            slow.Health = 0f;
            // The death comes only through ProcessDeath after health is set to 0, and goes to A,
            // the last to hit.
            slow.ProcessDeath();
            Assert.Equal(1f, Host.Stat(a, Stat.Kills));
            Assert.Equal(1f, Host.Stat(a, Stat.FirstBlood));
        }

        [Fact]
        public void KnockoutsCountOnlyTheChangeFromLivingToDead()
        {
            Character a = Host.Hero("A"), b = Host.Hero("B"), e = Host.Enemy("E");
            Host.Start(true, false, a, b);

            Character.ApplyAction(e, a, null, 100f);
            // A was already brought to 0 by the hit, and the death is still counted once; B is
            // alive, so ProcessDeath on B adds nothing.
            a.ProcessDeath();
            b.ProcessDeath();

            Assert.Equal(1f, Host.Stat(a, Stat.Deaths));
            Assert.Equal(0f, Host.Stat(b, Stat.Deaths));
        }

        [Fact]
        public void CritsDodgesMissesAndPotionsAreCountedOnlyWhenTheyHappen()
        {
            Character a = Host.Hero("A"), e = Host.Enemy("E", 1000f);
            var wolf = new Character { CharacterName = "Wolf", IsSummon = true, SummonMaster = a };
            var sword = new Burst2Flame.ActionInfo { name = "Sword" };
            Host.Start(true, false, a);

            // Triggers on the wolf are credited to A, and the enemy's crit trigger is not counted
            // for any hero.
            a.ProcessSkillTriggers(TriggerType.OnCriticalSkillUsedDelayed);
            wolf.ProcessSkillTriggers(TriggerType.OnEvadeOrDeflect);
            a.ProcessSkillTriggers(TriggerType.OnHit);
            e.ProcessSkillTriggers(TriggerType.OnCriticalSkillUsedDelayed);
            Character.ApplyActionMeasured(a, e, null, 10f, false);
            Character.ApplyActionMeasured(a, e, null, 10f, true);
            a.ShowOverheadMessage("Miss");
            a.PerformAction(Host.Potion, a, 0);
            a.PerformAction(Host.Potion, a, 1);
            a.PerformAction(sword, e, 0);
            // Of these four actions exactly two count as potions; the sword never does.
            a.PerformAction(Host.Potion, new HexCell(0, 0), 0);

            Assert.Equal(1f, Host.Stat(a, Stat.Crits));
            Assert.Equal(1f, Host.Stat(a, Stat.Dodges));
            // The "Miss" overhead message is what Misses counts here.
            Assert.Equal(1f, Host.Stat(a, Stat.Misses));
            Assert.Equal(2f, Host.Stat(a, Stat.Potions));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void NothingIsCountedOnAClientOrWhenDisabled(bool server, bool enabled)
        {
            Character a = Host.Hero("A"), e = Host.Enemy("E", 10f);
            // The host runs single player and the client runs in multiplayer, one disabled and one
            // enabled per case.
            Host.Start(server, !server, a);
            Plugin.Enabled.Value = enabled;
            try
            {
                Character.ApplyAction(a, e, null, 30f);
                Character.ApplyAction(e, a, null, 100f);
                a.ProcessSkillTriggers(TriggerType.OnCriticalSkillUsedDelayed);
                a.PerformAction(Host.Potion, a, 0);
                // Not even a zero entry is made for the hero.
                Assert.Empty(RunStats.Heroes);
            }
            finally { Plugin.Enabled.Value = true; }
        }
    }
}
