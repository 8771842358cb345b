/*
 * Checks how the Polar Field utility skill is set up, how its cooldown and stock are worked out,
 * and what its cast resets. The tests read the player's utility GenericSkill or the Railgunner
 * body prefab's skill def after a fresh game. Settings are changed through Game.Set in using
 * blocks, and inputs and time steps are driven through Game.Do. Two tests look only for lines in
 * LoadTests.Edited.Value rather than building a game.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using Xunit;

namespace SolbeVan.Tests
{
    /// <summary>Jobs 3, 7, 8, 9 and 11: the Polar Field skill's setup, cooldown, stock and the reset at the cast.</summary>
    public class PolarFieldTests
    {
        private static GenericSkill Utility => Game.Player.skillLocator.utility;

        [Fact]
        public void Setup_MovesTheSkillToWeaponMineWithItsCooldownAndPriority()
        {
            Game.Fresh();
            // Reads the def from the body prefab's first utility variant, so the edits must
            // already be on the catalog def and not only on the live skill.
            SkillDef def = BodyCatalog.FindBodyPrefab("RailgunnerBody").GetComponent<SkillLocator>().utility.skillFamily.variants[0].skillDef;
            Assert.Equal(12f, def.baseRechargeInterval);
            Assert.Equal("WeaponMine", def.activationStateMachineName);
            Assert.Equal(InterruptPriority.PrioritySkill, def.interruptPriority);
            Assert.False(def.beginSkillCooldownOnSkillEnd);
            Assert.Equal("WeaponMine", Utility.stateMachine.customName);
        }

        [Fact]
        public void Setup_AMachineNameNotOnTheBodyFallsBackToBody_AndTheLiveBodyFollows()
        {
            // Both lines must appear in the Edited output: the fallback of the machine name, and
            // then the live body's utility machine reporting Body in its main state.
            Assert.Contains("状态机 Weapon -> Body", LoadTests.Edited.Value);
            Assert.Contains("utility machine (Body) state: GenericCharacterMain", LoadTests.Edited.Value);
        }

        [Fact]
        public void Cooldown_IgnoresReduction_OrScalesItIntoTheCap_OrIsTheGames()
        {
            Game.Fresh();
            // With IgnoreCooldownReduction at its default, the scale is dropped and the full 12 s
            // interval stands.
            Utility.cooldownScale = 0.375f; // the game alone gives 12 x 0.375 = 4.5 s
            Utility.RecalculateValues();
            Assert.Equal(12f, Utility.finalRechargeInterval);
            using (Game.Set("PolarField", "IgnoreCooldownReduction", false))
            {
                Utility.RecalculateValues();
                Assert.Equal(4.5f, Utility.finalRechargeInterval, 3);
                using (Game.Set("PolarField", "SpecialCooldownScaling", true))
                {
                    Utility.RecalculateValues();
                    // The scaled value of 7.625 s sits between the game's 4.5 s and the full 12 s.
                    Assert.Equal(7.625f, Utility.finalRechargeInterval, 3);
                    Utility.cooldownScale = 2f; // a penalty counts as no reduction, never as a longer cooldown
                    Utility.RecalculateValues();
                    // Scale 2 would give 24 s from the game, but the result is held at the 12 s
                    // base.
                    Assert.Equal(12f, Utility.finalRechargeInterval, 3);
                }
            }
        }

        [Fact]
        public void MaxStock_OneZeroesBonusStockAndHoldsStockAtOne()
        {
            Game.Fresh();
            // Two bonus stocks plus the base stock give a max of 3.
            Utility.bonusStockFromBody = 2;
            Utility.RecalculateValues();
            Assert.Equal(3, Utility.maxStock);
            // Waits long enough for the stock to fill to its max before the cap is applied.
            Game.Do("wait 25");
            Assert.Equal(3, Utility.stock);
            using (Game.Set("PolarField", "MaxStock", 1))
            {
                Utility.RecalculateValues();
                // A MaxStock of 1 clears the body's bonus, and the current stock of 3 is cut down
                // to the new max.
                Assert.Equal(0, Utility.bonusStockFromBody);
                Assert.Equal(1, Utility.maxStock);
                Assert.Equal(1, Utility.stock);
            }
        }

        [Fact]
        public void BlockOwnCooldown_CooldownStandsStillDuringTheStopAndResumesAfter()
        {
            using (Game.Set("PolarField", "BlockOwnCooldown", true))
            {
                Game.Fresh();
                Game.Do("utility", "wait 2");
                // Two seconds after the cast the cooldown still reads about 12 s, so it has not
                // ticked during the stop.
                Assert.InRange(Utility.cooldownRemaining, 11.99f, 12f);
                Game.Do("wait 4");
                // At about 6 s the stop has ended, and roughly one second of ticking gives about
                // 11 s remaining.
                Assert.InRange(Utility.cooldownRemaining, 10.8f, 11.2f);
            }
        }

        [Fact]
        public void CooldownStartsOnSkillEnd_IsSetOnTheSkillAndHoldsTheCooldownDuringTheStop()
        {
            Assert.Contains("beginSkillCooldownOnSkillEnd=True", LoadTests.Edited.Value);
            // With the cooldown starting at skill end, a 20 s cooldown shows only 0.1 s used,
            // because the stop held it.
            Assert.Contains("utility cooldown: 20 s, remaining 19.9", LoadTests.Edited.Value);
        }

        [Fact]
        public void AttackRecovery_TheCastSendsASnipeToMain_ReloadOnlyWithResetReload()
        {
            Game.Fresh();
            Game.Do("snipe");
            // Before the cast, a snipe leaves the Weapon machine in FireSnipeHeavy and the Reload
            // machine in Reloading.
            Assert.Equal("FireSnipeHeavy", Game.Machine("Weapon").state.GetType().Name);
            Assert.Equal("Reloading", Game.Machine("Reload").state.GetType().Name);
            Game.Do("utility", "wait 0.05");
            // The cast puts Weapon back to Idle, but Reload keeps reloading because ResetReload is
            // off.
            Assert.IsType<Idle>(Game.Machine("Weapon").state);
            Assert.Equal("Reloading", Game.Machine("Reload").state.GetType().Name);

            using (Game.Set("AttackRecovery", "ResetReload", true))
            {
                Game.Fresh();
                Game.Do("snipe", "utility", "wait 0.05");
                // With ResetReload on, the same sequence also idles the Reload machine.
                Assert.IsType<Idle>(Game.Machine("Reload").state);
            }
        }

        [Fact]
        public void AttackRecovery_AStateNotInTheListIsLeft()
        {
            // The reset list holds only FirePistol, so the cast must leave FireSnipeHeavy running.
            using (Game.Set("AttackRecovery", "ResetAttackRecoveryStates", "FirePistol"))
            {
                Game.Fresh();
                Game.Do("snipe", "utility", "wait 0.05");
                Assert.Equal("FireSnipeHeavy", Game.Machine("Weapon").state.GetType().Name);
            }
        }
    }
}
