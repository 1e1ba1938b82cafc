/*
 * Supplies the survivor's bone twitches, knockback launches, time-held bullets, smoke puffs and
 * fading lights. KingTwitch layers short, eased rotations on named bones over the animated pose in
 * LateUpdate. KingFling pushes a victim with a mass-ignoring force, then checks its velocity on
 * the server until it lands, hits a wall or times out, and turns that moment into slam and splash
 * damage; other code also uses its Gather and AfterArmor helpers. KingFrozenBullet holds a
 * prepared BulletAttack and creeps it forward while KingTimeStop reports time held for its owner,
 * then fires it when time resumes or when it is blocked. KingVent and KingLightFade spawn
 * short-lived smoke, sound and light that remove themselves.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
	// ---------------------------------------------------------------
	// Generic joint-twitch: rotates a named bone away from its animated pose, then eases back to zero.
	// Added to the body model the first time we need it. Bones are found by name and cached.
	// ---------------------------------------------------------------
	public class KingTwitch : MonoBehaviour
	{
		/// <summary>
		/// Returns the model's existing KingTwitch or adds one, so all snaps on a model share one
		/// list and one bone cache.
		/// </summary>
		public static KingTwitch For(Transform model)
		{
			KingTwitch k = model.GetComponent<KingTwitch>();
			if (!k) k = model.gameObject.AddComponent<KingTwitch>();
			return k;
		}

		/// <summary>
		/// Checks the cache first. A cached transform that has been destroyed, or a null stored by
		/// a failed search, triggers a fresh search, and that result is stored even when it is
		/// null.
		/// </summary>
		private Transform Bone(string name)
		{
			if (bones.TryGetValue(name, out Transform t) && t) return t;
			t = Find(transform, name);
			bones[name] = t;
			return t;
		}

		private static Transform Find(Transform t, string name)
		{
			// Searches depth-first with the root included, so when several bones share a name the
			// first one in child order wins.
			if (t.name == name) return t;
			for (int i = 0; i < t.childCount; i++)
			{
				Transform r = Find(t.GetChild(i), name);
				if (r) return r;
			}
			return null;
		}

		public void Snap(string bone, Vector3 euler, float attack, float release)
		{
			Transform t = Bone(bone);
			if (!t) return;
			// Both times are clamped to at least 0.01 s so the ramp in LateUpdate never divides by
			// zero. Snaps on the same bone stack, and each applies its own rotation.
			snaps.Add(new Snap1 { bone = t, euler = euler, attack = Mathf.Max(0.01f, attack), release = Mathf.Max(0.01f, release) });
		}

		private void LateUpdate()
		{
			// Applied on top of the Animator's pose, which it writes again next frame, so the twitch never accumulates.
			for (int i = snaps.Count - 1; i >= 0; i--)
			{
				// Walking the list backward lets RemoveAt drop finished snaps without skipping the
				// next entry.
				Snap1 s = snaps[i];
				s.age += Time.deltaTime;
				// Ramps up linearly over attack, then down over release. With attack 0.1 and
				// release 0.3, age 0.05 gives 0.5, age 0.25 gives 1 - 0.15 / 0.3 = 0.5, and age
				// 0.4 gives 0, which removes the snap.
				float amt = s.age < s.attack ? s.age / s.attack : 1f - (s.age - s.attack) / s.release;
				if (amt <= 0f || !s.bone)
				{
					snaps.RemoveAt(i);
					continue;
				}
				amt = Mathf.SmoothStep(0f, 1f, amt);
				// Multiplying on the right rotates the bone about its own local axes, after its
				// animated rotation.
				s.bone.localRotation = s.bone.localRotation * Quaternion.Euler(s.euler * amt);
			}
		}

		private class Snap1 { public Transform bone; public Vector3 euler; public float attack, release, age; }
		private readonly List<Snap1> snaps = new List<Snap1>();
		private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
	}

	// ---------------------------------------------------------------
	// Fling: a launched victim who hits the ground or a wall takes slam damage and splashes those nearby.
	// ---------------------------------------------------------------
	public class KingFling : MonoBehaviour
	{
		/// <summary>
		/// Launch speeds in m/s before scaling: flingSpeed is horizontal and flingUp is vertical.
		/// Because they are static, changing them affects every later launch.
		/// </summary>
		public static float flingSpeed = 30f;
		public static float flingUp = 9f;

		private CharacterBody body;
		private CharacterMotor motor;
		private Rigidbody rb;
		private GameObject attacker;
		private float slamDamage, splash, age, lastSpeed;
		private bool crit;
		private Vector3 lastVel;

		/// <summary>Server only. Launches a body, ignoring its mass, and arms an impact check.</summary>
		public static void Launch(CharacterBody victim, Vector3 dir, float speedScale, GameObject attacker, float slamDamage, float splashDamage, bool crit, float upMul = 1f)
		{
			if (!NetworkServer.active || !victim || !victim.healthComponent) return;
			if (victim.bodyFlags.HasFlag((CharacterBody.BodyFlags)65536)) speedScale = 0f;
			// Champions keep 35% of the push and flying bodies keep 70%.
			if (victim.isChampion) speedScale *= 0.35f;
			else if (victim.isFlying) speedScale *= 0.7f;

			// Only the horizontal part of dir is kept. A near-zero result falls back to the
			// victim's facing, so the launch always has a direction.
			dir.y = 0f;
			dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : victim.transform.forward;

			// The upward part scales with the square root of speedScale, so height drops more
			// slowly than distance. At scale 1 the velocity is 30 out and 9 up; for a champion at
			// 0.35 it is 10.5 out and about 5.3 up.
			Vector3 v = dir * flingSpeed * speedScale + Vector3.up * flingUp * upMul * Mathf.Sqrt(Mathf.Max(speedScale, 0f));
			if (speedScale > 0f)
			{
				// With massIsOne the force acts the same whatever the victim's mass. A zero scale
				// skips the push but still arms the impact tracker below.
				PhysForceInfo pfi = PhysForceInfo.Create();
				pfi.force = v;
				pfi.massIsOne = true;
				pfi.ignoreGroundStick = true;
				pfi.disableAirControlUntilCollision = true;
				victim.healthComponent.TakeDamageForce(pfi);
			}

			// When there is no damage to deal, the push still happens but no tracker is attached.
			if (slamDamage <= 0f && splashDamage <= 0f) return;
			// An existing tracker is reused and reset, so a second launch before impact re-arms it
			// with the new values instead of adding another.
			KingFling k = victim.GetComponent<KingFling>();
			if (!k) k = victim.gameObject.AddComponent<KingFling>();
			k.body = victim;
			k.motor = victim.characterMotor;
			k.rb = victim.GetComponent<Rigidbody>();
			k.attacker = attacker;
			k.slamDamage = slamDamage;
			k.splash = splashDamage;
			k.crit = crit;
			k.age = 0f;
			// Seeding lastSpeed and lastVel with the launch velocity gives the wall test a prior
			// speed on the very first ticks.
			k.lastSpeed = v.magnitude;
			k.lastVel = v;
			k.enabled = true;
		}

		/// <summary>
		/// Reads the character motor if there is one, otherwise the rigidbody, otherwise zero.
		/// </summary>
		private Vector3 Velocity() => motor ? motor.velocity : (rb ? rb.velocity : Vector3.zero);

		private void FixedUpdate()
		{
			// The tracker removes itself on clients and once the body is gone, so only the server
			// deals slam damage.
			if (!NetworkServer.active || !body)
			{
				Destroy(this);
				return;
			}
			age += Time.fixedDeltaTime;
			Vector3 v = Velocity();
			float sp = v.magnitude;
			// Hit the ground after being airborne, or decelerate sharply against a wall.
			bool hitWall = age > 0.06f && lastSpeed > 10f && sp < lastSpeed * 0.45f;
			// The wall test needs a prior speed above 10 that drops below 45% in one tick, for
			// example from 20 to under 9. The grounded test waits 0.2 s so a victim still touching
			// the ground just after the launch does not count as landed. After 1.6 s of flight the
			// impact happens anyway.
			bool landed = age > 0.2f && motor && motor.isGrounded;
			if (hitWall || landed || age > 1.6f)
			{
				// After a wall hit the current velocity is mostly gone, so the velocity from
				// before the impact orients the effect.
				Impact(hitWall ? lastVel : v);
				Destroy(this);
				return;
			}
			lastSpeed = sp;
			lastVel = v;
		}

		private void Impact(Vector3 vel)
		{
			Vector3 p = body.corePosition;
			EffectManager.SpawnEffect(KingAssets.dustCloud, new EffectData { origin = body.footPosition, scale = 1.5f }, true);
			// The fist effect faces against the direction of travel. A near-zero velocity falls
			// back to pointing up so LookRotation gets a usable vector.
			if (KingAssets.fistImpact) EffectManager.SpawnEffect(KingAssets.fistImpact, new EffectData { origin = p, rotation = Quaternion.LookRotation(vel.sqrMagnitude > 0.01f ? -vel : Vector3.up), scale = 1.5f }, true);
			EffectManager.SpawnEffect(KingAssets.redNova, new EffectData { origin = p, scale = 0.8f }, true);

			// Slam damage goes only to the launched body, and only while it is still alive.
			if (body.healthComponent && body.healthComponent.alive && slamDamage > 0f)
				body.healthComponent.TakeDamage(new DamageInfo
				{
					attacker = attacker,
					inflictor = attacker,
					damage = slamDamage,
					crit = crit,
					position = p,
					procCoefficient = 0.5f,
					damageType = DamageTypeCombo.GenericSpecial
				});

			// The splash needs the attacker object for its team. It has no falloff, so every
			// target within 4.5 m takes the full amount, and NeverHitSelf spares the attacker.
			if (splash > 0f && attacker)
			{
				new BlastAttack
				{
					attacker = attacker,
					inflictor = attacker,
					teamIndex = TeamComponent.GetObjectTeam(attacker),
					position = p,
					radius = 4.5f,
					baseDamage = splash,
					falloffModel = BlastAttack.FalloffModel.None,
					procCoefficient = 0.5f,
					crit = crit,
					damageType = DamageTypeCombo.GenericSpecial,
					attackerFiltering = AttackerFiltering.NeverHitSelf,
					baseForce = 600f
				}.Fire();
			}
		}

		// Living bodies with a hurtbox inside the sphere that the attacker's team may hit, each listed once.
		public static List<CharacterBody> Gather(Vector3 center, float radius, TeamIndex attackerTeam)
		{
			List<CharacterBody> list = new List<CharacterBody>();
			// A body with several hurtboxes returns several colliders; this set of health
			// components keeps each body to a single entry.
			var done = new HashSet<HealthComponent>();
			foreach (Collider c in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
			{
				HurtBox hb = c.GetComponent<HurtBox>();
				if (!hb || !hb.healthComponent || !done.Add(hb.healthComponent)) continue;
				HealthComponent h = hb.healthComponent;
				if (h.alive && h.body && FriendlyFireManager.ShouldDirectHitProceed(h, attackerTeam)) list.Add(h.body);
			}
			return list;
		}

		public static float AfterArmor(CharacterBody b, float raw)
		{
			float a = b ? b.armor : 0f;
			// Positive armor divides the damage: 100 armor gives 100 / 200, so half damage.
			// Negative armor raises it: -100 gives 2 - 100 / 200 = 1.5 times. A null body counts
			// as zero armor.
			return raw * (a >= 0f ? 100f / (100f + a) : 2f - 100f / (100f - a));
		}
	}

	// ---------------------------------------------------------------
	// Frozen bullets: a glowing streak creeps along its aim while time is held, then fires the
	// real bullet attack from where it stopped.
	// ---------------------------------------------------------------
	public class KingFrozenBullet : MonoBehaviour
	{
		/// <summary>
		/// creepSpeed is in m/s. maxLife caps how long a bullet can creep, even while time stays
		/// held.
		/// </summary>
		public static float creepSpeed = 5f;
		public static float maxLife = 9f;

		private CharacterBody owner;
		private BulletAttack attack;
		private Vector3 dir;
		private bool pierce;
		private float age, speed;
		private LineRenderer line;
		private Light glow;
		private float len;
		private float releaseAt = -1f;

		public static void Spawn(CharacterBody owner, BulletAttack attack, Vector3 from, Vector3 aimPoint, bool pierce, Color color, float width)
		{
			var go = new GameObject("KingFrozenBullet");
			go.transform.position = from;
			var fb = go.AddComponent<KingFrozenBullet>();
			fb.owner = owner;
			fb.attack = attack;
			fb.pierce = pierce;
			// Aims from the spawn point toward the aim point, and falls back to the attack's own
			// aim when the two nearly coincide.
			fb.dir = (aimPoint - from).sqrMagnitude > 0.01f ? (aimPoint - from).normalized : attack.aimVector;
			// Piercing bullets creep at 70% speed and every bullet gets a random ±10%, so with the
			// default of 5 a piercing one moves at 3.15 to 3.85 m/s.
			fb.speed = creepSpeed * (pierce ? 0.7f : 1f) * Random.Range(0.9f, 1.1f);
			fb.len = pierce ? 1.1f : 0.7f;

			fb.line = go.AddComponent<LineRenderer>();
			fb.line.sharedMaterial = KingAssets.ringMaterial;
			fb.line.positionCount = 2;
			fb.line.useWorldSpace = true;
			fb.line.startWidth = width * 0.25f;
			fb.line.endWidth = width;
			// Point 0 is the tail, so the streak narrows to a quarter of its width and fades to
			// transparent behind the head.
			fb.line.startColor = new Color(color.r, color.g, color.b, 0f);
			fb.line.endColor = color;
			fb.line.numCapVertices = 3;

			fb.glow = go.AddComponent<Light>();
			fb.glow.type = LightType.Point;
			fb.glow.color = color;
			fb.glow.range = pierce ? 4f : 2.5f;
			fb.glow.intensity = pierce ? 6f : 3f;
			// Setting the line now gives it correct endpoints before the first physics tick.
			fb.UpdateLine();
		}

		private void UpdateLine()
		{
			Vector3 p = transform.position;
			line.SetPosition(0, p - dir * len);
			line.SetPosition(1, p);
		}

		private void Update()
		{
			// Flicker the glow a little each frame.
			if (glow) glow.intensity *= 1f + 0.15f * Mathf.Sin(Time.time * 40f + GetInstanceID()) * Time.deltaTime;
		}

		private void FixedUpdate()
		{
			// If the owner or the attack is lost, the bullet is discarded without firing.
			if (!owner || attack == null)
			{
				Destroy(gameObject);
				return;
			}
			age += Time.fixedDeltaTime;

			// Creeping continues only while KingTimeStop reports the owner holding time and
			// maxLife has not run out; otherwise the release branch below runs.
			if (KingTimeStop.Holding(owner) && age < maxLife)
			{
				// Creep forward, but fire the instant it would land inside a wall or inside someone.
				float step = speed * Time.fixedDeltaTime;
				// Piercing bullets skip both checks and creep through walls and bodies. For the
				// others, the raycast looks 0.2 past the step, and Gather checks a 0.45 radius at
				// the next position using the owner's team, or Player if the owner has none.
				if (!pierce)
				{
					if (Physics.Raycast(transform.position, dir, step + 0.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
						|| KingFling.Gather(transform.position + dir * step, 0.45f, owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player).Count > 0)
					{
						Fire();
						return;
					}
				}
				transform.position += dir * step;
				UpdateLine();
				return;
			}

			// Time has resumed: release in a scatter rather than all on one frame.
			if (releaseAt < 0f) releaseAt = age + Random.Range(0f, 0.1f);
			// releaseAt is set once, on the first tick after creeping ends, to a delay of up to
			// 0.1 s; later ticks only wait for age to reach it.
			if (age >= releaseAt) Fire();
		}

		private void Fire()
		{
			// Start slightly behind this point so the bullet's own cast does not begin inside a collider.
			attack.origin = transform.position - dir * 0.3f;
			attack.aimVector = dir;
			attack.muzzleName = string.Empty;
			// Spread is rolled at fire time, so pin it to zero.
			attack.minSpread = 0f;
			attack.maxSpread = 0f;
			attack.Fire();

			// Piercing shots play louder and at a lower pitch; the others get a slightly raised
			// random pitch.
			KingAudio.PlayAt(KingAudio.Fire, transform.position, pierce ? 0.7f : 0.35f, pierce ? 0.8f : Random.Range(1.05f, 1.2f));
			Destroy(gameObject);
		}
	}

	// ---------------------------------------------------------------
	// Vent: after a delay, a small puff of black smoke and a sputter at the given transform.
	// ---------------------------------------------------------------
	public class KingVent : MonoBehaviour
	{
		private float at, scale;
		private bool done;

		public static void Puff(Transform at, float delay, float scale)
		{
			if (!at) return;
			var go = new GameObject("KingVent");
			// Parented without keeping world position, so the object sits on the target transform
			// and follows it until it plays.
			go.transform.SetParent(at, false);
			var v = go.AddComponent<KingVent>();
			// at is an absolute Time.time, so the delay runs on scaled game time.
			v.at = Time.time + delay;
			v.scale = scale;
		}

		private void Update()
		{
			// done makes the puff play only once, and the object stays 0.5 s before it is removed.
			if (done || Time.time < at) return;
			done = true;
			if (KingAssets.blackSmoke) KingAssets.Local(KingAssets.blackSmoke, transform.position, Quaternion.LookRotation(Vector3.up), 0.35f * scale);
			KingAudio.PlayAt(KingAudio.Close, transform.position, 0.35f, 1.35f);
			KingAudio.PlayAt(KingAudio.Malfunction, transform.position, 0.12f, 1.5f);
			Destroy(gameObject, 0.5f);
		}
	}

	// ---------------------------------------------------------------
	// Point light that fades to zero over its duration.
	// ---------------------------------------------------------------
	public class KingLightFade : MonoBehaviour
	{
		public float duration = 0.2f;
		private Light l;
		private float start, age;

		private void Awake()
		{
			// The light must already be on this object when the component is added, as Flash
			// arranges, or start stays zero.
			l = GetComponent<Light>();
			if (l) start = l.intensity;
		}

		private void OnEnable()
		{
			// Re-enabling the component restarts the fade from the starting intensity.
			age = 0f;
			if (l) l.intensity = start;
		}

		private void Update()
		{
			age += Time.deltaTime;
			// The fade is linear: with duration 0.2, age 0.1 gives half the starting intensity,
			// and from age 0.2 on the light stays at zero.
			if (l) l.intensity = start * Mathf.Clamp01(1f - age / duration);
		}

		public static void Flash(Transform parent, Vector3 localPos, Color color, float intensity, float range, float duration)
		{
			if (!parent) return;
			var go = new GameObject("KingFlash");
			go.transform.SetParent(parent, false);
			go.transform.localPosition = localPos;
			Light l = go.AddComponent<Light>();
			l.type = LightType.Point;
			l.color = color;
			l.intensity = intensity;
			l.range = range;
			go.AddComponent<KingLightFade>().duration = duration;
			// Removed just after the fade reaches zero.
			Destroy(go, duration + 0.05f);
		}
	}
}
