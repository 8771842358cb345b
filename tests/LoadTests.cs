/*
 * Checks what the plug-in's first load wrote to its config file and to Game.Log, and what a
 * separate start prints after its config file has been edited. Edited runs one such start the
 * first time it is read, and several tests look for their own lines in that shared output.
 * Game.Start asserts that every edit matched a line of the file and that the process exited with
 * 0.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace SolbeVan.Tests
{
    /// <summary>Jobs 1 and 2, and the settings that only a new start reads.</summary>
    public class LoadTests
    {
        private const string HH44Token = "RAILGUNNER_SECONDARY_ALT_DESCRIPTION";
        private const string FieldToken = "RAILGUNNER_UTILITY_ALT_DESCRIPTION";
        private const string CryoToken = "RAILGUNNER_SPECIAL_ALT_DESCRIPTION";

        /// <summary>A second start with edited values; several tests read their own part of it.</summary>
        internal static readonly Lazy<string> Edited = new Lazy<string>(() => Game.Start("utility wait 1 show",
            ("PolarField", "Cooldown", "20"),
            ("PolarField", "UtilityStateMachine", "Nowhere"),
            ("PolarField", "CooldownStartsOnSkillEnd", "true"),
            ("GrayscaleFilter", "Enabled", "false"),
            ("Descriptions", "PolarFieldDescription", "时间停止。"),
            ("Descriptions", "HH44Description", "")));

        [Fact]
        public void Load_WritesEverySection_LogsTheSummaryAndMountsEveryPatch()
        {
            string log = Game.Log;
            string config = File.ReadAllText(Game.ConfigPath);
            foreach (string section in new[] { "PolarField", "HH44FireRate", "HH44", "HH44Crit", "HH44Scope", "Cryocharge",
                "AttackRecovery", "InstantScope", "GrayscaleFilter", "Descriptions" })
            {
                Assert.Contains("[" + section + "]", config);
            }
            // Single fails if the summary line is missing or was logged more than once. Each
            // bracketed part is the summary of one setting.
            string summary = log.Split('\n').Single(l => l.Contains("SolbeVan v1.28.4 已加载。"));
            foreach (string part in new[] { " [极性力场:释放即生效/时间停止5秒/", " [HH44射速:基础0.65s/发]", " [HH44:原版未改动]",
                " [HH44开镜:视野50°]", " [低温充能:命中给4层霜冻×10秒]", " [重置后摇:每次生效重置一次]", " [瞬间开镜:开]", " [HH44暴击:最终伤害×1.5]" })
            {
                Assert.Contains(part, summary);
            }
            // Exactly 14 log lines must report a mounted patch, and none may report a failed one.
            Assert.Equal(14, log.Split('\n').Count(l => l.Contains("补丁已挂载")));
            Assert.DoesNotContain("补丁失败", log);
        }

        [Fact]
        public void Load_AValueEditedInTheFileIsUsedOnTheNextStart()
        {
            Assert.Contains("utility cooldown: 20 s", Edited.Value);
        }

        [Fact]
        public void Descriptions_ZhCnFromConfigAndBuiltInEn()
        {
            Assert.Equal("冰霜。冰冻。发射一枚具有穿刺效果的子弹，造成2000%的伤害。", Language.GetString(CryoToken, "zh-CN"));
            Assert.Equal("Frost. Freezing. Fire a piercing shot that deals 2000% damage.", Language.GetString(CryoToken, "en"));
            // The zh-CN text comes from the edited config, while the en text stays the built-in
            // one.
            Assert.Contains(FieldToken + " zh-CN: 时间停止。", Edited.Value);
            Assert.Contains(FieldToken + " en: Freeze time. <style=cIsUtility>This skill is unaffected by cooldown reduction.</style>", Edited.Value);
        }

        [Fact]
        public void Descriptions_AnEmptyTextOrEnabledFalseLeavesTheTokensAlone()
        {
            // An empty HH44Description leaves the token resolving to its own name in both
            // languages.
            Assert.Contains(HH44Token + " zh-CN: " + HH44Token, Edited.Value);
            Assert.Contains(HH44Token + " en: " + HH44Token, Edited.Value);
            string off = Game.Start("show", ("Descriptions", "Enabled", "false"));
            // With Descriptions disabled, the start logs that it keeps the original text and
            // leaves all three tokens unchanged.
            Assert.Contains("技能说明：按配置保留原版文案。", off);
            foreach (string token in new[] { HH44Token, FieldToken, CryoToken })
            {
                Assert.Contains(token + " zh-CN: " + token, off);
            }
        }
    }
}
