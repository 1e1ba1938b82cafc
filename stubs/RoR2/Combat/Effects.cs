// Stand-in for the host game's effects and helpers: EffectManager spawning effect prefabs, EffectData/EffectComponent, VFXAttributes, timers, Util (sound, rolls, rotations).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public float genericFloat;
        public uint genericUInt;
        public bool genericBool;
        public GameObject rootObject;
        public short modelChildIndex = -1;
        public bool forceUnpooled;
        public NetworkSoundEventIndex networkSoundEventIndex = NetworkSoundEventIndex.Invalid;
        GameObject childLocatorObject;
        short childIndex = -1;

        public GameObject ResolveNetworkedObjectReference() => rootObject;

        public void SetChildLocatorTransformReference(GameObject rootObject, int childIndex)
        {
            childLocatorObject = rootObject;
            this.rootObject = rootObject;
            this.childIndex = (short)childIndex;
            modelChildIndex = (short)childIndex;
        }

        public Transform ResolveChildLocatorTransformReference()
        {
            var root = childLocatorObject ? childLocatorObject : rootObject;
            if (!root) return null;
            if (modelChildIndex < 0) return root.transform;
            var ml = root.GetComponent<ModelLocator>();
            var cl = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ChildLocator>() : root.GetComponent<ChildLocator>();
            var t = cl ? cl.FindChild(modelChildIndex) : null;
            return t ? t : root.transform;
        }

        public EffectData Clone()
        {
            var copy = (EffectData)MemberwiseClone();
            return copy;
        }

        public void Reset()
        {
            origin = start = Vector3.zero;
            rotation = Quaternion.identity;
            scale = 1f;
            genericFloat = 0f;
            genericUInt = 0;
            genericBool = false;
            rootObject = childLocatorObject = null;
            modelChildIndex = childIndex = -1;
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        [NonSerialized] public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public string soundName = "";
        public bool disregardZScale;
        bool started;

        void Start()
        {
            if (started) return;
            started = true;
            if (effectData != null)
            {
                var reference = effectData.ResolveChildLocatorTransformReference();
                if (reference && (positionAtReferencedTransform || parentToReferencedTransform))
                {
                    if (positionAtReferencedTransform)
                    {
                        transform.position = reference.position;
                        transform.rotation = reference.rotation;
                    }
                    if (parentToReferencedTransform) transform.SetParent(reference, true);
                }
                if (applyScale)
                {
                    float s = effectData.scale;
                    transform.localScale = new Vector3(s, s, disregardZScale ? transform.localScale.z : s);
                }
            }
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority
        {
            Low,
            Medium,
            Always
        }

        public enum VFXIntensity
        {
            Low,
            Medium,
            High
        }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public Light[] optionalLights = Array.Empty<Light>();
        public ParticleSystem[] secondaryParticleSystem = Array.Empty<ParticleSystem>();
        public bool DoNotPool;
        public bool DoNotCullPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        public bool resetAgeOnDisable;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }

        void OnDisable()
        {
            if (resetAgeOnDisable) age = 0f;
        }
    }

    public class DestroyOnParticleEnd : MonoBehaviour
    {
        public float fallbackDuration = 5f;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= fallbackDuration) Destroy(gameObject);
        }
    }

    public class ApplyTorqueOnStart : MonoBehaviour
    {
        public Vector3 localTorque;
        public bool randomize;

        void Start()
        {
            var body = GetComponent<Rigidbody>();
            if (!body) return;
            var torque = localTorque;
            if (randomize) torque = new Vector3(UnityEngine.Random.Range(-torque.x, torque.x), UnityEngine.Random.Range(-torque.y, torque.y), UnityEngine.Random.Range(-torque.z, torque.z));
            body.AddRelativeTorque(torque);
        }
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();
        public bool shakeOnStart = true;
        public bool shakeOnEnable;
        public Wave wave;
        public float duration = 0.5f;
        public float radius = 10f;
        public bool scaleShakeRadiusWithLocalScale;
        public bool amplitudeTimeDecay = true;
        float age;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) enabled = false;
        }
    }

    public static class EffectManager
    {
        public struct SpawnRecord
        {
            public string name;
            public Vector3 origin;
            public float scale;
            public float time;
        }

        public static readonly List<string> spawnedEffectNames = new List<string>();
        public static readonly List<SpawnRecord> spawnedEffects = new List<SpawnRecord>();
        public static event Action<GameObject, EffectData> onEffectSpawned;

        /// <summary>
        /// The transmit flag is ignored here, so the effect exists only on the local machine. In
        /// the game, a true value sends the effect over the network to other players. The stub also
        /// records every spawn in spawnedEffectNames and spawnedEffects and raises onEffectSpawned,
        /// which the game's EffectManager does not do.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var copy = effectData.Clone();
            spawnedEffectNames.Add(effectPrefab.name);
            spawnedEffects.Add(new SpawnRecord { name = effectPrefab.name, origin = copy.origin, scale = copy.scale, time = Time.time });
            var instance = UnityEngine.Object.Instantiate(effectPrefab, copy.origin, copy.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = copy;
                // The stub sets the scale on all three axes at spawn. EffectComponent.Start then
                // sets it again and may keep the prefab's z scale when disregardZScale is set.
                if (component.applyScale) instance.transform.localScale = new Vector3(copy.scale, copy.scale, copy.scale);
            }
            if (copy.networkSoundEventIndex != NetworkSoundEventIndex.Invalid)
            {
                var name = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(copy.networkSoundEventIndex);
                if (!string.IsNullOrEmpty(name)) Util.PlaySound(name, instance);
            }
            onEffectSpawned?.Invoke(instance, copy);
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            var def = EffectCatalog.GetEffectDef(effectIndex);
            if (def != null) SpawnEffect(def.prefab, effectData, transmit);
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal) }, transmit);
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj || !effectPrefab) return;
            var ml = obj.GetComponent<ModelLocator>();
            var model = ml ? ml.modelTransform : null;
            var cl = model ? model.GetComponent<ChildLocator>() : obj.GetComponent<ChildLocator>();
            int index = cl ? cl.FindChildIndex(muzzleName) : -1;
            var muzzle = cl && index >= 0 ? cl.FindChild(index) : null;
            var data = new EffectData { origin = muzzle ? muzzle.position : obj.transform.position };
            data.SetChildLocatorTransformReference(obj, index);
            SpawnEffect(effectPrefab, data, transmit);
        }

        /// <summary>
        /// As in SpawnEffect, transmit is ignored and the sound only plays locally. The game sends
        /// it to other players when transmit is true.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit)
        {
            var name = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(soundEventIndex);
            if (!string.IsNullOrEmpty(name)) PointSoundManager.EmitSoundLocal(AkSoundEngine.GetIDFromString(name), position);
        }
    }

    public static partial class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            return AkSoundEngine.PostEvent(soundString, gameObject);
        }

        public static uint PlaySound(string soundString, GameObject gameObject, string RTPCstring, float RTPCvalue)
        {
            uint id = PlaySound(soundString, gameObject);
            if (id != 0) AkSoundEngine.SetRTPCValue(RTPCstring, RTPCvalue, gameObject);
            return id;
        }

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject, "attackSpeed", attackSpeedStat);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
        {
            return forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
        }

        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => !networkIdentity || networkIdentity.hasAuthority || NetworkServer.active || !NetworkClient.active;

        /// <summary>
        /// luck and effectOriginMaster are ignored in this stub, so every call is a single plain
        /// roll. The game rerolls according to luck, taking the best roll for positive luck and the
        /// worst for negative. For example, a 30 percent chance here passes only when one draw in 0
        /// to 100 lands below 30, whatever the luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return UnityEngine.Random.Range(0f, 100f) < percentChance;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);

        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw = 0f, float bonusPitch = 0f)
        {
            if (aimDirection == Vector3.zero) aimDirection = Vector3.forward;
            var up = Mathf.Abs(Vector3.Dot(aimDirection.normalized, Vector3.up)) > 0.999f ? Vector3.forward : Vector3.up;
            var right = Vector3.Cross(up, aimDirection).normalized;
            var realUp = Vector3.Cross(aimDirection, right).normalized;
            float angle = UnityEngine.Random.Range(minSpread, maxSpread);
            float roll = UnityEngine.Random.Range(0f, 360f);
            float yaw = Mathf.Cos(roll * Mathf.Deg2Rad) * angle * spreadYawScale + bonusYaw;
            float pitch = Mathf.Sin(roll * Mathf.Deg2Rad) * angle * spreadPitchScale + bonusPitch;
            var rotation = Quaternion.AngleAxis(yaw, realUp) * Quaternion.AngleAxis(-pitch, right);
            return rotation * aimDirection;
        }
    }
}
