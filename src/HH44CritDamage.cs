/*
 * Multiplies the damage of critical hits from FireSnipeLight shots by a configurable factor. The
 * same prefix and postfix are hooked onto GenericBulletBaseState.OnEnter and FireBullet. For a
 * FireSnipeLight instance, the prefix stores the owning GameObject and Time.time and raises
 * _firing, and the postfix lowers the flag again. The TakeDamage prefix scales damage only when
 * several checks pass: an owner has been recorded, firing is in progress or the configured window
 * has not elapsed, damageInfo.attacker is that owner, and the hit is a crit. All state is static,
 * so only the most recent shooter is tracked, and every hook catches and logs its own exceptions.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 代号HH44神射手（FireSnipeLight）暴击时最终伤害额外乘一个倍率（默认 ×1.5）。
    ///
    /// - 开火识别：给 EntityStates.GenericBulletBaseState 的 OnEnter / FireBullet 挂 FirePrefix / FireClearingPostfix，
    ///   只在 instance.GetType() == FireSnipeLight 时记录施法者（EntityState.outer 所在的 GameObject）与开火时间。
    /// - 伤害命中：给 HealthComponent.TakeDamage 挂 Prefix，攻击者就是刚才开火的施法者、且在开火过程中或时间窗口内，
    ///   暴击时 damage *= CritDamageMultiplier。
    /// </summary>
    public static class HH44CritDamage
    {
        /// <summary>
        /// Resolved lazily in FirePrefix and compared with GetType() by exact equality, so
        /// subclasses of this state are not counted.
        /// </summary>
        private const string FireSnipeLightTypeName = "EntityStates.Railgunner.Weapon.FireSnipeLight";
        private const string GenericBulletBaseStateTypeName = "EntityStates.GenericBulletBaseState";

        /// <summary>
        /// Bound in Init; until then each reader falls back to its built-in default (enabled check
        /// fails, multiplier 1.5, window 0.25 s).
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<float> _window;

        private static ManualLogSource _log;

        private static Type _fireSnipeLightType;
        /// <summary>
        /// Keeps the unresolved-type warning to a single log line, while FirePrefix still retries
        /// resolution on every call.
        /// </summary>
        private static bool _typeFailedLogged;

        // 上一次 HH44 开火的施法者；窗口用来估算"这次伤害是不是它打出去的"。
        private static GameObject _lastFireOwner;
        /// <summary>
        /// Cached at fire time so the mismatch warning can name the shooter without touching the
        /// stored GameObject.
        /// </summary>
        private static string _lastFireOwnerName;
        /// <summary>
        /// True between FirePrefix and FireClearingPostfix for a FireSnipeLight state; while set,
        /// TakeDamagePrefix skips the time-window check entirely.
        /// </summary>
        private static bool _firing;

        private static FieldInfo _outerField;
        private static bool _outerFieldFailedLogged;
        /// <summary>
        /// Starts far in the past so elapsed-time comparisons fail until a real shot is recorded.
        /// </summary>
        private static float _lastFireAt = -999f;
        /// <summary>
        /// One-shot flags: each of these messages is written at most once per session.
        /// </summary>
        private static bool _firstFireLogged;
        private static bool _firstCritLogged;
        private static bool _hitLogged;
        private static bool _mismatchLogged;

        /// <summary>
        /// Throttles repeated crit messages in TakeDamagePrefix to one per 3 seconds.
        /// </summary>
        private static float _lastCritLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("HH44Crit", "Enabled", true,
                "是否让「代号HH44神射手」拥有 Supercharge（默认 R）那样的特性：<b>暴击时最终伤害 ×1.5</b>。\n"
                + "true = 开启（默认）；false = 保持原版（暴击只有原版的 2 倍）。");
            _multiplier = cfg.Bind("HH44Crit", "CritDamageMultiplier", 1.5f,
                "HH44 伤害<b>暴击时</b>额外乘多少倍。\n"
                + "1.5 = 与原版 Supercharge 一致（默认）：原版暴击是 2 倍，开启后变成 2 × 1.5 = 3 倍；\n"
                + "1 = 关闭这个加成；2 = 暴击变成 4 倍。只对 HH44 打出去的那发生效。");
            _window = cfg.Bind("HH44Crit", "FireWindow", 0.25f,
                "判定「这次伤害是 HH44 打出去的」的时间窗口（秒）。\n"
                + "HH44 是即时命中（开火同帧结算伤害），0.25 秒足够覆盖；调大只会让别的主武器伤害更容易被误判。");
        }

        /// <summary>
        /// Reports true while the entry is unbound, whereas TakeDamagePrefix returns immediately
        /// when _enabled is null.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Returns a status suffix; "0.##" trims trailing zeros, so 1.5 prints "1.5" and 2 prints
        /// "2".
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value) return " [HH44暴击:未改动]";
            float m = _multiplier == null ? 1.5f : _multiplier.Value;
            return " [HH44暴击:最终伤害×" + m.ToString("0.##") + "]";
        }

        public static void Patch(Harmony harmony)
        {
            // Selects the overload taking exactly one DamageInfo parameter.
            var takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamage",
                new[] { typeof(DamageInfo) });
            // Failure here does not stop the firing hooks below from being installed; without this
            // prefix they only record state.
            if (takeDamage == null)
            {
                Log(LogLevel.Error, "HH44 暴击伤害补丁失败：找不到 RoR2.HealthComponent.TakeDamage(DamageInfo)。");
            }
            else
            {
                harmony.Patch(takeDamage,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(HH44CritDamage), nameof(TakeDamagePrefix))));
                Log(LogLevel.Info,
                    "补丁已挂载：RoR2.HealthComponent.TakeDamage <- TakeDamagePrefix（HH44 暴击时最终伤害 ×"
                    + (_multiplier == null ? 1.5f : _multiplier.Value).ToString("0.##") + "）");
            }

            // Returning here leaves the TakeDamage prefix active, but _lastFireOwner stays null,
            // so it exits early on every hit.
            Type genericTarget = AccessTools.TypeByName(GenericBulletBaseStateTypeName);
            if (genericTarget == null)
            {
                Log(LogLevel.Error, "HH44 暴击伤害补丁失败：找不到 EntityStates.GenericBulletBaseState。");
                return;
            }

            // Each method is patched independently, so either one alone is enough to record a
            // shot.
            var enter = AccessTools.Method(genericTarget, "OnEnter");
            var fire  = AccessTools.Method(genericTarget, "FireBullet");

            if (enter != null)
            {
                harmony.Patch(enter,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(HH44CritDamage), nameof(FirePrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(HH44CritDamage), nameof(FireClearingPostfix))));
                Log(LogLevel.Info,
                    "补丁已挂载：EntityStates.GenericBulletBaseState.OnEnter <- FirePrefix"
                    + "（在打出伤害之前记录 HH44 开火）");
            }
            if (fire != null)
            {
                harmony.Patch(fire,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(HH44CritDamage), nameof(FirePrefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(HH44CritDamage), nameof(FireClearingPostfix))));
                Log(LogLevel.Info,
                    "补丁已挂载：EntityStates.GenericBulletBaseState.FireBullet <- FirePrefix"
                    + "（真正的那一发，伤害从这里出去）");
            }
            if (enter == null && fire == null)
            {
                Log(LogLevel.Error,
                    "HH44 暴击伤害补丁失败：EntityStates.GenericBulletBaseState 上找不到 OnEnter / FireBullet。");
            }
        }

        /// <summary>FireSnipeLight 开火：给这次开火记下发射者与时间。</summary>
        public static void FirePrefix(EntityStates.GenericBulletBaseState __instance)
        {
            try
            {
                if (__instance == null) return;
                // Retried on every call while unresolved; the warning below is logged only once.
                if (_fireSnipeLightType == null)
                {
                    _fireSnipeLightType = AccessTools.TypeByName(FireSnipeLightTypeName);
                }
                if (_fireSnipeLightType == null)
                {
                    if (!_typeFailedLogged)
                    {
                        _typeFailedLogged = true;
                        Log(LogLevel.Warning,
                            "HH44 暴击伤害未生效：解析不出 " + FireSnipeLightTypeName + "。");
                    }
                    return;
                }
                if (__instance.GetType() != _fireSnipeLightType) return;

                // Yields null if the state machine cannot be reached, in which case nothing is
                // recorded.
                GameObject owner = GetOwnerGameObject(__instance);
                if (owner == null) return;

                // Overwrites any earlier shooter, so with several FireSnipeLight users only the
                // latest one can match in TakeDamagePrefix.
                _lastFireOwner = owner;
                _lastFireOwnerName = owner.name;
                _lastFireAt = Time.time;
                _firing = true;
                if (!_firstFireLogged)
                {
                    _firstFireLogged = true;
                    Log(LogLevel.Info,
                        "HH44 开火已识别到（" + owner.name + "），暴击时最终伤害会额外 ×"
                        + (_multiplier == null ? 1.5f : _multiplier.Value).ToString("0.##") + "。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 暴击伤害：识别开火异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>HealthComponent.TakeDamage 的 Prefix：暴击 + 攻击者就是刚才开火的那台 HH44 → 伤害 ×倍率。</summary>
        public static void TakeDamagePrefix(HealthComponent __instance, ref DamageInfo damageInfo)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;

                GameObject owner = _lastFireOwner;
                if (owner == null) return;
                // Example with window 0.25: shot at t=10.0, hit at 10.2 gives 0.2 ≤ 0.25 and
                // continues; a hit at 10.3 gives 0.3 and returns. A negative setting is clamped to
                // 0.
                if (!_firing)
                {
                    float window = _window == null ? 0.25f : Mathf.Max(0f, _window.Value);
                    if (Time.time - _lastFireAt > window) return;
                }

                GameObject attacker = damageInfo.attacker;
                // Any other attacker inside the window is ignored; the first such case is logged
                // once for diagnosis.
                if (attacker != owner)
                {
                    if (!_mismatchLogged)
                    {
                        _mismatchLogged = true;
                        Log(LogLevel.Warning,
                            "HH44 暴击伤害没吃到窗口内的攻击者：这次 attacker="
                            + (attacker == null ? "空" : attacker.name)
                            + "，而最近一次 HH44 开火的是 " + (_lastFireOwnerName ?? "?") + "。");
                    }
                    return;
                }

                // Logged before the crit check, so the first matching hit is reported whether it
                // crits or not.
                if (!_hitLogged)
                {
                    _hitLogged = true;
                    Log(LogLevel.Info,
                        "HH44 命中已到达伤害结算口：伤害=" + damageInfo.damage.ToString("0.##")
                        + "，暴击=" + (damageInfo.crit ? "是" : "否")
                        + "，伤害类型=" + damageInfo.damageType.damageType.ToString() + "。");
                }

                if (!damageInfo.crit) return;

                float mult = _multiplier == null ? 1.5f : _multiplier.Value;
                // A multiplier of zero or below, or within 0.0001 of 1, leaves the damage
                // untouched.
                if (mult <= 0f || Mathf.Abs(mult - 1f) < 0.0001f) return;

                float before = damageInfo.damage;
                // Example: before = 100 with mult 1.5 gives damageInfo.damage = 150, written back
                // through the ref parameter.
                damageInfo.damage = before * mult;

                // The first boosted crit is always logged; later ones are logged at most every 3
                // seconds.
                if (!_firstCritLogged)
                {
                    _firstCritLogged = true;
                    Log(LogLevel.Info,
                        "HH44 暴击伤害已生效："
                        + before.ToString("0.##") + " -> " + damageInfo.damage.ToString("0.##")
                        + "（×" + mult.ToString("0.##") + "）。");
                }
                else if (Time.time - _lastCritLogAt > 3f)
                {
                    _lastCritLogAt = Time.time;
                    Log(LogLevel.Info,
                        "HH44 暴击：" + before.ToString("0.##") + " -> " + damageInfo.damage.ToString("0.##"));
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 暴击伤害异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        public static void FireClearingPostfix(EntityStates.GenericBulletBaseState __instance)
        {
            try
            {
                // If the type was never resolved, FirePrefix cannot have set _firing, so there is
                // nothing to clear.
                if (_fireSnipeLightType == null || __instance == null) return;
                if (__instance.GetType() == _fireSnipeLightType)
                {
                    _firing = false;
                }
            }
            catch (Exception e)
            {
                // Also cleared on exception, so a stuck flag cannot keep bypassing the time
                // window.
                _firing = false;
                Log(LogLevel.Warning, "HH44 暴击伤害：清理开火标记异常（已忽略）：" + e.GetType().Name);
            }
        }

        /// <summary>
        /// The owner is the GameObject carrying the state's EntityStateMachine; exceptions become
        /// null.
        /// </summary>
        private static GameObject GetOwnerGameObject(object state)
        {
            try
            {
                EntityStateMachine outer = GetOuterMachine(state);
                if (outer == null) return null;
                return outer.gameObject;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning,
                    "HH44 暴击伤害：取施法者异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks EntityState and its base types for an "outer" field and caches it on success.
        /// After one failure the flag stops further lookups, and every later call returns null. The
        /// value is cast with "as", so a non-EntityStateMachine value also yields null.
        /// </summary>
        private static EntityStateMachine GetOuterMachine(object state)
        {
            FieldInfo field = _outerField;
            if (field == null && !_outerFieldFailedLogged)
            {
                Type t = typeof(EntityStates.EntityState);
                while (t != null && field == null)
                {
                    field = t.GetField("outer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    t = t.BaseType;
                }
                if (field == null)
                {
                    _outerFieldFailedLogged = true;
                    Log(LogLevel.Warning, "HH44 暴击伤害未生效：取不到 EntityState.outer 字段。");
                    return null;
                }
                _outerField = field;
            }
            if (field == null) return null;
            return field.GetValue(state) as EntityStateMachine;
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
