// Stand-in for the game (RoR2, RoR2.Skills, RoR2.Projectile, EntityStates), which no registry
// serves. It carries the game's own flows that the plug-in patches, each as small as it can be:
// bodies and their stats and buffs, health, skills that recharge and execute onto state machines,
// the Railgunner's states, projectiles, hits; and GameContent, the stand-in-only content that the
// host loads (the RailgunnerBody prefab, one enemy and its projectile). Types that only the
// unstarted PolarFieldSelf names get just enough to compile.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Railgunner.Reload;
using EntityStates.Railgunner.Scope;
using EntityStates.Railgunner.Weapon;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

// Methods that the plug-in patches are marked NoInlining, so that every call reaches the patch.
namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2
    }

    public enum BuffIndex
    {
        None = -1
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        Freeze2s = 1 << 8
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;

        public static implicit operator DamageTypeCombo(DamageType damageType)
        {
            return new DamageTypeCombo { damageType = damageType };
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
        public Vector3 position;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef Frost;
        }
    }

    public class ResourceAvailability
    {
        public bool available { get; private set; }

        internal void MakeAvailable()
        {
            available = true;
        }
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        private static readonly Dictionary<string, GameObject> _bodyPrefabs = new Dictionary<string, GameObject>();

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return _bodyPrefabs.TryGetValue(bodyName, out GameObject prefab) ? prefab : null;
        }

        internal static void SetBodyPrefabs(params GameObject[] prefabs)
        {
            foreach (GameObject prefab in prefabs) _bodyPrefabs[prefab.name] = prefab;
            availability.MakeAvailable();
        }
    }

    /// <summary>The game's text per language and token; text added by mods is found first.</summary>
    public static class Language
    {
        private static readonly Dictionary<(string, string), string> _strings = new Dictionary<(string, string), string>();
        private static readonly Dictionary<(string, string), string> _overlays = new Dictionary<(string, string), string>();

        public static string GetString(string token, string language)
        {
            if (_overlays.TryGetValue((language, token), out string text) || _strings.TryGetValue((language, token), out text)) return text;
            return token;
        }

        internal static void SetString(string token, string text, string language)
        {
            _strings[(language, token)] = text;
        }

        internal static void SetOverlay(string token, string text, string language)
        {
            _overlays[(language, token)] = text;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public float gravityScale = 1f;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public float turnSpeed = 720f;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
    }

    // Components that the game keeps on bodies; nothing here calls them.
    public class HurtBox : MonoBehaviour { }
    public class CharacterModel : MonoBehaviour { }
    public class ModelLocator : MonoBehaviour { }
    public class CharacterDeathBehavior : MonoBehaviour { }
    public class DeathRewards : MonoBehaviour { }
    public class EquipmentSlot : MonoBehaviour { }
    public class MinionOwnership : MonoBehaviour { }
    public class InputBankTest : MonoBehaviour { }
    public class CameraTargetParams : MonoBehaviour { }
    public class SfxLocator : MonoBehaviour { }
    public class ChildLocator : MonoBehaviour { }
    public class BuffWard : MonoBehaviour { public float radius; public float expireDuration; }

    /// <summary>The body's items: a count for each of the stand-in's three kinds, cooldown, stock and attackspeed.</summary>
    public class Inventory : MonoBehaviour
    {
        public int cooldownCount { get; private set; }
        public int stockCount { get; private set; }
        public int attackSpeedCount { get; private set; }

        /// <summary>Gives one item of the named kind and marks the body's stats dirty; false for a name that is no kind.</summary>
        public bool GiveItem(string name)
        {
            switch (name)
            {
                case "cooldown": cooldownCount++; break;
                case "stock": stockCount++; break;
                case "attackspeed": attackSpeedCount++; break;
                default: return false;
            }
            GetComponent<CharacterBody>().MarkAllStatsDirty();
            return true;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            None = 0,
            IgnoreFallDamage = 1
        }

        private static readonly List<CharacterBody> _instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = _instancesList.AsReadOnly();

        public string baseNameToken;
        public BodyFlags bodyFlags;
        public float baseMoveSpeed = 7f;
        public float baseAttackSpeed = 1f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float baseCrit;

        private bool _statsDirty;
        private Dictionary<BuffIndex, int> _buffs;
        private List<(BuffDef buff, float timer)> _timedBuffs;

        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float crit { get; private set; }
        public HealthComponent healthComponent { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public Vector3 corePosition => transform.position;

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            skillLocator = GetComponent<SkillLocator>();
            teamComponent = GetComponent<TeamComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            _buffs = new Dictionary<BuffIndex, int>();
            _timedBuffs = new List<(BuffDef, float)>();
            _instancesList.Add(this);
            RecalculateStats();
        }

        private void OnDestroy()
        {
            _instancesList.Remove(this);
        }

        private void FixedUpdate()
        {
            // Timed buffs run on game time.
            for (int i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                (BuffDef buff, float timer) = _timedBuffs[i];
                timer -= Time.fixedDeltaTime;
                if (timer > 0f)
                {
                    _timedBuffs[i] = (buff, timer);
                    continue;
                }
                _timedBuffs.RemoveAt(i);
                RemoveBuff(buff);
            }
            if (_statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty()
        {
            _statsDirty = true;
        }

        /// <summary>
        /// The game folds level, buffs and all items into these stats. This stub starts from the
        /// base values and counts only its three item kinds, so buffs change nothing here, although
        /// AddBuff still marks the stats dirty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            _statsDirty = false;
            moveSpeed = baseMoveSpeed;
            var inventory = GetComponent<Inventory>();
            attackSpeed = baseAttackSpeed * (1f + 0.5f * (inventory == null ? 0 : inventory.attackSpeedCount));
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            damage = baseDamage;
            crit = baseCrit;
            // The items reach the skills: a cooldown scale on every skill, bonus stock on the utility.
            float cooldownScale = (float)Math.Pow(0.75, inventory == null ? 0 : inventory.cooldownCount);
            foreach (GenericSkill skill in GetComponents<GenericSkill>())
            {
                skill.cooldownScale = cooldownScale;
                if (skill == skillLocator.utility) skill.bonusStockFromBody = inventory == null ? 0 : inventory.stockCount;
                // A skill that has not woken yet computes its values when it wakes.
                if (skill.skillDef != null) skill.RecalculateValues();
            }
        }

        public string GetDisplayName()
        {
            // The game looks the name token up in the current language; this stub always asks for
            // English.
            return Language.GetString(baseNameToken, "en");
        }

        public void AddBuff(BuffDef buffDef)
        {
            AddBuff(buffDef.buffIndex);
        }

        public void AddBuff(BuffIndex buffType)
        {
            _buffs.TryGetValue(buffType, out int count);
            _buffs[buffType] = count + 1;
            MarkAllStatsDirty();
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            RemoveBuff(buffDef.buffIndex);
        }

        public void RemoveBuff(BuffIndex buffType)
        {
            if (_buffs.TryGetValue(buffType, out int count) && count > 0) _buffs[buffType] = count - 1;
            MarkAllStatsDirty();
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddBuff(buffDef);
            _timedBuffs.Add((buffDef, duration));
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef != null && _buffs.TryGetValue(buffDef.buffIndex, out int count) ? count : 0;
        }

        /// <summary>The nearest living body of another team, or null.</summary>
        internal CharacterBody FindNearestEnemy()
        {
            return _instancesList
                .Where(b => b.teamComponent.teamIndex != teamComponent.teamIndex && b.healthComponent.alive)
                .OrderBy(b => (b.corePosition - corePosition).magnitude)
                .FirstOrDefault();
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        /// <summary>
        /// In the game, full health comes from the body's max health stat; here it is a plain field
        /// that the content sets.
        /// </summary>
        public float fullHealth = 100f;

        public float health { get; private set; }
        public bool alive => health > 0f;

        private void Awake()
        {
            health = fullHealth;
        }

        /// <summary>
        /// The game reduces damage by armour, takes shield first, acts on the damage type and
        /// leaves death to the body's death behaviour. This stub subtracts the raw damage, ignores
        /// the damage type and destroys the body as soon as health reaches zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) return;
            health = Mathf.Max(0f, health - damageInfo.damage);
            // A body that dies leaves the stage.
            if (!alive) Object.Destroy(gameObject);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        /// <summary>Where the game runs its on-hit item effects; this stand-in has no items.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        private EntityState _nextState;

        public EntityState state { get; private set; }

        private void Awake()
        {
            SetState(initialStateType.Instantiate());
        }

        private void FixedUpdate()
        {
            if (_nextState != null) SetState(_nextState);
            state.FixedUpdate();
        }

        private void Update()
        {
            if (_nextState != null) SetState(_nextState);
        }

        private void OnDestroy()
        {
            state?.OnExit();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            _nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(mainStateType.Instantiate());
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            return (_nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            _nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public int bonusStockFromBody;
        /// <summary>Cooldown reduction inputs, as items set them.</summary>
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        private float baseRechargeStopwatch;
        private bool _cooldownBlocked;

        public SkillDef skillDef { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int maxStock { get; private set; }
        public int stock { get; private set; }
        public float finalRechargeInterval { get; private set; }
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - baseRechargeStopwatch);

        private void Awake()
        {
            // The game takes the skill from the player's loadout; this stub always uses the
            // family's default variant.
            skillDef = skillFamily.variants[skillFamily.defaultVariantIndex].skillDef;
            stateMachine = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName);
            RecalculateValues();
            stock = maxStock;
        }

        private void FixedUpdate()
        {
            if (stock >= maxStock)
            {
                baseRechargeStopwatch = 0f;
                return;
            }
            // No recharge while blocked, or while the skill's own state still runs when the skill
            // says its cooldown begins at the state's end.
            bool waiting = skillDef.beginSkillCooldownOnSkillEnd && stateMachine != null
                && stateMachine.state.GetType() == skillDef.activationState.stateType;
            if (!_cooldownBlocked && !waiting) baseRechargeStopwatch += Time.fixedDeltaTime;
            if (baseRechargeStopwatch >= finalRechargeInterval)
            {
                baseRechargeStopwatch -= finalRechargeInterval;
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            }
        }

        public void RecalculateValues()
        {
            RecalculateMaxStock();
            finalRechargeInterval = CalculateFinalRechargeInterval();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateMaxStock()
        {
            maxStock = skillDef.baseMaxStock + bonusStockFromBody;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateFinalRechargeInterval()
        {
            return Mathf.Max(0f, skillDef.baseRechargeInterval * cooldownScale - flatCooldownReduction);
        }

        public void SetBlockedCooldownSkillState(bool isBlocked)
        {
            _cooldownBlocked = isBlocked;
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            return true;
        }

        internal void DeductStock(int count)
        {
            stock = Math.Max(0, stock - count);
        }
    }

    /// <summary>
    /// Stand-in-only: the game's content, loaded by the host. Prefabs sit under an inactive holder,
    /// so they never run; the host and the game make live copies with Object.Instantiate.
    /// </summary>
    public static class GameContent
    {
        public static GameObject RailgunnerBody;
        public static GameObject MonsterBody;
        public static GameObject MonsterProjectile;
        public static GameObject RailgunnerMineAlt;

        public static void Load()
        {
            if (BodyCatalog.availability.available) return;
            var managers = new GameObject("GameManagers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<ProjectileManager>();
            managers.AddComponent<GlobalEventManager>();
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            DLC2Content.Buffs.Frost = ScriptableObject.CreateInstance<BuffDef>();
            DLC2Content.Buffs.Frost.name = "bdFrost";
            DLC2Content.Buffs.Frost.canStack = true;
            DLC2Content.Buffs.Frost.buffIndex = 0;
            Language.SetString("RAILGUNNER_BODY_NAME", "Railgunner", "en");
            Language.SetString("MONSTER_BODY_NAME", "Monster", "en");

            RailgunnerMineAlt = Projectile(holder, "RailgunnerMineAlt", 40f);
            MonsterProjectile = Projectile(holder, "MonsterProjectile", 20f);

            RailgunnerBody = Body(holder, "RailgunnerBody", "RAILGUNNER_BODY_NAME", TeamIndex.Player, 110f);
            foreach (string machine in new[] { "Body", "Weapon", "Reload", "WeaponMine", "Scope" })
            {
                var esm = RailgunnerBody.AddComponent<EntityStateMachine>();
                esm.customName = machine;
                esm.initialStateType = esm.mainStateType = new SerializableEntityStateType(machine == "Body" ? typeof(GenericCharacterMain) : typeof(Idle));
            }
            RailgunnerBody.AddComponent<Inventory>();
            var locator = RailgunnerBody.GetComponent<SkillLocator>();
            locator.primary = Skill(RailgunnerBody, "RAILGUNNER_PRIMARY_NAME", typeof(FirePistol), "Weapon", 0f);
            locator.secondary = Skill(RailgunnerBody, "RAILGUNNER_SECONDARY_ALT_NAME", typeof(WindUpScopeLight), "Scope", 0f);
            locator.utility = Skill(RailgunnerBody, "RAILGUNNER_UTILITY_ALT_NAME", typeof(FireMineBlinding), "Weapon", 12f);
            locator.special = Skill(RailgunnerBody, "RAILGUNNER_SPECIAL_ALT_NAME", typeof(FireSnipeCryo), "Weapon", 12f);
            var model = new GameObject("mdlRailGunner");
            model.transform.SetParent(RailgunnerBody.transform, false);
            model.AddComponent<Animator>();

            MonsterBody = Body(holder, "MonsterBody", "MONSTER_BODY_NAME", TeamIndex.Monster, 2000f);
            MonsterBody.GetComponent<CharacterBody>().baseMoveSpeed = 5f;
            var body = MonsterBody.AddComponent<EntityStateMachine>();
            body.customName = "Body";
            body.initialStateType = body.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            MonsterBody.AddComponent<HurtBox>();
            MonsterBody.AddComponent<BaseAI>();
            MonsterBody.AddComponent<Animator>();
            MonsterBody.AddComponent<Rigidbody>();
            MonsterBody.transform.position = new Vector3(0f, 0f, 30f);

            BodyCatalog.SetBodyPrefabs(RailgunnerBody, MonsterBody);
        }

        private static GameObject Body(GameObject holder, string name, string token, TeamIndex team, float health)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<CharacterBody>().baseNameToken = token;
            go.AddComponent<HealthComponent>().fullHealth = health;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<SkillLocator>();
            return go;
        }

        private static GenericSkill Skill(GameObject body, string token, Type state, string machine, float cooldown)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillNameToken = token;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = body.AddComponent<GenericSkill>();
            skill.skillFamily = family;
            return skill;
        }

        private static GameObject Projectile(GameObject holder, string name, float speed)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<ProjectileController>();
            go.AddComponent<TeamFilter>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            return go;
        }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>The enemy's own behaviour: walks toward the nearest foe and fires a projectile every few seconds.</summary>
    public class BaseAI : MonoBehaviour
    {
        public float fireInterval = 2f;
        private float _fireStopwatch;
        private CharacterBody _body;
        private Rigidbody _rigidbody;

        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
            _rigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// In the game, BaseAI sits on the character master and drives the body through skill
        /// drivers and its inputs. Here it sets the body's Rigidbody velocity directly and fires on
        /// a fixed timer.
        /// </summary>
        private void FixedUpdate()
        {
            CharacterBody target = _body.FindNearestEnemy();
            if (target == null)
            {
                _rigidbody.velocity = Vector3.zero;
                return;
            }
            Vector3 toTarget = target.corePosition - _body.corePosition;
            _rigidbody.velocity = toTarget.magnitude > 5f ? toTarget.normalized * _body.moveSpeed : Vector3.zero;
            _fireStopwatch += Time.fixedDeltaTime;
            if (_fireStopwatch < fireInterval) return;
            _fireStopwatch -= fireInterval;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = GameContent.MonsterProjectile,
                position = _body.corePosition,
                rotation = Quaternion.identity,
                owner = gameObject,
                damage = _body.damage
            });
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCooldownBlockedUntilManuallyReset;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            return skillSlot.stock >= requiredStock && skillSlot.stateMachine != null
                && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(activationState.Instantiate(), interruptPriority);
            skillSlot.DeductStock(stockToConsume);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;
        public uint defaultVariantIndex;

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// The game passes damage, force and crit on to the projectile and spawns it over the
        /// network. This stub only places the copy and sets its owner and team, so the info's
        /// damage and force are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            GameObject go = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            go.GetComponent<ProjectileController>().owner = fireProjectileInfo.owner;
            TeamComponent team = fireProjectileInfo.owner == null ? null : fireProjectileInfo.owner.GetComponent<TeamComponent>();
            TeamFilter filter = go.GetComponent<TeamFilter>();
            if (team != null && filter != null) filter.teamIndex = team.teamIndex;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        private static readonly List<ProjectileController> instanceList = new List<ProjectileController>();
        public GameObject owner;

        private void Awake()
        {
            instanceList.Add(this);
        }

        private void OnDestroy()
        {
            instanceList.Remove(this);
        }
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        private float _stopwatch;

        private void FixedUpdate()
        {
            _stopwatch += Time.fixedDeltaTime;
            if (_stopwatch > lifetime)
            {
                Object.Destroy(gameObject);
                return;
            }
            GetComponent<Rigidbody>().velocity = transform.forward * desiredForwardSpeed;
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject childrenProjectilePrefab;
        public GameObject explosionEffect;
    }

    public class SlowDownProjectiles : MonoBehaviour
    {
        public float slowDownCoefficient = 1f;
    }

    public static class ProjectileCatalog
    {
    }
}

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; set; }
        public string typeName => stateType?.FullName;

        public EntityState Instantiate()
        {
            return (EntityState)Activator.CreateInstance(stateType);
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        /// <summary>The host has authority over the objects it runs.</summary>
        public bool isAuthority => NetworkServer.active;

        /// <summary>
        /// The isAuthority above differs from the game, which asks the state's network identity
        /// whether this client has authority; here it is NetworkServer.active alone, the same for
        /// every body.
        /// </summary>
        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }

    public class Idle : EntityState
    {
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body == null) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
        }
    }

    /// <summary>
    /// The game's main state reads input to move, jump and sprint; this one does nothing.
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
    }

    /// <summary>Fires once on entry at the nearest foe, then ends when fixedAge reaches duration.</summary>
    public class GenericBulletBaseState : BaseState
    {
        private static readonly Random _critRoll = new Random();
        public float baseDuration = 0.1f;
        public float duration;
        public float damageCoefficient = 1f;
        public DamageType damageType;
        /// <summary>The player aimed at a weak point; such a hit is always a crit.</summary>
        public bool hitWeakPoint;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            FireBullet();
        }

        /// <summary>
        /// The game traces a bullet along the aim ray; this stub hits the nearest living foe,
        /// wherever the body aims.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void FireBullet()
        {
            CharacterBody victim = characterBody.FindNearestEnemy();
            if (victim == null) return;
            bool crit = hitWeakPoint || critStat >= 100f || (critStat > 0f && _critRoll.NextDouble() * 100.0 < critStat);
            var damageInfo = new DamageInfo
            {
                attacker = gameObject,
                damage = damageStat * damageCoefficient * (crit ? 2f : 1f),
                crit = crit,
                damageType = damageType,
                position = victim.corePosition
            };
            victim.healthComponent.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}

namespace EntityStates.Railgunner.Weapon
{
    public class FireSnipeLight : GenericBulletBaseState
    {
        public FireSnipeLight()
        {
            baseDuration = 0.5f;
            damageCoefficient = 4f;
        }
    }

    public class FireSnipeHeavy : GenericBulletBaseState
    {
        public FireSnipeHeavy()
        {
            baseDuration = 0.5f;
            damageCoefficient = 10f;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Reloading.Begin(outer);
        }
    }

    public class FireSnipeCryo : GenericBulletBaseState
    {
        public FireSnipeCryo()
        {
            baseDuration = 0.5f;
            damageCoefficient = 20f;
            damageType = DamageType.Freeze2s;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Reloading.Begin(outer);
        }
    }

    public class FirePistol : GenericBulletBaseState
    {
        public FirePistol()
        {
            baseDuration = 0.2f;
        }
    }

    public class ActiveReload : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.5f) outer.SetNextStateToMain();
        }
    }

    /// <summary>Throws its projectile on entry, then ends when fixedAge reaches duration.</summary>
    public class BaseFireMine : BaseState
    {
        public float baseDuration = 0.5f;
        public float duration;
        public GameObject projectilePrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            var fireProjectileInfo = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = characterBody.corePosition,
                rotation = Quaternion.identity,
                owner = gameObject,
                damage = damageStat
            };
            ModifyProjectileInfo(ref fireProjectileInfo);
            ProjectileManager.instance.FireProjectile(fireProjectileInfo);
        }

        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public class FireMineBlinding : BaseFireMine
    {
        public FireMineBlinding()
        {
            projectilePrefab = GameContent.RailgunnerMineAlt;
        }
    }
}

namespace EntityStates.Railgunner.Reload
{
    /// <summary>The gun reloads on the Reload machine after a heavy shot.</summary>
    public class Reloading : BaseState
    {
        public float duration = 1.5f;

        internal static void Begin(EntityStateMachine from)
        {
            from.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Reload")?.SetNextState(new Reloading());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.Railgunner.Scope
{
    /// <summary>Raising a scope: after duration it moves on to its active scope.</summary>
    public abstract class BaseWindUp : BaseState
    {
        public float baseDuration = 0.5f;
        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextState(GetNextState());
        }

        protected abstract EntityState GetNextState();
    }

    public class WindUpScopeLight : BaseWindUp
    {
        protected override EntityState GetNextState() => new ActiveScopeLight();
    }

    public class WindUpScopeHeavy : BaseWindUp
    {
        protected override EntityState GetNextState() => new ActiveScopeHeavy();
    }

    /// <summary>A raised scope; it stays up until the machine is sent elsewhere.</summary>
    public class BaseActive : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }

    public class ActiveScopeLight : BaseActive
    {
    }

    public class ActiveScopeHeavy : BaseActive
    {
    }
}
