/*
 * Builds every prefab for the thrown sticky device at load time. It loads the in-hand model from
 * the asset bundle, makes two red-tinted copies of a stun-nova effect, builds a visual ghost with
 * a red trail and light, and clones a networked projectile from a grenade so that it sticks to
 * terrain. Init must run once with the bundle before Spawn or the projectile are used. If the
 * model is missing, Init returns early and every other field stays null. Spawn then places a
 * collider-free copy of the model under a hand transform and returns its rig.
 */
using EvriNia.Survivors.Henry.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace EvriNia.Survivors.Henry
{
    public static class KingGash
    {
        public static GameObject model;
        public static GameObject projectile;
        public static GameObject ghost;
        public static GameObject executeEffect;
        public static GameObject collapseEffect;

        public const float handScale = 1.15f;
        /// <summary>
        /// These are local scale factors for the model. The ghost's copy uses 62% of deployedScale:
        /// 2.6 × 0.62 ≈ 1.61.
        /// </summary>
        public const float deployedScale = 2.6f;

        public static void Init(AssetBundle bundle)
        {
            model = bundle ? bundle.LoadAsset<GameObject>("GashDevice") : null;
            if (!model)
            {
                Log.Warning("[King] GashDevice prefab missing from the bundle");
                return;
            }
            // Converts each bundle material to the game's shader. Unity's sharedMaterials returns
            // a copy of the array, so the array is edited and then assigned back. Null slots are
            // left as they are.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i])
                    {
                        mats[i] = Modules.Materials.ConvertDefaultShaderToHopoo(mats[i]);
                    }
                }
                r.sharedMaterials = mats;
            }
            
            // Puts the rig on the prefab itself, so every instance made by Spawn already carries
            // it. The check prevents adding a second copy.
            if (!model.GetComponent<KingGashRig>()) { model.AddComponent<KingGashRig>(); }
            // WaitForCompletion blocks until the base-game asset is loaded. Both effects clone the
            // same nova, and only the execute effect gets a sound.
            GameObject tazerNova = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Captain/CaptainTazerNova.prefab").WaitForCompletion();
            executeEffect = RedEffect(tazerNova, "KingGashExecute", "Play_loader_R_shock");
            collapseEffect = RedEffect(tazerNova, "KingGashCollapse", "");

            // A blank scene object is cloned into an empty unnetworked prefab, and the temporary
            // object is then destroyed.
            GameObject src = new GameObject("KingGashGhostSrc");
            ghost = PrefabAPI.InstantiateClone(src, "KingGashGhost", false);
            GameObject.Destroy(src);
            ghost.AddComponent<ProjectileGhostController>();
            GameObject gmdl = GameObject.Instantiate(model, ghost.transform);
            gmdl.name = "Model";
            gmdl.transform.localScale = Vector3.one * deployedScale * 0.62f;
            // DestroyImmediate removes the ghost model's colliders at once, before the prefab is
            // ever used, so the visual cannot collide.
            foreach (Collider gc in gmdl.GetComponentsInChildren<Collider>(true)) { GameObject.DestroyImmediate(gc); }

            // The trail lasts 0.35 s. It tapers from 0.09 width to zero and fades from opaque red
            // to transparent.
            GameObject trail = new GameObject("LaserTrail");
            trail.transform.SetParent(ghost.transform, false);
            TrailRenderer tr = trail.AddComponent<TrailRenderer>();
            tr.sharedMaterial = KingAssets.ringMaterial;
            tr.time = 0.35f;
            tr.startWidth = 0.09f;
            tr.endWidth = 0.0f;
            tr.minVertexDistance = 0.05f;
            tr.startColor = new Color(1f, 0.12f, 0.07f, 1f);
            tr.endColor = new Color(1f, 0.05f, 0.03f, 0f);
            tr.shadowCastingMode = ShadowCastingMode.Off;

            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(ghost.transform, false);
            Light gl = glow.AddComponent<Light>();
            gl.type = LightType.Point;
            gl.color = new Color(1f, 0.12f, 0.06f);
            gl.range = 5f;
            gl.intensity = 5f;

            // Starts from the grenade so the projectile keeps its movement and controller parts
            // and is registered for networking. Every impact explosion is then removed, so the
            // device does not blow up on contact.
            GameObject gprefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion();
            projectile = PrefabAPI.InstantiateClone(gprefab, "KingGashProjectile", true);
            foreach (ProjectileImpactExplosion doomed in projectile.GetComponents<ProjectileImpactExplosion>()) { GameObject.DestroyImmediate(doomed); }
            // Sticks only to world geometry and passes through characters. The empty strings
            // silence the stick and launch sounds.
            ProjectileStickOnImpact stick = projectile.AddComponent<ProjectileStickOnImpact>();
            stick.ignoreCharacters = true;
            stick.ignoreWorld = false;
            stick.alignNormals = false;
            stick.stickSoundString = "";
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            // Flies at 62 units per second for up to 30 seconds. This is skipped if the grenade
            // has no ProjectileSimple.
            if (simple) { simple.desiredForwardSpeed = 62f; simple.lifetime = 30f; }
            ProjectileController pc = projectile.GetComponent<ProjectileController>();
            // Clears the grenade's ghost address, leaving the red ghost reference as the ghost to
            // use.
            pc.ghostPrefab = ghost;
            pc.ghostPrefabAddress = null;
            pc.startSound = "";
            projectile.AddComponent<KingGashDevice>();
            Modules.Content.AddProjectilePrefab(projectile);
        }

        /// <summary>
        /// Clones an effect and recolours it red. Each material is duplicated before tinting, so
        /// the source effect keeps its colours. Only the _TintColor and _Color properties that
        /// exist are set, and particle start colours and lights are also set to red. Returns null
        /// when src is missing; otherwise it returns the clone after registering it as an effect.
        /// </summary>
        private static GameObject RedEffect(GameObject src, string name, string sound)
        {
            if (!src) { return null; }
            GameObject clone = PrefabAPI.InstantiateClone(src, name, false);
            Color red = new Color(1.0f, 0.14f, 0.08f, 1f);
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i])
                    {
                        continue;
                    }
                    Material tinted = new Material(mats[i]);
                    if (tinted.HasProperty("_TintColor")) { tinted.SetColor("_TintColor", red); }
                    if (tinted.HasProperty("_Color")) { tinted.SetColor("_Color", red); }
                    mats[i] = tinted;
                }
                r.sharedMaterials = mats;
            }
            foreach (ParticleSystem p in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = p.main;
                main.startColor = new ParticleSystem.MinMaxGradient(red);
            }
            foreach (Light l in clone.GetComponentsInChildren<Light>(true))
            {
                l.color = red;
            }
            EffectComponent ec = clone.GetComponent<EffectComponent>();
            if (ec)
            {
                // applyScale lets the effect follow the scale it is spawned with. An empty sound
                // name gives a silent effect.
                ec.applyScale = true;
                ec.soundName = sound;
            }
            Modules.Content.CreateAndAddEffectDef(clone);
            return clone;
        }

        /// <summary>
        /// Returns null when the bundle model failed to load or no parent is given. Destroy takes
        /// effect at the end of the frame. Setup runs on the rig that Init added to the prefab.
        /// </summary>
        public static KingGashRig Spawn(Transform parent, float scale)
        {
            if (!model || !parent)
            {
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(model, parent);
            go.name = "KingGashInHand";
            go.transform.localScale = Vector3.one * scale;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(c);
            }
            KingGashRig rig = go.GetComponent<KingGashRig>();
            rig.Setup();
            return rig;
        }
    }
}
