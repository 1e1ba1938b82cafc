/*
 * Adds and removes frenzy visuals by watching the KingBuffs.cyberpsycho buff in Update. When the
 * buff appears, Begin runs; when it goes, End runs. Active runs every frame while the buff is on,
 * and afterwards Ending fades the lights for 0.75 s before Cleanup destroys everything that was
 * built. Begin puts lights, trails and eye lines on bones found through the model's ChildLocator,
 * starts two looping sounds whose handles are kept so they can be stopped later, and triggers
 * jitter and twitches. Active flickers the lights and schedules sparks, twitches and glitch bursts
 * from countdown timers and health drops. Screen effects run only for the player who has authority
 * over this body.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
	// Cyberpsycho mode glitch effects for King. Driven by the cyberpsycho
	// buff: while it's on it adds glowing eye lines, red lights on chest,
	// head and arms, hand trails, sparking along the plating, body twitches
	// and periodic glitch bursts with screen effects for the local player.
	public class KingCyberpsychoFX : MonoBehaviour
	{
		private CharacterBody body;
		private bool on;

		private GameObject root;
		private Light aura, goggles, armL, armR;
		private TrailRenderer trailL, trailR;
		private Transform chest, head, lowerL, lowerR, handL, handR;
		private Transform eyeL, eyeR;
		private LineRenderer glowL, glowR;
		private TrailRenderer eyeTrailL, eyeTrailR;
		private float fade = 1f, endTimer = -1f;
		private float sparkTimer, glitchTimer, laughTimer;
		private float hurtCooldown, lastHealth;
		private int ambience, hum;

		/// <summary>
		/// True only for the locally controlled player's body; it gates every overlay and screen
		/// call so another player's frenzy leaves this screen alone.
		/// </summary>
		private bool Local
		{
			get { return body && body.hasEffectiveAuthority && body.isPlayerControlled; }
		}

		private void Awake()
		{
			body = GetComponent<CharacterBody>();
		}

		private void Start()
		{
			// Starts KingPrewarm once, only for the local player and only if it hasn't already
			// finished.
			if (!KingPrewarm.done && Local) { KingPrewarm.Begin(0.2f); }
		}

		private void Update()
		{
			if (!body) { return; }
			// While KingBuffs.cyberpsycho is unset, p stays false and no effects start.
			bool p = KingBuffs.cyberpsycho && body.HasBuff(KingBuffs.cyberpsycho);
			if (p && !on) { Begin(); }
			else if (!p && on) { End(); }

			// Ending runs only while endTimer is 0 or more: End sets it to 0, and Begin and the
			// end of Ending set it back to -1.
			if (on) { Active(); }
			else if (endTimer >= 0f) { Ending(); }
		}

		/// <summary>
		/// Returns false when there is no model, no ChildLocator or no Chest. The other bones may
		/// still be null, and each Make helper returns null for a missing parent.
		/// </summary>
		private bool Find()
		{
			Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
			ChildLocator loc = model ? model.GetComponent<ChildLocator>() : null;
			if (!loc) { return false; }
			chest = loc.FindChild("Chest");
			head = loc.FindChild("Head");
			lowerL = loc.FindChild("LowerArmL");
			lowerR = loc.FindChild("LowerArmR");
			handL = loc.FindChild("HandL");
			handR = loc.FindChild("HandR");
			eyeL = loc.FindChild("GoggleL");
			eyeR = loc.FindChild("GoggleR");
			return chest;
		}

		/// <summary>
		/// Intensity starts at 0, so the light shows nothing until Active or Ending sets it.
		/// </summary>
		private static Light MakeLight(Transform parent, Vector3 local, Color c, float range)
		{
			if (!parent) { return null; }
			GameObject go = new GameObject("PsychoLight");
			go.transform.SetParent(parent, false);
			go.transform.localPosition = local;
			Light l = go.AddComponent<Light>();
			l.type = LightType.Point;
			l.color = c; l.range = range; l.intensity = 0f;
			return l;
		}

		private static TrailRenderer MakeTrail(Transform parent)
		{
			if (!parent) { return null; }
			GameObject go = new GameObject("PsychoTrail");
			go.transform.SetParent(parent, false);
			TrailRenderer t = go.AddComponent<TrailRenderer>();
			t.sharedMaterial = KingAssets.ringMaterial;
			t.time = 0.12f;
			t.minVertexDistance = 0.05f;
			t.startWidth = 0.16f; t.endWidth = 0f;
			t.startColor = new Color(1f, 0.12f, 0.08f, 0.8f);
			t.endColor = new Color(1f, 0.05f, 0.05f, 0f);
			t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return t;
		}

		/// <summary>
		/// Two points 4 mm apart in local space with eight cap vertices; at width 0.075 this
		/// renders as a round dot that moves with the eye bone.
		/// </summary>
		private static LineRenderer MakeGlow(Transform parent)
		{
			if (!parent) { return null; }
			GameObject go = new GameObject("PsychoEye");
			go.transform.SetParent(parent, false);
			LineRenderer lr = go.AddComponent<LineRenderer>();
			lr.sharedMaterial = KingAssets.ringMaterial;
			lr.useWorldSpace = false;
			lr.positionCount = 2;
			lr.SetPosition(0, new Vector3(-0.002f, 0f, 0f));
			lr.SetPosition(1, new Vector3(0.002f, 0f, 0f));
			lr.startWidth = lr.endWidth = 0.075f;
			lr.numCapVertices = 8;
			lr.startColor = lr.endColor = new Color(1f, 0.12f, 0.05f, 1f);
			lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return lr;
		}

		private static TrailRenderer MakeEyeTrail(Transform parent)
		{
			if (!parent) { return null; }
			GameObject go = new GameObject("PsychoEyeTrail");
			go.transform.SetParent(parent, false);
			TrailRenderer t = go.AddComponent<TrailRenderer>();
			t.sharedMaterial = KingAssets.ringMaterial;
			t.time = 0.22f;
			t.minVertexDistance = 0.02f;
			t.startWidth = 0.05f; t.endWidth = 0f;
			t.startColor = new Color(1f, 0.1f, 0.05f, 0.9f);
			t.endColor = new Color(1f, 0f, 0f, 0f);
			t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return t;
		}

		/// <summary>
		/// Strength scales the screen hit, the jitter and the head snap. At strength 1, the jitter
		/// lasts 0.22 s with amount 0.06, and the head snaps up to 20°, 12° and 15° on its three
		/// axes. A Malfunction layer is added with 35% chance.
		/// </summary>
		private void GlitchBurst(float strength, float volume)
		{
			KingAudio.Play(KingAudio.PsychoGlitch, gameObject, volume, Random.Range(0.95f, 1.08f), false, 0f);
			KingAudio.Play(KingAudio.PsychoStutter, gameObject, volume * 0.9f, Random.Range(0.85f, 1.15f), false, Random.Range(0f, 0.08f));
			if (Random.value < 0.35f)
			{
				KingAudio.Play(KingAudio.Malfunction, gameObject, volume * 0.35f, Random.Range(1.1f, 1.4f), false, 0f);
			}
			if (Local)
			{
				KingPsychoOverlay.Glitch(strength);
				KingScreenFX.GlitchHit(0.12f + 0.12f * strength, strength);
			}
			Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
			if (model)
			{
				// Each burst adds a new KingJitter component to the model and sets its duration
				// and amount right after.
				KingJitter jit = model.gameObject.AddComponent<KingJitter>();
				jit.duration = 0.12f + 0.1f * strength;
				jit.amount = 0.03f + 0.03f * strength;
				KingTwitch.For(model).Snap("head", new Vector3(Random.Range(-1f, 1f) * 20f, Random.Range(-1f, 1f) * 12f, Random.Range(-1f, 1f) * 15f) * strength, 0.03f, 0.2f);
			}
			if (eyeL) { KingAssets.Local(KingAssets.redSparks, eyeL.position, Random.rotation, 0.25f); }
		}

		private void Begin()
		{
			on = true;
			endTimer = -1f; fade = 1f;
			// Objects left over from an earlier cycle are destroyed first.
			Cleanup();
			// If Find fails, on stays true, so End still runs when the buff drops.
			if (!Find()) { return; }

			root = new GameObject("CyberpsychoVFX");
			Color red = new Color(1f, 0.08f, 0.05f);
			aura = MakeLight(chest, new Vector3(0f, 0f, 0.2f), red, 5f);
			goggles = MakeLight(head, new Vector3(0f, 0.1f, 0.12f), new Color(1f, 0.25f, 0.05f), 3.5f);
			armL = MakeLight(lowerL, Vector3.zero, red, 2.5f);
			armR = MakeLight(lowerR, Vector3.zero, red, 2.5f);
			trailL = MakeTrail(handL);
			trailR = MakeTrail(handR);
			glowL = MakeGlow(eyeL);
			glowR = MakeGlow(eyeR);
			eyeTrailL = MakeEyeTrail(eyeL);
			eyeTrailR = MakeEyeTrail(eyeR);

			// Screen takeover for the local player.
			if (Local)
			{
				KingPsychoOverlay.Open();
				KingPsychoOverlay.Glitch(1f);
				KingScreenFX.GlitchHit(0.3f, 1f);
			}

			// Initial convulsion.
			Transform model = body.modelLocator.modelTransform;
			KingJitter burst = model.gameObject.AddComponent<KingJitter>();
			burst.duration = 0.45f;
			burst.amount = 0.06f;
			KingTwitch.For(model).Snap("head", new Vector3(Random.Range(-1f, 1f) * 28f, 0f, -20f), 0.08f, 0.45f);
			KingTwitch.For(model).Snap("neck", new Vector3(0f, 0f, -10f), 0.08f, 0.4f);
			KingTwitch.For(model).Snap("clavicle.l", new Vector3(0f, 0f, 14f), 0.06f, 0.35f);
			foreach (Transform t in new[] { chest, lowerL, lowerR })
			{
				if (t) { KingAssets.Local(KingAssets.redSparks, t.position, Random.rotation, 0.9f); }
			}
			KingAssets.Local(KingAssets.blackSmoke, body.corePosition, Quaternion.identity, 1.2f);
			KingAssets.Local(KingAssets.redNova, body.corePosition, Quaternion.identity, 2f);
			if (body.hasEffectiveAuthority && body.isPlayerControlled)
			{
				KingScreenFX.Chromatic(0.35f);
			}

			// Audio: presence cue, looping ambience and hum, glitch stutters.
			KingAudio.Play(KingAudio.PsychoPresence, gameObject, 0.9f, 1f, false, 0f);
			// The previous loop's handle is stopped before a new loop starts, so re-entering the
			// state doesn't stack ambience or hum.
			KingAudio.Stop(ambience, 0.2f);
			ambience = KingAudio.Play(KingAudio.PsychoAmbience, gameObject, 0.55f, 1f, true, 0.4f);
			KingAudio.Play(KingAudio.PsychoStutter, gameObject, 0.85f, 0.9f, false, 0.05f);
			KingAudio.Play(KingAudio.PsychoStutter, gameObject, 0.6f, 0.7f, false, 0.3f);
			KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.5f, 0.6f, false, 0.02f);
			KingAudio.Stop(hum, 0.1f);
			hum = KingAudio.Play(KingAudio.PsychoHum, gameObject, 0.5f, 1f, true, 0.2f);

			// First spark after 0.5 s and first glitch after 2.5 to 4.5 s. lastHealth is set now
			// so health lost before the frenzy is not read as a hit on the first Active frame.
			sparkTimer = 0.5f;
			glitchTimer = Random.Range(2.5f, 4.5f);
			laughTimer = Random.Range(6f, 10f);
			lastHealth = body.healthComponent ? body.healthComponent.combinedHealth : 0f;
			hurtCooldown = 0.5f;
		}

		private void Active()
		{
			float dt = Time.deltaTime, t = Time.time;

			// Unstable output.
			if (aura) { aura.intensity = 2.5f + Mathf.PerlinNoise(t * 5f, 0.3f) * 1f; }
			// Gives a goggle intensity between 1 and 9, with the swing scaled by slow noise.
			if (goggles) { goggles.intensity = 5f + Mathf.Sin(t * 14f) * 4f * Mathf.PerlinNoise(t * 3f, 1f); }
			if (armL) { armL.intensity = armR.intensity = 1.5f + Mathf.PerlinNoise(t * 8f, 2f) * 1.5f; }
			// Eye lines pulse in width and briefly dim on noise dips.
			float stability = Mathf.PerlinNoise(t * 11f, 4f) > 0.15f ? 1f : 0.2f;
			foreach (LineRenderer lr in new[] { glowL, glowR })
			{
				if (lr) { lr.startWidth = lr.endWidth = (0.06f + Mathf.PerlinNoise(t * 17f, 5f) * 0.03f) * stability; }
			}

			// Frequent small sparks along the plating.
			sparkTimer -= dt;
			if (sparkTimer <= 0f)
			{
				sparkTimer = Random.Range(0.4f, 0.9f);
				Transform[] sparkPts = { chest, lowerL, lowerR, head };
				Transform p = sparkPts[Random.Range(0, sparkPts.Length)];
				if (p) { KingAssets.Local(KingAssets.redSparks, p.position, Random.rotation, 0.45f); }
				Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
				if (model)
				{
					string[] bones = { "neck", "head", "clavicle.l", "clavicle.r", "upper_arm.l" };
					KingTwitch.For(model).Snap(bones[Random.Range(0, bones.Length)], Random.insideUnitSphere * 9f, 0.04f, 0.18f);
				}
			}

			// Periodic glitch bursts + hurt-triggered surges.
			glitchTimer -= dt;
			hurtCooldown -= dt;
			float hp = body.healthComponent ? body.healthComponent.combinedHealth : 0f;
			// A hit needs a drop of more than 1 combined health since last frame and an expired
			// cooldown: 200 to 198.5 counts, 200 to 199.5 does not.
			bool hurt = hp < lastHealth - 1f && hurtCooldown <= 0f;
			lastHealth = hp;
			// Hurt bursts use strength 1 and volume 0.8; timed bursts use strength 0.45 to 0.8 and
			// volume 0.6. Either kind rewinds the glitch timer and sets a 1.2 s hurt cooldown.
			// Otherwise, the local player gets about 0.6 small overlay glitches per second.
			if (glitchTimer <= 0f || hurt)
			{
				GlitchBurst(hurt ? 1f : Random.Range(0.45f, 0.8f), hurt ? 0.8f : 0.6f);
				glitchTimer = Random.Range(1.8f, 3.6f);
				hurtCooldown = 1.2f;
			}
			else if (Local && Random.value < dt * 0.6f)
			{
				// Occasional small overlay glitch.
				KingPsychoOverlay.Glitch(0.25f);
			}

			laughTimer -= dt;
			if (laughTimer <= 0f)
			{
				laughTimer = Random.Range(7f, 12f);
			}
		}

		/// <summary>
		/// Stops both loops and zeroes their handles. Eye and hand trails stop emitting but stay
		/// alive so their segments fade, and the lights are left for Ending to dim.
		/// </summary>
		private void End()
		{
			on = false;
			endTimer = 0f;

			KingAudio.Stop(ambience, 0.8f);
			ambience = 0;
			KingAudio.Stop(hum, 0.6f);
			hum = 0;
			KingAudio.Play(KingAudio.PsychoStutter, gameObject, 0.6f, 0.6f, false, 0f);

			// Digital glitch snap, then fade out and back to reality.
			if (Local)
			{
				KingPsychoOverlay.Glitch(0.8f);
				KingPsychoOverlay.Close();
			}
			if (eyeTrailL) { eyeTrailL.emitting = false; }
			if (eyeTrailR) { eyeTrailR.emitting = false; }
			KingAudio.Play(KingAudio.Malfunction, gameObject, 0.7f, 1.0f, false, 0f);
			KingAudio.Play(KingAudio.Close, gameObject, 0.5f, 0.75f, false, 0.25f);
			KingAssets.Sound("Play_loader_R_expire", gameObject, 2.5f);

			// Head droops down and forward; shoulders slump into it.
			Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
			if (model)
			{
				KingTwitch.For(model).Snap("head", new Vector3(22f, 0f, 0f), 0.15f, 0.7f);
				KingTwitch.For(model).Snap("neck", new Vector3(12f, 0f, 0f), 0.15f, 0.7f);
				KingTwitch.For(model).Snap("clavicle.l", new Vector3(0f, 0f, -8f), 0.15f, 0.6f);
				KingTwitch.For(model).Snap("clavicle.r", new Vector3(0f, 0f, 8f), 0.15f, 0.6f);
			}

			foreach (Transform t in new[] { lowerL, lowerR })
			{
				if (t) { KingAssets.Local(KingAssets.blackSmoke, t.position + Vector3.up * 0.4f, Quaternion.identity, 0.6f); }
			}
			if (body.hasEffectiveAuthority && body.isPlayerControlled)
			{
				KingScreenFX.Chromatic(0.25f);
			}
			if (trailL) { trailL.emitting = false; }
			if (trailR) { trailR.emitting = false; }
		}

		private void Ending()
		{
			endTimer += Time.deltaTime;
			// fade falls from 1 to 0 over 0.7 s, and Cleanup runs at 0.75 s, after the lights
			// reach zero.
			fade = Mathf.Clamp01(1f - endTimer / 0.7f);
			if (aura) { aura.intensity = 2.5f * fade; }
			if (armL) { armL.intensity = armR.intensity = 1.5f * fade; }
			// Death flicker: eye lines strobe and shrink before going out.
			bool strobe = Mathf.Repeat(endTimer * 9f, 1f) < 0.5f;
			if (goggles) { goggles.intensity = (strobe ? 6f : 0.3f) * fade; }
			foreach (LineRenderer lr in new[] { glowL, glowR })
			{
				if (lr) { lr.startWidth = lr.endWidth = (strobe ? 0.07f : 0.01f) * fade; }
			}
			if (endTimer >= 0.75f)
			{
				Cleanup();
				endTimer = -1f;
			}
		}

		/// <summary>
		/// Destroys the GameObject each helper created for its component, then nulls the references
		/// so the null checks elsewhere skip them; a second call finds only nulls.
		/// </summary>
		private void Cleanup()
		{
			// The cast to Component lets one array hold lights, trails and line renderers.
			foreach (Component c in new[] { (Component)aura, goggles, armL, armR, trailL, trailR, glowL, glowR, eyeTrailL, eyeTrailR })
			{
				if (c) { Destroy(c.gameObject); }
			}
			if (root) { Destroy(root); }
			aura = goggles = armL = armR = null;
			trailL = trailR = eyeTrailL = eyeTrailR = null;
			glowL = glowR = null;
		}

		/// <summary>
		/// Stops both loops whatever the state. The overlay is closed only while the frenzy is on,
		/// since End already closed it otherwise.
		/// </summary>
		private void OnDestroy()
		{
			KingAudio.Stop(ambience, 0.3f);
			KingAudio.Stop(hum, 0.3f);
			if (on && Local) { KingPsychoOverlay.Close(); }
			Cleanup();
		}
	}
}
