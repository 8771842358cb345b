/*
 * Rewrites the Railgunner's three alternate skill descriptions and starts the plugin's modules.
 * Awake gives the BepInEx config and logger to each module's Init, then binds the description
 * settings and calls Apply with flags read from the modules, so text changes only for features
 * that are switched on. Apply registers the chosen Chinese text from config and fixed English text
 * with LanguageAPI under three tokens. One Harmony instance is then handed to each module's Patch,
 * and Unity's Update and FixedUpdate pass ticks on to PolarField and HH44Scope.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using System;

namespace SolbeVan
{
    /// <summary>
    /// 技能说明改写：
    ///   M2 主位「代号HH44神射手」       → 启用近程瞄准镜（弱点高亮 + 400% 伤害 + 150% 弱点伤害）
    ///   辅助/工具「极性力场装置」       → 温度吸收改为冻结时间（原文一并替换）
    ///   特殊位「低温充能」              → 冰霜（冰冻抬头 + 效果改为仅冻结）
    /// </summary>
    public static class SkillDescriptions
    {
        // 语言表以 R2API.LanguageAPI 动态注入，不碰游戏自带语言文件。
        private const string HH44Token = "RAILGUNNER_SECONDARY_ALT_DESCRIPTION";
        private const string FieldToken = "RAILGUNNER_UTILITY_ALT_DESCRIPTION";
        private const string CryoToken = "RAILGUNNER_SPECIAL_ALT_DESCRIPTION";

        /// <summary>
        /// Serves both as the config default and as the fallback Apply uses if _hh44Text has not
        /// been bound yet.
        /// </summary>
        private const string DefaultHH44Zh =
            "启用你的<style=cIsUtility>近程瞄准镜</style>，高亮显示<style=cIsDamage>弱点</style>，" +
            "并将你的武器转化为一门可造成<style=cIsDamage>400%伤害</style>以及<style=cIsDamage>150%的弱点伤害</style>的连续磁轨炮。";
        /// <summary>
        /// The English strings are never read from config; Apply writes them whenever the matching
        /// Chinese text is non-empty.
        /// </summary>
        private const string DefaultHH44En =
            "Enable your <style=cIsUtility>short-range scope</style>, highlighting " +
            "<style=cIsDamage>Weak Points</style> and transforming your weapon into a continuous " +
            "railgun dealing <style=cIsDamage>400% damage</style> and <style=cIsDamage>150% weak point damage</style>.";

        private const string DefaultFieldZh =
            "冻结时间。<style=cIsUtility>这个技能不受冷却缩减影响</style>。";
        private const string DefaultFieldEn =
            "Freeze time. <style=cIsUtility>This skill is unaffected by cooldown reduction.</style>";

        private const string DefaultCryoZh =
            "冰霜。冰冻。发射一枚具有穿刺效果的子弹，造成2000%的伤害。";
        private const string DefaultCryoEn =
            "Frost. Freezing. Fire a piercing shot that deals 2000% damage.";

        /// <summary>
        /// Stays null until Init runs; Apply treats a null _enabled as switched off and leaves
        /// every description untouched.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _hh44Text;
        private static ConfigEntry<string> _fieldText;
        private static ConfigEntry<string> _cryoText;
        private static ManualLogSource _log;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            // BepInEx's Bind returns any value already saved in the config file, so changing these
            // defaults only affects freshly created files.
            _enabled = cfg.Bind("Descriptions", "Enabled", true,
                "是否改写技能说明文字。false = 完全保留原版文案。");
            // An empty value turns off the rewrite for this skill only, and also drops its English
            // text, since both languages sit inside the same non-empty check.
            _hh44Text = cfg.Bind("Descriptions", "HH44Description", DefaultHH44Zh,
                "「代号HH44神射手」（替代 M2）的说明文字。留空 = 不改写。\n" +
                "支持 <style=cIsUtility> / <style=cIsDamage> 之类的富文本标签。");
            _fieldText = cfg.Bind("Descriptions", "PolarFieldDescription", DefaultFieldZh,
                "「极性力场装置」（替代辅助技能）的说明文字。留空 = 不改写。");
            _cryoText = cfg.Bind("Descriptions", "CryochargeDescription", DefaultCryoZh,
                "「低温充能」（替代特殊技能）的说明文字。留空 = 不改写。");
        }

        /// <summary>各模块的启用状态传进来，只改写被改造过的那部分。</summary>
        public static void Apply(bool hh44Enabled, bool polarFieldEnabled, bool cryoEnabled)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    Log(LogLevel.Info, "技能说明：按配置保留原版文案。");
                    return;
                }
                // The plugin passes HH44AttackSpeed.IsEnabled || HH44CritDamage.IsEnabled here, so
                // with attack speed off but crit damage on this block still runs.
                if (hh44Enabled)
                {
                    string text = _hh44Text == null ? DefaultHH44Zh : _hh44Text.Value;
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Only "zh-CN" and "en" are written; other languages keep their existing
                        // text for this token.
                        LanguageAPI.Add(HH44Token, text, "zh-CN");
                        LanguageAPI.Add(HH44Token, DefaultHH44En, "en");
                        Log(LogLevel.Info, "技能说明已改写：" + HH44Token + "（代号HH44神射手）。");
                    }
                }
                if (polarFieldEnabled)
                {
                    string text = _fieldText == null ? DefaultFieldZh : _fieldText.Value;
                    if (!string.IsNullOrEmpty(text))
                    {
                        LanguageAPI.Add(FieldToken, text, "zh-CN");
                        LanguageAPI.Add(FieldToken, DefaultFieldEn, "en");
                        Log(LogLevel.Info, "技能说明已改写：" + FieldToken + "（极性力场装置）。");
                    }
                }
                if (cryoEnabled)
                {
                    string text = _cryoText == null ? DefaultCryoZh : _cryoText.Value;
                    if (!string.IsNullOrEmpty(text))
                    {
                        LanguageAPI.Add(CryoToken, text, "zh-CN");
                        LanguageAPI.Add(CryoToken, DefaultCryoEn, "en");
                        Log(LogLevel.Info, "技能说明已改写：" + CryoToken + "（低温充能）。");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a config read or LanguageAPI is logged and swallowed, so
                // Awake still goes on to the Harmony patching.
                Log(LogLevel.Warning, "技能说明改写失败（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Drops messages silently when called before Init has stored a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }

    /// <summary>
    /// As a hard dependency, R2API is loaded first, and this plugin does not load without it;
    /// LanguageAPI comes from R2API.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    public class SolbeVanPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The BepInPlugin attribute reads these; the GUID also names this Harmony instance.
        /// </summary>
        public const string PluginGUID = "com.obbenor.solbevan";
        public const string PluginName = "SolbeVan";
        public const string PluginVersion = "1.28.4";

        public void Awake()
        {
            // Every module's Init runs before SkillDescriptions.Apply, which reads their IsEnabled
            // flags to choose which descriptions to rewrite.
            PolarField.Init(Config, Logger);
            HH44FireRate.Init(Config, Logger);
            HH44AttackSpeed.Init(Config, Logger);
            HH44CritDamage.Init(Config, Logger);
            HH44Scope.Init(Config, Logger);
            CryochargeFrost.Init(Config, Logger);
            AttackRecoveryReset.Init(Config, Logger);
            InstantScope.Init(Config, Logger);
            GrayscaleFilter.Init(Config, Logger);
            // 技能说明最后初始化——看各模块启用状态再决定改不改。
            SkillDescriptions.Init(Config, Logger);
            SkillDescriptions.Apply(
                HH44AttackSpeed.IsEnabled || HH44CritDamage.IsEnabled,
                PolarField.IsEnabled, CryochargeFrost.IsEnabled);

            // A single Harmony instance, identified by the plugin GUID, is shared by every Patch
            // call that follows.
            Harmony harmony = new Harmony(PluginGUID);
            PolarField.Patch(harmony);
            TimeStop.Patch(harmony);
            HH44FireRate.Patch(harmony);
            HH44AttackSpeed.Patch(harmony);
            HH44CritDamage.Patch(harmony);
            HH44Scope.Patch(harmony);
            CryochargeFrost.Patch(harmony);
            InstantScope.Patch(harmony);
            // Joins each module's Summary string after the version into one startup log line.
            Logger.LogInfo("SolbeVan v" + PluginVersion + " 已加载。"
                + PolarField.Summary()
                + HH44FireRate.Summary()
                + HH44AttackSpeed.Summary()
                + HH44Scope.Summary()
                + CryochargeFrost.Summary()
                + AttackRecoveryReset.Summary()
                + InstantScope.Summary()
                + HH44CritDamage.Summary());
        }

        public void Update()
        {
            // Unity calls Update once per rendered frame, so TryPatchCooldown and HH44Scope.Tick
            // run repeatedly rather than once at load.
            PolarField.TryPatchCooldown();
            HH44Scope.Tick();
        }

        public void FixedUpdate()
        {
            // FixedUpdate runs on Unity's fixed timestep, so PolarField.Tick is paced
            // independently of the frame rate.
            PolarField.Tick();
        }
    }
}
