/*
 * Adds timed Frost buff stacks to a living victim hit by a Railgunner attack whose damage carries
 * the Freeze2s flag, on top of the game's own freeze. Init binds the switch, the stack count and
 * the duration. Patch then hooks OnHitEnemyPostfix after GlobalEventManager.OnHitEnemy, and the
 * postfix reads the damage info and the victim from the raw argument array. The work happens only
 * on the server, and only when the DLC2 Frost buff resolves. Static flags and counters limit
 * logging to a first message plus occasional totals.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    /// <summary>
    /// 「低温充能」（磁轨炮手的替代 R，2000% 伤害的那组技能）：命中目标时让它获得几层「霜冻」。
    ///
    /// 原版只挂一个 2 秒的「冰冻」；这里额外往目标身上叠 N 层「霜冻」（DLC2 的霜冻 buff），
    /// 每层独立计时（默认 4 层 × 10 秒）。原版的「2 秒冰冻」照常生效。
    ///
    /// 只认带 Freeze2s 伤害类型位的命中，且攻击者的名字含 RailgunnerBody。
    /// </summary>
    public static class CryochargeFrost
    {
        private const string RailgunnerBodyName = "RailgunnerBody";

        /// <summary>
        /// These entries are null until Init runs; the postfix then does nothing, while Stacks and
        /// StackDuration fall back to 4 stacks and 10 seconds.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _stacks;
        private static ConfigEntry<float> _duration;
        private static ManualLogSource _log;
        /// <summary>
        /// _appliedLogged and _frostMissingLogged make their messages appear once each.
        /// _appliedCount and _lastLogAt drive a running total logged at most every five seconds;
        /// the -999 start lets the first check pass.
        /// </summary>
        private static bool _appliedLogged;
        private static bool _frostMissingLogged;
        private static int _appliedCount;
        private static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("Cryocharge", "Enabled", true,
                "是否让「低温充能」（替代 R，2000% 伤害）在命中时给予目标「霜冻」。\n" +
                "true = 命中即叠霜冻；false = 完全保持原版（只有原版的 2 秒冰冻）。");
            _stacks = cfg.Bind("Cryocharge", "FrostStacks", 4,
                "每次命中给几层霜冻。4 = 一次命中 4 层。\n" +
                "提示：霜冻叠到 6 层会由游戏本体自动转成冰冻；\n" +
                "想让低温充能「一发冻住」，把这里填 6 或更多（穿透打多个目标也是各给这么多次）。");
            _duration = cfg.Bind("Cryocharge", "FrostDuration", 10f,
                "每层霜冻的持续时间（秒）。10 = 命中后 10 秒内一直挂着这些层。");
        }

        /// <summary>低温充能霜冻是否开启（给控制台 `status` 打印用）。</summary>
        public static bool IsEnabled
        {
            // Treats a missing entry, before Init, as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [低温充能:原版未改动]";
            }
            return " [低温充能:命中给" + Stacks() + "层霜冻×" + StackDuration().ToString("0.##") + "秒]";
        }

        public static void Patch(Harmony harmony)
        {
            MethodInfo postfix = AccessTools.Method(typeof(CryochargeFrost), "OnHitEnemyPostfix");
            // If the hook target cannot be found, the method logs an error and returns without
            // patching, so hit handling is left unchanged.
            MethodInfo target = AccessTools.Method(typeof(GlobalEventManager), "OnHitEnemy");
            if (target == null)
            {
                Log(LogLevel.Error, "「低温充能霜冻」补丁失败：找不到 RoR2.GlobalEventManager.OnHitEnemy。");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            Log(LogLevel.Info, "补丁已挂载：RoR2.GlobalEventManager.OnHitEnemy <- OnHitEnemyPostfix（低温充能命中后补霜冻）");
        }

        /// <summary>OnHitEnemy 的后置补丁：命中后若致伤的是磁轨炮手的低温充能，往目标身上叠霜冻。</summary>
        public static void OnHitEnemyPostfix(object[] __args)
        {
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    return;
                }
                if (!NetworkServer.active)
                {
                    return; // buff 由服务端挂；联机客户端不管
                }
                // Harmony fills __args with the patched method's arguments in order. The first is
                // taken as the DamageInfo and the second as the victim GameObject; anything else
                // ends the call.
                if (__args == null || __args.Length < 2)
                {
                    return;
                }
                DamageInfo info = __args[0] as DamageInfo;
                GameObject victim = __args[1] as GameObject;
                if (info == null || victim == null)
                {
                    return;
                }

                // 只认带 Freeze2s 位的命中。
                if ((info.damageType.damageType & DamageType.Freeze2s) == 0)
                {
                    return;
                }

                // 只管磁轨炮手。
                GameObject atkObj = info.attacker;
                // The attacker needs a CharacterBody whose object name contains RailgunnerBody in
                // any case, so clone names with a suffix still match. Damage without an attacker
                // is skipped.
                CharacterBody atkBody = atkObj == null ? null : atkObj.GetComponent<CharacterBody>();
                if (atkBody == null)
                {
                    return;
                }
                if (atkBody.name == null || atkBody.name.IndexOf(RailgunnerBodyName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                // Resolved on every hit; when it is null the warning is logged once and the hit is
                // skipped.
                BuffDef frost = DLC2Content.Buffs.Frost;
                if (frost == null)
                {
                    if (!_frostMissingLogged)
                    {
                        _frostMissingLogged = true;
                        Log(LogLevel.Warning, "低温充能霜冻未生效：DLC2Content.Buffs.Frost 取不到（可能没装 DLC2）。");
                    }
                    return;
                }

                CharacterBody body = victim.GetComponent<CharacterBody>();
                // Dead victims, and victims without a health component, are skipped so no buffs go
                // onto them.
                if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                {
                    return;
                }

                // A zero or negative setting gives no stacks, and the hit is not counted.
                int n = Stacks();
                if (n <= 0)
                {
                    return;
                }
                float t = StackDuration();
                // 每层单独计时。
                for (int i = 0; i < n; i++)
                {
                    // Each AddTimedBuff call adds its own stack with its own timer, so one hit
                    // with the defaults adds 4 stacks lasting 10 seconds each.
                    body.AddTimedBuff(frost, t);
                }
                _appliedCount++;

                if (!_appliedLogged)
                {
                    _appliedLogged = true;
                    Log(LogLevel.Info, "低温充能已给予霜冻：" + n + " 层 × " + t.ToString("0.##") + " 秒 -> " + body.name + "（原版的 2 秒冰冻照常生效）。");
                }
                else if (Time.time - _lastLogAt > 5f)
                {
                    // After the first detailed message, the running total is logged only when more
                    // than five seconds have passed since the last total.
                    _lastLogAt = Time.time;
                    LogThrottled("低温充能霜冻累计生效 " + _appliedCount + " 次。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "「低温充能霜冻」命中后处理异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static int Stacks()
        {
            int n = _stacks == null ? 4 : _stacks.Value;
            // Negative settings are clamped to 0, which the caller treats as no effect.
            return Math.Max(0, n);
        }

        private static float StackDuration()
        {
            float t = _duration == null ? 10f : _duration.Value;
            // Durations at or below 0.05 seconds become 0.05, so a zero or negative setting still
            // gives a brief, positive timer.
            return t > 0.05f ? t : 0.05f;
        }

        private static void LogThrottled(string message)
        {
            // Only forwards to Log; the five-second limit is enforced by the caller.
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
