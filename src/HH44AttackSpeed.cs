/*
 * Shortens the firing interval of the FireSnipeLight state by recomputing its duration from attack
 * speed with an extra multiplier. Patch resolves the state type and puts a postfix on
 * GenericBulletBaseState.OnEnter, the shared base method, so OnEnterPostfix runs for every bullet
 * state and filters by exact type. The postfix reads attackSpeedStat and writes duration through
 * reflection fields cached by EnsureFields, after OnEnter has set its own value. Init binds the
 * switch, the multiplier and the choice of formula; the switch is bound with a default of off.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// HH44：让它从攻击速度上多拿一份收益。
    ///
    /// 机制说明：FireSnipeLight 走 GenericBulletBaseState.OnEnter，本模块用后置补丁
    /// 按 baseDuration 和攻速重新计算 duration 并写回。
    ///
    /// 改写公式（scaleBonusOnly = true）：有效攻速 = 1 + multiplier × (attackSpeedStat - 1)
    ///   基础间隔 0.5 秒：+100% 攻速时原版有效攻速 2.0 → 0.25 秒/枪；改写后有效攻速 2.5 → 0.2 秒/枪；
    ///   +200% 攻速时原版 0.167 秒/枪 → 改写后 0.125 秒/枪；0 攻速加成时与原版完全一致。
    /// 关掉 scaleBonusOnly 则是简单的「整体乘倍率」：间隔 = 基础间隔 / (cur × multiplier)。
    ///
    /// 只影响类名为 FireSnipeLight 的状态。
    /// </summary>
    public static class HH44AttackSpeed
    {
        /// <summary>
        /// Both names are resolved at runtime through AccessTools.TypeByName, so namespace and
        /// spelling must match the game's types exactly.
        /// </summary>
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        private const string GenericBulletBaseStateTypeName = "EntityStates.GenericBulletBaseState";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<bool> _scaleBonusOnly;
        private static ManualLogSource _log;

        /// <summary>
        /// Set by Patch and resolved again lazily in the postfix if Patch could not find it; the
        /// flag limits the failure warning to one message.
        /// </summary>
        private static Type _fireSnipeLightType;
        private static bool _typeResolveFailedLogged;

        /// <summary>
        /// Found once by EnsureFields, which searches the type hierarchy for public and non-public
        /// fields, then reused for every shot.
        /// </summary>
        private static FieldInfo _attackSpeedField;
        private static FieldInfo _durationField;
        private static bool _fieldsResolveFailedLogged;
        private static bool _firstShotLogged;

        /// <summary>
        /// Starts far in the past so the first throttled message is not suppressed.
        /// </summary>
        private static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("HH44", "Enabled", false,
                "【已移除的特性】是否让 HH44 从攻击速度上获得额外收益。\n" +
                "v1.28.0 起默认 false：这条「额外攻速收益」已经不要了，HH44 的新特性改成\n" +
                "「暴击时最终伤害 ×1.5」（见配置段 [HH44Crit]，与 Supercharge 一样）。\n" +
                "改回 true 可以恢复旧的攻速增强。");
            _multiplier = cfg.Bind("HH44", "AttackSpeedMultiplier", 1.5f,
                "HH44 从攻击速度「加成部分」上获得的额外倍率。\n" +
                "有效攻速 = 1 + 倍率 × (attackSpeedStat − 1)：\n" +
                "  基础间隔 0.5 秒；+100% 攻速时有效攻速 1 + 1.5×1 = 2.5，间隔 0.2 秒（原版 0.25 秒）；\n" +
                "  +200% 攻速时有效攻速 4，间隔 0.125 秒（原版 0.167 秒）；0 攻速加成时与原版一致。");
            _scaleBonusOnly = cfg.Bind("HH44", "ScaleBonusOnly", true,
                "true = 只放大「攻速加成部分」：有效攻速 = 1 + 倍率 × (attackSpeedStat − 1)\n" +
                "（+100% 攻速时有效攻速 2.5，间隔 0.2 秒；0 攻速加成时与原版一致）。\n" +
                "false = 直接把 attackSpeedStat 整体乘倍率（间隔恒为原版的 1 / 倍率，\n" +
                "  +100% 攻速时间隔 0.167 秒，但 0 攻速加成时也比原版快 50%）。");
        }

        /// <summary>HH44 攻速收益是否开启（给控制台 `status` 打印用）。</summary>
        public static bool IsEnabled
        {
            // Treats a missing entry, before Init, as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [HH44:原版未改动]";
            }
            // Uses the same fallback of 1.5 as the postfix when the multiplier entry is missing.
            float m = _multiplier == null ? 1.5f : _multiplier.Value;
            bool bonusOnly = _scaleBonusOnly != null && _scaleBonusOnly.Value;
            return " [HH44:攻速收益×" + m.ToString("0.##") + (bonusOnly ? "（仅加成部分）" : "（整体）") + "]";
        }

        public static void Patch(Harmony harmony)
        {
            _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
            // A missing state type is logged but patching goes on, because the postfix can still
            // resolve the type later.
            if (_fireSnipeLightType == null)
            {
                Log(LogLevel.Error, "HH44 补丁失败：找不到状态类型 " + FireSnipeLightTypeName + "。");
            }

            Type baseType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            MethodInfo target = baseType == null ? null : AccessTools.Method(baseType, "OnEnter");
            if (target == null)
            {
                Log(LogLevel.Error, "HH44 补丁失败：找不到 " + GenericBulletBaseStateTypeName + ".OnEnter。");
                return;
            }
            MethodInfo postfix = AccessTools.Method(typeof(HH44AttackSpeed), "OnEnterPostfix");
            // A postfix runs after the original OnEnter, so the duration it writes replaces the
            // one OnEnter computed.
            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info, "补丁已挂载：" + GenericBulletBaseStateTypeName + ".OnEnter <- OnEnterPostfix（仅对 "
                + FireSnipeLightTypeName + " 生效，重写 duration）");
        }

        /// <summary>GenericBulletBaseState.OnEnter 的后置补丁；只处理 FireSnipeLight（精确类型判定）。</summary>
        public static void OnEnterPostfix(GenericBulletBaseState __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null)
                {
                    return;
                }

                // 精确类型判定：用 .GetType() 比对，不匹配子类。
                if (_fireSnipeLightType == null)
                {
                    _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
                    if (_fireSnipeLightType == null)
                    {
                        if (!_typeResolveFailedLogged)
                        {
                            _typeResolveFailedLogged = true;
                            Log(LogLevel.Warning, "HH44 未生效：解析不出 " + FireSnipeLightTypeName + "。");
                        }
                        return;
                    }
                }
                // Compares the exact runtime type, so subclasses of FireSnipeLight and every other
                // GenericBulletBaseState pass through unchanged.
                if (__instance.GetType() != _fireSnipeLightType)
                {
                    return;
                }

                float mult = _multiplier == null ? 1.5f : _multiplier.Value;
                // A zero or negative multiplier skips the rewrite for that shot instead of
                // producing an infinite or negative interval.
                if (mult <= 0f)
                {
                    return;
                }
                if (!EnsureFields())
                {
                    return;
                }

                float baseDur = __instance.baseDuration;
                float cur = (float)_attackSpeedField.GetValue(__instance);
                // A non-positive attack speed is treated as 1 so the divisions below stay finite.
                if (cur <= 0f)
                {
                    cur = 1f;
                }

                bool bonusOnly = _scaleBonusOnly != null && _scaleBonusOnly.Value;
                // With base 0.5 s, multiplier 1.5 and attackSpeedStat 2.0, the bonus-only branch
                // gives 1 + 1.5 × 1 = 2.5, so 0.2 s instead of 0.25 s. The whole-stat branch gives
                // 3.0, so about 0.167 s. With attackSpeedStat 0.8, the bonus-only branch keeps 0.8
                // and matches the unmodified interval.
                float eff;
                if (bonusOnly)
                {
                    // 只放大加成部分：0 攻速加成 → eff = 1（与原版一致）；
                    // cur < 1 时不做放大（保持原样）。
                    eff = cur > 1f ? 1f + mult * (cur - 1f) : cur;
                }
                else
                {
                    // 整体乘倍率
                    eff = cur * mult;
                }
                // The 0.01 floor caps the interval at 100 times baseDuration.
                if (eff < 0.01f)
                {
                    eff = 0.01f;
                }

                // vanilla is baseDuration divided by the unmodified attack speed and appears only
                // in log text; dur is the value written into the state.
                float vanilla = baseDur / cur;
                float dur = baseDur / eff;
                _durationField.SetValue(__instance, dur);

                if (!_firstShotLogged)
                {
                    _firstShotLogged = true;
                    Log(LogLevel.Info, "HH44 攻速改写已生效：基础间隔 " + baseDur.ToString("0.###") + "s / 攻速 " + cur.ToString("0.##")
                        + " → 原版 " + vanilla.ToString("0.###") + "s → 实际 " + dur.ToString("0.###") + "s"
                        + (bonusOnly ? "（仅放大加成部分）" : "（整体×" + mult.ToString("0.##") + "）") + "。");
                }
                else
                {
                    LogThrottled("HH44 开火：攻速 " + cur.ToString("0.##") + " → 间隔 " + dur.ToString("0.###") + "s（原版 "
                        + vanilla.ToString("0.###") + "s）");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 攻速改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static bool EnsureFields()
        {
            // Cached fields return at once. On failure the lookup is retried on every shot, but
            // the error is logged only once.
            if (_attackSpeedField != null && _durationField != null)
            {
                return true;
            }
            Type type = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            if (type == null)
            {
                return false;
            }
            _attackSpeedField = FindField(type, "attackSpeedStat");
            _durationField = FindField(type, "duration");
            if (_attackSpeedField == null || _durationField == null)
            {
                if (!_fieldsResolveFailedLogged)
                {
                    _fieldsResolveFailedLogged = true;
                    Log(LogLevel.Error, "HH44 未生效：取不到字段 attackSpeedStat / duration（attackSpeedStat="
                        + (_attackSpeedField == null ? "缺失" : "OK") + "，duration="
                        + (_durationField == null ? "缺失" : "OK") + "）。");
                }
                return false;
            }
            return true;
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Walks up through the base types because GetField with these flags does not return
            // private fields declared on a base class.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private static void LogThrottled(string message)
        {
            // Drops any message written within three seconds of the last one that was logged,
            // whatever its content.
            if (Time.time - _lastLogAt < 3f)
            {
                return;
            }
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
