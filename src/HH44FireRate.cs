/*
 * Replaces FireSnipeLight's base firing interval with a configured value while keeping
 * attack-speed scaling. Patch resolves the state type and installs a postfix on
 * GenericBulletBaseState.OnEnter. Because it runs after the original OnEnter, the postfix
 * overwrites the baseDuration and duration values set there. For an exact FireSnipeLight instance,
 * it reads attackSpeedStat via reflection and writes baseDuration = configured interval and
 * duration = interval / attack speed. Field lookups are cached, and logging is one-shot or
 * throttled.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 代号HH44神射手（FireSnipeLight）的射击间隔。原版基础间隔为 0.5 秒一发。
    /// 本类在 GenericBulletBaseState.OnEnter 之后（仅限 FireSnipeLight）重写 baseDuration / duration：
    /// 最终间隔 = BaseInterval / attackSpeedStat，攻速加成照常按比例缩短间隔。
    /// </summary>
    public static class HH44FireRate
    {
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        private const string GenericBulletBaseStateTypeName = "EntityStates.GenericBulletBaseState";

        /// <summary>原版 FireSnipeLight 的 baseDuration（秒）= 原版射击间隔。</summary>
        private const float VanillaBaseInterval = 0.5f;

        /// <summary>
        /// Bound in Init; while null, the postfix returns early for _enabled and uses
        /// VanillaBaseInterval in place of _baseInterval.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseInterval;

        private static ManualLogSource _log;

        private static Type _fireSnipeLightType;
        private static bool _typeResolveFailedLogged;

        /// <summary>
        /// Resolved together by EnsureFields; all three must be found before any write happens.
        /// </summary>
        private static FieldInfo _baseDurationField;
        private static FieldInfo _attackSpeedField;
        private static FieldInfo _durationField;
        private static bool _fieldsResolveFailedLogged;

        /// <summary>
        /// Starts far in the past so the first throttled message is not suppressed.
        /// </summary>
        private static float _lastLogAt = -999f;
        private static bool _firstShotLogged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("HH44FireRate", "Enabled", true,
                "是否调整「代号HH44神射手」（替代 M2）那门 H44 的基础射击间隔。\n"
                + "true = 用下面 BaseInterval 作为基础间隔（默认 0.65 秒一发，原版 0.5 秒一发）；\n"
                + "false = 完全保持原版节奏。");
            _baseInterval = cfg.Bind("HH44FireRate", "BaseInterval", 0.65f,
                "H44 在「没有任何攻击速度加成」时的射击间隔（秒）。原版 0.5，默认 0.65。\n"
                + "调大 = 削弱（射得慢）；调小 = 加强（射得快）。\n"
                + "攻击速度加成照常按比例缩短间隔：间隔 = BaseInterval / attackSpeedStat。\n"
                + "填 0.5 = 与原版一致；填 0 或负数 = 本功能不生效。");
        }

        /// <summary>
        /// Reports true while the entry is unbound, whereas OnEnterPostfix returns when _enabled is
        /// null.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value) return " [HH44射速:原版0.5s]";
            float v = _baseInterval == null ? VanillaBaseInterval : _baseInterval.Value;
            return " [HH44射速:基础" + v.ToString("0.###") + "s/发]";
        }

        public static void Patch(Harmony harmony)
        {
            // Resolved eagerly here; on failure the postfix is still installed and retries
            // resolution on each call.
            _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
            if (_fireSnipeLightType == null)
            {
                Log(LogLevel.Error,
                    "HH44 射速补丁失败：找不到状态类型 " + FireSnipeLightTypeName + "。");
            }

            Type genericTarget = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            // nameof resolves to "OnEnter", which is looked up on the type found by name.
            var onEnter = genericTarget == null
                ? null
                : AccessTools.Method(genericTarget, nameof(EntityStates.GenericBulletBaseState.OnEnter));
            if (onEnter == null)
            {
                Log(LogLevel.Error,
                    "HH44 射速补丁失败：找不到 EntityStates.GenericBulletBaseState.OnEnter。");
                return;
            }

            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(HH44FireRate), nameof(OnEnterPostfix))));
            Log(LogLevel.Info,
                "补丁已挂载：EntityStates.GenericBulletBaseState.OnEnter <- HH44FireRate.OnEnterPostfix"
                + "（仅对 " + FireSnipeLightTypeName + " 生效，重写基础射击间隔）");
        }

        /// <summary>FireSnipeLight 的 OnEnter：在原版已经按当前攻速算好 baseDuration/duration 之后，
        /// 把它们替换为配置的基础间隔，并用同一个攻速换算一次最终间隔。</summary>
        public static void OnEnterPostfix(EntityStates.GenericBulletBaseState __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (__instance == null) return;
                float customInterval = _baseInterval == null ? VanillaBaseInterval : _baseInterval.Value;
                // A zero or negative setting turns the feature off for this shot and leaves the
                // original values.
                if (customInterval <= 0f) return;

                if (_fireSnipeLightType == null)
                {
                    _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
                    if (_fireSnipeLightType == null)
                    {
                        if (!_typeResolveFailedLogged)
                        {
                            _typeResolveFailedLogged = true;
                            Log(LogLevel.Warning,
                                "HH44 射速未生效：解析不出 " + FireSnipeLightTypeName + "。");
                        }
                        return;
                    }
                }
                // Exact type match, so other GenericBulletBaseState subclasses keep their original
                // timing.
                if (__instance.GetType() != _fireSnipeLightType) return;

                if (!EnsureFields()) return;

                // Unboxes the float field; a non-positive attack speed is treated as 1 to avoid
                // dividing by zero or by a negative value.
                float attackSpeed = (float)_attackSpeedField.GetValue(__instance);
                if (attackSpeed <= 0f) attackSpeed = 1f;

                // The previous base value is read only for the first log message.
                float previousBase = (float)_baseDurationField.GetValue(__instance);
                _baseDurationField.SetValue(__instance, customInterval);
                // Example: interval 0.65 with attack speed 1.3 gives 0.5 s; attack speed 2 gives
                // 0.325 s.
                float finalInterval = customInterval / attackSpeed;
                _durationField.SetValue(__instance, finalInterval);

                if (!_firstShotLogged)
                {
                    _firstShotLogged = true;
                    Log(LogLevel.Info,
                        "HH44 射速已生效：基础间隔 " + previousBase.ToString("0.###") + "s → "
                        + customInterval.ToString("0.###") + "s（原版 " + VanillaBaseInterval.ToString("0.###")
                        + "s）；当前攻速 " + attackSpeed.ToString("0.##") + " → 实际间隔 "
                        + finalInterval.ToString("0.###") + "s。");
                }
                else
                {
                    LogThrottled(
                        "HH44 开火：攻速 " + attackSpeed.ToString("0.##") + " → 间隔 "
                        + finalInterval.ToString("0.###") + "s");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 射速改写异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Returns immediately once all three fields are cached. Otherwise it repeats the lookup on
        /// every call, logging the failure only once with which fields are missing.
        /// </summary>
        private static bool EnsureFields()
        {
            if (_baseDurationField != null && _attackSpeedField != null && _durationField != null) return true;
            Type baseType = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            if (baseType == null) return false;
            _baseDurationField = FindField(baseType, "baseDuration");
            _attackSpeedField = FindField(baseType, "attackSpeedStat");
            _durationField = FindField(baseType, "duration");
            if (_baseDurationField == null || _attackSpeedField == null || _durationField == null)
            {
                if (!_fieldsResolveFailedLogged)
                {
                    _fieldsResolveFailedLogged = true;
                    Log(LogLevel.Error,
                        "HH44 射速未生效：取不到字段 baseDuration / attackSpeedStat / duration"
                        + "（baseDuration=" + (_baseDurationField == null ? "缺失" : "OK")
                        + "，attackSpeedStat=" + (_attackSpeedField == null ? "缺失" : "OK")
                        + "，duration=" + (_durationField == null ? "缺失" : "OK") + "）。");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks up the hierarchy because GetField on a derived type does not return private fields
        /// declared by its base classes.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            Type t = type;
            while (t != null)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        private static void LogThrottled(string message)
        {
            // Drops any message arriving within 3 seconds of the last one logged here.
            if (Time.time - _lastLogAt < 3f) return;
            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        /// <summary>
        /// Silently drops messages until Init has supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
