/*
 * Pins the main camera's field of view while the local player's HH44 scope, the exact
 * ActiveScopeLight state, is up, and puts the camera's own value back once it comes down. Init
 * binds the two settings and the logger. Patch attaches postfixes to BaseActive.OnEnter and
 * OnExit, which only raise and clear _scopeUp. Tick, run each rendered frame, turns that flag into
 * camera writes, saving the camera's value when holding starts and writing it back when holding
 * ends. Every hook logs and swallows its own exceptions.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 「代号HH44神射手」的近程瞄准镜：HH44 开镜（ActiveScopeLight）期间，把主相机的视野固定成 FieldOfView，
    /// 收镜后把相机原来的视野写回去。M99 的瞄准镜（ActiveScopeHeavy）不受影响。
    ///
    /// 给 EntityStates.Railgunner.Scope.BaseActive 的 OnEnter / OnExit 挂后置补丁记下「开镜 / 收镜」，
    /// 只认精确类型 ActiveScopeLight、且只认本地玩家自己的状态（isAuthority）；相机在每帧的 Tick 里处理。
    /// </summary>
    public static class HH44Scope
    {
        /// <summary>
        /// Both scope types are looked up by name, not referenced directly.
        /// </summary>
        private const string ActiveScopeLightTypeName = "EntityStates.Railgunner.Scope.ActiveScopeLight";
        private const string BaseActiveTypeName = "EntityStates.Railgunner.Scope.BaseActive";

        /// <summary>
        /// Used whenever FieldOfView has not been bound yet.
        /// </summary>
        private const float DefaultFieldOfView = 50f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _fieldOfView;

        private static ManualLogSource _log;

        private static Type _activeScopeLightType;
        /// <summary>
        /// Set after the first failed lazy lookup, so that warning is written once.
        /// </summary>
        private static bool _typeResolveFailedLogged;

        /// <summary>HH44 的近程瞄准镜是否开着（OnEnter 置位，OnExit 清除）。</summary>
        private static bool _scopeUp;
        /// <summary>While the field of view is held, _savedFieldOfView keeps the camera's own value.</summary>
        private static bool _holding;
        /// <summary>
        /// Only meaningful while _holding is true.
        /// </summary>
        private static float _savedFieldOfView;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;

            _enabled = cfg.Bind("HH44Scope", "Enabled", true,
                "是否让「代号HH44神射手」开镜时使用近程瞄准镜的视野。\n"
                + "true = HH44 开镜期间相机视野固定为下面的 FieldOfView，收镜后恢复（默认）；\n"
                + "false = 完全保持原版。M99 的瞄准镜不受影响。");
            _fieldOfView = cfg.Bind("HH44Scope", "FieldOfView", DefaultFieldOfView,
                "HH44 近程瞄准镜开着时相机的视野（度）。默认 50。\n"
                + "填 0 或负数 = 不动相机。");
        }

        public static string Summary()
        {
            // Before Init the settings are missing, and the summary reads as the unchanged game.
            if (_enabled == null || !_enabled.Value) return " [HH44开镜:原版]";
            float fov = _fieldOfView == null ? DefaultFieldOfView : _fieldOfView.Value;
            return " [HH44开镜:视野" + fov.ToString("0.##") + "°]";
        }

        public static void Patch(Harmony harmony)
        {
            // Resolved early for logging; the postfixes resolve it again if this lookup failed.
            _activeScopeLightType = AccessTools.TypeByName(ActiveScopeLightTypeName);
            if (_activeScopeLightType == null)
            {
                Log(LogLevel.Error, "HH44 开镜补丁失败：找不到状态类型 " + ActiveScopeLightTypeName + "。");
            }

            Type baseActive = AccessTools.TypeByName(BaseActiveTypeName);
            // Patching BaseActive reaches every scope state that does not override these methods,
            // light and heavy alike, which is why IsOwnHH44Scope compares the exact type.
            var onEnter = baseActive == null ? null : AccessTools.Method(baseActive, "OnEnter");
            var onExit = baseActive == null ? null : AccessTools.Method(baseActive, "OnExit");
            // Neither postfix is attached unless both methods are found, so _scopeUp can never be
            // raised without a way to clear it.
            if (onEnter == null || onExit == null)
            {
                Log(LogLevel.Error, "HH44 开镜补丁失败：找不到 " + BaseActiveTypeName + ".OnEnter / OnExit。");
                return;
            }

            harmony.Patch(onEnter,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44Scope), nameof(OnEnterPostfix))));
            Log(LogLevel.Info, "补丁已挂载：" + BaseActiveTypeName + ".OnEnter <- HH44Scope.OnEnterPostfix"
                + "（仅对 " + ActiveScopeLightTypeName + " 生效，记下 HH44 开镜）");
            harmony.Patch(onExit,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HH44Scope), nameof(OnExitPostfix))));
            Log(LogLevel.Info, "补丁已挂载：" + BaseActiveTypeName + ".OnExit <- HH44Scope.OnExitPostfix"
                + "（HH44 收镜时恢复相机视野）");
        }

        /// <summary>
        /// Harmony passes the state the method ran on as __instance. Exceptions stop here, so the
        /// game's OnEnter completes as usual.
        /// </summary>
        public static void OnEnterPostfix(EntityStates.EntityState __instance)
        {
            try
            {
                if (IsOwnHH44Scope(__instance)) _scopeUp = true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 开镜识别异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        public static void OnExitPostfix(EntityStates.EntityState __instance)
        {
            try
            {
                // Leaving any other scope, or another body's scope, leaves the flag as it is.
                if (IsOwnHH44Scope(__instance)) _scopeUp = false;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 收镜识别异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>每个渲染帧调用：HH44 开镜期间把相机视野压在 FieldOfView，收镜后写回一次原值。</summary>
        public static void Tick()
        {
            try
            {
                float fov = _fieldOfView == null ? DefaultFieldOfView : _fieldOfView.Value;
                // Holding needs Enabled, a raised scope and a positive angle. Setting FieldOfView
                // to 0 or less, or switching Enabled off mid-scope, makes hold false, and the next
                // Tick restores the camera.
                bool hold = _enabled != null && _enabled.Value && _scopeUp && fov > 0f;
                // With nothing to hold and nothing to restore, Tick returns before looking up a
                // camera.
                if (!hold && !_holding) return;

                Camera camera = Camera.main;
                // Without a main camera nothing changes, not even _holding, so a pending restore
                // waits until a camera exists.
                if (camera == null) return;
                if (!hold)
                {
                    _holding = false;
                    // Restored once only: _holding goes false, so later frames take the early
                    // return.
                    camera.fieldOfView = _savedFieldOfView;
                    Log(LogLevel.Info, "HH44 收镜：相机视野恢复为 " + _savedFieldOfView.ToString("0.##") + "°。");
                    return;
                }
                if (!_holding)
                {
                    // The camera's own value is taken once, when holding starts, so the held value is
                    // never mistaken for it.
                    _holding = true;
                    _savedFieldOfView = camera.fieldOfView;
                    Log(LogLevel.Info, "HH44 开镜：相机视野 " + _savedFieldOfView.ToString("0.##") + "° -> "
                        + fov.ToString("0.##") + "°（近程瞄准镜）。");
                }
                // Written every frame while held, so a field of view set elsewhere in between is
                // replaced again. For a 60° camera and FieldOfView 50, the first held frame saves
                // 60 and writes 50, later frames write 50, and the first frame after OnExit writes
                // 60 back.
                camera.fieldOfView = fov;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "HH44 开镜视野异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        private static bool IsOwnHH44Scope(EntityStates.EntityState state)
        {
            // Only states this game instance has authority over count, which keeps other players'
            // scopes from moving this camera.
            if (state == null || !state.isAuthority) return false;
            if (_activeScopeLightType == null)
            {
                // Retried on each call while unresolved, so a type that becomes resolvable later
                // still takes effect.
                _activeScopeLightType = AccessTools.TypeByName(ActiveScopeLightTypeName);
                if (_activeScopeLightType == null)
                {
                    if (!_typeResolveFailedLogged)
                    {
                        _typeResolveFailedLogged = true;
                        Log(LogLevel.Warning, "HH44 开镜未生效：解析不出 " + ActiveScopeLightTypeName + "。");
                    }
                    return false;
                }
            }
            // An exact type match, so the M99's ActiveScopeHeavy is left alone.
            return state.GetType() == _activeScopeLightType;
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages sent before Init are dropped.
            if (_log != null) _log.Log(level, message);
        }
    }
}
