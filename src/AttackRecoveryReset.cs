/*
 * Ends the caster's current attack recovery when a time stop begins, by sending its Weapon state
 * machine back to its main state on the server. With ResetReload on, it does the same for a
 * Reloading state on the Reload machine. Init must run first to bind the three config entries;
 * until then they are null, OnTimeStopBegun does nothing and Summary reports the feature as off.
 * States are matched by a case-insensitive substring of their runtime class name against keywords
 * split from config. Each call acts once on whatever state is current, so later player input is
 * left alone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    /// <summary>
    /// 「极性力场装置」生效的瞬间，把磁轨炮手「当前这次攻击」的后摇（收枪动作 / 拉栓）重置掉——攻击瞬间结束，
    /// 马上就能继续攻击。
    ///
    /// 每施放一次技能，只清一次（只在 OnTimeStopBegun 这一刻发生），之后玩家自己发起的动作照常执行。
    ///
    /// 磁轨炮手同时挂着两个状态机：
    ///   - customName == "Weapon" 的那个：普攻 / 副射击 / 拉栓 / 蓄力；
    ///   - customName == "Reload" 的那个：独立的「装填」状态机（狙击打完会进 Reloading，由 ResetReload 控制要不要一并跳过）。
    /// 状态按「类名」匹配（类名是常量，不受本地化影响）。
    /// </summary>
    public static class AttackRecoveryReset
    {
        /// <summary>
        /// Compared ordinally with EntityStateMachine.customName, so the case must match exactly,
        /// and FindMachine returns the first machine with this name.
        /// </summary>
        private const string WeaponMachineName = "Weapon";
        // 装填的状态机：狙击打完之后会去这台进 Reloading。
        private const string ReloadMachineName = "Reload";
        // 默认那组「这次攻击的后摇」状态的类名关键字（类名里包含即匹配）：
        //   - FireSnipe：狙击射击后的那段收枪动作；
        //   - ActiveReload：拉栓；
        //   - FirePistol：主武器射击。
        private const string DefaultStates = "FireSnipe,ActiveReload,FirePistol";
        // 装填状态机里那个「空枪 + 等恢复」的状态类名。
        private const string ReloadingStateName = "Reloading";

        /// <summary>
        /// These entries stay null until Init; every reader checks for null and falls back to
        /// disabled, DefaultStates, or no reload reset.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _states;
        private static ConfigEntry<bool> _resetReload;
        private static ManualLogSource _log;
        /// <summary>
        /// Set by the first call that reaches the state machines, so the machine list is logged
        /// once for the life of the loaded class, not once per character.
        /// </summary>
        private static bool _listedOnce;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("AttackRecovery", "ResetAttackRecovery", true,
                "「极性力场装置」生效的瞬间，是否重置一次<b>当前这次攻击的后摇</b>。\n" +
                "true = 重置（默认）：开枪 / 狙击打出去之后的收枪动作与拉栓会被立刻收尾，你能马上接着开火；\n" +
                "false = 保持原版，后摇照常播完。\n" +
                "每次施放只清一次（触发一次清一次），不会持续干预你的操作。");
            _states = cfg.Bind("AttackRecovery", "ResetAttackRecoveryStates", DefaultStates,
                "上面那项开启时，只清理「状态类名里含这些关键字」的状态（逗号分隔）。\n" +
                "默认 FireSnipe,ActiveReload,FirePistol —— 也就是狙击的射击后摇（FireSnipeHeavy / Light / Super / Cryo）、\n" +
                "拉栓（ActiveReload）与主武器射击（FirePistol）。\n" +
                "蓄力 / 起手（WindupSnipe、ChargeSnipe）与开镜不在列表里，所以蓄力途中按 Shift 不会被打断。");
            _resetReload = cfg.Bind("AttackRecovery", "ResetReload", false,
                "是否连<b>装填</b>也一起重置（默认关闭）。\n" +
                "装填是另一套机制：狙击打完之后 Reload 状态机会进入 Reloading，它一进来就把主武器\n" +
                "SetSkillOverride 成「空枪」，要等它结束才恢复 —— 这才是射击后最影响手感的那段等待。\n" +
                "true = 把这段也一起跳过（打断时它自己会 UnsetSkillOverride，主武器立刻可用）；\n" +
                "false = 只清攻击后摇，装填照常（默认）。");
        }

        /// <summary>
        /// The cheap config and server checks run before any component lookup. Any exception is
        /// caught and logged as a warning, so a failure here never propagates to the caller.
        /// </summary>
        public static void OnTimeStopBegun(CharacterBody caster)
        {
            try
            {
                if (caster == null || _enabled == null || !_enabled.Value)
                {
                    return;
                }
                if (!NetworkServer.active)
                {
                    return; // 只在服务端重置
                }

                // Keywords are split from config again on every call, so an edited setting applies
                // to the next activation. An empty value, or one made only of separators, gives no
                // keywords and ends the call.
                List<string> keywords = Split(_states == null ? DefaultStates : _states.Value);
                if (keywords.Count == 0)
                {
                    return;
                }

                EntityStateMachine[] machines = caster.GetComponents<EntityStateMachine>();
                if (machines == null || machines.Length == 0)
                {
                    return;
                }
                if (!_listedOnce)
                {
                    _listedOnce = true;
                    // The listing runs before any reset, so it records the states as they were at
                    // the moment of activation.
                    ListMachines(machines);
                }

                // 1) 主状态机（Weapon）：射击后的后摇 / 拉栓。
                EntityStateMachine weapon = FindMachine(machines, WeaponMachineName);
                if (weapon != null)
                {
                    ResetIfMatch(weapon, keywords, "攻击后摇");
                }

                // 2) 装填状态机（Reload）：狙击打完会进 Reloading。
                if (_resetReload != null && _resetReload.Value)
                {
                    // The Reload machine is checked only against the fixed name Reloading,
                    // regardless of the configurable keyword list.
                    EntityStateMachine reload = FindMachine(machines, ReloadMachineName);
                    if (reload != null)
                    {
                        ResetIfMatch(reload, new List<string> { ReloadingStateName }, "装填");
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "重置攻击后摇异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>当前状态若是「需要重置的攻击后摇状态」就把它收尾（SetNextStateToMain），让下一帧切回主状态。</summary>
        private static void ResetIfMatch(EntityStateMachine machine, List<string> keywords, string what)
        {
            // Matching is a case-insensitive substring test, so the keyword FireSnipe matches
            // FireSnipeHeavy, FireSnipeLight and any other class name containing it. A null state
            // or a non-matching one leaves the machine alone; a match is sent to the main state
            // and logged.
            EntityState current = machine.state;
            if (current == null)
            {
                return;
            }
            string typeName = current.GetType().Name; // 类名是常量，不受本地化影响
            if (!Contains(keywords, typeName))
            {
                return;
            }
            // 把「这次攻击的后摇」直接跳过去：状态机切回主状态，玩家可以马上接着攻击。
            machine.SetNextStateToMain();
            Log(LogLevel.Info, "极性力场：已重置" + what + "（" + machine.customName + " 上的 " + typeName + "），现在可以马上接着攻击。");
        }

        /// <summary>按自定义名字找一台状态机（忽略 null）。</summary>
        private static EntityStateMachine FindMachine(EntityStateMachine[] all, string customName)
        {
            // Null entries are skipped; if no machine has the name, null is returned and the
            // caller skips that step.
            foreach (EntityStateMachine m in all)
            {
                if (m != null && string.Equals(m.customName, customName, StringComparison.Ordinal))
                {
                    return m;
                }
            }
            return null;
        }

        private static List<string> Split(string raw)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(raw))
            {
                return list;
            }
            // Splits on the ASCII comma, the full-width comma, the semicolon and the space, so
            // "FireSnipe, ActiveReload" gives two keywords; Trim and the length check drop
            // anything left empty.
            foreach (string part in raw.Split(new[] { ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string k = part.Trim();
                if (k.Length > 0)
                {
                    list.Add(k);
                }
            }
            return list;
        }

        private static bool Contains(List<string> keywords, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (string k in keywords)
            {
                // Returns on the first keyword found anywhere in the name; an empty keyword list
                // always gives false.
                if (value.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>第一次重置时把这台角色身上所有状态机的「当前状态类名」写进日志，便于核对默认关键字是否有效。</summary>
        private static void ListMachines(EntityStateMachine[] all)
        {
            try
            {
                // Builds one line of customName=class name pairs for the non-null machines,
                // writing a placeholder for a machine with no state. Failures are only logged
                // because the output is diagnostic.
                StringBuilder sb = new StringBuilder();
                sb.Append("磁轨炮手身上的状态机：");
                foreach (EntityStateMachine m in all)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    sb.Append(m.customName);
                    sb.Append('=');
                    sb.Append(m.state == null ? "空" : m.state.GetType().Name);
                    sb.Append("  ");
                }
                Log(LogLevel.Info, sb.ToString());
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "列出状态机异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Reports only whether the reset is on, not the keyword list or ResetReload, and gives the
        /// off text before Init.
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [重置后摇:关]";
            }
            return " [重置后摇:每次生效重置一次]";
        }

        /// <summary>
        /// Drops messages silently when Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
