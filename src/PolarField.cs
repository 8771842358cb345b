/*
 * Reworks the Railgunner's Polar Field utility so that casting it stops time instead of throwing a
 * device. Init binds the options, and Patch installs a Harmony prefix on
 * ProjectileManager.FireProjectile plus postfixes on BaseFireMine.OnEnter,
 * GenericSkill.CalculateFinalRechargeInterval and GenericSkill.RecalculateMaxStock. On the server,
 * the prefix swallows the "RailgunnerMineAlt" projectile and calls Trigger, which records the cast
 * time, optionally blocks the skill's cooldown, pushes the settings into TimeStop and starts it.
 * TryPatchCooldown edits the shared SkillDef once BodyCatalog is ready, and Tick drives TimeStop
 * refreshes and lifts the cooldown block when the stop ends. Static state shared across calls
 * includes the cast timestamp, the one blocked skill, cached reflection lookups and one-shot log
 * latches.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SolbeVan
{
    // ----------------------------------------------------------------------
    //  「极性力场装置」Polar Field（FireMineBlinding）
    //
    //  原版：技能是一件投掷出去的装置（prefab「RailgunnerMineAlt」），落地后形成减速领域。
    //
    //  现在的效果（默认）：
    //  - 不再投掷装置、不再有减速领域。按下技能的瞬间，整个世界的时间被停下
    //    几秒钟，施法者不受影响，可以继续行动和战斗。
    //  - 三种停法，见 TimeStopMode：
    //        Scale  改 Time.timeScale（默认，渲染 / AI / 计时一起变慢）
    //        Freeze 把敌人身上所有组件逐个关掉（渲染与计时不受影响）
    //        Both   两种一起开
    //
    //  设计原则：每一步都可用配置关掉，关掉后行为有多贴近原版。
    // ----------------------------------------------------------------------
    public static class PolarField
    {
        #region 常量

        /// <summary>
        /// Body prefab name that TryPatchCooldown looks up in BodyCatalog to reach the utility
        /// skill family.
        /// </summary>
        private const string RailgunnerBodyName = "RailgunnerBody";

        /// <summary>「极性力场装置」的技能名 token。</summary>
        private const string BlindingSkillNameToken = "RAILGUNNER_UTILITY_ALT_NAME";

        /// <summary>「极性力场装置」的技能状态名。</summary>
        private const string BlindingStateTypeName =
            "EntityStates.Railgunner.Weapon.FireMineBlinding";

        /// <summary>技能状态时长属性所在的父类型（上面那个类是它的派生类）。</summary>
        private const string BaseFireMineTypeName =
            "EntityStates.Railgunner.Weapon.BaseFireMine";

        /// <summary>
        ///  「极性力场」技能状态默认改挂到哪个状态机上（EntityStateMachine.customName）。
        ///  "WeaponMine" 和地雷技能共用，与主武器/特殊技能互不打断。
        /// </summary>
        private const string DefaultUtilityStateMachine = "WeaponMine";

        /// <summary>退路：WeaponMine 在角色身上找不到时，回到通用身状态机。</summary>
        private const string FallbackStateMachine = "Body";

        /// <summary>
        /// SuppressThrownDevicePrefix compares each fired projectile's prefab name to this,
        /// ignoring case; no other projectile is intercepted.
        /// </summary>
        private const string ThrownPrefabName = "RailgunnerMineAlt";

        /// <summary>按下技能之后多久内进入的技能状态仍算作这一次（秒，真实时间）。</summary>
        private const float CastMemoryWindow = 2f;
        /// <summary>
        /// Fallback duration, used by Summary, Trigger and BlockOwnSkill while the config entry is
        /// unbound.
        /// </summary>
        private const float DefaultTimeStopDuration = 5f;
        /// <summary>
        /// Fallback number of seconds for the SpecialCooldownScaling cap when its entry is unbound.
        /// </summary>
        private const float DefaultCooldownReductionCap = 7f;
        /// <summary>默认不限制层数（保持原版行为）；改成 1 则为「不受额外充能道具影响」。</summary>
        private const int DefaultMaxStock = 0;

        #endregion

        #region 配置

        /// <summary>
        /// Every entry is null until Init binds it, and each reader null-checks before use. The
        /// Harmony hooks treat an unbound Enabled as off, so they do nothing before Init.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _timeStopDuration;
        private static ConfigEntry<string> _timeStopMode;
        private static ConfigEntry<float> _timeScale;
        private static ConfigEntry<bool> _compensateJump;
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<bool> _freezeProjectiles;
        private static ConfigEntry<bool> _freezeAllies;
        private static ConfigEntry<bool> _ignoreCooldownReduction;
        private static ConfigEntry<bool> _specialCooldown;
        private static ConfigEntry<float> _cooldownReductionCap;
        private static ConfigEntry<int> _maxStock;
        private static ConfigEntry<bool> _usableDuringOtherSkills;
        private static ConfigEntry<string> _utilityStateMachine;
        private static ConfigEntry<bool> _cooldownOnSkillEnd;
        private static ConfigEntry<bool> _blockOwnCooldown;
        private static ConfigEntry<bool> _releaseSkillState;
        private static ConfigEntry<float> _releaseDelay;
        private static ConfigEntry<bool> _ignoreFallDamage;
        private static ConfigEntry<bool> _forceCompensate;
        private static ConfigEntry<float> _refreshInterval;

        #endregion

        #region 状态

        /// <summary>
        /// Null before Init; Log silently drops messages until then.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Latch that makes TryPatchCooldown edit the SkillDef at most once. It is also set on
        /// failure, so the edit is not retried.
        /// </summary>
        private static bool _cooldownPatched;

        /// <summary>当前被自己「封禁」的技能（正在计时的那一个）。先清掉它，避免把封禁状态越叠越厚。</summary>
        private static GenericSkill _blockedSkill;

        /// <summary>
        /// Lazy reflection caches. Each *Looked flag records that the lookup already ran, so a null
        /// result is cached too and the search is not repeated.
        /// </summary>
        private static FieldInfo _bonusStockField;
        private static bool _bonusStockLooked;
        private static Type _blindingType;
        private static bool _blindingTypeLooked;
        private static PropertyInfo _skillDefProperty;
        private static bool _skillDefPropertyLooked;
        /// <summary>
        /// One-shot latches that keep the per-call postfixes from logging on every cooldown or
        /// stock recalculation.
        /// </summary>
        private static bool _scalingLogged;
        private static bool _stockLogged;
        private static bool _ignoreCdLogged;

        /// <summary>最近一次按下极性力场技能的时间（真实时间）。用来限定「状态时长压缩」只作用在这一次。</summary>
        private static float _lastCastAt = -999f;

        /// <summary>
        /// One-shot latch so Trigger logs its start message only for the first cast.
        /// </summary>
        private static bool _startLogged;

        #endregion

        #region 初始化与配置

        /// <summary>
        /// Binds every option under the "PolarField" section. It must run before Patch for any hook
        /// to act, because the hooks return early while Enabled is unbound.
        /// </summary>
        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            // Stored before TimeStop.Init and the binds, so any logging after this line has a
            // sink.
            _log = logger;
            // 时间停止的实现共用这里的日志。
            TimeStop.Init(logger);

            // Read at every hook entry rather than once, so a runtime change takes effect on the
            // next call. Summary, Trigger and TryPatchCooldown read it too.
            _enabled = cfg.Bind("PolarField", "Enabled", true,
                "是否重做「极性力场装置」。true = 去掉原版的减速领域 / 减速射弹，改成按下技能立刻让游戏内时间停止一段时间（施法者本人不受影响）；\nfalse = 完全保持原版。");

            _timeStopDuration = cfg.Bind("PolarField", "TimeStopDuration", DefaultTimeStopDuration,
                "按下技能后时间停止的持续时间（秒）。默认 5 秒。\n停止期间：敌人、队友、敌方射弹全部静止（不动、不攻击、不引爆），你可以自由行动与开火。");

            // Free-form string. Summary compares it with TimeStop.ModeFreeze ignoring case, and
            // Trigger passes it to TimeStop.Start unchanged.
            _timeStopMode = cfg.Bind("PolarField", "TimeStopMode", TimeStop.ModeScale,
                "让世界停下来的做法：\n" +
                "Scale  = 全局时间缩放（推荐）。改 Time.timeScale，移动 / AI / 射弹 / 粒子 / buff 倒计时 / \n        DoT / 关卡计时一起变慢，与 debugtoolkit 的 time_scale 0.01 观感一致；你自己会被补偿回正常速度。\n" +
                "Freeze = 逐对象冻结。把敌人身上的组件全关掉，你自己天然正常，但 CharacterBody 的计时、\n        粒子、DoT、关卡计时不在冻结范围内（这就是和 time_scale 有差别的地方）。\n" +
                "Both   = 两种一起上，最保险但改动也最多。");

            // Passed to TimeStop.Start as the scale argument. Summary prints it for every mode
            // except Freeze.
            _timeScale = cfg.Bind("PolarField", "TimeScale", 0.01f,
                "TimeStopMode 为 Scale / Both 时，时间流速被压到多少倍。0.01 = 百分之一速度（默认）。\n0.05 = 二十分之一；0.001 = 千分之一，几乎完全静止。填 1 = 等于不减速（只有 Freeze 生效）。\n注意：Time.fixedDeltaTime 会同步乘上这个值，好让物理步频保持在 50 次/秒、画面不卡顿。");

            _compensateJump = cfg.Bind("PolarField", "CompensateJump", true,
                "时间停止期间是否补偿跳跃（跳跃力 ×(1/倍率)、重力 ×(1/倍率)²，滞空时间与跳跃高度都与平时一致）。\n" +
                "true = 补偿（默认，推荐）：跳跃手感和平时一样，不会在空中飘；\n" +
                "false = 不补偿：跳跃变成慢动作，而且因为下落速度没被吃掉，技能一结束人会猛地飞出去。");

            // TryPatchCooldown writes this into SkillDef.baseRechargeInterval, which is the value
            // the recharge postfix later returns when IgnoreCooldownReduction is on.
            _cooldown = cfg.Bind("PolarField", "Cooldown", 12f,
                "「极性力场装置」的基础冷却（秒），改的是 SkillDef.baseRechargeInterval。\n12 = 与原版一致；40 = 明显更长。冷却类道具会在新基准上继续结算。");

            _freezeProjectiles = cfg.Bind("PolarField", "FreezeProjectiles", true,
                "时间停止期间是否把飞行中的射弹也冻住（停在半空）。false = 射弹继续飞。\n注意：你自己打出去的射弹永远不受影响（按 owner 判定）。");

            _freezeAllies = cfg.Bind("PolarField", "FreezeAllies", true,
                "时间停止期间是否连队友（以及玩家方召唤物、无人机）也一起停住。\ntrue = 除你以外的一切都停（最贴近 time_scale 0）；false = 队友还能行动。");

            _ignoreCooldownReduction = cfg.Bind("PolarField", "IgnoreCooldownReduction", true,
                "「极性力场装置」是否<b>完全不受任何冷却缩减影响</b>（外星脑袋、光通量肩甲、\n" +
                "「降低冷却」类道具、以及一切改 cooldownScale / flatCooldownReduction 的效果一律无效）。\n" +
                "true = 冷却永远是 Cooldown 里填的那个数（默认）：\n" +
                "      在 GenericSkill.CalculateFinalRechargeInterval 结算完之后，直接把结果改写回基准值，\n" +
                "      所以不管游戏算出多少，最终冷却恒等于 SkillDef.baseRechargeInterval；\n" +
                "false = 按原版 / 按下面 SpecialCooldownScaling 的规则结算。");

            // This option is consulted only when IgnoreCooldownReduction is false, because the
            // recharge postfix returns before reaching it otherwise.
            _specialCooldown = cfg.Bind("PolarField", "SpecialCooldownScaling", false,
                "【已默认关闭】这个技能从<b>冷却缩减</b>上获得的收益是否按特殊方式结算。\n" +
                "true = 先问游戏「按原版规则，冷却被缩减了百分之多少」，再把这个比例乘上一个<b>固定的秒数</b>\n" +
                "      （CooldownReductionCap），得到的才是真正缩减掉的秒数：\n" +
                "      例：基准 12 秒 + 外星脑袋 25% + 光通量肩甲 50%\n" +
                "          原版 12 × 0.75 × 0.5 = 4.5s → 被缩减了 7.5s = 62.5%\n" +
                "          实际缩减 62.5% × 7 = 4.375s → 最终 12 − 4.375 = 7.625s。\n" +
                "      效果：冷却缩减的收益被压到固定上限，拿再多也不会低于「基准 − 7」秒。\n" +
                "false = 完全按原版结算（默认，与 v1.21.0 一致）。");

            _cooldownReductionCap = cfg.Bind("PolarField", "CooldownReductionCap",
                DefaultCooldownReductionCap,
                "上面那项开启时，冷却缩减最多能缩掉多少秒（固定值，默认 7）。\n" +
                "12 秒基准下：完全不拿缩减 = 12s；缩减 100% = 12 − 7 = 5s（这就是最低冷却）。");

            // Zero or below leaves stock untouched. A positive value is a hard ceiling enforced
            // after each RecalculateMaxStock.
            _maxStock = cfg.Bind("PolarField", "MaxStock", DefaultMaxStock,
                "这个技能最多能有几层充能。\n" +
                "0 = 不限制，保持原版（默认，与 v1.21.0 一致）；\n" +
                "1 = 强光补燃剂之类的「额外充能」道具对它一律无效，层数会被强制压回 1。");

            _usableDuringOtherSkills = cfg.Bind("PolarField", "UsableDuringOtherSkills", true,
                "是否让「极性力场装置」可以<b>在使用别的技能时照常施放</b>（像「异端跨越」那样）。\n" +
                "原版这个技能被硬塞在 Weapon 状态机上（和主武器 / 特殊技能共用），你一开枪它就被挡住按不出来；\n" +
                "真正的判定在 SkillDef.CanExecute 里：拿 SkillDef.interruptPriority 去问状态机\n" +
                "「当前状态的 GetMinimumInterruptPriority() 是不是 <= 我」，不是就返回 false、技能按不动。\n" +
                "true = 把它挪到独立的地雷状态机（WeaponMine，原版默认地雷就是走它）并提到 PrioritySkill，\n" +
                "      于是开枪 / 开镜 / 蓄力期间都能随时按出来，而且<b>不会打断你正在做的事</b>（默认）；\n" +
                "false = 保持原版，开枪时按不出来。");

            _utilityStateMachine = cfg.Bind("PolarField", "UtilityStateMachine",
                DefaultUtilityStateMachine,
                "上面那项开启时，把「极性力场装置」放到哪个状态机上（按 EntityStateMachine.customName 匹配）。\n" +
                "WeaponMine = 磁轨炮手投掷地雷的专属状态机（默认，与原版默认辅助技能一致，最稳）；\n" +
                "Body = 通用身体状态机（异端跨越等 Lunar 辅助技能都走它）；\n" +
                "Weapon = 原版值，等于不做改动。\n" +
                "填的名字在角色身上找不到时会自动退回 Body，再找不到就放弃并打警告。");

            _cooldownOnSkillEnd = cfg.Bind("PolarField", "CooldownStartsOnSkillEnd", false,
                "【已默认关闭】「极性力场装置」的冷却是否等技能结束之后才开始转\n" +
                "（游戏自带的机制，异端跨越就是这么做的：改 SkillDef.beginSkillCooldownOnSkillEnd，\n" +
                "  只要技能状态还没结束，游戏自己的 GenericSkill.RunRecharge 就直接 return）。\n" +
                "true = 技能期间不走 CD —— 但它的前提是「技能状态一直没结束」，而那正是把玩家锁住的原因，\n" +
                "      实测会造成技能期间卡住，所以默认 false。\n" +
                "false = 按原版，一按下去就开始转冷却（默认，绝对不会卡）。");

            // Read both by BlockOwnSkill at cast time and by TryPatchCooldown when it sets the
            // SkillDef's isCooldownBlockedUntilManuallyReset flag.
            _blockOwnCooldown = cfg.Bind("PolarField", "BlockOwnCooldown", false,
                "时间停止期间，把「极性力场装置」自己<b>封禁</b>（游戏自带的机制，虚假子嗣 BOSS 就是这么封玩家技能的）。\n" +
                "true = 按下技能立刻封禁，时间停止结束时解禁（默认）：\n" +
                "      被封禁期间 GenericSkill.RunRecharge 直接 return，<b>冷却一格都不走</b>；\n" +
                "      解禁后从被封禁时的进度继续走 —— 也就是这 5 秒里 CD 一动不动，之后才开始转满 12 秒。\n" +
                "false = 不封禁，冷却照常走（默认，与 v1.21.0 一致）。");

            _releaseSkillState = cfg.Bind("PolarField", "ReleaseSkillState", true,
                "按下技能后，是否主动把这次的技能动作收尾、立刻回到可自由行动的状态。\n" +
                "true = 装置已经不投了，投掷动作没有意义；短暂延迟后强制回主状态（默认，保证绝对不会卡住）；\n" +
                "false = 交给游戏自己等到动作播完（时间被放慢后可能要等很久，表现为「卡住」）。");

            _releaseDelay = cfg.Bind("PolarField", "ReleaseSkillStateDelay", 0.1f,
                "上面那项开启时，按下技能多久之后收尾（秒，真实时间）。默认 0.1 —— 特效和音效都来得及播，\n" +
                "人却几乎立刻就能动。填 0 或负数 = 不主动收尾（同 ReleaseSkillState=false）。");

            _ignoreFallDamage = cfg.Bind("PolarField", "IgnoreFallDamage", true,
                "时间停止期间，施法者是否无视摔落伤害。\ntrue = 这 5 秒里从高处落地不会掉血（默认）；false = 与平时一样。");

            _forceCompensate = cfg.Bind("PolarField", "ForceCompensate", true,
                "排查用开关：进入时间停止的瞬间是否当场强制重算一次属性，让「你自己保持正常速度」的补偿立刻落地。\n" +
                "true = 补偿立刻生效（默认，必须开着，否则你自己也会一起被慢放 100 倍）；\n" +
                "false = 不复现修复，用来 A/B 对照「按下技能整个人卡住五秒」的成因。");

            // Hands TimeStop a predicate for the cast skill. It answers true only when
            // CooldownStartsOnSkillEnd or BlockOwnCooldown is on and the skill is Polar Field.
            TimeStop.FreezeCooldownFilter = IsPolarFieldSkill;

            // Passed to TimeStop.Tick on every Tick call, so changing it applies immediately.
            _refreshInterval = cfg.Bind("PolarField", "RefreshInterval", 0.25f,
                "时间停止期间，每隔多少秒补扫一次新出现的对象（秒）。\n0.25 = 每 0.25 秒扫一遍；填 0 或负数 = 只在开始那一刻冻结一遍。");
        }

        /// <summary>
        /// Unlike the hooks, this treats an unbound entry as enabled.
        /// </summary>
        public static bool IsEnabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Builds a bracketed status line. With defaults it yields "
        /// [极性力场:释放即生效/时间停止5秒/时间缩放0.01倍/自身不受影响/冷却12秒(不受冷却缩减影响)]", since "0.##" trims 5 and 12 and
        /// "0.####" prints 0.01.
        /// </summary>
        public static string Summary()
        {
            if (_enabled == null || !_enabled.Value) return " [极性力场:原版未改动]";
            var dur = _timeStopDuration == null ? DefaultTimeStopDuration : _timeStopDuration.Value;
            var cd = _cooldown == null ? 12f : _cooldown.Value;
            var mode = _timeStopMode == null ? TimeStop.ModeScale : _timeStopMode.Value;
            var ts = _timeScale == null ? 0.01f : _timeScale.Value;
            // Only Freeze is reported as per-object freezing. Scale, Both and any unrecognised
            // string all report the time-scale form.
            var how = string.Equals(mode, TimeStop.ModeFreeze, StringComparison.OrdinalIgnoreCase)
                ? "逐对象冻结"
                : "时间缩放" + ts.ToString("0.####") + "倍";
            var ignoreReduction = _ignoreCooldownReduction == null || _ignoreCooldownReduction.Value;
            return " [极性力场:释放即生效/时间停止" + dur.ToString("0.##") + "秒/" + how +
                "/自身不受影响/冷却" + cd.ToString("0.##") + "秒" + (ignoreReduction ? "(不受冷却缩减影响)" : "") + "]";
        }

        #endregion

        #region 补丁

        /// <summary>
        /// Installs four independent patches. If one target method is not found, that patch is
        /// logged and skipped while the others still install. The early return after
        /// RecalculateMaxStock only skips the final patch.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            // 拦截投掷物生成点：极性力场装置投出的地雷就是从这里诞生的
            var fireProjectile = AccessTools.Method(typeof(ProjectileManager), "FireProjectile",
                new Type[] { typeof(FireProjectileInfo) });
            // Without this prefix nothing calls Trigger, so the device is thrown as usual and no
            // time stop happens.
            if (fireProjectile == null)
            {
                Log(LogLevel.Error, "「极性力场」补丁失败：找不到 ProjectileManager.FireProjectile(FireProjectileInfo)。");
            }
            else
            {
                harmony.Patch(fireProjectile,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(SuppressThrownDevicePrefix))));
                Log(LogLevel.Info, "补丁已挂载：ProjectileManager.FireProjectile <- SuppressThrownDevicePrefix（拦下极性力场装置的投掷，改为按下技能立刻生效）");
            }

            // 压缩技能状态时长：技能状态按游戏内时间计时，放慢时间后会被拖得特别久，
            // 角色就像卡住了一样。这里在状态进入时把时长压回去。
            var stateType = AccessTools.TypeByName(BaseFireMineTypeName);
            // The postfix goes on the base class's OnEnter, so it runs for every BaseFireMine
            // subclass and filters by type name itself.
            var onEnter = stateType == null ? null : AccessTools.Method(stateType, "OnEnter");
            if (onEnter == null)
            {
                Log(LogLevel.Warning, "找不到 EntityStates.Railgunner.Weapon.BaseFireMine.OnEnter，时间停止期间技能状态可能拖很久（功能不受影响）。");
            }
            else
            {
                harmony.Patch(onEnter,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(FireMineOnEnterPostfix))));
                Log(LogLevel.Info, "补丁已挂载：BaseFireMine.OnEnter <- FireMineOnEnterPostfix（时间停止期间压缩技能状态时长）");
            }

            // 冷却结算：这个技能的冷却要在游戏自己把冷却缩减结算完之后，再改写成自己的一套规则。
            var recharge = AccessTools.Method(typeof(GenericSkill), "CalculateFinalRechargeInterval");
            // Without this postfix the game's own cooldown, including every reduction, stays in
            // effect.
            if (recharge == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.CalculateFinalRechargeInterval，极性力场的特殊冷却结算不会生效。");
            }
            else
            {
                harmony.Patch(recharge,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(CalculateFinalRechargeIntervalPostfix))));
                Log(LogLevel.Info, "补丁已挂载：GenericSkill.CalculateFinalRechargeInterval <- CalculateFinalRechargeIntervalPostfix（极性力场的冷却缩减按特殊方式结算）");
            }

            // 充能层数：把「额外充能」对这个技能的加成清零、并把上限锁死。
            var recalc = AccessTools.Method(typeof(GenericSkill), "RecalculateMaxStock");
            // Without this postfix, extra-charge items keep stacking on the skill.
            if (recalc == null)
            {
                Log(LogLevel.Warning, "找不到 GenericSkill.RecalculateMaxStock，极性力场的充能层数上限不会生效。");
                return;
            }
            harmony.Patch(recalc,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PolarField), nameof(RecalculateMaxStockPostfix))));
            Log(LogLevel.Info, "补丁已挂载：GenericSkill.RecalculateMaxStock <- RecalculateMaxStockPostfix（极性力场的充能层数上限遵循 MaxStock 配置）");
        }

        #endregion

        #region 冷却结算（GenericSkill.CalculateFinalRechargeInterval）

        /// <summary>
        /// Runs after the game has computed the interval for every GenericSkill. It rewrites
        /// __result only for the Polar Field slot and leaves every other skill's value as computed.
        /// </summary>
        public static void CalculateFinalRechargeIntervalPostfix(GenericSkill __instance, ref float __result)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (!MatchesBlinding(__instance)) return;

                var def = __instance.skillDef;
                if (def == null) return;
                var baseInterval = def.baseRechargeInterval;
                // A zero or negative base is left as the game computed it, which also keeps the
                // ratio below from dividing by zero.
                if (baseInterval <= 0f) return;

                // 默认：完全不受冷却缩减影响，最终冷却恒等于 Cooldown 配置项（= SkillDef.baseRechargeInterval）。
                if (_ignoreCooldownReduction == null || _ignoreCooldownReduction.Value)
                {
                    if (!_ignoreCdLogged)
                    {
                        _ignoreCdLogged = true;
                        Log(LogLevel.Info, "极性力场冷却：原版这次会算成 " + __result.ToString("0.###") +
                            "s（受冷却缩减影响），已改写回基准 " + baseInterval.ToString("0.##") + "s —— 这个技能不受任何冷却缩减影响。");
                    }
                    // Discards whatever reductions the game applied. For example, 4.5s computed
                    // from a 12s base becomes 12s again.
                    __result = baseInterval;
                    return;
                }

                // With both options off, the game's value stands.
                if (_specialCooldown == null || !_specialCooldown.Value) return;

                var cap = _cooldownReductionCap == null ? DefaultCooldownReductionCap : _cooldownReductionCap.Value;

                // 反推出「原版这次缩了百分之多少」，再用它在固定的上限里「按比例」换算。
                var reducedRatio = 1f - (__result / baseInterval);
                // Clamps to 0..1. If something raised the cooldown above base, for example 15s on
                // a 12s base, the raw ratio is -0.25 and becomes 0, so the final cooldown equals
                // base.
                reducedRatio = Mathf.Clamp01(reducedRatio);

                // Worked example: base 12, game result 4.5, so ratio 0.625; with cap 7 the
                // reduction is 4.375s and the final cooldown is 7.625s. A negative cap is treated
                // as 0.
                var effectiveReduction = reducedRatio * Mathf.Max(0f, cap);
                // Floor of 0.1s. For example, cap 20 with ratio 1 gives 12 − 20 = −8, which
                // becomes 0.1.
                var finalCooldown = Mathf.Max(0.1f, baseInterval - effectiveReduction);

                if (!_scalingLogged)
                {
                    _scalingLogged = true;
                    Log(LogLevel.Info, "极性力场冷却：原版会缩到 " + __result.ToString("0.###") +
                        "s（缩减 " + (reducedRatio * 100f).ToString("0.#") +
                        "%），按特殊方式实际只缩减 " + effectiveReduction.ToString("0.###") +
                        "s → 最终 " + finalCooldown.ToString("0.###") +
                        "s（上限 " + cap.ToString("0.##") + "s，基准 " + baseInterval.ToString("0.##") + "s）。");
                }

                __result = finalCooldown;
            }
            catch (Exception ex)
            {
                // Both assignments to __result are the last step of their path, so an exception
                // here leaves the game's value in place.
                Log(LogLevel.Warning, "「极性力场」特殊冷却结算异常（已按原版放行）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        #endregion

        #region 充能层数（GenericSkill.RecalculateMaxStock）

        /// <summary>
        /// Runs after every RecalculateMaxStock. It checks the cap first, so the default 0 returns
        /// before the skill is even matched.
        /// </summary>
        public static void RecalculateMaxStockPostfix(GenericSkill __instance)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                var cap = _maxStock == null ? DefaultMaxStock : _maxStock.Value;
                if (cap <= 0) return;                      // 0 = 原版
                if (!MatchesBlinding(__instance)) return;

                // 1) 把「额外充能」对这个技能的加成清零 —— 强光补燃剂就是靠这个加成多充一层的。
                var bonusField = BonusStockField();
                // If the field is not found, the bonus is left alone and only the clamps below
                // apply.
                if (bonusField != null) bonusField.SetValue(__instance, 0);

                // 2) 把上限与当前层数压到 cap。
                if (__instance.maxStock > cap) SetSkillInt(__instance, "maxStock", cap);
                if (__instance.stock > cap) SetSkillInt(__instance, "stock", cap);

                if (!_stockLogged)
                {
                    _stockLogged = true;
                    Log(LogLevel.Info, "极性力场充能：层数已锁死为 " + cap + " 层（额外充能道具不再对它生效）。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」限制充能层数异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>判定对方 GenericSkill 是不是「极性力场」这一格。</summary>
        private static bool MatchesBlinding(GenericSkill skill)
        {
            // Reads skillDef directly and falls back to the reflected lookup. Any exception counts
            // as no match, so the calling hook passes through.
            if (skill == null) return false;
            try
            {
                var def = skill.skillDef != null ? skill.skillDef : SkillDefOf(skill);
                return def != null && IsBlindingSkillDef(def);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        ///  按属性名写 GenericSkill 的自动属性（它的 setter 是 private，反射设最稳）。
        ///  先试字段 <maxStock>k__BackingField，找不到再试属性 setter。
        /// </summary>
        private static void SetSkillInt(GenericSkill skill, string name, int value)
        {
            // Tries the compiler backing field first, then a private setter. If neither exists,
            // the write is skipped without any log.
            var field = AccessTools.Field(typeof(GenericSkill), "<" + name + ">k__BackingField");
            if (field != null) { field.SetValue(skill, value); return; }
            var setter = AccessTools.Method(typeof(GenericSkill), "set_" + name, new Type[] { typeof(int) });
            if (setter != null) setter.Invoke(skill, new object[] { value });
        }

        private static FieldInfo BonusStockField()
        {
            // Cached lookup. A missing field stays null and is not searched for again.
            if (_bonusStockLooked) return _bonusStockField;
            _bonusStockLooked = true;
            _bonusStockField = AccessTools.Field(typeof(GenericSkill), "bonusStockFromBody");
            return _bonusStockField;
        }

        #endregion

        #region 拦截投掷（ProjectileManager.FireProjectile）

        /// <summary>
        ///  拦下「极性力场装置」投出的装置，改成按下技能就让时间停下来。
        ///  施法者开枪时产生的一切都不会被拦住 —— 只认这一种特定的装置。
        /// </summary>
        public static bool SuppressThrownDevicePrefix(FireProjectileInfo fireProjectileInfo)
        {
            // Harmony prefix: returning true lets FireProjectile run, and returning false skips
            // it.
            try
            {
                if (_enabled == null || !_enabled.Value) return true;
                if (fireProjectileInfo.projectilePrefab == null) return true;
                if (!string.Equals(fireProjectileInfo.projectilePrefab.name, ThrownPrefabName,
                        StringComparison.OrdinalIgnoreCase)) return true;

                // Only the server can start the time stop (see Trigger), so elsewhere the device is
                // thrown as in the original game instead of vanishing with nothing in its place.
                if (!NetworkServer.active) return true;

                // The owner may be null or have no CharacterBody. Trigger still runs with a null
                // caster, and the time stop starts without anyone being exempted by caster.
                var caster = OwnerBody(fireProjectileInfo.owner);
                Trigger(caster);
                // Skipping the original means no device object is ever created for this cast.
                return false;                             // 拦下这颗装置，不让它生成出来
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」拦截投掷异常（已放行本次投掷）：" + ex.GetType().Name + " " + ex.Message);
                // Any failure lets the throw through, so the cast at least behaves as in the
                // unmodified game.
                return true;
            }
        }

        #endregion

        #region 压缩技能状态时长（BaseFireMine.OnEnter 的时长）

        /// <summary>
        ///  技能状态的时长按游戏内时间计算，时间放慢后它会被拖得很久，角色就卡那么久。
        ///  这里在状态一进入时把时长按放慢倍数缩回去，让技能照样按时结束、收尾。
        ///  只对「极性力场装置」这一种状态、且只在时间停止刚触发的那一小段时间内生效，
        ///  不会影响你平时开枪时的技能状态时长。
        /// </summary>
        public static void FireMineOnEnterPostfix(object __instance)
        {
            // The checks run cheapest first. Only a FireMineBlinding state entered on the server
            // within CastMemoryWindow of a cast, while TimeStop reports an active boost, gets its
            // duration changed.
            try
            {
                if (_enabled == null || !_enabled.Value || __instance == null) return;
                var type = __instance.GetType();
                if (type.Name != BlindingStateShortName) return;                // 只管极性力场装置
                if (!NetworkServer.active) return;
                // Uses unscaled time because scaled time is slowed. Example: a cast at 100.0 and a
                // state entering at 101.5 is 1.5s apart and passes; one entering at 102.5 is
                // skipped.
                if (UnityEngine.Time.unscaledTime - _lastCastAt > CastMemoryWindow) return;   // 不是刚按下的那一次
                // A Boost of about 1 would leave the duration unchanged, so the state is left
                // alone.
                if (!TimeStop.IsBoosting || TimeStop.Boost <= 1.0001f) return;

                var boost = TimeStop.Boost;
                // The type and the field are looked up again on every qualifying entry, not
                // cached.
                var stateType = AccessTools.TypeByName(BaseFireMineTypeName);
                var field = stateType == null ? null : AccessTools.Field(stateType, "duration");
                if (field == null) return;
                var original = (float)field.GetValue(__instance);
                // Divides by Boost. For example, with Boost 100 a 0.5s duration becomes 0.005s of
                // game time.
                var scaled = original / boost;
                field.SetValue(__instance, scaled);
                Log(LogLevel.Info, "极性力场：技能状态时长 " + original.ToString("0.###") + "s -> " +
                    scaled.ToString("0.####") + "s（时间放慢 " +
                    (1f / boost).ToString("0.####") + " 倍，让技能在真实时间里按时结束）。");
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」压缩技能状态时长异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>FireMineBlinding 的短名（命名空间之外的那一段）。</summary>
        private const string BlindingStateShortName = "FireMineBlinding";

        #endregion

        #region 触发

        /// <summary>
        /// Records the cast, resets attack recovery, blocks the cooldown and pushes settings into
        /// TimeStop's static fields, all before TimeStop.Start reads them. Null entries fall back
        /// to constants or defaults.
        /// </summary>
        private static void Trigger(CharacterBody caster)
        {
            // 时间停止、技能计时都是服务器权威的游戏逻辑 —— 只在服务器跑一次，
            // 不然多人游戏里每个客户端都会各自起一套冲突的倒计时。
            if (!NetworkServer.active) return;

            // A negative configured duration is clamped to 0 here. BlockOwnSkill's log reads the
            // raw value instead.
            var seconds = _timeStopDuration == null ? DefaultTimeStopDuration : Mathf.Max(0f, _timeStopDuration.Value);
            var mode = _timeStopMode == null ? TimeStop.ModeScale : _timeStopMode.Value;
            var scale = _timeScale == null ? 0.01f : _timeScale.Value;
            var compensateJump = _compensateJump != null && _compensateJump.Value;

            // FireMineOnEnterPostfix measures its window against this timestamp, so it must be set
            // before the state's OnEnter fires.
            _lastCastAt = UnityEngine.Time.unscaledTime;

            // Receives the caster, which may be null, before any TimeStop setting changes.
            AttackRecoveryReset.OnTimeStopBegun(caster);

            // 进入时间停止时是否当场强制补偿一次施法者。
            // 保留这个开关只是为了排查：关掉它就能复现修复前的「卡住」表现。
            TimeStop.ForceCompensate = _forceCompensate == null || _forceCompensate.Value;

            // 冷却式封禁（游戏自带）：虚假子嗣 BOSS 也是靠它封玩家技能的。
            // 封禁 → GenericSkill.RunRecharge 直接 return，冷却一格都不走，时间停止结束时解禁。
            BlockOwnSkill(caster);

            // Falls to 0 when ReleaseSkillState is off, the value the delay option documents as
            // "no forced release". Otherwise the configured delay passes through, negative
            // included.
            TimeStop.ReleaseSkillStateAfter = _releaseSkillState == null || _releaseSkillState.Value
                ? (_releaseDelay == null ? 0.1f : _releaseDelay.Value)
                : 0f;
            // The caster's utility slot, which is the slot Polar Field occupies. It is null when
            // there is no caster or no locator.
            TimeStop.CastSkill = caster == null || caster.skillLocator == null ? null : caster.skillLocator.utility;

            TimeStop.Start(caster, seconds, mode, scale,
                compensateJump,
                _freezeProjectiles == null || _freezeProjectiles.Value,
                _freezeAllies == null || _freezeAllies.Value,
                _ignoreFallDamage == null || _ignoreFallDamage.Value);

            // Logged for the first cast only. A null caster is shown as "未知".
            if (!_startLogged)
            {
                _startLogged = true;
                Log(LogLevel.Info, "极性力场装置：装置不再投出，按下技能立刻让时间停止 " +
                    seconds.ToString("0.##") + " 秒（方式 " + mode + "，施法者 " +
                    (caster == null ? "未知" : caster.GetDisplayName()) + " 不受影响）。");
            }
        }

        #endregion

        #region 周期刷新

        /// <summary>
        /// Meant to be called repeatedly. Each call refreshes TimeStop, toggles the grayscale
        /// effect to match TimeStop.IsActive, and lifts this class's cooldown block once the stop
        /// is over.
        /// </summary>
        public static void Tick()
        {
            try
            {
                // 时间停止期间每隔一会儿补扫一次（新召唤物、刷出来的小怪）。
                TimeStop.Tick(_refreshInterval == null ? 0.25f : _refreshInterval.Value);
                // Called every tick with the current state, so the filter follows IsActive both on
                // and off.
                GrayscaleFilter.Update(TimeStop.IsActive);

                // 时间停止结束 → 立刻解禁自己的技能（冷却从封禁前的进度继续走）。
                if (_blockedSkill != null && !TimeStop.IsActive) UnblockOwnSkill();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "「极性力场」刷新异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        #endregion

        #region 冷却式封禁（虚假子嗣 BOSS 的机制）

        /// <summary>
        ///  游戏自带的冷却封禁（GenericSkill.SetBlockedCooldownSkillState）：
        ///  封禁期间 RunRecharge 直接 return，冷却一格都不走，时间停止结束时解禁。
        /// </summary>
        private static void BlockOwnSkill(CharacterBody caster)
        {
            // Only one blocked skill is tracked, so a second cast releases the first block before
            // possibly blocking again.
            UnblockOwnSkill();    // 先把上一次的清掉，避免叠加

            if (_blockOwnCooldown == null || !_blockOwnCooldown.Value) return;
            if (caster == null || caster.skillLocator == null) return;
            var skill = caster.skillLocator.utility;
            // Blocks only the caster's utility slot, and only when it is Polar Field and the
            // filter's gates allow it.
            if (skill == null || !IsPolarFieldSkill(skill)) return;

            // The flag goes on the SkillDef object, so every GenericSkill using this definition
            // sees it. It is not cleared in UnblockOwnSkill.
            var def = SkillDefOf(skill);
            // 同时置 SkillDef 的封禁标志
            if (def != null && !def.isCooldownBlockedUntilManuallyReset)
                def.isCooldownBlockedUntilManuallyReset = true;

            // On failure _blockedSkill stays null, so Tick never tries to unblock a skill that was
            // not blocked.
            if (!SetBlocked(skill, true)) return;

            // Reads the raw configured duration, without Trigger's clamp at 0.
            var seconds = _timeStopDuration == null ? DefaultTimeStopDuration : _timeStopDuration.Value;
            _blockedSkill = skill;
            Log(LogLevel.Info, "极性力场：自己已封禁，冷却在这 " + seconds.ToString("0.##") +
                " 秒里一格都不走，时间停止结束时解禁后才开始转。");
        }

        /// <summary>解除封禁。冷却从「封禁那一刻的进度」继续走，不会归零。</summary>
        private static void UnblockOwnSkill()
        {
            // The field is cleared before any check, so a destroyed or failing skill is dropped
            // rather than retried on every Tick.
            var skill = _blockedSkill;
            _blockedSkill = null;
            if (skill == null) return;

            // 技能所在的对象可能已被销毁，这时就不再碰它
            try { if (skill.gameObject == null) return; } catch (Exception) { return; }

            // Logs the remaining cooldown at the moment of release.
            if (SetBlocked(skill, false))
                Log(LogLevel.Info, "极性力场：自己已解禁，冷却从现在开始转（" + skill.cooldownRemaining.ToString("0.##") + "s）。");
        }

        /// <summary>
        /// Returns true once either path has run. Reflection lookups repeat on every call.
        /// </summary>
        private static bool SetBlocked(GenericSkill skill, bool blocked)
        {
            try
            {
                // 优先走游戏自己的方法
                var method = AccessTools.Method(typeof(GenericSkill), "SetBlockedCooldownSkillState", new Type[] { typeof(bool) });
                // The game's own method is preferred. The property setter is only a fallback when
                // that method is not found.
                if (method != null) { method.Invoke(skill, new object[] { blocked }); return true; }

                // 退路：直接置 / 清 isCooldownBlocked
                var prop = AccessTools.Property(typeof(GenericSkill), "isCooldownBlocked");
                if (prop != null) { prop.SetValue(skill, blocked, null); return true; }

                Log(LogLevel.Warning, "封禁技能失败：找不到 SetBlockedCooldownSkillState / isCooldownBlocked。");
                return false;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warning, "封禁/解禁技能异常（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Both gating options off gives false even for the real Polar Field slot, which is what
        /// TimeStop's filter and BlockOwnSkill rely on.
        /// </summary>
        private static bool IsPolarFieldSkill(GenericSkill skill)
        {
            if (skill == null) return false;
            // 两个机制共用这张过滤：开了哪个才查哪个（异端跨越走的是 beginSkillCooldownOnSkillEnd）
            var onSkillEnd = _cooldownOnSkillEnd != null && _cooldownOnSkillEnd.Value;
            var block = _blockOwnCooldown != null && _blockOwnCooldown.Value;
            if (!onSkillEnd && !block) return false;
            try
            {
                var skillDef = SkillDefOf(skill);
                if (skillDef != null && IsBlindingSkillDef(skillDef)) return true;
            }
            catch (Exception) { /* 反射不到 skillDef：拿不准就不封 */ }
            return false;
        }

        /// <summary>
        /// The property lookup is cached. The field fallback is searched again on each call when
        /// the property is missing.
        /// </summary>
        private static SkillDef SkillDefOf(GenericSkill skill)
        {
            if (!_skillDefPropertyLooked)
            {
                _skillDefPropertyLooked = true;
                _skillDefProperty = AccessTools.Property(typeof(GenericSkill), "skillDef");
            }
            if (_skillDefProperty != null)
                return _skillDefProperty.GetValue(skill, null) as SkillDef;

            var field = AccessTools.Field(typeof(GenericSkill), "skillDef");
            if (field != null) return field.GetValue(skill) as SkillDef;
            return null;
        }

        #endregion

        #region 冷却与状态机（改 SkillDef）

        /// <summary>
        /// Meant to be called repeatedly. While BodyCatalog is unavailable it returns without
        /// setting the latch, so a later call retries; every other outcome latches.
        /// </summary>
        public static void TryPatchCooldown()
        {
            if (_cooldownPatched || _enabled == null || !_enabled.Value) return;
            try
            {
                // Bodies are not loaded yet, so there is nothing to edit.
                if (!BodyCatalog.availability.available) return;

                var prefab = BodyCatalog.FindBodyPrefab(RailgunnerBodyName);
                if (prefab == null)
                {
                    Log(LogLevel.Warning, "BodyCatalog 里找不到 RailgunnerBody，极性力场冷却未修改。");
                    _cooldownPatched = true;
                    return;
                }

                var locator = prefab.GetComponent<SkillLocator>();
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
                var found = false;
                var variants = family.variants;
                // Every matching variant is edited, not just the first.
                for (var i = 0; i < variants.Length; i++)
                {
                    var def = variants[i].skillDef;
                    if (def == null || !IsBlindingSkillDef(def)) continue;

                    var old = def.baseRechargeInterval;
                    def.baseRechargeInterval = cooldown;
                    // The flag is always written, so with the option off any previous true is
                    // reset to false.
                    def.beginSkillCooldownOnSkillEnd = _cooldownOnSkillEnd != null && _cooldownOnSkillEnd.Value;
                    // Unlike the other readers of this option, this one treats an unbound entry as
                    // on.
                    if (_blockOwnCooldown == null || _blockOwnCooldown.Value)
                        def.isCooldownBlockedUntilManuallyReset = true;
                    ApplyUsableDuringOtherSkills(def, prefab);
                    found = true;
                    Log(LogLevel.Info, "极性力场冷却：" + old.ToString("0.##") + "s -> " + cooldown.ToString("0.##") +
                        "s，冷却起始方式=技能结束后（beginSkillCooldownOnSkillEnd=" + def.beginSkillCooldownOnSkillEnd +
                        "，SkillDef " + def.skillNameToken + "）");
                }

                // Live bodies are refreshed only when at least one SkillDef was edited.
                if (!found)
                    Log(LogLevel.Warning, "磁轨炮手 utility 技能族里没匹配到「极性力场装置」，冷却未修改。");
                else
                    RefreshLiveBodies();

                _cooldownPatched = true;
            }
            catch (Exception ex)
            {
                _cooldownPatched = true;
                Log(LogLevel.Error, "修改极性力场冷却异常（已放弃重试）：" + ex.GetType().Name + " " + ex.Message);
            }
        }

        #endregion

        #region 把「极性力场」放到可随时施放的状态机上

        /// <summary>
        ///  让「极性力场装置」可以在使用别的技能时照常施放：把技能挪到 UtilityStateMachine
        ///  指定的状态机上（默认 WeaponMine），并把打断优先级提到 PrioritySkill。
        /// </summary>
        private static void ApplyUsableDuringOtherSkills(SkillDef def, GameObject prefab)
        {
            // Changes the SkillDef's state machine name and interrupt priority. Because the
            // SkillDef is shared, this affects every GenericSkill using it.
            if (_usableDuringOtherSkills == null || !_usableDuringOtherSkills.Value) return;

            // 显式指定的状态机名优先；找不到时退回到通用的 "Body"。
            var wanted = (_utilityStateMachine == null ? DefaultUtilityStateMachine : (_utilityStateMachine.Value ?? string.Empty)).Trim();
            // A blank or whitespace-only value falls back to "WeaponMine".
            if (string.IsNullOrEmpty(wanted)) wanted = DefaultUtilityStateMachine;

            // Names are matched on the prefab, not on a live body, so they reflect the prefab's
            // components.
            var resolved = ResolveStateMachineName(prefab, wanted);
            if (resolved == null)
            {
                Log(LogLevel.Warning, "在 RailgunnerBody 上找不到状态机「" + wanted + "」（也找不到 Body），极性力场仍留在原状态机上，开枪时可能按不出来。");
                return;
            }

            // Rewritten only when the name differs. The priority below is set either way.
            var originalStateMachineName = def.activationStateMachineName;
            if (!string.Equals(originalStateMachineName, resolved, StringComparison.Ordinal))
            {
                def.activationStateMachineName = resolved;
            }

            // 提到 PrioritySkill：开枪 / 开镜 / 蓄力期间也能按出来。
            def.interruptPriority = EntityStates.InterruptPriority.PrioritySkill;

            // An empty original name is logged as "空".
            Log(LogLevel.Info, "极性力场：状态机 " + (string.IsNullOrEmpty(originalStateMachineName) ? "空" : originalStateMachineName) +
                " -> " + resolved +
                "，打断优先级 -> PrioritySkill（现在开枪 / 开镜 / 蓄力期间也能随时按出来，且不会打断当前动作）。");
        }

        /// <summary>
        ///  在角色 prefab 上找一个叫 customName 的 EntityStateMachine。
        ///  没找到时退回到 "Body"，再找不到就返回 null。
        /// </summary>
        private static string ResolveStateMachineName(GameObject prefab, string wanted)
        {
            // No EntityStateMachine components means null, so the caller keeps the original
            // machine.
            var machines = prefab.GetComponents<EntityStateMachine>();
            if (machines == null || machines.Length == 0) return null;

            // The wanted name is checked in a full pass before the fallback, so it wins regardless
            // of component order. For example, if "WeaponMine" is absent but "Body" is present,
            // the result is "Body".
            for (var i = 0; i < machines.Length; i++)
            {
                if (machines[i] != null && string.Equals(machines[i].customName, wanted, StringComparison.Ordinal))
                    return wanted;
            }

            for (var i = 0; i < machines.Length; i++)
            {
                if (machines[i] != null && string.Equals(machines[i].customName, FallbackStateMachine, StringComparison.Ordinal))
                    return FallbackStateMachine;
            }

            return null;
        }

        /// <summary>
        /// Checks in order: the resolved state type, then the state's type name string, then the
        /// name token. An exception in the first two steps drops through to the token.
        /// </summary>
        private static bool IsBlindingSkillDef(SkillDef def)
        {
            // 优先按技能状态类判定，名字最稳（游戏内大写 + 显示名都可能因本地化变）。
            try
            {
                var blindingType = BlindingStateType();
                // This step is skipped when the type cannot be resolved.
                if (blindingType != null && def.activationState.stateType == blindingType) return true;

                // A string match catches a definition whose type field does not resolve to the
                // loaded type.
                var activationName = def.activationState.typeName;
                if (!string.IsNullOrEmpty(activationName) &&
                    activationName == BlindingStateTypeName) return true;
            }
            catch (Exception) { }

            // 兜底按技能名 token 判定。
            if (!string.IsNullOrEmpty(def.skillNameToken))
                return def.skillNameToken == BlindingSkillNameToken;

            // Reached only when the token is empty.
            return false;
        }

        private static Type BlindingStateType()
        {
            // Cached, including a null result.
            if (_blindingTypeLooked) return _blindingType;
            _blindingTypeLooked = true;
            _blindingType = AccessTools.TypeByName(BlindingStateTypeName);
            return _blindingType;
        }

        /// <summary>
        /// Runs for every live CharacterBody's utility slot, Polar Field or not. Each slot is
        /// recalculated so the edited SkillDef values take effect.
        /// </summary>
        private static void RefreshLiveBodies()
        {
            // 已经在线的角色引用的是同一份 SkillDef，改过一次即生效；
            // 这里让它们的技能格重算一次数值，开了 UsableDuringOtherSkills 时还把状态机引用指到新状态机上。
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null) continue;
                var loc = body.skillLocator;
                if (loc == null || loc.utility == null) continue;
                var skill = loc.utility;
                // Uses the ungated match, because the state machine repoint must happen regardless
                // of the cooldown options.
                if (_usableDuringOtherSkills != null && _usableDuringOtherSkills.Value && IsPolarFieldSkillFast(skill))
                    ForceResolveStateMachine(skill, body.gameObject);
                skill.RecalculateValues();
            }
        }

        /// <summary>
        ///  在角色身上按 activationStateMachineName 找到状态机，
        ///  并把它写到 GenericSkill.stateMachine 上。
        /// </summary>
        private static void ForceResolveStateMachine(GenericSkill skill, GameObject bodyObject)
        {
            // Reads the already-edited activationStateMachineName from the shared SkillDef.
            var def = SkillDefOf(skill);
            var wanted = def == null ? null : def.activationStateMachineName;
            if (string.IsNullOrEmpty(wanted)) return;

            var machines = bodyObject.GetComponents<EntityStateMachine>();
            if (machines == null) return;
            for (var i = 0; i < machines.Length; i++)
            {
                var m = machines[i];
                if (m == null) continue;
                if (!string.Equals(m.customName, wanted, StringComparison.Ordinal)) continue;

                // 直接写 stateMachine 的背后字段。
                var setter = StateMachineField();
                // Without the backing field, the slot keeps its old machine reference.
                if (setter == null) return;
                try { setter.SetValue(skill, m); }
                catch (Exception ex) { Log(LogLevel.Warning, "重指向技能状态机异常（已忽略）：" + ex.GetType().Name + " " + ex.Message); }
                // Stops at the first machine whose name matches.
                return;
            }
        }

        /// <summary>
        /// Lazy cache for the stateMachine backing field. The flag makes a null result sticky.
        /// </summary>
        private static FieldInfo _stateMachineField;
        private static bool _stateMachineFieldLooked;

        /// <summary>GenericSkill.stateMachine 的自动属性背后字段名（C# 编译器生成的固定名字）。</summary>
        private static FieldInfo StateMachineField()
        {
            // Looked up once. A null result is cached too.
            if (_stateMachineFieldLooked) return _stateMachineField;
            _stateMachineFieldLooked = true;
            _stateMachineField = AccessTools.Field(typeof(GenericSkill), "<stateMachine>k__BackingField");
            return _stateMachineField;
        }

        /// <summary>
        /// The same match as IsPolarFieldSkill but without the config gates, for callers that need
        /// the skill identity only.
        /// </summary>
        private static bool IsPolarFieldSkillFast(GenericSkill skill)
        {
            if (skill == null) return false;
            var def = SkillDefOf(skill);
            return def != null && IsBlindingSkillDef(def);
        }

        #endregion

        #region 工具

        /// <summary>
        /// Null owner, or an owner without CharacterBody, gives null.
        /// </summary>
        private static CharacterBody OwnerBody(GameObject owner)
        {
            return owner == null ? null : owner.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Does nothing when Init has not supplied a logger.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            if (_log != null) _log.Log(level, message);
        }

        #endregion
    }
}
