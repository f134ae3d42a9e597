/*
 * Drives each keystone through the shared helpers: Spawn builds a body from a survivor prefab and
 * picks its keystone, Hit routes damage through the victim's TakeDamage, and Time.Advance moves
 * the clock so timed stacks and buffs run out. Expected values are prefab stats worked through
 * each keystone's formula, so changing a prefab's damage, health or level changes the arithmetic
 * these asserts check.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Runes.Tests {

    /// <summary>
    /// The five keystones in play: bodies spawned from the survivors' prefabs, hits through TakeDamage, time through
    /// the host's fixed step.
    /// </summary>
    public partial class PluginTests {

        [Fact]
        public void Conqueror_StacksToTwelveForDamage_AndHealsAtFullStacks() {
            var body = Spawn(game.commando, "CONQUEROR");
            // Commando's prefab has damage 12 and max health 110; level 8 gives two steps of 0.045
            // on top of 0.6 per stack, and health starts below max so the heal can show.
            body.level = 8f;
            body.healthComponent.health = 50f;
            var enemy = Enemy();

            // Eleven hits leave one stack short of the cap, so no heal yet; the twelfth reaches 12
            // stacks and the thirteenth is held at 12, and each of those two heals 6% of its 10
            // damage: 50 + 0.6 + 0.6 = 51.2.
            for (int i = 0; i < 11; i++) Hit(body, enemy, 10f);
            Assert.Equal(50f, body.healthComponent.health);
            Hit(body, enemy, 10f);
            Hit(body, enemy, 10f);

            Assert.Equal(12, body.GetBuffCount(KeystoneAPI.ConquerorBuff));
            // 12 + 12 × 0.69 = 20.28.
            Assert.Equal(12f + 12 * (0.6f + 2 * 0.045f), body.damage, 3);
            Assert.Equal(50f + 2 * 0.06f * 10f, body.healthComponent.health, 3);
        }

        [Fact]
        public void LethalTempo_StacksToSixForAttackSpeed() {
            var body = Spawn(game.commando, "LETHAL_TEMPO");
            var enemy = Enemy();
            // The seventh hit shows the cap of six; each stack adds 0.1, so 1 + 6 × 0.1 = 1.6.
            for (int i = 0; i < 7; i++) Hit(body, enemy, 10f);

            Assert.Equal(6, body.GetBuffCount(KeystoneAPI.LethalTempoBuff));
            Assert.Equal(1.6f, body.attackSpeed, 3);
        }

        [Fact]
        public void Stacks_FallOffOneEveryHalfSecond_AfterTheDurationWithoutHits() {
            var body = Spawn(game.commando, "CONQUEROR");
            var enemy = Enemy();
            for (int i = 0; i < 3; i++) Hit(body, enemy, 10f);

            // Stacks hold for 4 seconds after the last hit, then drop one at 4.0 and the next at
            // 4.5, so at 3.9, 4.1 and 4.6 seconds the counts are 3, 2 and 1.
            Time.Advance(3.9f);
            Assert.Equal(3, body.GetBuffCount(KeystoneAPI.ConquerorBuff));
            Time.Advance(0.2f);
            Assert.Equal(2, body.GetBuffCount(KeystoneAPI.ConquerorBuff));
            Time.Advance(0.5f);
            Assert.Equal(1, body.GetBuffCount(KeystoneAPI.ConquerorBuff));
        }

        [Fact]
        public void Hits_WithoutProcCoefficient_OrOnAnAlly_OrOnOneself_AddNoStack() {
            var body = Spawn(game.commando, "CONQUEROR");
            Hit(body, Enemy(), 10f, procCoefficient: 0f);
            // Huntress spawns on the default player team, so it is an ally of the attacker.
            Hit(body, Spawn(game.huntress), 10f);
            Hit(body, body, 10f);
            Assert.Equal(0, body.GetBuffCount(KeystoneAPI.ConquerorBuff));
        }

        [Fact]
        public void StormraidersSurge_QuarterOfAnEnemysHealthInThreeSeconds_GivesSpeedThatIgnoresHalfOfSlows() {
            var body = Spawn(game.commando, "PHASE_RUSH");
            var enemy = Enemy(); // 300 health: 75 damage triggers
            body.AddBuff(game.packs[0].buffDefs.Single(b => b.name == "bdSlow50"));
            // With the slow, base move speed 7 is divided by 1.5, about 4.667.
            Assert.Equal(7f / 1.5f, body.moveSpeed, 3);

            // Two 40-point hits 3.1 seconds apart sum to 80 but never share the 3-second window,
            // so neither triggers.
            Hit(body, enemy, 40f);
            Time.Advance(3.1f);
            Hit(body, enemy, 40f); // the first hit has left the window
            Assert.False(body.HasBuff(KeystoneAPI.StormraidersSurgeBuff));

            Hit(body, enemy, 40f, procCoefficient: 0f); // any hit counts
            // The third hit makes 80 within the window, at least the 75 needed.
            Assert.True(body.HasBuff(KeystoneAPI.StormraidersSurgeBuff));
            // The buff adds 48% speed and halves the slow's 0.5 penalty to 0.25: 7 × 1.48 / 1.25 ≈
            // 8.288.
            Assert.Equal(7f * 1.48f / 1.25f, body.moveSpeed, 3);

            Hit(body, enemy, 80f); // no new trigger while active
            // The buff lasts under 4.1 seconds; once it ends, speed returns to the slowed 7 / 1.5.
            Time.Advance(4.1f);
            Assert.False(body.HasBuff(KeystoneAPI.StormraidersSurgeBuff));
            Assert.Equal(7f / 1.5f, body.moveSpeed, 3);
        }

        [Fact]
        public void Electrocute_ThirdHitWithinThreeSeconds_StrikesTheEnemyWithLightning() {
            var body = Spawn(game.commando, "ELECTROCUTE");
            // Level 4 makes the strike 2.75 × damage 12 = 33, where level 1 gives 2 × 12 = 24 as
            // in the next test.
            body.level = 4f;
            var enemy = Enemy();

            Hit(body, enemy, 10f);
            Hit(body, enemy, 10f);
            Time.Advance(3.1f); // both stacks run out
            Assert.Equal(0, body.GetBuffCount(KeystoneAPI.ElectrocuteBuff));

            // The third hit uses up all stacks; health is 300 minus five 10-point hits and the
            // 33-point strike, 217.
            for (int i = 0; i < 3; i++) Hit(body, enemy, 10f);
            Assert.Equal(0, body.GetBuffCount(KeystoneAPI.ElectrocuteBuff));
            Assert.Equal(300f - 50f - (2f + 0.75f) * 12f, enemy.healthComponent.health, 3);
        }

        [Fact]
        public void Electrocute_WhenTheThirdHitKills_StrikesTheNearestLivingEnemyInstead() {
            var body = Spawn(game.commando, "ELECTROCUTE", x: 1000f); // away from the other tests' bodies
            var victim = Spawn(game.lemurian, team: TeamIndex.Monster, x: 1005f);
            var ally = Spawn(game.huntress, x: 1006f);
            var near = Spawn(game.lemurian, team: TeamIndex.Monster, x: 1012f);
            var far = Spawn(game.lemurian, team: TeamIndex.Monster, x: 1020f);
            // At 25 health the third 10-point hit kills the victim, so the strike needs another
            // target.
            victim.healthComponent.health = 25f;

            // The huntress at 1006 is nearer than any monster but on the player team; near at 1012
            // takes the level-1 strike of 24 and far at 1020 takes nothing.
            for (int i = 0; i < 3; i++) Hit(body, victim, 10f);

            Assert.False(victim.healthComponent.alive);
            Assert.Equal(300f - 24f, near.healthComponent.health, 3);
            Assert.Equal(300f, far.healthComponent.health);
            Assert.Equal(90f, ally.healthComponent.health);
        }

        [Fact]
        public void Grasp_EveryFourSeconds_EmpowersAHit_ForMaxHealthKeptOnTheMaster() {
            var body = Spawn(game.commando, "GRASP_OF_THE_UNDYING");
            var enemy = Enemy();
            // Grasp needs 4 seconds to be ready, so a hit at 3.9 deals only its 10.
            Time.Advance(3.9f);
            Hit(body, enemy, 10f);
            Assert.Equal(290f, enemy.healthComponent.health);

            Time.Advance(0.2f);
            Hit(body, enemy, 10f);
            Assert.False(body.HasBuff(KeystoneAPI.GraspReadyBuff));
            // The empowered hit adds 5% of the attacker's 110 max health: 300 − 10 − 10 − 5.5 =
            // 274.5, and gives one permanent max health.
            Assert.Equal(280f - 0.05f * 110f, enemy.healthComponent.health, 3);
            Assert.Equal(111f, body.maxHealth);
            Assert.Equal(1, body.master.GetComponent<GraspTracker>().stacks);

            // The stack lives on the master's GraspTracker, so a body respawned from the same
            // master and given Grasp again has 111 after one step.
            Object.Destroy(body.gameObject);
            var next = body.master.SpawnBody(Vector3.zero);
            Pick(next, "GRASP_OF_THE_UNDYING");
            Time.Advance(0.1f);
            Assert.Equal(111f, next.maxHealth);
        }
    }
}
