// Stand-in for the host game's HealthComponent (health, shield, barrier, damage with armour and crits, death, healing, regen) and its GlobalEventManager (the static damage and death events).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public float magnetiCharge;
        public bool dontShowHealthbar;
        public float globalDeathEventChanceCoefficient = 1f;
        [NonSerialized] public bool godMode;
        [NonSerialized] public float ospTimer;
        [NonSerialized] public float adaptiveArmorValue;
        [NonSerialized] public bool isDefaultGodMode;
        [NonSerialized] public GameObject lastHitAttacker;
        [NonSerialized] public DamageTypeCombo killingDamageType;
        [NonSerialized] public bool recentlyTookDamage;
        CharacterBody cachedBody;
        bool deathHandled;
        float shieldRechargeTimer;

        public static readonly List<HealthComponent> instancesList = new List<HealthComponent>();

        /// <summary>
        /// Plain field access only; the game's property also marks the value for network sync,
        /// which this one never does.
        /// </summary>
        public float Networkhealth { get => health; set => health = value; }

        public CharacterBody body
        {
            get { if (!cachedBody) cachedBody = GetComponent<CharacterBody>(); return cachedBody; }
            set => cachedBody = value;
        }

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool isInFrozenState { get; set; }

        void Awake()
        {
            cachedBody = GetComponent<CharacterBody>();
            deathHandled = false;
        }
        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() => instancesList.Remove(this);

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (ospTimer > 0f) ospTimer -= dt;
            if (!alive || !body) return;
            if (body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * dt);
            else if (body.regen < 0f) health = Mathf.Max(1f, health + body.regen * dt);
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - body.barrierDecayRate * dt);
            shieldRechargeTimer += dt;
            if (shield < fullShield && shieldRechargeTimer >= 7f) shield = Mathf.Min(fullShield, shield + fullShield * 0.5f * dt);
            if (shield > fullShield) shield = fullShield;
        }

        public void TakeDamage(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.Invoke_TakeDamage((s, d) => s.TakeDamageProcess(d), this, damageInfo);

        public void TakeDamageProcess(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.Invoke_TakeDamageProcess((s, d) => s.TakeDamageProcessCore(d), this, damageInfo);

        void TakeDamageProcessCore(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode) return;
            var b = body;
            if (b && (b.HasBuffNamed("HiddenInvincibility") || b.HasBuffNamed("Immune") || b.HasBuffNamed("Intangible")))
                damageInfo.rejected = true;
            if (damageInfo.rejected) return;

            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && b)
            {
                float armor = b.armor + adaptiveArmorValue;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            // Nothing in this stub starts ospTimer, which only counts down in FixedUpdate, so this
            // cap applies only when some caller sets the timer; the game's class opens that
            // protection window itself when a large hit lands on a player.
            if (damage > 0f && b && b.isPlayerControlled && ospTimer > 0f) damage = Mathf.Min(damage, Mathf.Max(0f, combinedHealth - 1f));
            if (damage < 0f) damage = 0f;

            float before = combinedHealth;
            float remaining = damage;
            if (barrier > 0f)
            {
                float take = Mathf.Min(barrier, remaining);
                barrier -= take;
                remaining -= take;
            }
            if (shield > 0f && remaining > 0f)
            {
                float take = Mathf.Min(shield, remaining);
                shield -= take;
                remaining -= take;
            }
            if (remaining > 0f)
            {
                float newHealth = health - remaining;
                if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && newHealth < 1f) newHealth = Mathf.Min(health, 1f);
                health = Mathf.Max(0f, newHealth);
            }
            shieldRechargeTimer = 0f;
            recentlyTookDamage = true;

            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo, false, false);

            lastHitAttacker = damageInfo.attacker;

            var report = new DamageReport(damageInfo, this, damage, before);
            GlobalEventManager.ServerDamageDealt(report);
            GlobalEventManager.ClientDamageNotified(damageInfo, gameObject, damage);
            if (!alive) Die(report);
        }

        void Die(DamageReport report)
        {
            if (deathHandled) return;
            deathHandled = true;
            health = 0f;
            shield = 0f;
            barrier = 0f;
            killingDamageType = report.damageInfo.damageType;
            var b = body;
            foreach (var r in GetComponents<IOnKilledServerReceiver>())
            {
                try { r.OnKilledServer(report); } catch (Exception e) { EngineLoop.LogException(e); }
            }
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnCharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                try { death.OnDeath(); } catch (Exception e) { EngineLoop.LogException(e); }
            }
            if (b && b.master)
            {
                try { b.master.OnBodyDeath(b); } catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default) =>
            On.RoR2.HealthComponent.Invoke_Suicide((s, k, i, d) => s.SuicideCore(k, i, d), this, killerOverride, inflictorOverride, damageType);

        void SuicideCore(GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType)
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                damage = combinedHealth,
                position = transform.position,
                attacker = killerOverride,
                inflictor = inflictorOverride,
                damageType = damageType,
                procCoefficient = 0f
            };
            float before = combinedHealth;
            health = 0f;
            var report = new DamageReport(info, this, before, before);
            Die(report);
        }

        // Health to restore after a respawn or a revive: brings the body back to full.
        internal void FillFromStats()
        {
            deathHandled = false;
            health = fullHealth;
            shield = fullShield;
        }

        internal void OnMaxHealthChanged(float oldMax, float newMax, float oldShield, float newShield)
        {
            if (!alive) return;
            if (newMax > oldMax) health += newMax - oldMax;
            if (health > newMax) health = newMax;
            if (newShield > oldShield) shield += newShield - oldShield;
            if (shield > newShield) shield = newShield;
        }

        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (damageInfo == null) return;
            if (!alwaysApply && damageInfo.canRejectForce && body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) != 0) return;
            TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var motor = body ? body.characterMotor : GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
                return;
            }
            var rbMotor = GetComponent<RigidbodyMotor>();
            if (rbMotor)
            {
                rbMotor.ApplyForce(force);
                return;
            }
            var rb = GetComponent<Rigidbody>();
            if (rb) rb.AddForce(force, ForceMode.Impulse);
        }
    }

    public interface IOnKilledServerReceiver
    {
        void OnKilledServer(DamageReport damageReport);
    }

    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public struct DamageDealtMessage
    {
        public GameObject victim;
        public float damage;
        public GameObject attacker;
        public Vector3 position;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool hitLowHealth;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager _instance;

        /// <summary>
        /// Creates a manager object on first access when none exists, whereas the game's instance
        /// is the scene's own manager and is not made on demand.
        /// </summary>
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("GlobalEventManager");
                    _instance = go.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        /// <summary>
        /// C# lets only the declaring class raise an event, and nothing in this class raises this
        /// one or onTeamLevelUp, so their handlers never run; the game raises them on executions
        /// and on team level-ups.
        /// </summary>
        public static event Action<DamageReport, float> onServerCharacterExecuted;
        public static event Action<TeamIndex> onTeamLevelUp;
        public static event Action<DamageInfo, GameObject> onHitEnemyServer;
        public static event Action<DamageInfo, GameObject> onHitAllServer;

        void Awake()
        {
            if (!_instance) _instance = this;
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        public static void ServerDamageDealt(DamageReport damageReport)
        {
            var victimBody = damageReport.victimBody;
            if (victimBody)
            {
                foreach (var r in victimBody.GetComponents<IOnTakeDamageServerReceiver>())
                {
                    try { r.OnTakeDamageServer(damageReport); } catch (Exception e) { EngineLoop.LogException(e); }
                }
            }
            Raise(onServerDamageDealt, damageReport);
        }

        public static void ClientDamageNotified(DamageInfo damageInfo, GameObject victim, float damage)
        {
            if (onClientDamageNotified == null) return;
            var msg = new DamageDealtMessage
            {
                victim = victim,
                damage = damage,
                attacker = damageInfo.attacker,
                position = damageInfo.position,
                crit = damageInfo.crit,
                damageType = damageInfo.damageType,
                damageColorIndex = damageInfo.damageColorIndex
            };
            foreach (Action<DamageDealtMessage> d in onClientDamageNotified.GetInvocationList())
            {
                try { d(msg); } catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        public void OnCharacterDeath(DamageReport damageReport) => Raise(onCharacterDeathGlobal, damageReport);

        /// <summary>
        /// Only hands the hit to onHitEnemyServer handlers; the game's OnHitEnemy also applies the
        /// attacker's on-hit item effects, which this stub skips.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || damageInfo.rejected || damageInfo.procCoefficient <= 0f) return;
            if (onHitEnemyServer == null) return;
            foreach (Action<DamageInfo, GameObject> d in onHitEnemyServer.GetInvocationList())
            {
                try { d(damageInfo, victim); } catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            if (damageInfo == null || damageInfo.procCoefficient <= 0f) return;
            if (onHitAllServer == null) return;
            foreach (Action<DamageInfo, GameObject> d in onHitAllServer.GetInvocationList())
            {
                try { d(damageInfo, hitObject); } catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        static void Raise(Action<DamageReport> ev, DamageReport report)
        {
            if (ev == null) return;
            foreach (Action<DamageReport> d in ev.GetInvocationList())
            {
                try { d(report); } catch (Exception e) { EngineLoop.LogException(e); }
            }
        }
    }
}
