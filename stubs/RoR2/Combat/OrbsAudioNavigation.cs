// Stand-in for the host game's orbs (delayed hits delivered by OrbManager), sound managers and navigation node graphs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public float arrivalTime;

        public float timeUntilArrival => arrivalTime - OrbManager.time;
        public float distanceToTarget => target ? Vector3.Distance(target.transform.position, origin) : 0f;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
        public virtual void Update() { }
    }

    public class GenericDamageOrb : Orb
    {
        public float speed = 60f;
        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public override void Begin()
        {
            duration = speed > 0f ? distanceToTarget / speed : 0f;
        }

        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            var damageInfo = new DamageInfo
            {
                damage = damageValue,
                attacker = attacker,
                inflictor = inflictor,
                force = Vector3.zero,
                crit = isCrit,
                procChainMask = procChainMask,
                procCoefficient = procCoefficient,
                position = target.transform.position,
                damageColorIndex = damageColorIndex,
                damageType = damageType
            };
            AttackUtil.Deliver(damageInfo, target);
        }
    }

    public class LightningOrb : GenericDamageOrb
    {
        public enum LightningType
        {
            Ukulele,
            Tesla,
            BFG,
            TreePoisonDart,
            HuntressGlaive,
            Loader,
            RazorWire,
            CrocoDisease,
            MageLightning,
            Count
        }

        public LightningType lightningType;
        public int bouncesRemaining;
        public bool resetBouncedObjects;
        public float range = 20f;
        public float damageCoefficientPerBounce = 1f;
        public int targetsToFindPerBounce = 1;
        public bool canBounceOnSameTarget;
        public List<HealthComponent> bouncedObjects = new List<HealthComponent>();

        public override void Begin()
        {
            speed = lightningType == LightningType.Loader ? 100f : 120f;
            base.Begin();
        }

        public override void OnArrival()
        {
            base.OnArrival();
            if (bouncesRemaining <= 0 || !target) return;
            if (target.healthComponent) bouncedObjects?.Add(target.healthComponent);
            var next = PickNextTarget(target.transform.position);
            if (!next) return;
            var orb = (LightningOrb)MemberwiseClone();
            orb.origin = target.transform.position;
            orb.target = next;
            orb.bouncesRemaining = bouncesRemaining - 1;
            orb.damageValue = damageValue * damageCoefficientPerBounce;
            OrbManager.instance.AddOrb(orb);
        }

        public HurtBox PickNextTarget(Vector3 position)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = position,
                searchDirection = Vector3.zero,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamIndex),
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.Distance,
                maxDistanceFilter = range,
                maxAngleFilter = 180f,
                filterByDistinctEntity = true
            };
            search.RefreshCandidates();
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && (bouncedObjects == null || !bouncedObjects.Contains(h.healthComponent)) && (!attacker || h.healthComponent.gameObject != attacker));
        }
    }

    public class OrbManager : MonoBehaviour
    {
        static OrbManager _instance;
        readonly List<Orb> orbs = new List<Orb>();
        public static float time => Time.fixedTime;
        public static readonly List<string> addedOrbTypes = new List<string>();

        public static OrbManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("OrbManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<OrbManager>();
                }
                return _instance;
            }
        }

        public void AddOrb(Orb orb)
        {
            if (orb == null) return;
            try { orb.Begin(); }
            catch (Exception e) { EngineLoop.LogException(e); }
            orb.arrivalTime = time + orb.duration;
            addedOrbTypes.Add(orb.GetType().Name);
            orbs.Add(orb);
        }

        void FixedUpdate()
        {
            for (int i = orbs.Count - 1; i >= 0; i--)
            {
                if (i >= orbs.Count) continue;
                var orb = orbs[i];
                if (time < orb.arrivalTime) continue;
                orbs.RemoveAt(i);
                try { orb.OnArrival(); }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
        }
    }
}

namespace RoR2.Audio
{
    public class LoopSoundDef : ScriptableObject
    {
        public string startSoundName = "";
        public string stopSoundName = "";
    }

    public static class EntitySoundManager
    {
        public static uint EmitSoundLocal(uint akId, GameObject gameObject) => AkSoundEngine.PostEvent(akId, gameObject);
        public static void EmitSoundServer(NetworkSoundEventIndex index, GameObject gameObject)
        {
            var name = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(index);
            if (!string.IsNullOrEmpty(name)) Util.PlaySound(name, gameObject);
        }
        public static void EmitSoundServer(uint akId, GameObject gameObject) => EmitSoundLocal(akId, gameObject);
    }

    public static class LoopSoundManager
    {
        public struct SoundLoopPtr
        {
            public GameObject gameObject;
            public LoopSoundDef def;
        }

        public static SoundLoopPtr PlaySoundLoopLocal(GameObject gameObject, LoopSoundDef loopSoundDef)
        {
            if (loopSoundDef) Util.PlaySound(loopSoundDef.startSoundName, gameObject);
            return new SoundLoopPtr { gameObject = gameObject, def = loopSoundDef };
        }

        public static void StopSoundLoopLocal(SoundLoopPtr ptr)
        {
            if (ptr.def) Util.PlaySound(ptr.def.stopSoundName, ptr.gameObject);
        }
    }
}

namespace RoR2
{
    public static class PointSoundManager
    {
        public static uint EmitSoundLocal(uint akEventId, Vector3 position)
        {
            var go = new GameObject("PointSound");
            go.transform.position = position;
            go.AddComponent<DestroyOnTimer>().duration = 5f;
            return AkSoundEngine.PostEvent(akEventId, go);
        }

        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, Vector3 position)
        {
            EffectManager.SimpleSoundEffect(networkSoundEventIndex, position, true);
        }
    }

    [Flags]
    public enum HullMask
    {
        None = 0,
        Human = 1,
        Golem = 2,
        BeetleQueen = 4
    }
}

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex o && Equals(o);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        [Serializable]
        public struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
            public bool enabled;
        }

        public Node[] nodes = Array.Empty<Node>();

        public void SetNodes(IEnumerable<Vector3> positions)
        {
            nodes = positions.Select(p => new Node { position = p, enabled = true }).ToArray();
        }

        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask)
        {
            var list = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].enabled && (nodes[i].forbiddenHulls & hullMask) == 0) list.Add(new NodeIndex(i));
            return list;
        }

        public void GetActiveNodesForHullMask(HullMask hullMask, List<NodeIndex> dest) => dest.AddRange(GetActiveNodesForHullMask(hullMask));

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            if (nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length)
            {
                position = nodes[nodeIndex.nodeIndex].position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        public int GetNodeCount() => nodes.Length;
    }

    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType
        {
            Ground,
            Air,
            Rail
        }

        public NodeGraph nodeGraph;
        public GraphType graphType;
    }
}
