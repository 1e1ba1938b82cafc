// Stand-in for the host game's point sounds and navigation node graphs, and the orb and sound namespaces the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Orbs
{
    // Only the namespace is reached (the mod's `using RoR2.Orbs;`); the base type stays so that it exists.
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public float arrivalTime;
    }
}

namespace RoR2.Audio
{
    // Only the namespace is reached (the mod's `using RoR2.Audio;`); this type stays so that it exists.
    public class LoopSoundDef : ScriptableObject
    {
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
    /// <summary>
    /// Nodes hold no links here, so no path can be searched, whereas the game's node graph also
    /// stores links between its nodes.
    /// </summary>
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
    }
}
