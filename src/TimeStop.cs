/*
 * Runs one timed time stop at a time, either by freezing other bodies and projectiles object by
 * object, by slowing global Time.timeScale while boosting the caster back to normal speed, or
 * both. Start stores the caster and options in shared static fields and applies the chosen modes.
 * Tick, called each frame, ends the effect on timeout, stage change or caster death; otherwise it
 * reasserts the scale, recompensates the caster and refreezes newcomers. A Harmony postfix on
 * CharacterBody.RecalculateStats multiplies the caster's stats while boosting. End unfreezes
 * recorded targets, then restores fall-damage state, the time scale and the caster's values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;

namespace SolbeVan
{
    /// <summary>
    /// 「时间停止」极性力场用的共享工具。
    ///
    /// 两种做法可单独或一起使用：
    /// Freeze：逐对象冻结（禁用行为脚本、把动画速度设成 0、暂停粒子、把刚体定住）；
    /// Scale：把全局 Time.timeScale 压低，再把施法者的移速、攻速、加速度、重力、转身和冷却补偿回正常水平。
    /// 施法者自己始终不受影响。
    /// </summary>
    public static class TimeStop
    {
        /// <summary>
        /// Start trims the mode and compares it case-insensitively. Any string matching neither
        /// Freeze nor Scale, such as "Both" or "foo", enables both mechanisms, and a null or empty
        /// mode means Scale.
        /// </summary>
        public const string ModeFreeze = "Freeze";
        public const string ModeScale = "Scale";
        public const string ModeBoth = "Both";

        /// <summary>
        /// Set by Init; while it is null, Log drops every message silently.
        /// </summary>
        private static ManualLogSource _log;

        // —— 当前这一轮时间停止的状态 ——
        private static CharacterBody _caster;
        private static GameObject _casterObject;
        /// <summary>
        /// Stays Neutral when the caster has no team component. With allies excluded from freezing,
        /// neutral bodies are then spared.
        /// </summary>
        private static TeamIndex _casterTeam = TeamIndex.Neutral;
        /// <summary>
        /// Deadline in unscaled time. A positive value means active, and IsActive, Caster,
        /// IsBoosting and Tick all test it; End writes 0.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Start resets this to 0, so the first Tick after Start refreezes right away when a
        /// refresh interval is given.
        /// </summary>
        private static float _nextRefresh;
        private static bool _freezeProjectiles = true;
        private static bool _freezeAllies = true;
        /// <summary>
        /// Tick compares Stage.instance against this reference and ends the effect as soon as they
        /// differ.
        /// </summary>
        private static Stage _startStage;
        /// <summary>
        /// Never reset, so only the first Start in the process logs its summary line.
        /// </summary>
        private static bool _logged;

        // 时间缩放模式需要的状态
        private static bool _useFreeze;
        private static bool _useScale;
        /// <summary>
        /// Start clamps this to the range 0.0005 to 1 before deriving _boost.
        /// </summary>
        private static float _timeScale = 0.01f;
        /// <summary>
        /// Saved by EnterScale and written back by ExitScale.
        /// </summary>
        private static float _savedTimeScale = 1f;
        private static float _savedFixedDelta = 0.02f;
        /// <summary>
        /// Guards the save and restore so the original time scale is captured once per round and
        /// restored once.
        /// </summary>
        private static bool _scaleApplied;
        private static float _boost = 1f;            // = 1 / _timeScale：世界被放慢到几分之一，施法者就同比变快
        private static bool _compensateJump;
        private static float _baseGravityScale = 1f; // 施法者自身的重力倍率，解冻时按回去
        private static float _baseTurnSpeed = 720f;  // 施法者自身的转身速度，解冻时按回去
        private static float _compensatedMoveSpeed;  // 最近一次补偿后的移速，用来侦测「游戏把速度重算回去了」
        /// <summary>
        /// These flags make CompensateCaster capture the base gravity and turn speed only once per
        /// round. The Restore methods clear them so the next round captures fresh values.
        /// </summary>
        private static bool _gravityCaptured;
        private static bool _turnCaptured;
        private static bool _scaleLogged;
        private static bool _compensateLogged;

        /// <summary>
        /// IsProtected compares the short runtime type name against this set, so any type with one
        /// of these names stays enabled when its object is frozen, whatever its namespace.
        /// </summary>
        private static readonly HashSet<string> ProtectedTypeNames = new HashSet<string>
        {
            "HurtBoxGroup",
            "HealthBar",
            "PositionIndicator",
            "VFXAttributes",
            "ProjectileGhostController",
            "ModelPanelParameters",
            "HudElement",
            "NetworkIdentity",
            "NetworkTransform",
            "NetworkAnimator",
            "AIOwnership"
        };

        /// <summary>
        /// Holds one restore record per frozen object, in freezing order, and End unfreezes from
        /// it.
        /// </summary>
        private static readonly List<FrozenTarget> _frozen = new List<FrozenTarget>();
        /// <summary>
        /// Lets the repeated FreezeExisting sweeps skip objects that are already frozen, so no
        /// object gets a second record.
        /// </summary>
        private static readonly HashSet<GameObject> _frozenObjects = new HashSet<GameObject>();
        /// <summary>
        /// Maps each caster animator to its speed before boosting. CompensateCaster uses it to tell
        /// its own multiplied value from one the game wrote, and RestoreCasterVisuals writes it
        /// back.
        /// </summary>
        private static readonly Dictionary<Animator, float> _animatorBases = new Dictionary<Animator, float>();
        /// <summary>
        /// Ensures each of the caster's projectiles is multiplied once per round and divided back
        /// once at exit.
        /// </summary>
        private static readonly HashSet<ProjectileSimple> _boostedProjectiles = new HashSet<ProjectileSimple>();
        /// <summary>
        /// Caches backing-field lookups by property name, null results included, so a missing field
        /// is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _statFields = new Dictionary<string, FieldInfo>();
        /// <summary>
        /// When true, Start forces a stat recalculation, and CompensateCaster forces another when
        /// move speed falls well below the compensated value.
        /// </summary>
        public static bool ForceCompensate = true;
        private static bool _ignoreFallDamage;
        private static object _fallBuff;            // 官方的「无视摔落伤害」buff（GlobalEventManager.IgnoreFallDamage），找不到就为 null
        /// <summary>
        /// Makes the reflection lookup in FallDamageBuff run once per process, even when it finds
        /// nothing.
        /// </summary>
        private static bool _fallBuffLooked;
        private static bool _fallBuffApplied;
        /// <summary>
        /// Holds the raw bodyFlags value from before SetBodyFlag first changed it; _bodyFlagsSaved
        /// marks that it holds something to restore.
        /// </summary>
        private static int _savedBodyFlagsRaw;
        private static bool _bodyFlagsSaved;
        private const int BodyFlagIgnoreFallDamage = 1; // = 1 << 0，CharacterBody.BodyFlags.IgnoreFallDamage

        /// <summary>
        /// Holds the restore snapshot for one frozen object. animators and animatorSpeeds are
        /// parallel lists read by the same index.
        /// </summary>
        private sealed class FrozenTarget
        {
            public GameObject gameObject;
            public Rigidbody rigidbody;
            /// <summary>
            /// Freeze records a rigidbody only when it is not kinematic, so this is false for every
            /// recorded rigidbody.
            /// </summary>
            public bool rigidbodyWasKinematic;
            public Vector3 rigidbodyVelocity;
            public Vector3 rigidbodyAngularVelocity;
            public List<MonoBehaviour> disabled = new List<MonoBehaviour>();
            public List<Animator> animators = new List<Animator>();
            public List<float> animatorSpeeds = new List<float>();
            public List<ParticleSystem> particles = new List<ParticleSystem>();
        }

        /// <summary>
        /// Only stores the logger; call it before the other methods so their messages are not lost.
        /// </summary>
        public static void Init(ManualLogSource logger)
        {
            _log = logger;
        }

        public static bool IsActive
        {
            get { return _until > 0f; }
        }

        /// <summary>效果活着时才给出施法者。</summary>
        public static CharacterBody Caster
        {
            get
            {
                // In Freeze-only rounds End leaves _caster set, so this deadline check is what
                // makes Caster return null once the effect is over.
                if (_until <= 0f)
                {
                    return null;
                }

                return _caster;
            }
        }

        /// <summary>时间缩放正在生效时为 true。</summary>
        public static bool IsBoosting
        {
            // Needs an active round, Scale mode and a boost meaningfully above 1. With timeScale 1
            // the boost is exactly 1, so nothing gets compensated.
            get { return _until > 0f && _useScale && _boost > 1.0001f; }
        }

        /// <summary>时间缩放模式下施法者的速度倍率；其余情况为 1。</summary>
        public static float Boost
        {
            get
            {
                if (!IsBoosting)
                {
                    return 1f;
                }

                return _boost;
            }
        }

        /// <summary>给施法者的属性重算挂后缀，把被补偿的属性保持在放慢后的真实速度。</summary>
        public static void Patch(Harmony harmony)
        {
            // The method is looked up by name. If it is missing, Patch logs and returns, and the
            // caster's stats are then never multiplied.
            var target = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (target == null)
            {
                Log(LogLevel.Error, "「时间停止」补丁失败：找不到 RoR2.CharacterBody.RecalculateStats。");
                return;
            }

            // The postfix runs after every body's recalculation, and the postfix itself filters
            // down to the caster.
            harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(TimeStop), nameof(RecalculateStatsPostfix))));
            Log(LogLevel.Info, "补丁已挂载：RoR2.CharacterBody.RecalculateStats <- RecalculateStatsPostfix（时间停止期间给施法者补速度）");
        }

        /// <summary>
        /// 返回 true 的技能，在时间缩放期间不补推冷却（冷却跟着被放慢的时间走）。
        /// </summary>
        public static System.Func<GenericSkill, bool> FreezeCooldownFilter;

        /// <summary>本轮时间停止的施法技能。设着它时，开始后会把它的技能动作收尾。</summary>
        public static GenericSkill CastSkill;

        /// <param name="duration">总持续秒数，到点恢复正常。</param>
        /// <param name="mode">Freeze / Scale / Both。</param>
        /// <param name="timeScale">Scale 模式下全局时间被压到的倍率。</param>
        /// <param name="compensateJump">施法者是否一起吃到重力补偿，让他能正常落地。</param>
        /// <param name="freezeProjectiles">是否冻住时间停止开始时已经在飞的发射物（导弹、大炮、激光等）。</param>
        /// <param name="freezeAllies">是否把施法者的队友也冻住。</param>
        /// <param name="ignoreFallDamage">时间停止期间，是否要让施法者本人也无视摔落伤害。</param>
        public static void Start(CharacterBody caster, float duration, string mode, float timeScale, bool compensateJump, bool freezeProjectiles, bool freezeAllies, bool ignoreFallDamage)
        {
            try
            {
                // Ending first restores the previous round's time scale and clears _scaleApplied,
                // so EnterScale below saves the real scale rather than the slowed one.
                if (_until > 0f)
                {
                    End(); // 重复施放：先收尾上一轮，再开新的
                }

                // Returns before any state changes, because excluding the caster from freezing
                // depends on knowing their game object.
                if (caster == null || caster.gameObject == null)
                {
                    Log(LogLevel.Warning, "时间停止未触发：认不出施法者（为避免把自己也冻住，本次跳过）。");
                    return;
                }

                // Example: " scale " trims to "scale", which equals ModeScale ignoring case, so
                // only scaling runs; "freeze" enables only freezing.
                string normalizedMode = string.IsNullOrEmpty(mode) ? ModeScale : mode.Trim();
                bool useScale = !string.Equals(normalizedMode, ModeFreeze, StringComparison.OrdinalIgnoreCase);
                bool useFreeze = !string.Equals(normalizedMode, ModeScale, StringComparison.OrdinalIgnoreCase);

                _caster = caster;
                _casterObject = caster == null ? null : caster.gameObject;
                _casterTeam = caster != null && caster.teamComponent != null ? caster.teamComponent.teamIndex : TeamIndex.Neutral;
                _freezeProjectiles = freezeProjectiles;
                _freezeAllies = freezeAllies;
                _useFreeze = useFreeze;
                _useScale = useScale;
                _compensateJump = compensateJump;
                _ignoreFallDamage = ignoreFallDamage;
                // Example: 0.01 gives a boost of 100; 0 is clamped to 0.0005, giving a boost of
                // 2000; 1.5 is clamped to 1, giving a boost of 1, so IsBoosting stays false.
                _timeScale = Mathf.Clamp(timeScale, 0.0005f, 1f);
                _boost = 1f / _timeScale;
                _duration = Mathf.Max(0f, duration);
                // The deadline uses unscaled time, so the slowed clock does not stretch the
                // duration. A duration of 0 ends the effect on the next Tick.
                _until = Time.unscaledTime + _duration;
                _nextRefresh = 0f;
                // Resets the per-round timers so diagnostics log immediately and the skill release
                // can fire again.
                _nextDiagnose = 0f;
                _skillStateReleased = false;
                _startStage = Stage.instance;
                _compensatedMoveSpeed = 0f;
                // Records the type of the skill's current state, so TryReleaseSkillState acts only
                // if the state is still the one from the cast.
                _castSkill = CastSkill;
                _castStateType = null;
                if (_castSkill != null)
                {
                    EntityStateMachine sm = _castSkill.stateMachine;
                    if (sm != null && sm.state != null)
                    {
                        _castStateType = sm.state.GetType();
                    }
                }

                // Multiplying velocity by the boost keeps real-world speed unchanged: 10 units per
                // second becomes 1000 per scaled second, which at scale 0.01 is still 10 per real
                // second.
                if (useScale)
                {
                    EnterScale();
                    RescaleCasterVelocity(_boost);
                }

                if (useFreeze)
                {
                    FreezeExisting();
                }

                // _until is already set, so IsBoosting is true and the forced recalculation runs
                // the postfix right away instead of waiting for the game.
                if (ForceCompensate)
                {
                    ForceRecalculateStats();
                }

                ApplyFallDamageImmunity();

                if (!_logged)
                {
                    _logged = true;
                    string method = _useScale ? "时间放慢到 " + _timeScale.ToString("0.####") + " 倍（施法者已补偿到正常速度）" : "逐对象冻结";
                    Log(LogLevel.Info, "时间停止开始：" + Mathf.Max(0f, duration).ToString("0.##") + " 秒，方式=" + method + "，施法者 " + (_casterObject == null ? "未知" : _casterObject.name) + " 不受影响。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "开始时间停止异常：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Tries the game's buff first; if that fails for any reason, it sets the IgnoreFallDamage
        /// bit in bodyFlags directly.
        /// </summary>
        private static void ApplyFallDamageImmunity()
        {
            if (!_ignoreFallDamage || _caster == null)
            {
                return;
            }

            if (TryAddFallDamageBuff())
            {
                return;
            }

            // 官方的 buff 找不到（或没成功）：退回到直接改 bodyFlags，行为相同。
            SetBodyFlag(BodyFlagIgnoreFallDamage, true);
        }

        /// <summary>
        /// Undoes whichever path was used. The buff flag and the saved-flags flag are checked
        /// independently, so both are reverted if both were set.
        /// </summary>
        private static void RestoreFallDamageImmunity()
        {
            if (!_ignoreFallDamage)
            {
                return;
            }

            if (_fallBuffApplied)
            {
                // Cleared before the removal attempt, so a removal that throws is not retried in a
                // later round.
                _fallBuffApplied = false;
                if (_caster != null && _fallBuff != null)
                {
                    try
                    {
                        BuffDef def = _fallBuff as BuffDef;
                        if (def != null)
                        {
                            _caster.RemoveBuff(def);
                        }
                        else if (_fallBuff is BuffIndex)
                        {
                            _caster.RemoveBuff((BuffIndex)_fallBuff);
                        }
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Warning, "移除无视摔落伤害 buff 异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                    }
                }
            }

            // Writes back the whole saved value, so every bit returns to what it was before
            // SetBodyFlag first changed it, not only the fall-damage bit.
            if (_bodyFlagsSaved)
            {
                _bodyFlagsSaved = false;
                if (_caster != null)
                {
                    FieldInfo field = BodyFlagsField();
                    if (field != null)
                    {
                        try
                        {
                            field.SetValue(_caster, Enum.ToObject(field.FieldType, _savedBodyFlagsRaw));
                        }
                        catch (Exception e)
                        {
                            Log(LogLevel.Warning, "恢复 bodyFlags 异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the buff was actually added. A missing buff, an unknown type or
        /// an exception returns false so the caller falls back to bodyFlags.
        /// </summary>
        private static bool TryAddFallDamageBuff()
        {
            object fallBuff = FallDamageBuff();
            if (fallBuff == null || _caster == null)
            {
                return false;
            }

            try
            {
                BuffDef def = fallBuff as BuffDef;
                if (def != null)
                {
                    _caster.AddBuff(def);
                }
                else if (fallBuff is BuffIndex)
                {
                    _caster.AddBuff((BuffIndex)fallBuff);
                }
                else
                {
                    Log(LogLevel.Warning, "IgnoreFallDamage 的类型不认识（" + fallBuff.GetType().Name + "），改用 bodyFlags 兜底。");
                    return false;
                }

                _fallBuffApplied = true;
                Log(LogLevel.Info, "时间停止：施法者本轮无视摔落伤害（官方 buff，" + fallBuff.GetType().Name + "）。");
                return true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "套用无视摔落伤害 buff 失败（改用 bodyFlags）：" + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the static field GlobalEventManager.IgnoreFallDamage once via reflection and keeps
        /// the value only if it is a BuffDef or BuffIndex. The result is cached even when null.
        /// </summary>
        private static object FallDamageBuff()
        {
            if (_fallBuffLooked)
            {
                return _fallBuff;
            }

            _fallBuffLooked = true;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(GlobalEventManager), "IgnoreFallDamage");
                object value = field == null ? null : field.GetValue(null);
                _fallBuff = (value is BuffDef || value is BuffIndex) ? value : null;
                if (_fallBuff == null)
                {
                    Log(LogLevel.Warning, "GlobalEventManager.IgnoreFallDamage 拿不到可用的 buff（" + (field == null ? "字段不存在" : "实际类型 " + (value == null ? "null" : value.GetType().Name)) + "），改用 bodyFlags 兜底。");
                }
            }
            catch (Exception e)
            {
                _fallBuff = null;
                Log(LogLevel.Warning, "读取 GlobalEventManager.IgnoreFallDamage 异常：" + e.GetType().Name + " " + e.Message);
            }

            return _fallBuff;
        }

        /// <summary>
        /// Reads the enum field as an int and sets or clears one bit. Example: raw 4 with bit 1
        /// gives 5 when turning on and 4 when turning off.
        /// </summary>
        private static void SetBodyFlag(int bit, bool on)
        {
            if (_caster == null)
            {
                return;
            }

            FieldInfo field = BodyFlagsField();
            if (field == null)
            {
                return;
            }

            try
            {
                int raw = Convert.ToInt32(field.GetValue(_caster));
                if (on && !_bodyFlagsSaved)
                {
                    _savedBodyFlagsRaw = raw;            // 只存一次最初的原值：再改之前存会把「已经生效的」当成原值
                    _bodyFlagsSaved = true;
                }

                int next = on ? (raw | bit) : (raw & ~bit);
                field.SetValue(_caster, Enum.ToObject(field.FieldType, next));
                if (on)
                {
                    Log(LogLevel.Info, "时间停止：施法者本轮无视摔落伤害（bodyFlags 兜底）。");
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "修改 bodyFlags 异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Looked up by name on every call, with no caching; null makes both the set and the
        /// restore do nothing.
        /// </summary>
        private static FieldInfo BodyFlagsField()
        {
            return AccessTools.Field(typeof(CharacterBody), "bodyFlags");
        }

        /// <summary>立即重算施法者的属性，让补偿马上生效。</summary>
        private static void ForceRecalculateStats()
        {
            if (_caster == null)
            {
                return;
            }

            try
            {
                _caster.MarkAllStatsDirty();
                try
                {
                    _caster.RecalculateStats();
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, "属性重算异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "标记属性变脏异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>立即结束，恢复被冻住的所有对象。</summary>
        public static void End()
        {
            // The count is taken before the lists are cleared, so the log reports how many objects
            // were restored.
            int restored = _frozen.Count;
            for (int i = 0; i < _frozen.Count; i++)
            {
                Unfreeze(_frozen[i]);
            }

            _frozen.Clear();
            _frozenObjects.Clear();
            // Zeroing _until before ExitScale makes IsBoosting false, so ExitScale's final
            // recalculation skips the postfix and leaves the caster at unboosted stats.
            _until = 0f;
            // Has to run before ExitScale, because ExitScale may set _caster to null, which this
            // restore needs.
            RestoreFallDamageImmunity();
            ExitScale();

            if (restored > 0)
            {
                Log(LogLevel.Info, "时间停止结束：恢复了 " + restored + " 个对象。");
            }
        }

        /// <summary>每帧调用：到点、换关或施法者倒下时结束；否则维持时间缩放、补偿施法者，并按间隔补冻新出现的对象。</summary>
        public static void Tick(float refreshInterval)
        {
            if (_until <= 0f)
            {
                return;
            }

            try
            {
                // The stage check comes first, so a scene change ends the effect before any object
                // from the old stage is touched.
                if (!ReferenceEquals(Stage.instance, _startStage))
                {
                    End();
                    return;
                }

                if (Time.unscaledTime >= _until)
                {
                    End();
                    return;
                }

                // Ends the effect when the caster is destroyed, lacks a health component or has
                // died.
                if (_caster == null || _caster.healthComponent == null || !_caster.healthComponent.alive)
                {
                    End();
                    return;
                }

                // Reasserts the time scale before compensating, so the cooldown extra computed
                // inside uses the intended scale.
                if (_useScale)
                {
                    MaintainScale();
                    CompensateCaster();
                }

                // A refreshInterval of 0 or less disables periodic refreezing; only the sweep in
                // Start then applies.
                if (_useFreeze && refreshInterval > 0f && Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + refreshInterval;
                    FreezeExisting();
                }

                // These two run in every mode. TryReleaseSkillState fires at most once per round,
                // and Diagnose throttles itself.
                TryReleaseSkillState();
                Diagnose();
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "时间停止刷新异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        // ---- 技能动作收尾 ----
        // 时间停止开始 ReleaseSkillStateAfter 秒后，把施法技能的状态机推回主状态，
        // 让施法者在时间停止期间可以自由行动。
        public static float ReleaseSkillStateAfter = 0.1f;
        /// <summary>
        /// Seconds of unscaled time between diagnostic log lines.
        /// </summary>
        private const float DiagnoseInterval = 1f;
        private static float _nextDiagnose;
        private static bool _skillStateReleased;
        /// <summary>
        /// The clamped duration, which TryReleaseSkillState subtracts from _until to recover the
        /// start time.
        /// </summary>
        private static float _duration;
        private static GenericSkill _castSkill;
        private static Type _castStateType;

        private static void TryReleaseSkillState()
        {
            if (_skillStateReleased || ReleaseSkillStateAfter <= 0f || _castSkill == null)
            {
                return;
            }

            // 按流逝的真实秒数计时：时间被放慢时，状态机的 fixedAge 几乎不动，不能拿它当计时。
            if (UnityEngine.Time.unscaledTime < (_until - _duration) + ReleaseSkillStateAfter)
            {
                // Example: a round started at unscaled time 50 with ReleaseSkillStateAfter 0.1
                // keeps returning here until time 50.1.
                return;
            }

            // Set before the checks below, so a missing state machine or a changed state skips the
            // release for the rest of the round instead of retrying it.
            _skillStateReleased = true;
            try
            {
                EntityStateMachine sm = _castSkill.stateMachine;
                if (sm == null || sm.state == null)
                {
                    return;
                }

                // 只在状态没换过时推进，免得打断玩家之后放的技能。
                if (_castStateType != null && sm.state.GetType() != _castStateType)
                {
                    return;
                }

                string from = sm.state.GetType().Name;
                // Queues the machine's main state, which ends the cast animation.
                sm.SetNextStateToMain();
                Log(LogLevel.Info, "极性力场：技能动作已收尾（" + from + " -> 主状态），时间停止期间你可以完全自由行动。");
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "收尾技能动作异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Reads the utility skill's state on every call but logs only once per interval. The log
        /// shows remaining time, move speed against the compensation target, the time scale, the
        /// state and the cooldown.
        /// </summary>
        private static void Diagnose()
        {
            try
            {
                if (_caster == null)
                {
                    return;
                }

                SkillLocator sl = _caster.skillLocator;
                GenericSkill sk = sl == null ? null : sl.utility;
                EntityStateMachine sm = sk == null ? null : sk.stateMachine;
                string stateName = "?";
                if (sm != null && sm.state != null)
                {
                    stateName = sm.state.GetType().Name;
                }

                // The throttle check comes after the state lookup, so exceptions from that lookup
                // are still caught every frame.
                if (UnityEngine.Time.unscaledTime < _nextDiagnose)
                {
                    return;
                }

                _nextDiagnose = UnityEngine.Time.unscaledTime + DiagnoseInterval;
                string cooldown = sk == null ? "?" : sk.cooldownRemaining.ToString("0.##") + "s";
                Log(LogLevel.Info, "[诊断] 剩 " + (_until - UnityEngine.Time.unscaledTime).ToString("0.##") + "s | 移速 " + _caster.moveSpeed.ToString("0.#") + "（补偿目标 " + _compensatedMoveSpeed.ToString("0.#") + "） | timeScale " + UnityEngine.Time.timeScale.ToString("0.####") + " | 状态 " + stateName + " | 冷却剩余 " + cooldown);
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "诊断异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Does nothing when already applied, so a second call cannot overwrite the saved values
        /// with slowed ones.
        /// </summary>
        private static void EnterScale()
        {
            if (_scaleApplied)
            {
                return;
            }

            _savedTimeScale = Time.timeScale;
            _savedFixedDelta = Time.fixedDeltaTime;
            // Example: a saved step of 0.02 at scale 0.01 becomes 0.0002, still 50 steps per real
            // second. At scale 0.0005 the 0.0001 floor applies, leaving 5 steps per real second.
            Time.timeScale = _timeScale;
            // 固定步长必须跟着压低，否则物理和 AI 的步频会被锁死，整个画面会一卡一卡地定格。
            Time.fixedDeltaTime = Mathf.Max(0.0001f, _savedFixedDelta * _timeScale);
            _scaleApplied = true;
            _scaleLogged = false;
            if (_caster != null)
            {
                // Marks stats dirty so the next recalculation runs the postfix with the new boost.
                _caster.MarkAllStatsDirty();
            }

            if (!_scaleLogged)
            {
                _scaleLogged = true;
                // The logged rate is fixed steps per real second, computed as the time scale
                // divided by the new step.
                Log(LogLevel.Info, "时间缩放已启用：timeScale " + _savedTimeScale.ToString("0.###") + " -> " + _timeScale.ToString("0.####") + "，fixedDeltaTime " + _savedFixedDelta.ToString("0.####") + " -> " + Time.fixedDeltaTime.ToString("0.#####") + "（步频保持 " + Mathf.RoundToInt(1f / Time.fixedDeltaTime * _timeScale).ToString() + " 次/秒，画面不会卡顿）");
            }
        }

        /// <summary>每一帧的刷新都确认这两个值没被游戏改掉；被改了就重新压回去。</summary>
        private static void MaintainScale()
        {
            // If the applied flag is clear, scaling is entered afresh, which also re-saves the
            // current values.
            if (!_scaleApplied)
            {
                EnterScale();
                return;
            }

            // Uses the same formula and floor as EnterScale, so both agree on the target step.
            float wanted = Mathf.Max(0.0001f, _savedFixedDelta * _timeScale);
            // The small tolerances avoid rewriting the values on floating-point noise; only a real
            // change made elsewhere is overwritten.
            if (Mathf.Abs(Time.timeScale - _timeScale) > 0.00001f)
            {
                Time.timeScale = _timeScale;
            }

            if (Mathf.Abs(Time.fixedDeltaTime - wanted) > 0.0000001f)
            {
                Time.fixedDeltaTime = wanted;
            }
        }

        /// <summary>
        /// Does nothing in Freeze-only rounds, so the caster references below are cleared only when
        /// scaling was applied.
        /// </summary>
        private static void ExitScale()
        {
            if (!_scaleApplied)
            {
                return;
            }

            Time.timeScale = _savedTimeScale;
            Time.fixedDeltaTime = _savedFixedDelta;
            _scaleApplied = false;

            // 速度是乘上去的：解冻时乘回来，施法者才不会带着放大的速度飞出去
            RescaleCasterVelocity(1f / _boost);
            // These restores read _caster, so they must run before it is set to null below.
            RestoreGravity();
            RestoreTurnSpeed();
            RestoreCasterVisuals();
            RestoreBoostedProjectiles();
            // Clears the per-round caches so the next round starts with no stale baselines or
            // projectiles.
            _animatorBases.Clear();
            _boostedProjectiles.Clear();

            // Because End already zeroed _until, this recalculation runs with IsBoosting false and
            // resets the caster's stats to normal values.
            if (_caster != null)
            {
                _caster.MarkAllStatsDirty();
                try
                {
                    _caster.RecalculateStats();
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, "属性重算异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
            }

            _compensatedMoveSpeed = 0f;
            _caster = null;
            _casterObject = null;
            _startStage = null;
            _castSkill = null;
            _castStateType = null;
        }

        // ---- 施法者的速度补偿（施法者也被 Time.timeScale 放慢，所以必须手动把他的速度补回去）----

        /// <summary>每一帧把施法者的补偿数值（动画、重力、转身、冷却、发射物）压回去。</summary>
        private static void CompensateCaster()
        {
            // Rewrites animator speed, gravity and turn speed each frame, because the game may
            // overwrite them between frames.
            CharacterBody body = _caster;
            if (body == null)
            {
                return;
            }

            // RecalculateStats 如果在施法开始后又被游戏跑过一次，移速会被打回原样——在这里捞回来
            if (ForceCompensate && _compensatedMoveSpeed > 0f && body.moveSpeed < _compensatedMoveSpeed * 0.5f)
            {
                // The threshold is half: with a compensated speed of 700, only a drop below 350
                // forces a recalculation, so smaller changes from buffs are left alone.
                ForceRecalculateStats();
            }

            // 施法者自己的动画：压成正常速度
            Animator[] animators = body.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null)
                {
                    continue;
                }

                float current = animator.speed;
                float baseline;
                // Example with boost 100: a baseline of 1 makes the speed 100. Next frame the
                // speed reads 100, which matches, so the baseline stays. If the game writes 1.2
                // instead, 1.2 becomes the new baseline and the speed becomes 120.
                if (!_animatorBases.TryGetValue(animator, out baseline) || Mathf.Abs(current - (baseline * _boost)) > 0.0001f)
                {
                    baseline = current;             // 行走动画等由游戏每帧刷新的值，不是这里设的，不能再乘倍率
                }

                _animatorBases[animator] = baseline;
                animator.speed = baseline * _boost;
            }

            // 重力：可选。只在需要时按当前倍率对齐
            CharacterMotor motor = body.characterMotor;
            // With base gravity 1 and boost 10, jump compensation sets gravity to 100 (10
            // squared). Without compensation the base value is written back every frame.
            if (motor != null)
            {
                if (!_gravityCaptured)
                {
                    _baseGravityScale = motor.gravityScale;   // 施法者自身的重力倍率（悬浮等），解冻时接回去
                    _gravityCaptured = true;
                }

                // 想让施法者也能像平时一样跳跃落地，重力必须按倍率的平方放大；否则他会飘着落回去
                motor.gravityScale = _compensateJump ? (_baseGravityScale * _boost * _boost) : _baseGravityScale;
            }

            // 转身速度放大：否则鼠标一甩，视角要慢很多才转过去，手感发滑
            CharacterDirection direction = body.characterDirection;
            if (direction != null)
            {
                if (!_turnCaptured)
                {
                    _baseTurnSpeed = direction.turnSpeed;
                    _turnCaptured = true;
                }

                // Example: a base of 720 with boost 100 becomes 72000 per scaled second, which is
                // 720 per real second at scale 0.01.
                direction.turnSpeed = _baseTurnSpeed * _boost;
            }

            if (!_compensateLogged)
            {
                _compensateLogged = true;
                Log(LogLevel.Info, "施法者补偿已生效：" 
                    + "移速×" + _boost.ToString("0.##") + "（" + body.moveSpeed.ToString("0.##") + "）、"
                    + "加速度×" + (_boost * _boost).ToString("0.##") + "（" + body.acceleration.ToString("0.##") + "）、"
                    + "攻速×" + _boost.ToString("0.##") + "、"
                    + "重力×" + (_compensateJump ? (_boost * _boost).ToString("0.##") : "1") + "、"
                    + "转身×" + _boost.ToString("0.##") + "。");
            }

            // 冷却和施法者自己的发射物都按被放慢的游戏时间走——不补偿的话，放完一个技能就要等很久
            AdvanceCooldowns(body, Time.unscaledDeltaTime * (1f - _timeScale));
            // Runs every frame but multiplies each projectile only once, so projectiles fired
            // mid-round get the boost when they first appear.
            BoostOwnProjectiles();
        }

        /// <summary>按额外量推进施法者自己的技能冷却计时器。</summary>
        private static void AdvanceCooldowns(CharacterBody body, float extra)
        {
            // The extra is the part of the real frame that the slowed clock does not cover: a
            // 0.016 s frame at scale 0.01 gives 0.01584.
            if (extra <= 0f)
            {
                return;
            }

            SkillLocator locator = body.skillLocator;
            if (locator == null)
            {
                return;
            }

            // Looked up by name on every call; if the field is missing, cooldowns are not advanced
            // at all.
            FieldInfo field = AccessTools.Field(typeof(GenericSkill), "baseRechargeStopwatch");
            if (field == null)
            {
                return;
            }

            // Only the four standard slots are advanced; any other skills the body has follow
            // slowed time.
            GenericSkill[] skills = { locator.primary, locator.secondary, locator.utility, locator.special };
            for (int i = 0; i < skills.Length; i++)
            {
                GenericSkill skill = skills[i];
                if (skill == null)
                {
                    continue;
                }

                if (FreezeCooldownFilter != null)
                {
                    try
                    {
                        if (FreezeCooldownFilter(skill))
                        {
                            continue;                      // 不补推：这个技能的冷却跟着被放慢的时间走
                        }
                    }
                    catch (Exception) { }
                }

                try
                {
                    object value = field.GetValue(skill);
                    // The stopwatch is advanced only when it reads back as a float; any failure is
                    // swallowed per skill.
                    if (value is float)
                    {
                        field.SetValue(skill, (float)value + extra);
                    }
                }
                catch (Exception) { }
            }
        }

		/// <summary>施法者自己射出去的发射物（导弹、水雷、毒爆弹……）一起提速。</summary>
		private static void BoostOwnProjectiles()
		{
			// Without a caster object no projectile can be matched by owner, so nothing is
			// boosted.
			if (_casterObject == null)
			{
				return;
			}

			IEnumerable enumerable = GetProjectileInstances();
			if (enumerable == null)
			{
				return;
			}

			foreach (object item in enumerable)
			{
				ProjectileController controller = item as ProjectileController;
				if (controller == null || controller.gameObject == null || controller.owner != _casterObject)
				{
					continue;
				}

				ProjectileSimple simple = controller.GetComponent<ProjectileSimple>();
				// Only projectiles using ProjectileSimple can be boosted, and the set stops a
				// second multiplication.
				if (simple == null || _boostedProjectiles.Contains(simple))
				{
					continue;
				}

				try
				{
					// Example: a desired speed of 50 with boost 100 becomes 5000. The setter is
					// invoked by reflection to apply the new desired speed, and is skipped if it
					// is not found.
					simple.desiredForwardSpeed *= _boost;
					MethodInfo setter = AccessTools.Method(typeof(ProjectileSimple), "SetForwardSpeed");
					if (setter != null)
					{
						setter.Invoke(simple, null);
					}

					_boostedProjectiles.Add(simple);
				}
				catch (Exception e)
				{
					Log(LogLevel.Warning, "射弹提速异常（已忽略）：" + e.GetType().Name + " " + e.Message);
				}
			}
		}

        /// <summary>
        /// Writes each recorded baseline back; destroyed animators are skipped.
        /// </summary>
        private static void RestoreCasterVisuals()
        {
            foreach (KeyValuePair<Animator, float> pair in _animatorBases)
            {
                Animator animator = pair.Key;
                if (animator != null)
                {
                    animator.speed = pair.Value;
                }
            }
        }

        /// <summary>把施法者身上现有的速度按放慢的倍率缩放（开始/结束各做一次），否则被猛拉一截，或者被冻住一寸不动。</summary>
        private static void RescaleCasterVelocity(float factor)
        {
            // A factor this close to 1 would change nothing, so the velocity is left alone.
            if (Mathf.Abs(factor - 1f) < 0.0001f)
            {
                return;
            }

            CharacterMotor motor = _caster == null ? null : _caster.characterMotor;
            if (motor == null)
            {
                return;
            }

            // At exit the factor is 1 / boost: 1000 with boost 100 becomes 10 again.
            motor.velocity *= factor;
        }

        /// <summary>
        /// Clears the captured flag even when the caster or its direction is gone, so the next
        /// round captures a fresh base.
        /// </summary>
        private static void RestoreTurnSpeed()
        {
            if (!_turnCaptured)
            {
                return;
            }

            CharacterDirection direction = _caster == null ? null : _caster.characterDirection;
            if (direction != null)
            {
                direction.turnSpeed = _baseTurnSpeed;
            }

            _turnCaptured = false;
        }

        /// <summary>
        /// Start changes _boost only after End has run, so this divides by the same factor the
        /// projectiles were multiplied by.
        /// </summary>
        private static void RestoreBoostedProjectiles()
        {
            if (_boostedProjectiles.Count == 0)
            {
                return;
            }

            MethodInfo setter = AccessTools.Method(typeof(ProjectileSimple), "SetForwardSpeed");
            foreach (ProjectileSimple simple in _boostedProjectiles)
            {
                // Projectiles destroyed during the round compare equal to null and are skipped.
                if (simple == null)
                {
                    continue;
                }

                try
                {
                    simple.desiredForwardSpeed /= _boost;
                    if (setter != null)
                    {
                        setter.Invoke(simple, null);
                    }
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, "射弹速度还原异常（已忽略）：" + e.GetType().Name + " " + e.Message);
                }
            }
        }

        private static void RestoreGravity()
        {
            if (!_gravityCaptured)
            {
                return;
            }

            CharacterMotor motor = _caster == null ? null : _caster.characterMotor;
            if (motor != null)
            {
                motor.gravityScale = _baseGravityScale;   // 接回施法者真正的重力倍率
            }

            _gravityCaptured = false;
        }

        /// <summary>游戏算完施法者的属性之后再垫一脚速度，保证这一轮时间停止期间他实际走的速度是放慢后的正常水平。</summary>
        public static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            try
            {
                if (!IsBoosting || __instance == null)
                {
                    return;
                }

                // 补偿目标是施法者本人，队友和敌人照常
                if (!ReferenceEquals(__instance, _caster))
                {
                    return;
                }

                // Example with boost 100: move speed 7 becomes 700, attack speed 1 becomes 100,
                // and acceleration 80 becomes 800000 because it is multiplied by 100 squared.
                ScaleStat(__instance, "moveSpeed", _boost);
                ScaleStat(__instance, "attackSpeed", _boost);
                // 加速度用平方：时间放慢后，加速度要按倍率的平方放大才会落在正常水平上
                ScaleStat(__instance, "acceleration", _boost * _boost);
                if (_compensateJump)
                {
                    ScaleStat(__instance, "jumpPower", _boost);
                }

                _compensatedMoveSpeed = __instance.moveSpeed;     // 记着算出来的值，用来侦测是不是被游戏重算回去了
            }
            catch (Exception e)
            {
                Log(LogLevel.Warning, "施法者属性补偿异常（已忽略）：" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>直接改 CharacterBody 自动属性的后备字段。</summary>
        private static void ScaleStat(CharacterBody body, string propertyName, float factor)
        {
            FieldInfo field;
            if (!_statFields.TryGetValue(propertyName, out field))
            {
                field = AccessTools.Field(typeof(CharacterBody), "<" + propertyName + ">k__BackingField");
                // Null results are cached too, so a stat without such a field is skipped quietly
                // from then on.
                _statFields[propertyName] = field;
            }

            if (field == null)
            {
                return;
            }

            object value = field.GetValue(body);
            // The stat is multiplied only when the field holds a float; other types are left
            // unchanged.
            if (value is float)
            {
                field.SetValue(body, (float)value * factor);
            }
        }

        // ---- 冻结本体：枚举存量 ----

        private static void FreezeExisting()
        {
            // Sweeps all current bodies first, then the projectiles; already frozen objects are
            // skipped through the ShouldFreeze checks.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body.gameObject == null)
                {
                    continue;
                }

                if (!ShouldFreezeBody(body))
                {
                    continue;
                }

                Freeze(body.gameObject);
            }

            // When projectile freezing is off, only bodies are frozen, in the initial sweep and
            // the refresh sweeps alike.
            if (!_freezeProjectiles)
            {
                return;
            }

            IEnumerable instances = GetProjectileInstances();
            if (instances == null)
            {
                return;
            }

            foreach (object item in instances)
            {
                ProjectileController controller = item as ProjectileController;
                if (controller == null || controller.gameObject == null)
                {
                    continue;
                }

                if (!ShouldFreezeProjectile(controller))
                {
                    continue;
                }

                Freeze(controller.gameObject);
            }
        }

        /// <summary>
        /// Skips already frozen objects and the caster; allies are skipped only when ally freezing
        /// is off. Bodies without a team component always pass the ally check.
        /// </summary>
        private static bool ShouldFreezeBody(CharacterBody body)
        {
            GameObject go = body.gameObject;
            if (_frozenObjects.Contains(go))
            {
                return false;
            }

            if (ReferenceEquals(go, _casterObject))
            {
                return false;
            }

            if (!_freezeAllies && body.teamComponent != null && body.teamComponent.teamIndex == _casterTeam)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The caster's own projectiles are never frozen. Allied ones are skipped only when ally
        /// freezing is off and the projectile carries a TeamFilter.
        /// </summary>
        private static bool ShouldFreezeProjectile(ProjectileController controller)
        {
            GameObject go = controller.gameObject;
            if (_frozenObjects.Contains(go))
            {
                return false;
            }

            // 施法者自己射出去的东西继续飞（他总不想把自己的航炮也冻住）
            if (ReferenceEquals(controller.owner, _casterObject))
            {
                return false;
            }

            if (!_freezeAllies)
            {
                TeamFilter teamFilter = go.GetComponent<TeamFilter>();
                if (teamFilter != null && teamFilter.teamIndex == _casterTeam)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Records everything it changes in a FrozenTarget, so Unfreeze reverses exactly those
        /// changes and nothing else.
        /// </summary>
        private static void Freeze(GameObject go)
        {
            FrozenTarget target = new FrozenTarget();
            target.gameObject = go;

            // 1) 禁用行为脚本、把动画速度清零、暂停粒子系统
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null)
                {
                    continue;
                }

                // Already disabled scripts are not recorded, so Unfreeze will not turn them on.
                if (!behaviour.enabled)
                {
                    continue;
                }

                // Protected components stay enabled, keeping health, identity, networking and
                // ownership working while frozen.
                if (IsProtected(behaviour))
                {
                    continue;
                }

                behaviour.enabled = false;
                target.disabled.Add(behaviour);
            }

            // Looks through inactive children too, but freezes only enabled animators and saves
            // each one's speed for restoring.
            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null || !animator.enabled)
                {
                    continue;
                }

                target.animators.Add(animator);
                target.animatorSpeeds.Add(animator.speed);
                animator.speed = 0f;
            }

            ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem particle = particles[i];
                if (particle == null || !particle.isPlaying)
                {
                    continue;
                }

                // Only particles that were playing are recorded, so Unfreeze resumes just these.
                particle.Pause();
                target.particles.Add(particle);
            }

            // 2) 刚体：飞行中的子弹、碎片靠它动，冻住刚体就不会继续撞击
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // Kinematic rigidbodies are left untouched; non-kinematic ones have their velocities
            // saved, are stopped, and are made kinematic.
            if (rb != null && !rb.isKinematic)
            {
                target.rigidbody = rb;
                target.rigidbodyWasKinematic = rb.isKinematic;
                target.rigidbodyVelocity = rb.velocity;
                target.rigidbodyAngularVelocity = rb.angularVelocity;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }

            _frozen.Add(target);
            _frozenObjects.Add(go);
        }

        /// <summary>
        /// Restores rigidbodies first, then animators and particles, and re-enables scripts last.
        /// Destroyed components are skipped.
        /// </summary>
        private static void Unfreeze(FrozenTarget target)
        {
            if (target == null)
            {
                return;
            }

            if (target.rigidbody != null)
            {
                target.rigidbody.isKinematic = target.rigidbodyWasKinematic;
                target.rigidbody.velocity = target.rigidbodyVelocity;
                target.rigidbody.angularVelocity = target.rigidbodyAngularVelocity;
            }

            for (int i = 0; i < target.animators.Count; i++)
            {
                Animator animator = target.animators[i];
                if (animator != null)
                {
                    animator.speed = target.animatorSpeeds[i];
                }
            }

            for (int i = 0; i < target.particles.Count; i++)
            {
                ParticleSystem particle = target.particles[i];
                if (particle != null)
                {
                    // Play resumes the systems that Freeze paused; only those that were playing
                    // were recorded.
                    particle.Play();
                }
            }

            for (int i = 0; i < target.disabled.Count; i++)
            {
                MonoBehaviour behaviour = target.disabled[i];
                if (behaviour != null)
                {
                    behaviour.enabled = true;
                }
            }
        }

        /// <summary>
        /// Matches by type, including subclasses, and then falls back to the short-name set;
        /// anything not matched gets disabled by Freeze.
        /// </summary>
        private static bool IsProtected(MonoBehaviour behaviour)
        {
            if (behaviour is HealthComponent || behaviour is CharacterBody || behaviour is HurtBox || behaviour is TeamFilter
                || behaviour is SkillLocator || behaviour is CharacterModel || behaviour is ModelLocator
                || behaviour is CharacterDeathBehavior || behaviour is DeathRewards || behaviour is Inventory
                || behaviour is EquipmentSlot || behaviour is MinionOwnership || behaviour is InputBankTest
                || behaviour is CameraTargetParams || behaviour is SfxLocator || behaviour is ChildLocator
                || behaviour is ProjectileController)
            {
                return true;
            }

            return ProtectedTypeNames.Contains(behaviour.GetType().Name);
        }

        // ---- 在场的发射物 ----
        // ProjectileController.instanceList 是原版的全局实例表，用反射取，
        // 并把枚举的那一刻当成「时间停止开始时在飞」。

        private static bool _projectileListResolved;
        /// <summary>
        /// Resolved once per process; a null field makes every projectile step a no-op.
        /// </summary>
        private static FieldInfo _projectileListField;

        /// <summary>
        /// Returns the static instance list as an IEnumerable, or null when the field is missing,
        /// unreadable or of another type.
        /// </summary>
        private static IEnumerable GetProjectileInstances()
        {
            if (!_projectileListResolved)
            {
                _projectileListResolved = true;
                _projectileListField = AccessTools.Field(typeof(ProjectileController), "instanceList");
                if (_projectileListField == null)
                {
                    Log(LogLevel.Warning, "找不到 ProjectileController 的实例表（射弹不会单独处理，其余功能不受影响）。");
                }
            }

            if (_projectileListField == null)
            {
                return null;
            }

            try
            {
                return _projectileListField.GetValue(null) as IEnumerable;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Forwards to the logger from Init and does nothing before Init has run.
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
