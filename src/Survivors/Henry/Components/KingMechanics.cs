/*
 * Provides more short-lived visuals for the survivor: a blinking point light, a red grenade sphere
 * held in a hand, afterimage copies of the character model, and rings that expand along the
 * ground. Each one builds its own GameObject from a static entry point, then blinks, fades or
 * grows in Update. Afterimages and rings destroy themselves when their life ends, while blinkers
 * and the grenade stay until their parent is removed. The grenade's King-prefixed name keeps it
 * out of afterimage copies.
 */
using System.Collections.Generic;
using EvriNia.Survivors.Henry;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Henry.Components
{
	// Point light that blinks hard on and off at a set rate.
	public class KingBlinker : MonoBehaviour
	{
		public float rate = 4f;
		private Light l;
		private float peak, phase;

		private void Awake()
		{
			l = GetComponent<Light>();
			// Peak intensity is read from the light already on this object, which Attach adds
			// before the component.
			if (l) peak = l.intensity;
		}

		private void Update()
		{
			// phase counts cycles. Each cycle is lit for its first 45% and dark for the rest, so
			// rate 4 gives 0.25 s cycles lit for about 0.11 s.
			phase += Time.deltaTime * rate;
			// Hard off for the rest of the cycle rather than dimming.
			if (l) l.intensity = (phase % 1f) < 0.45f ? peak : 0f;
		}

		public static KingBlinker Attach(Transform parent, Vector3 localPos, Color color, float intensity, float range, float rate)
		{
			if (!parent) return null;
			var go = new GameObject("KingBlinker");
			go.transform.SetParent(parent, false);
			go.transform.localPosition = localPos;
			Light l = go.AddComponent<Light>();
			l.type = LightType.Point;
			l.color = color;
			l.intensity = intensity;
			l.range = range;
			KingBlinker b = go.AddComponent<KingBlinker>();
			b.rate = rate;
			return b;
		}
	}

	public static class KingHandGrenade
	{
		// A small red sphere with a blinking light, held in the hand.
		public static GameObject Make(Transform hand)
		{
			if (!hand) return null;
			GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			// The primitive's collider is removed so the sphere does not collide with anything.
			Object.Destroy(g.GetComponent<Collider>());
			g.name = "KingHandGrenade";
			g.transform.SetParent(hand, false);
			// Position and scale are in the hand's local space, so they follow the hand bone's
			// orientation and scale.
			g.transform.localPosition = new Vector3(0f, 0.12f, 0.03f);
			g.transform.localScale = Vector3.one * 0.13f;
			MeshRenderer r = g.GetComponent<MeshRenderer>();
			r.sharedMaterial = KingAssets.ringMaterial;
			r.shadowCastingMode = ShadowCastingMode.Off;
			// Tint this instance red without touching the shared material.
			MaterialPropertyBlock mpb = new MaterialPropertyBlock();
			// Both color properties are set so the tint shows whichever one the material's shader
			// reads.
			mpb.SetColor("_TintColor", new Color(1f, 0.15f, 0.1f, 1f));
			mpb.SetColor("_Color", new Color(1f, 0.15f, 0.1f, 1f));
			r.SetPropertyBlock(mpb);
			// A rate of 6 gives a blink cycle of about 0.17 s.
			KingBlinker.Attach(g.transform, Vector3.zero, new Color(1f, 0.1f, 0.05f, 1f), 5f, 3f, 6f);
			return g;
		}
	}

	// ---------------------------------------------------------------
	// Afterimage: a frozen, tinted copy of the model that eases out.
	// The body's skinned renderer is baked mesh by mesh so nothing stays connected to live bones.
	// ---------------------------------------------------------------
	public class KingAfterimage : MonoBehaviour
	{
		private static readonly int tint = Shader.PropertyToID("_TintColor");
		private readonly List<Mesh> meshes = new List<Mesh>();
		private readonly List<Renderer> renderers = new List<Renderer>();
		private float life, age;

		public static void Spawn(Transform modelRoot, Color color, float life)
		{
			// Nothing is built without the afterimage material, because every part uses it.
			if (!modelRoot || !KingAssets.afterimageMaterial) return;
			GameObject go = new GameObject("KingAfterimage");
			KingAfterimage a = go.AddComponent<KingAfterimage>();
			a.life = life;

			foreach (SkinnedMeshRenderer smr in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>())
			{
				// Disabled or inactive parts are skipped so the copy matches what is visible.
				if (!smr.enabled || !smr.gameObject.activeInHierarchy) continue;
				Mesh m = new Mesh();
				smr.BakeMesh(m);
				// Only baked meshes are recorded for deletion; shared meshes taken from mesh
				// filters belong to the model and are left alone.
				a.meshes.Add(m);
				a.AddPart(m, smr.transform, color);
			}
			foreach (MeshRenderer mr in modelRoot.GetComponentsInChildren<MeshRenderer>())
			{
				MeshFilter mf = mr.GetComponent<MeshFilter>();
				if (!mf || !mf.sharedMesh || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
				// Parts added by this mod are named with the King prefix and are skipped.
				if (mr.name.StartsWith("King")) continue;
				a.AddPart(mf.sharedMesh, mr.transform, color);
			}
		}

		private void AddPart(Mesh m, Transform src, Color color)
		{
			GameObject part = new GameObject("part");
			part.transform.SetParent(transform, false);
			// Copy the world pose instead of reparenting, so the copy stays where the model was.
			part.transform.SetPositionAndRotation(src.position, src.rotation);
			// Meshes that were not baked from a skinned renderer take the source's world scale.
			if (!src.GetComponent<SkinnedMeshRenderer>()) part.transform.localScale = src.lossyScale;

			part.AddComponent<MeshFilter>().sharedMesh = m;
			MeshRenderer r = part.AddComponent<MeshRenderer>();
			// One material slot per submesh, at least one, so every submesh draws with the
			// afterimage material.
			int subs = Mathf.Max(1, m.subMeshCount);
			Material[] mats = new Material[subs];
			for (int i = 0; i < subs; i++) mats[i] = KingAssets.afterimageMaterial;
			r.sharedMaterials = mats;
			r.shadowCastingMode = ShadowCastingMode.Off;

			MaterialPropertyBlock mpb = new MaterialPropertyBlock();
			mpb.SetColor(tint, color);
			r.SetPropertyBlock(mpb);
			renderers.Add(r);
		}

		private void Update()
		{
			age += Time.deltaTime;
			// The tint alpha fades linearly: with life 0.4, age 0.1 gives 0.75.
			float k = Mathf.Clamp01(1f - age / life);
			MaterialPropertyBlock mpb = new MaterialPropertyBlock();
			foreach (Renderer r in renderers)
			{
				if (!r) continue;
				// Reading each renderer's block back keeps its color and changes only the alpha;
				// the single block object serves as a buffer.
				r.GetPropertyBlock(mpb);
				Color c = mpb.GetColor(tint);
				c.a = k;
				mpb.SetColor(tint, c);
				r.SetPropertyBlock(mpb);
			}
			if (age >= life) Destroy(gameObject);
		}

		private void OnDestroy()
		{
			// Baked meshes belong to no asset, so they are destroyed together with the afterimage.
			foreach (Mesh m in meshes) if (m) Destroy(m);
		}
	}

	// ---------------------------------------------------------------
	// Expanding + fading ground ring.
	// ---------------------------------------------------------------
	public class KingGroundRing : MonoBehaviour
	{
		private const int SEG = 48;
		private LineRenderer line;
		private float age, life, r0, r1;
		private Color color;

		public static void Spawn(Vector3 pos, float r0, float r1, float life, Color color, float width)
		{
			GameObject go = new GameObject("KingGroundRing");
			// Raised 0.1 so the ring sits just above the surface at pos.
			go.transform.position = pos + Vector3.up * 0.1f;
			KingGroundRing g = go.AddComponent<KingGroundRing>();
			g.r0 = r0;
			g.r1 = r1;
			g.life = life;
			g.color = color;
			g.line = go.AddComponent<LineRenderer>();
			// Points are local to the ring object, and loop joins the last point back to the
			// first.
			g.line.useWorldSpace = false;
			g.line.loop = true;
			g.line.positionCount = SEG;
			g.line.sharedMaterial = KingAssets.ringMaterial;
			g.line.startWidth = g.line.endWidth = width;
			g.line.shadowCastingMode = ShadowCastingMode.Off;
			// Running Update once sets the first radius and color before the ring is drawn.
			g.Update();
		}

		private void Update()
		{
			age += Time.deltaTime;
			float k = age / life;
			if (k >= 1f) { Destroy(gameObject); return; }

			// Expand fast at first then settle, like a pressure wave.
			float e = 1f - (1f - k) * (1f - k);
			// Ease-out: at k 0.5, e is 0.75, so a ring going from 2 to 6 is at radius 5 with alpha
			// 0.5.
			float r = Mathf.Lerp(r0, r1, e);
			Color c = color;
			c.a = 1f - k;
			line.startColor = line.endColor = c;

			for (int i = 0; i < SEG; i++)
			{
				// 48 points spaced 7.5 degrees apart in the local XZ plane.
				float a = i * Mathf.PI * 2f / SEG;
				line.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
			}
		}
	}
}
