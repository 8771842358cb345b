/*
 * Greys out the screen during a time stop by driving the weight of its own global
 * PostProcessVolume, whose ColorGrading saturation is fixed at -100. Update must be called every
 * frame with the active flag. It moves the weight toward the configured strength or toward zero at
 * the fade speed, builds the volume lazily the first time weight is needed, and hides the host
 * once it has fully faded out. Clear snaps the weight to zero and hides the host at once. All
 * state is static, so one volume is shared across scene loads.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace SolbeVan
{
    /// <summary>
    /// 时间停止期间给整个画面加一个「黑白（去色）」滤镜：时间凝固时，画面变成没有颜色的黑白。
    ///
    /// 做法：自己建一个全局的后处理体（PostProcessVolume + ColorGrading.saturation = -100），
    /// 每帧按是否处于时间停止平滑调整它的权重——只在冻结时画面才是灰的。
    /// </summary>
    public static class GrayscaleFilter
    {
        private const float DefaultStrength = 100f;
        private const float DefaultFadeSpeed = 6f;

        /// <summary>
        /// These entries are null before Init; Update then treats the filter as enabled at full
        /// strength with the default fade speed.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _strength;
        private static ConfigEntry<float> _fadeSpeed;
        private static ManualLogSource _log;

        /// <summary>
        /// Created together by EnsureVolume and kept across scene loads.
        /// </summary>
        private static GameObject _host;
        private static PostProcessVolume _volume;
        private static PostProcessProfile _profile;
        private static ColorGrading _grading;
        private static float _weight;      // 当前全局权重（0 = 无滤镜，1 = 满强度）
        private static float _target;      // 目标权重（config 强度 / 0）
        private static bool _logged;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            _log = logger;
            _enabled = cfg.Bind("GrayscaleFilter", "Enabled", true,
                "时间停止期间是否给画面加黑白（去色）滤镜。true = 时间停止时整个画面变成黑灰白；\n" +
                "false = 画面颜色照常。");
            _strength = cfg.Bind("GrayscaleFilter", "Strength", DefaultStrength,
                "去色强度（0 ~ 100）。100 = 完全黑白；0 = 没有变化；\n" +
                "中间值（比如 70）是「大部分褪色、还留一点颜色」。");
            _fadeSpeed = cfg.Bind("GrayscaleFilter", "FadeSpeed", DefaultFadeSpeed,
                "滤镜淡入淡出的速度（每秒变化多少）。6 = 约 0.17 秒完成过渡；\n" +
                "填得越大越干脆，填 0.5 会慢慢褪色。");
        }

        /// <summary>
        /// 每帧调用：active 表示「凝固开始后、还没恢复」，
        /// 据此计算目标强度并做平滑淡入淡出。
        /// </summary>
        public static void Update(bool active)
        {
            try
            {
                bool enabled = _enabled == null || _enabled.Value;
                // Strength is clamped to 0–100 and divided by 100 for the target, so a setting of
                // 70 gives a target weight of 0.7. Fade speed is kept at 0.01 per second or more,
                // so the weight always moves.
                float strength = _strength == null ? DefaultStrength : Mathf.Clamp(_strength.Value, 0f, DefaultStrength);
                float fadeSpeed = _fadeSpeed == null ? DefaultFadeSpeed : Mathf.Max(0.01f, _fadeSpeed.Value);
                _target = enabled && active ? strength / DefaultStrength : 0f;

                // When nothing is shown and nothing is wanted, the host is hidden and the method
                // returns before EnsureVolume, so no volume exists until the filter is first
                // needed.
                if (Mathf.Approximately(_weight, _target) && _weight <= 0f)
                {
                    if (_host != null && _host.activeSelf)
                    {
                        _host.SetActive(false);
                    }
                    return;
                }

                // MoveTowards steps by fadeSpeed times the unscaled frame time, so the fade
                // ignores Time.timeScale and never overshoots. At speed 6, a full fade from 0 to 1
                // takes about 0.17 seconds.
                _weight = Mathf.MoveTowards(_weight, _target, fadeSpeed * Time.unscaledDeltaTime);
                if (!EnsureVolume())
                {
                    return;
                }
                if (!_host.activeSelf)
                {
                    _host.SetActive(true);
                }
                // Weight, priority, the global flag and saturation are written every frame, so
                // values changed elsewhere are restored on the next update.
                _volume.weight = _weight;
                _volume.priority = 10000f;
                _volume.isGlobal = true;
                if (_grading != null)
                {
                    _grading.saturation.Override(-100f);
                }

                if (!_logged)
                {
                    _logged = true;
                    Log(LogLevel.Info, "黑白滤镜已就绪：全局 PostProcessVolume + ColorGrading（saturation -100，强度 " + strength.ToString("0.#") + "%）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "黑白滤镜更新异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>手动把滤镜立刻归零并关闭。</summary>
        public static void Clear()
        {
            // Resetting both weight and target makes the next Update with active false take the
            // early-return path and keep the host hidden.
            _weight = 0f;
            _target = 0f;
            if (_host != null)
            {
                _host.SetActive(false);
            }
        }

        private static bool EnsureVolume()
        {
            // Returns early once both objects exist; a destroyed host compares equal to null in
            // Unity, so it is rebuilt.
            if (_volume != null && _host != null)
            {
                return true;
            }
            try
            {
                _host = new GameObject("SparkleGrayscaleVolume");

                // 图层：沿用场景里已有后处理体所在的层，找不到就用主相机的层。
                _host.layer = PickLayer();
                // DontDestroyOnLoad keeps the volume alive across scene changes, so it is built
                // once rather than once per stage.
                UnityEngine.Object.DontDestroyOnLoad(_host);

                _volume = _host.AddComponent<PostProcessVolume>();
                _volume.isGlobal = true;
                _volume.priority = 10000f;     // 压过场景里其他后处理体
                _volume.weight = 0f;

                // The profile is created at runtime and assigned as the shared profile, so no
                // asset file is needed.
                _profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                _grading = _profile.AddSettings<ColorGrading>();
                _grading.active = true;
                _grading.enabled.Override(true);
                _grading.saturation.Override(-100f);
                _volume.sharedProfile = _profile;
                return true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "黑白滤镜创建失败（已放弃）：" + e.GetType().Name + " " + e.Message);
                // Clearing the references makes a later Update try to build the volume again.
                _volume = null;
                _host = null;
                return false;
            }
        }

        /// <summary>找一个合适的层：优先跟场景里任一已存在的 PostProcessVolume 同层。</summary>
        private static int PickLayer()
        {
            try
            {
                // Uses the layer of the first other PostProcessVolume found. Any exception in the
                // search is ignored, and the main camera's layer is used instead, or layer 0 when
                // there is no main camera.
                foreach (PostProcessVolume pv in UnityEngine.Object.FindObjectsOfType<PostProcessVolume>())
                {
                    if (pv != null && pv.gameObject != null && pv.gameObject != _host)
                    {
                        return pv.gameObject.layer;
                    }
                }
            }
            catch (Exception)
            {
            }
            Camera main = Camera.main;
            return main == null ? 0 : main.gameObject.layer;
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
