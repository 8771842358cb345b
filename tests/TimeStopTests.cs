/*
 * Checks the stop that a Polar Field cast starts on the host, in three modes. In the default scale
 * mode, the world's time scale drops to 0.01 while the caster's stats are raised to make up for
 * it. In Freeze mode, enemies and their projectiles are stopped while time runs at normal speed.
 * Both mode does the two at once. The tests also cover an early end by a stage change, the
 * caster's death or a second cast, and the grayscale post-process volume that fades with the stop.
 * Projectiles are fired through the game's ProjectileManager and found again by their
 * ProjectileController.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace SolbeVan.Tests
{
    /// <summary>Jobs 4, 5, 6 and 10: the stop that a Polar Field cast starts, how it ends, and the grayscale.</summary>
    public class TimeStopTests
    {
        private static GameObject Fire(CharacterBody owner)
        {
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = GameContent.MonsterProjectile,
                position = owner.corePosition,
                rotation = Quaternion.identity,
                owner = owner.gameObject
            });
            // Takes the last ProjectileController found as the one just fired.
            return Object.FindObjectsOfType<ProjectileController>().Last().gameObject;
        }

        private static bool Frozen(CharacterBody body)
        {
            // A body counts as frozen only if all three hold: its AI is disabled, its animator is
            // at speed 0 and its rigidbody is kinematic.
            return !body.GetComponent<BaseAI>().enabled && body.GetComponent<Animator>().speed == 0f && body.GetComponent<Rigidbody>().isKinematic;
        }

        [Fact]
        public void Scale_TheWorldSlowsWhileTheCasterKeepsRealSpeed_ThenAllIsBack()
        {
            Game.Fresh();
            CharacterBody caster = Game.Player;
            int mark = Game.Mark;
            Game.Do("utility");
            // On the host, the cast starts the stop instead of throwing the game's mine
            // projectile.
            Assert.DoesNotContain(Object.FindObjectsOfType<ProjectileController>(), p => p.name.StartsWith("RailgunnerMineAlt"));
            ProjectileSimple own = Fire(caster).GetComponent<ProjectileSimple>();
            Game.Do("wait 0.2");
            Assert.Equal(0.01f, Time.timeScale);
            // Fixed delta follows the scale: 0.02 × 0.01 = 0.0002.
            Assert.Equal(0.0002f, Time.fixedDeltaTime, 6);
            // Linear stats are divided by the 0.01 scale, so a move speed of 7 becomes 700.
            Assert.Equal(700f, caster.moveSpeed, 2);
            Assert.Equal(100f, caster.attackSpeed, 2);
            Assert.Equal(1500f, caster.jumpPower, 2);
            // Acceleration and gravity are divided by the scale squared, so 80 becomes 800000 and
            // 1 becomes 10000.
            Assert.Equal(800000f, caster.acceleration, 0);
            Assert.Equal(10000f, caster.characterMotor.gravityScale, 0);
            Assert.Equal(72000f, caster.characterDirection.turnSpeed, 0);
            // The caster's own projectile is sped up the same way, from 20 to 2000.
            Assert.Equal(2000f, own.desiredForwardSpeed, 2);
            // The cooldown has run for about the 0.2 s of the wait, so it stands near 11.8 s.
            Assert.InRange(caster.skillLocator.utility.cooldownRemaining, 11.7f, 11.85f);
            // The skill state's duration is scaled by 0.01, from 0.5 s to 0.005 s.
            Assert.Contains("技能状态时长 0.5s -> 0.005s", Game.LogSince(mark));
            Assert.IsType<Idle>(caster.skillLocator.utility.stateMachine.state);
            // During the stop, the caster's flags are exactly IgnoreFallDamage.
            Assert.Equal(CharacterBody.BodyFlags.IgnoreFallDamage, caster.bodyFlags);

            // After the stop, every value returns to its base, and the flag is removed.
            Game.Do("wait 5");
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0.02f, Time.fixedDeltaTime, 6);
            Assert.Equal(7f, caster.moveSpeed);
            Assert.Equal(1f, caster.attackSpeed);
            Assert.Equal(15f, caster.jumpPower);
            Assert.Equal(80f, caster.acceleration);
            Assert.Equal(1f, caster.characterMotor.gravityScale);
            Assert.Equal(720f, caster.characterDirection.turnSpeed);
            Assert.Equal(20f, own.desiredForwardSpeed, 2);
            Assert.Equal(CharacterBody.BodyFlags.None, caster.bodyFlags);
        }

        [Fact]
        public void Client_ACastNotOnTheHostThrowsTheGamesOwnDevice_ForOnlyTheHostStopsTime()
        {
            Game.Fresh();
            // Runs the cast as a client; the finally block sets the host back to active even if
            // the cast throws.
            NetworkServer.active = false;
            try
            {
                Game.Do("utility");
            }
            finally
            {
                NetworkServer.active = true;
            }
            // As a client, the cast throws the game's mine and leaves the time scale at 1.
            Assert.Contains(Object.FindObjectsOfType<ProjectileController>(), p => p.name.StartsWith("RailgunnerMineAlt"));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void Freeze_EnemiesAndTheirProjectilesStand_TheCastersOwnDoNot_ThenAllIsBack()
        {
            using (Game.Set("PolarField", "TimeStopMode", "Freeze"))
            {
                Game.Fresh();
                CharacterBody enemy = Game.Enemy;
                // Adds a particle system so the test can check that it pauses and plays again.
                ParticleSystem effect = enemy.gameObject.AddComponent<ParticleSystem>();
                GameObject theirs = Fire(enemy);
                GameObject own = Fire(Game.Player);
                Game.Do("utility", "wait 0.1");
                Vector3 held = theirs.transform.position;
                Vector3 moving = own.transform.position;
                Game.Do("wait 1");
                // Freeze mode leaves the time scale at 1 and stops bodies instead.
                Assert.Equal(1f, Time.timeScale);
                Assert.True(Frozen(enemy));
                Assert.False(effect.isPlaying);
                Assert.False(theirs.GetComponent<ProjectileSimple>().enabled);
                // The enemy's projectile keeps the same z, while the caster's moves more than 10
                // units in one second at speed 20.
                Assert.Equal(held.z, theirs.transform.position.z);
                Assert.True(own.transform.position.z > moving.z + 10f);

                // About 5.1 s after the cast, the stop is over and each frozen part is restored.
                Game.Do("wait 4");
                Assert.True(enemy.GetComponent<BaseAI>().enabled);
                Assert.Equal(1f, enemy.GetComponent<Animator>().speed);
                Assert.False(enemy.GetComponent<Rigidbody>().isKinematic);
                Assert.True(theirs.GetComponent<ProjectileSimple>().enabled);
                Assert.True(effect.isPlaying);
            }
        }

        [Fact]
        public void Freeze_ABodySpawnedDuringTheStopIsFrozenWithinTheRefreshInterval()
        {
            using (Game.Set("PolarField", "TimeStopMode", "Freeze"))
            {
                Game.Fresh();
                Game.Do("utility", "wait 0.1", "spawn");
                // A body that spawns during the stop is not frozen at once, but it is frozen
                // within 0.3 s.
                Assert.False(Frozen(Game.Enemy));
                Game.Do("wait 0.3");
                Assert.True(Frozen(Game.Enemy));
            }
        }

        [Fact]
        public void Freeze_AlliesOnlyWithFreezeAllies()
        {
            using (Game.Set("PolarField", "TimeStopMode", "Freeze"))
            using (Game.Set("PolarField", "FreezeAllies", false))
            {
                Game.Fresh();
                CharacterBody ally = Object.Instantiate(GameContent.MonsterBody).GetComponent<CharacterBody>();
                // An instantiated monster moved to the Player team acts as an ally.
                ally.teamComponent.teamIndex = TeamIndex.Player;
                Game.Do("utility", "wait 0.1");
                Assert.True(Frozen(Game.Enemy));
                // With FreezeAllies off, only the enemy is frozen and the ally's AI keeps running.
                Assert.True(ally.GetComponent<BaseAI>().enabled);
            }
        }

        [Fact]
        public void Both_SlowsTheWorldAndFreezesEnemies()
        {
            using (Game.Set("PolarField", "TimeStopMode", "Both"))
            {
                Game.Fresh();
                Game.Do("utility", "wait 0.1");
                Assert.Equal(0.01f, Time.timeScale);
                Assert.True(Frozen(Game.Enemy));
            }
        }

        [Fact]
        public void EarlyEnd_AStageChangeOrTheCastersDeathEndsTheStop()
        {
            Game.Fresh();
            Game.Do("utility");
            Assert.Equal(0.01f, Time.timeScale);
            // Leaving the stage ends the stop within 0.05 s.
            Game.Do("stage", "wait 0.05");
            Assert.Equal(1f, Time.timeScale);

            Game.Do("utility");
            // Damage large enough to kill the caster also ends the stop.
            Game.Player.healthComponent.TakeDamage(new DamageInfo { attacker = Game.Enemy.gameObject, damage = 1e6f });
            Game.Do("wait 0.05");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void EarlyEnd_ASecondCastEndsTheFirstRoundFirst()
        {
            using (Game.Set("PolarField", "TimeStopMode", "Both"))
            using (Game.Set("PolarField", "TimeStopDuration", 20f))
            {
                Game.Fresh();
                // Waits past the 12 s cooldown, inside a 20 s stop, so a second cast can start
                // while the first is still running.
                Game.Do("utility", "wait 12.2");
                int mark = Game.Mark;
                Game.Do("utility");
                string second = Game.LogSince(mark);
                Assert.Contains("时间停止结束：恢复了", second);
                // The end-of-stop log line comes before the line that enables time scaling, so the
                // first round is undone before the second one starts.
                Assert.True(second.IndexOf("时间停止结束") < second.IndexOf("时间缩放已启用"));
                Game.Do("wait 19.5");
                Assert.Equal(0.01f, Time.timeScale);
                Game.Do("wait 1");
                Assert.Equal(1f, Time.timeScale);
                // Move speed returns to exactly 7, so the second round did not scale values that
                // the first round had already scaled.
                Assert.Equal(7f, Game.Player.moveSpeed);
                Assert.False(Frozen(Game.Enemy));
            }
        }

        [Fact]
        public void Grayscale_FadesInDuringTheStopAndOutAfter()
        {
            Game.Fresh();
            // Waits 0.5 s before the cast, then checks the volume 0.1 s in, while the fade is
            // still rising.
            Game.Do("wait 0.5", "utility", "wait 0.1");
            PostProcessVolume volume = Object.FindObjectsOfType<PostProcessVolume>().Single();
            Assert.InRange(volume.weight, 0.5f, 0.7f);
            Game.Do("wait 0.5");
            Assert.Equal(1f, volume.weight);
            Assert.True(volume.isGlobal);
            // The volume is global and fully desaturated at weight 1.
            Assert.Equal(-100f, volume.sharedProfile.settings.OfType<ColorGrading>().Single().saturation.value);
            Game.Do("wait 5");
            Assert.Equal(0f, volume.weight);
            // Five seconds on, the fade has gone out to weight 0 and the volume's object is turned
            // off.
            Assert.False(volume.gameObject.activeSelf);
        }

        [Fact]
        public void Grayscale_EnabledFalseCreatesNothing()
        {
            // With grayscale disabled, the Edited output reports that no volume was created.
            Assert.Contains("grayscale volume weight: none", LoadTests.Edited.Value);
        }
    }
}
