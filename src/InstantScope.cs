/*
 * Skips the scope wind-up by setting the wind-up state's duration field to 0 in a postfix on
 * BaseWindUp.OnEnter, after the game's OnEnter has computed that duration. Init binds the Enabled
 * setting and the logger. Patch attaches the postfix. The field is found by reflection on first
 * use and then kept.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SolbeVan
{
    /// <summary>
    /// 瞬间开镜：M99 与 HH44 开镜时都要先走一段前摇（EntityStates.Railgunner.Scope.BaseWindUp）。
    /// 本类在 BaseWindUp.OnEnter 之后把 duration 写成 0，状态机下一个物理帧就直接进入开镜状态。
    /// </summary>
    public static class InstantScope
    {
        private const string BaseWindUpTypeName = "EntityStates.Railgunner.Scope.BaseWindUp";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        private static Type _windUpType;
        private static FieldInfo _durationField;
        private static bool _firstLogged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("InstantScope", "Enabled", true,
                "是否让开镜（M99 的瞄准镜与 HH44 的近程瞄准镜）瞬间完成、跳过开镜前摇。\n"
                + "true = 按下即开镜（默认）；\n"
                + "false = 与原版一致，先播完前摇再进入开镜状态。");
        }

        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value) return " [开镜:原版]";
            return " [瞬间开镜:开]";
        }

        /// <summary>
        /// _windUpType is kept for the postfix's field lookup; without the type or its OnEnter
        /// nothing is patched.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            _windUpType = AccessTools.TypeByName(BaseWindUpTypeName);
            var onEnter = _windUpType == null ? null : AccessTools.Method(_windUpType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Error, "瞬间开镜补丁失败：找不到 " + BaseWindUpTypeName + ".OnEnter。");
                return;
            }

            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(InstantScope), nameof(OnEnterPostfix))));
            Log(LogLevel.Info,
                "补丁已挂载：" + BaseWindUpTypeName + ".OnEnter <- InstantScope.OnEnterPostfix（开镜前摇时长清零）");
        }

        /// <summary>开镜前摇的 OnEnter：原版已经按攻速算好 duration 之后，把它改成 0。</summary>
        public static void OnEnterPostfix(object __instance)
        {
            try
            {
                // Enabled is read on each call, so switching it off restores the normal wind-up
                // from the next scope on.
                if (_enabled == null || !_enabled.Value || __instance == null) return;

                // The field lives on BaseWindUp, not on the light / heavy wind-up that derives from it.
                if (_durationField == null) _durationField = AccessTools.Field(_windUpType, "duration");
                // With no duration field, the wind-up keeps its own length.
                if (_durationField == null) return;
                // OnEnter has already set duration = baseDuration / attackSpeedStat, for example
                // 0.5 / 1 = 0.5 s. At 0, a wind-up that ends once fixedAge >= duration moves on at
                // its first physics frame.
                _durationField.SetValue(__instance, 0f);

                // Only the first wind-up it shortens is logged.
                if (!_firstLogged)
                {
                    _firstLogged = true;
                    Log(LogLevel.Info, "瞬间开镜已生效：" + __instance.GetType().Name + " 的前摇已跳过。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "瞬间开镜异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }
    }
}
