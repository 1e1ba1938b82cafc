/*
 * Defines plain serializable containers for a skinned model. ModelData holds bone, mesh and clip
 * arrays, and each clip holds frames. Both a frame's entries and a bone's rest pose are PoseData
 * made of flat float arrays. Public fields marked [Serializable] let Unity's serializer fill them.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia
{
    [Serializable]
    public class PoseData
    {
        public float[] p;
        public float[] q;
        public float[] s;
    }

    [Serializable]
    public class BoneData
    {
        public string name;
        public int parent;
        public PoseData rest;
    }

    [Serializable]
    public class MeshData
    {
        public string name;
        public string texture;
        public float[] color;
        public float[] v;
        public float[] n;
        public float[] uv;
        public float[] bw;
        public int[] bi;
        public int[] tri;
    }

    [Serializable]
    public class FrameData
    {
        public PoseData[] bones;
    }

    [Serializable]
    public class ClipData
    {
        public string name;
        public float duration;
        public bool loop;
        public FrameData[] frames;
    }

    [Serializable]
    public class ModelData
    {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }
}
