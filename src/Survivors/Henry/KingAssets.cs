/*
 * Loads base-game effect prefabs through Addressables at startup and builds derived copies:
 * red-tinted effects, a smoke cloud with its scripts removed, and a grenade projectile with its
 * own explosion. Everything is stored in static fields that other code reads later, so Init must
 * run before any of them are used. Sound plays a Wwise event and records its playing id in a
 * shared list. The first call hooks StopTimed onto the application update, and StopTimed fades
 * each sound out once its time limit passes. LoadBanks loads the listed sound banks once, and
 * Shake and Local are small spawning helpers.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EvriNia.Survivors.Henry
{
    public static class KingAssets
    {
        /// <summary>
        /// Wwise event names passed to Sound; the banks listed in the banks array are loaded by
        /// LoadBanks.
        /// </summary>
        public const string sndShot = "Play_bandit2_R_fire";
        public const string sndShotBoom = "Play_captain_m1_shotgun_shootTight";
        public const string sndShotZap = "Play_mage_m2_zap";
        public const string sndRecock = "Play_bandit2_R_load";
        public const string sndChargePulse = "Play_engi_M1_chargeStock";
        public const string sndChargedShot = "Play_railgunner_R_fire";
        public const string sndChargedZap = "Play_mage_R_lightningBlast";
        public const string sndPin = "Play_bandit2_m1_reload_bullet";
        public const string sndGrenadeBeep = "Play_commando_M2_grenade_beep";
        public const string sndGrenadeThrow = "Play_commando_M2_grenade_throw";
        public const string sndGrenadeExplode = "Play_commando_M2_grenade_explo";
        public const string sndDashStart = "Play_bandit2_shift_enter";
        public const string sndDashLand = "Play_bandit_shift_land";
        public const string sndGorillaOn = "Play_loader_R_activate";
        public const string sndPunchSwing = "Play_loader_m1_swing";
        public const string sndPunchHit = "Play_loader_m1_impact";
        public const string sndPunchShock = "Play_loader_R_shock";
        public const string sndSlam = "Play_loader_R_variant_slam";
        public const string sndGorillaOff = "Play_loader_R_expire";
        public const string sndRevive = "Play_item_proc_extraLife";

        /// <summary>
        /// Init fills these effect prefabs. Any of them stays null if its Addressables key fails to
        /// load, which is why Local checks for null before use.
        /// </summary>
        public static GameObject shotMuzzleFlash;
        public static GameObject shotMuzzleFlashHeavy;
        public static GameObject shotTracer;
        public static GameObject shotImpact;

        public static GameObject chargedMuzzleFlash;
        public static GameObject chargedTracer;
        public static GameObject chargedImpact;
        public static GameObject chargedBurstBehind;

        /// <summary>
        /// CreateFrag builds these two instead of loading them directly.
        /// </summary>
        public static GameObject fragProjectile;
        public static GameObject fragExplosion;

        public static GameObject dustCloud;
        public static GameObject sparks;
        public static GameObject crackEffect;
        public static GameObject shockwaveEffect;
        public static GameObject slamEffect;
        public static GameObject bloodSplash;
        public static GameObject fistImpact;
        /// <summary>
        /// Recolor makes these red clones; each stays null when its source prefab failed to load.
        /// </summary>
        public static GameObject redNova;
        public static GameObject redSparks;
        public static GameObject blackSmoke;

        /// <summary>
        /// ringMaterial comes from the gold tracer's LineRenderer, or from a new Sprites/Default
        /// material when that is missing. The grenade trail reuses it.
        /// </summary>
        public static Material ringMaterial;
        public static Material afterimageMaterial;

        /// <summary>
        /// banksLoaded makes LoadBanks do its work once, and timerHooked keeps StopTimed from being
        /// subscribed to the update event more than once.
        /// </summary>
        private static bool banksLoaded;
        private static bool timerHooked;

        /// <summary>
        /// Every Load call waits on WaitForCompletion, so all assets are ready or null by the time
        /// Init returns.
        /// </summary>
        public static void Init()
        {
            shotMuzzleFlash = Load("RoR2/Base/Bandit2/MuzzleflashBandit2.prefab");
            shotMuzzleFlashHeavy = Load("RoR2/Base/Commando/MuzzleflashFMJ.prefab");
            shotTracer = Load("RoR2/Base/GoldGat/TracerGoldGat.prefab");
            shotImpact = Load("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab");

            chargedMuzzleFlash = Load("RoR2/DLC1/Railgunner/MuzzleflashRailgun.prefab");
            chargedTracer = Load("RoR2/DLC1/Railgunner/TracerRailgunSuper.prefab");
            chargedImpact = Load("RoR2/DLC1/Railgunner/ImpactRailgun.prefab");
            // chargedBurstBehind and sparks point to the same prefab object as shotImpact, so a
            // change to one shows up in all three.
            chargedBurstBehind = shotImpact;

            dustCloud = Load("RoR2/Base/Common/VFX/GenericHugeFootstepDust.prefab");
            sparks = shotImpact;
            crackEffect = Load("RoR2/Base/BeetleGuard/BeetleGuardGroundSlam.prefab");
            shockwaveEffect = Load("RoR2/Base/Treebot/TreebotShockwaveEffect.prefab");
            slamEffect = Load("RoR2/Base/Loader/LoaderGroundSlam.prefab");
            bloodSplash = Load("RoR2/Base/Common/VFX/SpurtGenericBlood.prefab");

            // Passing true also searches inactive children for the LineRenderer.
            var line = shotTracer ? shotTracer.GetComponentInChildren<LineRenderer>(true) : null;
            ringMaterial = line && line.sharedMaterial ? line.sharedMaterial : new Material(Shader.Find("Sprites/Default"));
            // This asset is loaded directly instead of through Load, so a missing key logs no
            // error.
            afterimageMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/Merc/matMercEnergized.mat").WaitForCompletion();
            fistImpact = Load("RoR2/Base/Loader/ImpactLoaderFistSmall.prefab");

            var nova = Load("RoR2/Base/Captain/CaptainTazerNova.prefab");
            if (nova) redNova = Recolor(nova, "KingRedNova", new Color(1f, 0.16f, 0.1f));
            if (shotImpact) redSparks = Recolor(shotImpact, "KingRedSparks", new Color(1f, 0.12f, 0.08f));

            var smoke = Load("RoR2/Base/Bandit2/Bandit2SmokeBombMini.prefab");
            if (smoke)
            {
                blackSmoke = PrefabAPI.InstantiateClone(smoke, "KingBlackSmoke", false);
                // Destroying every MonoBehaviour and Collider leaves only the visual parts, so the
                // clone no longer runs the smoke bomb's behaviour and has no colliders.
                foreach (var mb in blackSmoke.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
                foreach (var c in blackSmoke.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            }

            // CreateFrag gives the grenade trail ringMaterial, so it must run after ringMaterial
            // is set above.
            CreateFrag();
            Components.KingScreenFX.EnsureSweep();
        }

        /// <summary>
        /// Copies src under a new name and tints its materials, particles and lights with c. The
        /// clone is registered as an effect only when it has an EffectComponent.
        /// </summary>
        private static GameObject Recolor(GameObject src, string name, Color c)
        {
            var clone = PrefabAPI.InstantiateClone(src, name, false);

            // The 64×4 ramp runs from black to c, then from c to a pale warm tone, while alpha
            // rises linearly. For example, i=0 gives black at alpha 0, i=31 (t≈0.49) gives almost
            // pure c, and i=63 gives (1, 0.85, 0.7) at alpha 1. Clamp keeps the edges from
            // wrapping.
            var ramp = new Texture2D(64, 4, TextureFormat.RGBA32, false);
            ramp.wrapMode = TextureWrapMode.Clamp;
            for (int i = 0; i < 64; i++)
            {
                var t = i / 63f;
                var px = t < 0.5f ? Color.Lerp(Color.black, c, t * 2f) : Color.Lerp(c, new Color(1f, 0.85f, 0.7f, 1f), (t - 0.5f) * 2f);
                px.a = t;
                for (int y = 0; y < 4; y++) ramp.SetPixel(i, y, px);
            }
            // Apply pushes the SetPixel changes to the GPU; without it the ramp would not show up
            // in rendering.
            ramp.Apply();

            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Each material is copied before it is edited, so the source prefab's shared
                // materials stay unchanged. The edited array only takes effect once it is assigned
                // back to sharedMaterials.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Null material slots are skipped and stay null.
                    if (!mats[i]) continue;
                    var m = new Material(mats[i]);
                    // The HasProperty checks leave a shader alone when it lacks a given property,
                    // so only the properties it has are tinted.
                    if (m.HasProperty("_RemapTex")) m.SetTexture("_RemapTex", ramp);
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                    if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", c);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }

            foreach (var p in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The main module is a struct that writes through to its particle system, so
                // setting startColor on the local copy changes the particle system.
                var main = p.main;
                main.startColor = new ParticleSystem.MinMaxGradient(c);
            }

            foreach (var l in clone.GetComponentsInChildren<Light>(true)) l.color = c;

            var ec = clone.GetComponent<EffectComponent>();
            // Clearing soundName makes the recolored effect silent, and applyScale lets
            // EffectData.scale resize it. Registering it as an effect def lets EffectManager spawn
            // it; without an EffectComponent it is not registered, and Local instantiates it
            // instead.
            if (ec) { ec.applyScale = true; ec.soundName = ""; Modules.Content.CreateAndAddEffectDef(clone); }

            return clone;
        }

        private static void CreateFrag()
        {
            var commando = Load("RoR2/Base/Commando/OmniExplosionVFXCommandoGrenade.prefab");
            var smoke = Load("RoR2/Base/Bandit2/Bandit2SmokeBombMini.prefab");
            fragExplosion = PrefabAPI.InstantiateClone(commando, "KingFragExplosion", false);
            if (smoke)
            {
                // Instantiating with a parent nests the smoke inside the explosion, and the zero
                // local position centers it on the blast origin.
                var smk = Object.Instantiate(smoke, fragExplosion.transform);
                smk.transform.localPosition = Vector3.zero;
                foreach (var mb in smk.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
                foreach (var c in smk.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            }

            var flash = new GameObject("WhiteFlash");
            flash.transform.SetParent(fragExplosion.transform, false);
            var lt = flash.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.color = Color.white;
            lt.range = 22f;
            lt.intensity = 40f;
            flash.AddComponent<Components.KingLightFade>().duration = 0.22f;

            var ec = fragExplosion.GetComponent<EffectComponent>();
            // The explosion sound plays through the effect component, so it happens wherever the
            // effect is spawned.
            if (ec) ec.soundName = sndGrenadeExplode;

            // The explosion shakes with amplitude 3.5 at 35 Hz for 0.45 s within 60 units, fading
            // over time. Its radius does not grow with the effect's scale.
            var shake = fragExplosion.AddComponent<ShakeEmitter>();
            shake.amplitudeTimeDecay = true;
            shake.duration = 0.45f;
            shake.radius = 60f;
            shake.scaleShakeRadiusWithLocalScale = false;
            shake.wave = new Wave { amplitude = 3.5f, frequency = 35f, cycleOffset = 0f };

            // The explosion is registered before the projectile uses it as impactEffect below.
            Modules.Content.CreateAndAddEffectDef(fragExplosion);

            // true registers the clone for networking, unlike the purely visual clones.
            fragProjectile = PrefabAPI.InstantiateClone(Load("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab"), "KingFragProjectile", true);
            // The original explosion component is removed at once and a fresh one is added, so
            // none of its old settings carry over.
            Object.DestroyImmediate(fragProjectile.GetComponent<ProjectileImpactExplosion>());
            var pie = fragProjectile.AddComponent<ProjectileImpactExplosion>();
            // The blast has an 11-unit radius with sweet-spot falloff. It detonates when it hits
            // an enemy but not when it hits the world. With timerAfterImpact set, an impact leaves
            // 0.2 s before it goes off, and 1.6 s is the overall fuse.
            pie.blastRadius = 11f;
            pie.blastDamageCoefficient = 1f;
            pie.blastProcCoefficient = 1f;
            pie.falloffModel = RoR2.BlastAttack.FalloffModel.SweetSpot;
            pie.destroyOnEnemy = true;
            pie.destroyOnWorld = false;
            pie.lifetime = 1.6f;
            pie.timerAfterImpact = true;
            pie.lifetimeAfterImpact = 0.2f;
            pie.impactEffect = fragExplosion;

            var simple = fragProjectile.GetComponent<ProjectileSimple>();
            if (simple) simple.desiredForwardSpeed = 85f;

            var ctrl = fragProjectile.GetComponent<ProjectileController>();
            var ghost = Load("RoR2/Base/Commando/CommandoGrenadeGhost.prefab");
            if (ctrl && ghost)
            {
                // The ghost is the visible copy of the projectile. Its trail tapers from 0.22 to 0
                // in width and fades from opaque red to transparent over 0.18 s, and a small red
                // light is attached to it.
                var gg = PrefabAPI.InstantiateClone(ghost, "KingFragGhost", false);
                var tr = gg.AddComponent<TrailRenderer>();
                tr.sharedMaterial = ringMaterial;
                tr.time = 0.18f;
                tr.startWidth = 0.22f;
                tr.endWidth = 0f;
                tr.minVertexDistance = 0.1f;
                tr.startColor = new Color(1f, 0.12f, 0.08f, 1f);
                tr.endColor = new Color(1f, 0.1f, 0.05f, 0f);
                var blink = new GameObject("RedBlink");
                blink.transform.SetParent(gg.transform, false);
                var b = blink.AddComponent<Light>();
                b.type = LightType.Point;
                b.color = new Color(1f, 0.1f, 0.05f);
                b.range = 4f;
                b.intensity = 6f;
                blink.AddComponent<Components.KingBlinker>().rate = 10f;
                ctrl.ghostPrefab = gg;
                // Clearing ghostPrefabAddress makes the controller use the assigned ghost instead
                // of the one given by address.
                ctrl.ghostPrefabAddress = null;
            }
            // An empty startSound means the controller plays nothing on launch.
            ctrl.startSound = "";

            Modules.Content.AddProjectilePrefab(fragProjectile);
        }

        public static void LoadBanks()
        {
            if (banksLoaded) return;
            banksLoaded = true;
            foreach (var bank in banks)
            {
                // A bank that is already loaded counts as success. Any other result only logs a
                // warning and the loop goes on; since banksLoaded is already set, no later call
                // retries.
                var r = AkSoundEngine.LoadBank(bank, out _);
                if (r != AKRESULT.AK_Success && r != AKRESULT.AK_BankAlreadyLoaded)
                    Log.Warning("[King] sound bank " + bank + ": " + r);
            }
        }

        /// <summary>
        /// Sounds are capped at maxTime seconds of unscaled time. For example, a sound started at
        /// unscaledTime 10 with the default limit is stopped on the first update at or after 12.5.
        /// A playing id of 0 means nothing played, so nothing is tracked.
        /// </summary>
        public static void Sound(string evt, GameObject go, float maxTime = 2.5f)
        {
            if (!go || string.IsNullOrEmpty(evt)) return;
            var id = RoR2.Util.PlaySound(evt, go);
            if (id == 0) return;
            // StopTimed is hooked lazily on the first tracked sound and stays hooked afterward.
            if (!timerHooked) { timerHooked = true; RoR2.RoR2Application.onUpdate += StopTimed; }
            timed.Add(new Timed { id = id, until = Time.unscaledTime + maxTime });
        }

        /// <summary>
        /// The loop runs backwards so RemoveAt does not shift an entry that has not been checked
        /// yet.
        /// </summary>
        private static void StopTimed()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime >= timed[i].until)
                {
                    // Each expired sound fades out linearly over 150 ms instead of cutting off.
                    AkSoundEngine.StopPlayingID(timed[i].id, 150, AkCurveInterpolation.AkCurveInterpolation_Linear);
                    timed.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// An amplitude of zero or less spawns nothing, and the frequency is fixed at 30.
        /// </summary>
        public static void Shake(Vector3 position, float amplitude, float duration, float radius = 25f)
        {
            if (amplitude <= 0f) return;
            ShakeEmitter.CreateSimpleShakeEmitter(position, new Wave { amplitude = amplitude, frequency = 30f, cycleOffset = 0f }, duration, radius, true);
        }

        /// <summary>
        /// Prefabs with an EffectComponent go through EffectManager with transmit set to false, so
        /// they are spawned only on this client. Other prefabs are instantiated directly, with
        /// their existing scale multiplied and the object destroyed after 4 s.
        /// </summary>
        public static void Local(GameObject prefab, Vector3 pos, Quaternion rot, float scale = 1f)
        {
            if (!prefab) return;
            if (prefab.GetComponent<EffectComponent>())
            {
                EffectManager.SpawnEffect(prefab, new EffectData { origin = pos, rotation = rot, scale = scale }, false);
                return;
            }
            var go = Object.Instantiate(prefab, pos, rot);
            go.transform.localScale *= scale;
            Object.Destroy(go, 4f);
        }

        /// <summary>
        /// Loads synchronously; on a failed load it logs the key and returns null, so callers must
        /// handle null.
        /// </summary>
        private static GameObject Load(string key)
        {
            var go = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!go) Log.Error("[King] missing vanilla asset " + key);
            return go;
        }

        private static readonly string[] banks = { "char_bandit2", "char_captain", "char_railgunner", "char_Mage", "char_Engi", "char_loader", "char_Commando" };

        /// <summary>
        /// Pairs a Wwise playing id with the unscaled time at which it must stop. Sound adds to the
        /// shared timed list and StopTimed removes from it.
        /// </summary>
        private struct Timed { public uint id; public float until; }
        private static readonly List<Timed> timed = new List<Timed>();
    }
}
