/*
 * Replaces the Railgunner's thrown polar-field device with a field spawned at the caster,
 * optionally following the caster. Init binds the config entries. Patch hooks the blinding-mine
 * state so its projectile info points at the field prefab placed at the owner, and hooks
 * projectile initialization so each spawned field is retuned and recorded in a shared list.
 * FollowFields walks that list to move fields to their owners and to destroy them once their
 * expiry time passes. TryPatchCooldown rewrites the shared skill definition's base cooldown once
 * the body catalog is ready, and the field and effect prefabs are resolved on the first cast and
 * cached.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    public static class PolarFieldSelf
    {
        /// <summary>
        /// Resolved by name through AccessTools, both to find the method to patch and to recognise
        /// the matching skill definition; if the type is absent, both lookups yield null.
        /// </summary>
        private const string BlindingStateTypeName = "EntityStates.Railgunner.Weapon.FireMineBlinding";
        private const string RailgunnerBodyName = "RailgunnerBody";
        /// <summary>
        /// Last-resort match for the skill definition, used when its activation state does not
        /// identify it.
        /// </summary>
        private const string BlindingSkillNameToken = "RAILGUNNER_UTILITY_ALT_NAME";
        /// <summary>
        /// Substring matched case-insensitively against catalog prefab names, used only when the
        /// thrown prefab yields no child projectile.
        /// </summary>
        private const string FieldPrefabName = "RailgunnerMineAltDetonated";

        /// <summary>
        /// Every entry stays null until Init runs; readers substitute defaults, and the postfixes
        /// and FollowFields treat a null _enabled as disabled.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _followBody;
        private static ConfigEntry<float> _duration;
        private static ConfigEntry<float> _radiusMultiplier;
        private static ConfigEntry<float> _projectileSlowMultiplier;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<float> _verticalOffset;
        private static ConfigEntry<bool> _spawnEffect;

        private static ManualLogSource _log;

        /// <summary>真实的力场本体（原版 BuffWard 预制体）。</summary>
        private static GameObject _fieldPrefab;

        /// <summary>原版的力场特效。没有也不影响力场本体。</summary>
        private static GameObject _effectPrefab;

        /// <summary>
        /// One-shot flags: the resolve warning is logged once, TryPatchCooldown finishes its work
        /// at most once, and only the first spawn gets the detailed log line.
        /// </summary>
        private static bool _resolveFailedLogged;
        private static bool _cooldownPatched;
        private static bool _spawnLogged;

        /// <summary>
        /// One spawned field; expireTime is in Time.time seconds, and owner is null when the
        /// projectile's owner had no CharacterBody.
        /// </summary>
        private sealed class ActiveField
        {
            public GameObject gameObject;
            public CharacterBody owner;
            public float expireTime;
        }

        /// <summary>本模块当前还活着的力场实例。</summary>
        private static readonly List<ActiveField> _fields = new List<ActiveField>();

        /// <summary>限流日志：已生成过之后稳态下不再反复刷屏。</summary>
        private static float _lastLogAt = -999f;

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            // Must run before the patched methods fire, since Log drops everything while _log is
            // null.
            _log = logger;

            _enabled = cfg.Bind(
                "PolarField", "Enabled", true,
                "是否启用「极性力场装置」改造。true = 不再扔出装置，改为以自身为中心产生力场；\n" +
                "false = 保持原版（装置照常扔出）。");
            _followBody = cfg.Bind(
                "PolarField", "FollowBody", true,
                "力场是否跟着磁轨炮手移动。true = 力场持续以你为中心；false = 留在释放瞬间的位置。");
            _duration = cfg.Bind(
                "PolarField", "Duration", 15f,
                "力场的持续时间（秒）。10 = 与原版一致（原版 BuffWard 的 expireDuration 就是 10 秒）；\n" +
                "15 = 延长到 15 秒。注意：力场对象是原版 BuffWard 到点自己销毁的，这里会同步改 BuffWard.expireDuration。");
            _radiusMultiplier = cfg.Bind(
                "PolarField", "RadiusMultiplier", 1.5f,
                "力场半径倍率。1 = 与原版一致（BuffWard 与球形触发器都是 15 米）；1.5 = 扩大 50%（22.5 米）。");
            _projectileSlowMultiplier = cfg.Bind(
                "PolarField", "ProjectileSlowMultiplier", 2f,
                "力场对敌方射弹的减速强度倍率（越大越慢）。\n" +
                "原版射弹在力场里只剩 10% 速度（slowDownCoefficient = 0.1）；2 = 减速效果翻倍（只剩 5%，即 0.05）。");
            _cooldown = cfg.Bind(
                "PolarField", "Cooldown", 24f,
                "「极性力场装置」的基础冷却（秒），改的是 SkillDef.baseRechargeInterval。\n" +
                "12 = 与原版一致；24 = 翻倍。冷却类道具会在新基准上继续结算。");
            _verticalOffset = cfg.Bind(
                "PolarField", "VerticalOffset", 0f,
                "力场中心相对角色脚下位置的高度偏移（米）。0 = 与原版效果相同（贴着脚）。");
            _spawnEffect = cfg.Bind(
                "PolarField", "SpawnEffect", true,
                "生成力场时是否同时播放原版的力场特效（RailgunnerMineExplosionAlt）。");
        }

        /// <summary>
        /// Treats an unbound entry as enabled, so it reports true before Init has run.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>写进启动日志的配置快照，方便直接查看实际生效的数值。</summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value)
            {
                return " [极性力场:原版未改动]";
            }

            var duration = _duration == null ? 15f : _duration.Value;
            var radius = _radiusMultiplier == null ? 1f : _radiusMultiplier.Value;
            var slow = _projectileSlowMultiplier == null ? 1f : _projectileSlowMultiplier.Value;
            var cooldown = _cooldown == null ? 12f : _cooldown.Value;
            var follow = _followBody == null || _followBody.Value;
            return " [极性力场:" + (follow ? "跟随角色" : "固定在释放点")
                + "/" + duration.ToString("0.##") + "秒/半径×" + radius.ToString("0.##")
                + "/射弹减速×" + slow.ToString("0.##") + "/冷却" + cooldown.ToString("0.##") + "秒]";
        }

        /// <summary>
        /// 投掷物路径：把「扔出去的装置」换成「自己放的力场」。
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // If the type or method is missing, only an error is logged and the second hook below
            // is still attempted.
            var blindingState = AccessTools.TypeByName(BlindingStateTypeName);
            var modify = blindingState != null
                ? AccessTools.Method(blindingState, "ModifyProjectileInfo")
                : null;

            if (modify == null)
            {
                Log(LogLevel.Error, "「极性力场」补丁失败：找不到 " + BlindingStateTypeName
                    + ".ModifyProjectileInfo（游戏可能还没升到有 DLC1 的版本）。");
            }
            else
            {
                var post = new HarmonyMethod(AccessTools.Method(typeof(PolarFieldSelf), nameof(ModifyProjectilePostfix)));
                harmony.Patch(modify, postfix: post);
                Log(LogLevel.Info, "补丁已挂载："
                    + BlindingStateTypeName + ".ModifyProjectileInfo <- ModifyProjectilePostfix"
                    + "（把投掷物换成力场本体、出生点改为自身）");
            }

            // This initializer sees every projectile the game spawns, so
            // InitializeProjectilePostfix filters by prefab.
            var initProjectile = AccessTools.Method(typeof(ProjectileManager), "InitializeProjectile");

            if (initProjectile == null)
            {
                Log(LogLevel.Error, "「极性力场」补丁失败：找不到 ProjectileManager.InitializeProjectile。");
                return;
            }

            harmony.Patch(initProjectile, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(PolarFieldSelf), nameof(InitializeProjectilePostfix))));
            Log(LogLevel.Info, "补丁已挂载：ProjectileManager.InitializeProjectile <- "
                + nameof(InitializeProjectilePostfix) + "（登记生成的力场实例）");
        }

        /// <summary>
        /// 把从子弹池得来的投掷物预制体换成力场本体，并关掉一切伤害字段。
        /// </summary>
        public static void ModifyProjectilePostfix(ref FireProjectileInfo __0)
        {
            // Exceptions are logged and swallowed so they never propagate into the skill state
            // that called ModifyProjectileInfo.
            try
            {
                if (_enabled == null || !_enabled.Value)
                {
                    return;
                }

                // The thrown prefab is passed so its impact-explosion component can name the
                // field; after the first success the cached prefab is returned whatever is passed.
                var fieldPrefab = ResolveFieldPrefabs(__0.projectilePrefab);
                if (fieldPrefab == null)
                {
                    return; // 没定位到力场本体就保持原版（装置照扔），至少不会变成没用的摆设
                }

                // Swapping the prefab spawns the field itself at the fire point; rotation is reset
                // and damage and force zeroed so the field carries none of the device's hit
                // values.
                __0.projectilePrefab = fieldPrefab;
                __0.rotation = Quaternion.identity;
                __0.damage = 0f;
                __0.force = 0f;

                // FireProjectileInfo 是结构体 ref 参数，改 position 必须在本补丁里做到位
                var owner = OwnerBody(__0.owner);
                // Without an owner body the position is left as the state set it; otherwise it
                // becomes corePosition plus the offset, e.g. an offset of 1 puts the field 1 unit
                // above corePosition.
                if (owner != null)
                {
                    var vertical = _verticalOffset == null ? 0f : _verticalOffset.Value;
                    __0.position = owner.corePosition + new Vector3(0f, vertical, 0f);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」ModifyProjectileInfo 后处理异常（已忽略）："
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// 力场本体生成后的登记与微调。只认我们换进去的那一种预制体，不误伤别的东西。
        /// </summary>
        public static void InitializeProjectilePostfix(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            try
            {
                // The checks below reject every projectile that is not the cached field prefab.
                if (_enabled == null || !_enabled.Value || projectileController == null)
                {
                    return;
                }

                // Reference comparison against the cached prefab, so nothing is recorded until
                // ModifyProjectilePostfix has resolved it.
                if (_fieldPrefab == null || fireProjectileInfo.projectilePrefab != _fieldPrefab)
                {
                    return;
                }

                var go = projectileController.gameObject;
                if (go == null)
                {
                    return;
                }

                // Old fields are cleared before the new record is added, so the one being set up
                // is never destroyed; with a null owner nothing is removed.
                var owner = OwnerBody(fireProjectileInfo.owner);
                // 同一玩家反复施放时只保留一个力场
                RemoveFieldsOfOwner(owner);

                // One duration drives both BuffWard's expiry and the record's expireTime; e.g. a
                // spawn at Time.time 100 with 15 seconds is collected by the first FollowFields
                // call at or after 115.
                var duration = _duration == null ? 15f : _duration.Value;
                ApplyFieldTuning(go, duration);

                if (_spawnEffect == null || _spawnEffect.Value)
                {
                    SpawnEffect(go);
                }

                var record = new ActiveField
                {
                    gameObject = go,
                    owner = owner,
                    expireTime = Time.time + duration
                };
                // Shared with FollowFields, RemoveFieldsOfOwner and CountAlive, which are the only
                // places records are removed or read.
                _fields.Add(record);

                if (!_spawnLogged)
                {
                    _spawnLogged = true;
                    // Values are read back from the instance after ApplyFieldTuning, so the log
                    // shows what the components actually hold.
                    Log(LogLevel.Info, "极性力场已生成 半径 " + CurrentRadius(go).ToString("0.0")
                        + " 持续 " + duration.ToString("0.##") + " 秒 射弹速度倍率 "
                        + CurrentSlowCoefficient(go).ToString("0.###")
                        + (_followBody == null || _followBody.Value ? "，跟随角色" : "，固定在释放点")
                        + "（authority=" + NetworkServer.active + "）。");
                }
                else
                {
                    // Later spawns log at most once per three seconds.
                    LogThrottled("极性力场已生成（当前有效数量 " + CountAlive() + "）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」InitializeProjectile 后处理异常（已忽略）："
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // 跟随与到期
        // ------------------------------------------------------------------

        /// <summary>
        /// 逐帧刷新力场位置并到点收走。
        /// 位置只在主机（权威端）上改写；客户端不去拧它的位置。
        /// </summary>
        public static void FollowFields()
        {
            try
            {
                // An empty list returns at once, so no setting is read while no field is recorded.
                if (_enabled == null || !_enabled.Value || _fields.Count == 0)
                {
                    return;
                }

                var follow = _followBody == null || _followBody.Value;
                var isServer = NetworkServer.active;
                var vertical = _verticalOffset == null ? 0f : _verticalOffset.Value;

                // Iterates from the end so RemoveAt never shifts an entry that has not been
                // visited yet.
                for (var i = _fields.Count - 1; i >= 0; i--)
                {
                    var field = _fields[i];
                    // Unity's overloaded null check also catches objects already destroyed
                    // elsewhere.
                    if (field == null || field.gameObject == null)
                    {
                        // 力场已被销毁：只收走登记
                        _fields.RemoveAt(i);
                        continue;
                    }

                    // Expiry is checked before the follow settings, so fields are collected
                    // whether or not following is on.
                    if (Time.time >= field.expireTime)
                    {
                        DestroyField(field.gameObject);
                        _fields.RemoveAt(i);
                        continue;
                    }

                    // Position is only rewritten on the server with following on; otherwise the
                    // loop only handles expiry.
                    if (!follow || !isServer)
                    {
                        continue;
                    }

                    var body = field.owner;
                    if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                    {
                        // 施放者没了就不再跟随，留在原地直到到点
                        continue;
                    }

                    // Re-reads the offset each call, so a following field tracks corePosition plus
                    // the current offset.
                    field.gameObject.transform.position = body.corePosition + new Vector3(0f, vertical, 0f);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」跟随刷新异常（已忽略）："
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // 力场本体定位与微调
        // ------------------------------------------------------------------

        /// <summary>
        /// 由投掷物预制体推导真实的力场预制体：
        /// 取投掷物上 ProjectileImpactExplosion 引用的 childrenProjectilePrefab，
        /// 取不到时按名字在 ProjectileCatalog 里找。
        /// </summary>
        private static GameObject ResolveFieldPrefabs(GameObject thrownPrefab)
        {
            // Cache hit: once resolved, the field and effect prefabs are never re-read, even for a
            // different thrown prefab.
            if (_fieldPrefab != null)
            {
                return _fieldPrefab;
            }

            if (thrownPrefab != null)
            {
                // Preferred source: the device's impact explosion names the field as its child
                // projectile, and its explosion effect becomes the effect prefab.
                var impact = thrownPrefab.GetComponent<ProjectileImpactExplosion>();
                if (impact != null)
                {
                    if (impact.childrenProjectilePrefab != null)
                    {
                        _fieldPrefab = impact.childrenProjectilePrefab;
                    }

                    if (impact.explosionEffect != null)
                    {
                        _effectPrefab = impact.explosionEffect;
                    }
                }
            }

            // Catalog fallback when the thrown prefab is null or names no child; the effect prefab
            // is only set if the impact component supplied one.
            if (_fieldPrefab == null)
            {
                _fieldPrefab = FindProjectilePrefabByName(FieldPrefabName);
            }

            // Success is logged only on the resolving call, since later calls hit the cache;
            // failures are retried on every cast but warned about once.
            if (_fieldPrefab != null)
            {
                Log(LogLevel.Info, "力场本体已定位：" + _fieldPrefab.name
                    + "（来自 " + (thrownPrefab == null ? "null" : thrownPrefab.name)
                    + "），特效：" + (_effectPrefab == null ? "无" : _effectPrefab.name) + "。");
            }
            else if (!_resolveFailedLogged)
            {
                _resolveFailedLogged = true;
                Log(LogLevel.Warning, "力场本体定位失败，本次技能按原版处理（仍会扔出装置）。");
            }

            return _fieldPrefab;
        }

        private static GameObject FindProjectilePrefabByName(string keyword)
        {
            try
            {
                // Reads the catalog's static prefab array by reflection; a missing field or an
                // unfilled array yields null.
                var field = AccessTools.Field(typeof(ProjectileCatalog), "projectilePrefabs");
                var prefabs = field == null ? null : field.GetValue(null) as GameObject[];
                if (prefabs == null)
                {
                    return null;
                }

                // Returns the first name containing the keyword in any letter case, so catalog
                // order decides when several match.
                for (var i = 0; i < prefabs.Length; i++)
                {
                    var prefab = prefabs[i];
                    if (prefab != null
                        && prefab.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return prefab;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "ProjectileCatalog 扫描失败：" + ex.GetType().Name + " " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// 按配置改写生成出来的力场实例上的字段。
        /// </summary>
        private static void ApplyFieldTuning(GameObject go, float duration)
        {
            // A multiplier within 0.0001 of 1 counts as unchanged, so the ward and collider are
            // only scaled when it really differs.
            var radiusMul = _radiusMultiplier == null ? 1f : _radiusMultiplier.Value;
            var radiusChanged = Mathf.Abs(radiusMul - 1f) > 0.0001f;

            var ward = go.GetComponent<BuffWard>();
            if (ward != null)
            {
                if (radiusChanged)
                {
                    // Scales the instance's current radius; e.g. 15 with a multiplier of 1.5
                    // becomes 22.5.
                    ward.radius *= radiusMul;
                }

                // 必须同步改 expireDuration，否则 BuffWard 会按原来的时长把力场收走
                if (Mathf.Abs(ward.expireDuration - duration) > 0.0001f)
                {
                    ward.expireDuration = duration;
                }
            }

            if (radiusChanged)
            {
                // The trigger collider gets the same factor as the ward.
                var collider = go.GetComponent<SphereCollider>();
                if (collider != null)
                {
                    collider.radius *= radiusMul;
                }
            }

            var slow = go.GetComponent<SlowDownProjectiles>();
            if (slow != null)
            {
                var coefficientMul = _projectileSlowMultiplier == null ? 1f : _projectileSlowMultiplier.Value;
                // Multipliers at or below 0.0001 leave the coefficient untouched, which also keeps
                // the division from using zero or a negative number.
                if (coefficientMul > 0.0001f)
                {
                    // 倍率 2 = 效果翻倍（原版 0.1 -> 0.05）；限制在 [0.01, 1] 避免极端值把敌方射弹减成 0 或反而变成加速
                    var newCoefficient = Mathf.Clamp(slow.slowDownCoefficient / coefficientMul, 0.01f, 1f);
                    if (Mathf.Abs(newCoefficient - slow.slowDownCoefficient) > 0.0001f)
                    {
                        slow.slowDownCoefficient = newCoefficient;
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 when no BuffWard is present; used only for the first-spawn log.
        /// </summary>
        private static float CurrentRadius(GameObject go)
        {
            var ward = go == null ? null : go.GetComponent<BuffWard>();
            return ward == null ? 0f : ward.radius;
        }

        /// <summary>
        /// NaN rather than 0 marks a missing SlowDownProjectiles component in the log.
        /// </summary>
        private static float CurrentSlowCoefficient(GameObject go)
        {
            var slow = go == null ? null : go.GetComponent<SlowDownProjectiles>();
            return slow == null ? float.NaN : slow.slowDownCoefficient;
        }

        // ------------------------------------------------------------------
        // 冷却
        // ------------------------------------------------------------------

        /// <summary>
        /// 改「极性力场装置」的基础冷却。SkillDef 是共享定义，改一处即可。
        /// </summary>
        public static void TryPatchCooldown()
        {
            if (_cooldownPatched || _enabled == null || !_enabled.Value)
            {
                return;
            }

            try
            {
                // Returns without setting _cooldownPatched, so a later call retries once the
                // catalog is available; every other exit sets the flag.
                if (!BodyCatalog.availability.available)
                {
                    return;
                }

                // A missing body, slot or family each set the flag, so these failures are not
                // retried.
                var body = BodyCatalog.FindBodyPrefab(RailgunnerBodyName);
                if (body == null)
                {
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 " + RailgunnerBodyName + "，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                var locator = body.GetComponent<SkillLocator>();
                if (locator == null || locator.utility == null)
                {
                    Log(LogLevel.Error, "RailgunnerBody 上取不到 utility 技能槽，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                var family = locator.utility.skillFamily;
                if (family == null || family.variants == null)
                {
                    Log(LogLevel.Error, "磁轨炮手 utility 技能族为空，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                var cooldown = _cooldown == null ? 12f : _cooldown.Value;
                var patched = false;
                var variants = family.variants;
                // Every matching variant is rewritten, not just the first.
                for (var i = 0; i < variants.Length; i++)
                {
                    var def = variants[i].skillDef;
                    if (def == null)
                    {
                        continue;
                    }

                    if (!IsBlindingSkillDef(def))
                    {
                        continue;
                    }

                    var old = def.baseRechargeInterval;
                    // The SkillDef is shared, so every body using it takes the new base once its
                    // values are recalculated.
                    def.baseRechargeInterval = cooldown;
                    patched = true;
                    Log(LogLevel.Info, "极性力场冷却：" + old.ToString("0.##") + "s -> " + cooldown.ToString("0.##")
                        + "s（SkillDef " + def.skillNameToken + "）");
                }

                if (!patched)
                {
                    Log(LogLevel.Warning, "磁轨炮手 utility 技能族里没匹配到「极性力场装置」，冷却未修改。");
                }
                else
                {
                    // 已经在游戏里的玩家要让新冷却生效就得刷新一次技能值
                    RefreshLiveBodies();
                }

                // Set whether or not any variant matched.
                _cooldownPatched = true;
            }
            catch (Exception ex)
            {
                // Set even on an exception, so a failing patch is never retried.
                _cooldownPatched = true;
                Log(LogLevel.Error, "修改极性力场冷却异常（已放弃重试）："
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool IsBlindingSkillDef(SkillDef def)
        {
            try
            {
                // The resolved Type is compared first, then the serialized type name; either match
                // wins before the token is consulted.
                var stateType = AccessTools.TypeByName(BlindingStateTypeName);
                if (stateType != null && def.activationState.stateType == stateType)
                {
                    return true;
                }

                var typeName = def.activationState.typeName;
                if (!string.IsNullOrEmpty(typeName) && typeName == BlindingStateTypeName)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // 读不到 activationState 就退回到判断显示名
            }

            // 兜底：原版极性力场用的翻译键就是 RAILGUNNER_UTILITY_ALT_NAME
            if (!string.IsNullOrEmpty(def.skillNameToken))
            {
                // Exact, case-sensitive comparison; a null or empty token returns false.
                return def.skillNameToken == BlindingSkillNameToken;
            }

            return false;
        }

        /// <summary>没有这一步的话，已经在游戏里的玩家要等下一次换技能才会用上新的冷却。</summary>
        private static void RefreshLiveBodies()
        {
            // Every live body with a utility slot is recalculated, whatever skill that slot holds.
            var readOnlyBodies = CharacterBody.readOnlyInstancesList;
            for (var i = 0; i < readOnlyBodies.Count; i++)
            {
                var body = readOnlyBodies[i];
                if (body == null)
                {
                    continue;
                }

                var locator = body.skillLocator;
                if (locator == null || locator.utility == null)
                {
                    continue;
                }

                locator.utility.RecalculateValues();
            }
        }

        // ------------------------------------------------------------------
        // 辅助
        // ------------------------------------------------------------------

        private static void SpawnEffect(GameObject fieldObject)
        {
            // No effect is shown when none came from the thrown prefab, since the catalog fallback
            // never sets one.
            if (_effectPrefab == null || fieldObject == null)
            {
                return;
            }

            // 特效不用网络生成，只在本地实例化
            var instance = UnityEngine.Object.Instantiate(_effectPrefab, fieldObject.transform.position, Quaternion.identity);

            // Effect scale follows the radius multiplier; e.g. 1.5 turns a unit scale into 1.5.
            var radiusMul = _radiusMultiplier == null ? 1f : _radiusMultiplier.Value;
            if (Mathf.Abs(radiusMul - 1f) > 0.0001f)
            {
                instance.transform.localScale = instance.transform.localScale * radiusMul;
            }

            // When following is on, the effect is parented with its world position and scale kept,
            // so it moves with the field and is destroyed with it.
            if (_followBody == null || _followBody.Value)
            {
                // 跟随模式下把特效挂到力场上，力场移动时特效也跟过去
                instance.transform.SetParent(fieldObject.transform, true);
            }
        }

        private static void DestroyField(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // On the server NetworkServer.Destroy also removes the networked object on clients;
            // elsewhere only the local copy is destroyed.
            if (NetworkServer.active)
            {
                NetworkServer.Destroy(go);
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        private static void RemoveFieldsOfOwner(CharacterBody owner)
        {
            if (owner == null)
            {
                return;
            }

            // Backwards loop so removals skip nothing; records whose object is already gone are
            // left for FollowFields.
            for (var i = _fields.Count - 1; i >= 0; i--)
            {
                var field = _fields[i];
                if (field != null && field.gameObject != null && field.owner == owner)
                {
                    DestroyField(field.gameObject);
                    _fields.RemoveAt(i);
                }
            }
        }

        private static int CountAlive()
        {
            // Counts only records whose object still exists; records of destroyed objects stay
            // until FollowFields drops them.
            var count = 0;
            for (var i = 0; i < _fields.Count; i++)
            {
                if (_fields[i] != null && _fields[i].gameObject != null)
                {
                    count++;
                }
            }

            return count;
        }

        private static CharacterBody OwnerBody(GameObject owner)
        {
            // Null when the owner is null or carries no CharacterBody.
            return owner == null ? null : owner.GetComponent<CharacterBody>();
        }

        private static void LogThrottled(string message)
        {
            // Three-second window in Time.time; the -999 start lets the first call through, and
            // suppressed messages are dropped, not queued.
            if (Time.time - _lastLogAt < 3f)
            {
                return;
            }

            _lastLogAt = Time.time;
            Log(LogLevel.Info, message);
        }

        private static void Log(LogLevel level, string message)
        {
            // Messages are dropped until Init supplies the logger.
            if (_log != null)
            {
                _log.Log(level, message);
            }
        }
    }
}
