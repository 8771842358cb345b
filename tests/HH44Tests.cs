/*
 * Drives the shared game through Game.Do commands and checks the HH44's shot interval, its crit
 * damage, Cryocharge's frost stacks, and the scope's states and camera field of view. Interval
 * fires a shot and reads the duration of the state the Weapon machine is then in. Damage fires one
 * shot and returns the health the enemy lost. Each test begins with Game.Fresh for a new stage.
 * Config values changed with Game.Set go back when their using block ends, so later tests see the
 * defaults.
 */
using EntityStates;
using EntityStates.Railgunner.Weapon;
using RoR2;
using UnityEngine;
using Xunit;

namespace SolbeVan.Tests
{
    /// <summary>Jobs 12 to 17: the HH44's fire rate, attack speed, crit and scope, the instant scope, and Cryocharge's frost.</summary>
    public class HH44Tests
    {
        private static float Interval(string shot = "hh44")
        {
            Game.Do(shot);
            // The cast expects the shot to leave the Weapon machine in a GenericBulletBaseState,
            // and the tests read that state's duration as the shot's interval.
            return ((GenericBulletBaseState)Game.Machine("Weapon").state).duration;
        }

        private static float Damage(string shot)
        {
            float before = Game.Enemy.healthComponent.health;
            Game.Do(shot);
            return before - Game.Enemy.healthComponent.health;
        }

        [Fact]
        public void FireRate_HH44IntervalIsBaseIntervalOverAttackSpeed_OtherShotsUntouched()
        {
            Game.Fresh();
            Assert.Equal(0.65f, Interval(), 4);
            Assert.Equal(0.5f, Interval("snipe"), 4);
            using (Game.Set("HH44FireRate", "BaseInterval", 0f))
            {
                // A BaseInterval of 0 is expected to give 0.5, the same interval the snipe shot
                // has.
                Assert.Equal(0.5f, Interval(), 4);
            }
        }

        [Fact]
        public void AttackSpeed_ScalesTheBonusOnly_OrTheWholeSpeed()
        {
            using (Game.Set("HH44", "Enabled", true))
            {
                Game.Fresh();
                Game.Player.baseAttackSpeed = 2f;
                Game.Player.MarkAllStatsDirty();
                // This runs frames after the stats are marked dirty, so the new base attack speed
                // of 2 can take effect before the shot is measured.
                Game.Do("wait 0.05");
                Assert.Equal(0.65f / 2.5f, Interval(), 4);
                using (Game.Set("HH44", "ScaleBonusOnly", false))
                {
                    Assert.Equal(0.65f / 3f, Interval(), 4);
                }
            }
        }

        [Fact]
        public void Crit_AnHH44CritDoesOneAndAHalfTimes_NothingElseChanges()
        {
            Game.Fresh();
            // The "hh44 weak" shot is expected to do 12 × 4 × 2 × 1.5 = 144 and the plain shot 48.
            // With CritDamageMultiplier at 1 the first drops to 96, so the 1.5 applies only to
            // that shot.
            Assert.Equal(12f * 4f * 2f * 1.5f, Damage("hh44 weak"), 2);
            Assert.Equal(12f * 4f, Damage("hh44"), 2);
            float health = Game.Player.healthComponent.health;
            // A crit of 10 from the enemy on the player costs exactly 10 health, so the multiplier
            // does not reach other attackers' crits.
            Game.Player.healthComponent.TakeDamage(new DamageInfo { attacker = Game.Enemy.gameObject, damage = 10f, crit = true });
            Assert.Equal(health - 10f, Game.Player.healthComponent.health, 2);
            using (Game.Set("HH44Crit", "CritDamageMultiplier", 1f))
            {
                Assert.Equal(12f * 4f * 2f, Damage("hh44 weak"), 2);
            }
        }

        [Fact]
        public void Cryocharge_AFreezeHitAddsFrostStacksThatExpireInGameTime()
        {
            Game.Fresh();
            Game.Do("cryo");
            Assert.Equal(4, Game.Enemy.GetBuffCount(DLC2Content.Buffs.Frost));
            // Frost lasts 10 s of game time: there are still 4 stacks after 9.8 s and none after
            // 10.1 s.
            Game.Do("wait 9.8");
            Assert.Equal(4, Game.Enemy.GetBuffCount(DLC2Content.Buffs.Frost));
            Game.Do("wait 0.3");
            Assert.Equal(0, Game.Enemy.GetBuffCount(DLC2Content.Buffs.Frost));
        }

        [Fact]
        public void Cryocharge_NoFrostFromANegativeCount_AnotherAttacker_OrAnotherShot()
        {
            using (Game.Set("Cryocharge", "FrostStacks", -1))
            {
                Game.Fresh();
                Game.Do("cryo");
                Assert.Equal(0, Game.Enemy.GetBuffCount(DLC2Content.Buffs.Frost));
            }
            Game.Fresh();
            Game.Do("hh44");
            Assert.Equal(0, Game.Enemy.GetBuffCount(DLC2Content.Buffs.Frost));
            // A Freeze2s hit made by the enemy on the player must give the player no frost.
            GlobalEventManager.instance.OnHitEnemy(new DamageInfo { attacker = Game.Enemy.gameObject, damageType = DamageType.Freeze2s }, Game.Player.gameObject);
            Assert.Equal(0, Game.Player.GetBuffCount(DLC2Content.Buffs.Frost));
        }

        [Fact]
        public void InstantScope_TheWindUpIsOverAtOnce_OrRunsWhenOff()
        {
            Game.Fresh();
            Game.Do("scope", "wait 0.05");
            Assert.Equal("ActiveScopeLight", Game.Machine("Scope").state.GetType().Name);
            using (Game.Set("InstantScope", "Enabled", false))
            {
                Game.Fresh();
                // With the wind-up left on, the scope is still in WindUpScopeLight after 0.05 s
                // and reaches ActiveScopeLight within a further 0.5 s.
                Game.Do("scope", "wait 0.05");
                Assert.Equal("WindUpScopeLight", Game.Machine("Scope").state.GetType().Name);
                Game.Do("wait 0.5");
                Assert.Equal("ActiveScopeLight", Game.Machine("Scope").state.GetType().Name);
            }
        }

        [Fact]
        public void HH44Scope_HoldsTheFieldOfViewWhileUp_ThenGivesTheCamerasBack()
        {
            Game.Fresh();
            Game.Do("scope", "wait 0.1");
            // 50 is HH44Scope's field of view while the light scope is up. The 60 that comes back
            // after unscoping is the Camera default.
            Assert.Equal(50f, Camera.main.fieldOfView);
            Game.Do("unscope", "wait 0.1");
            Assert.Equal(60f, Camera.main.fieldOfView);
        }

        [Fact]
        public void HH44Scope_LeavesTheCameraForTheM99_OrAFieldOfViewOfZero()
        {
            Game.Fresh();
            Game.Do("scope heavy", "wait 0.1");
            Assert.Equal("ActiveScopeHeavy", Game.Machine("Scope").state.GetType().Name);
            Assert.Equal(60f, Camera.main.fieldOfView);
            using (Game.Set("HH44Scope", "FieldOfView", 0f))
            {
                // With a field of view of 0 the light scope still comes up, but the camera stays
                // at 60.
                Game.Do("unscope", "scope", "wait 0.1");
                Assert.Equal("ActiveScopeLight", Game.Machine("Scope").state.GetType().Name);
                Assert.Equal(60f, Camera.main.fieldOfView);
            }
        }
    }
}
