// Stand-in for UnityEngine's renderers, meshes, materials, shaders and property blocks: plain holders, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4, Bones4 = 4 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Renderer : Component
    {
        internal Material[] sharedMats = new Material[0];
        internal MaterialPropertyBlock propertyBlock;
        internal Bounds boundsValue;
        internal bool hasBounds;
        internal bool enabledValue = true;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int lightmapIndex { get; set; } = -1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Bounds bounds
        {
            get
            {
                if (hasBounds) return boundsValue;
                if (transform == null || !gameObject.activeInHierarchy) return new Bounds();   // Unity gives an inactive renderer empty bounds
                Bounds? local = LocalBoundsForWorld(out Transform space);
                return local.HasValue ? TransformBounds(local.Value, space.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
            }
            set { boundsValue = value; hasBounds = true; }
        }

        internal virtual Bounds? LocalBoundsForWorld(out Transform space)
        {
            space = transform;
            return null;
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            var r = new Bounds();
            r.SetMinMax(lo, hi);
            return r;
        }

        public Material sharedMaterial
        {
            get => sharedMats.Length > 0 ? sharedMats[0] : null;
            set
            {
                if (sharedMats.Length == 0) sharedMats = new Material[1];
                else sharedMats = (Material[])sharedMats.Clone();
                sharedMats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])sharedMats.Clone();
            set => sharedMats = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material material
        {
            get
            {
                if (sharedMats.Length == 0) return null;
                MakeInstance(0);
                return sharedMats[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < sharedMats.Length; i++) MakeInstance(i);
                return (Material[])sharedMats.Clone();
            }
            set => sharedMaterials = value;
        }

        private void MakeInstance(int i)
        {
            Material m = sharedMats[i];
            if (m is null || m.instanceOwner == (object)this) return;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy.instanceOwner = this;
            sharedMats = (Material[])sharedMats.Clone();
            sharedMats[i] = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties == null ? null : properties.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (propertyBlock != null) dest.CopyFrom(propertyBlock);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBoundsForWorld(out Transform space)
        {
            space = transform;
            var mf = GetComponent<MeshFilter>();
            return mf != null && !IsNull(mf.sharedMesh) ? mf.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        internal Mesh sharedMeshValue;
        internal Transform[] bonesValue = new Transform[0];
        internal Transform rootBoneValue;

        public Mesh sharedMesh { get => sharedMeshValue; set => sharedMeshValue = value; }
        public Transform[] bones { get => (Transform[])bonesValue.Clone(); set => bonesValue = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => rootBoneValue; set => rootBoneValue = value; }
        internal Bounds? localBoundsValue;
        public Bounds localBounds
        {
            get => localBoundsValue ?? (IsNull(sharedMeshValue) ? new Bounds() : sharedMeshValue.bounds);
            set => localBoundsValue = value;
        }

        internal override Bounds? LocalBoundsForWorld(out Transform space)
        {
            space = rootBoneValue != null ? rootBoneValue : transform;
            return localBoundsValue ?? (IsNull(sharedMeshValue) ? (Bounds?)null : sharedMeshValue.bounds);
        }

        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public SkinQuality quality { get; set; }

        /// <summary>
        /// Copies the shared mesh as it is, ignoring useScale and the bones, so no skinned pose is
        /// baked. Unity instead writes the current skinned, posed vertices into the mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh is null) return;
            mesh.Clear();
            if (sharedMeshValue is null) return;
            mesh.CopyFrom(sharedMeshValue);
        }
    }

    public class MeshFilter : Component
    {
        internal Mesh sharedMeshValue;

        public Mesh sharedMesh { get => sharedMeshValue; set => sharedMeshValue = value; }

        public Mesh mesh
        {
            get
            {
                if (sharedMeshValue is null) sharedMeshValue = new Mesh();
                else if (sharedMeshValue.instanceOwner != (object)this)
                {
                    var copy = (Mesh)Instantiate(sharedMeshValue);
                    copy.name = sharedMeshValue.name + " Instance";
                    copy.instanceOwner = this;
                    sharedMeshValue = copy;
                }
                return sharedMeshValue;
            }
        }
    }

    [Serializable]
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        internal object instanceOwner;
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Color[] cols = new Color[0];
        private Vector2[][] uvChannels = new Vector2[8][];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private Matrix4x4[] bindPoses = new Matrix4x4[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private List<string> blendShapes = new List<string>();
        private Bounds boundsValue;

        public Mesh() { }

        internal override Object CloneShallow()
        {
            var c = (Mesh)base.CloneShallow();
            c.instanceOwner = null;
            c.uvChannels = (Vector2[][])uvChannels.Clone();
            c.subMeshes = new List<int[]>(subMeshes);
            c.topologies = new List<MeshTopology>(topologies);
            c.blendShapes = new List<string>(blendShapes);
            return c;
        }

        internal void CopyFrom(Mesh m)
        {
            verts = m.verts; norms = m.norms; tans = m.tans; cols = m.cols;
            uvChannels = (Vector2[][])m.uvChannels.Clone();
            subMeshes = new List<int[]>(m.subMeshes);
            topologies = new List<MeshTopology>(m.topologies);
            bindPoses = m.bindPoses; weights = m.weights; boundsValue = m.boundsValue;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => verts.Length;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = value == null ? new Color[0] : (Color[])value.Clone(); }
        public Vector2[] uv { get => GetUV(0); set => uvChannels[0] = value == null ? null : (Vector2[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindPoses.Clone(); set => bindPoses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        public Bounds bounds { get => boundsValue; set => boundsValue = value; }

        private Vector2[] GetUV(int ch) => uvChannels[ch] == null ? new Vector2[0] : (Vector2[])uvChannels[ch].Clone();

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set
            {
                // Indices are stored without checking them against the vertex count, while Unity
                // rejects triangles that refer past the last vertex.
                subMeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() };
                topologies = new List<MeshTopology> { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) { subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); }
                while (subMeshes.Count > value && subMeshes.Count > 0) { subMeshes.RemoveAt(subMeshes.Count - 1); topologies.RemoveAt(topologies.Count - 1); }
            }
        }

        private void EnsureSub(int sub)
        {
            if (sub >= subMeshes.Count) subMeshCount = sub + 1;
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored and the data is reset the same way either way, while Unity
        /// keeps the vertex attribute layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            uvChannels = new Vector2[8][];
            subMeshes = new List<int[]> { new int[0] };
            topologies = new List<MeshTopology> { MeshTopology.Triangles };
            weights = new BoneWeight[0];
            blendShapes.Clear();
            boundsValue = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsValue = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            boundsValue = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var tri in subMeshes)
            {
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        public void MarkDynamic() { }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => uvChannels[channel] = uvs.ToArray();
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds) => SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            // A submesh index at or past subMeshCount adds submeshes here, whereas Unity rejects
            // such an index with an error.
            EnsureSub(submesh);
            subMeshes[submesh] = indices == null ? new int[0] : (int[])indices.Clone();
            topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => submesh < subMeshes.Count ? (int[])subMeshes[submesh].Clone() : new int[0];
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static Func<string, Shader> resolver;

        public Shader() { }
        internal Shader(string name) { this.name = name; }

        public int maximumLOD { get; set; } = 600;
        public static int globalMaximumLOD { get; set; } = 600;
        public int renderQueue { get; set; } = 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (found.TryGetValue(name, out var s) && !IsNull(s)) return s;
            // An unknown name with no resolver gives a new, empty Shader with that name, unlike
            // Unity's Shader.Find, which returns null when no such shader exists.
            s = resolver?.Invoke(name) ?? new Shader(name);
            DontDestroyOnLoad(s);
            found[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) return 0;
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        internal object instanceOwner;
        private Shader shaderValue;
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private Dictionary<int, Vector2> texOffsets = new Dictionary<int, Vector2>();
        private Dictionary<int, Vector2> texScales = new Dictionary<int, Vector2>();
        private Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        private Dictionary<int, float[]> floatArrays = new Dictionary<int, float[]>();
        private Dictionary<int, Vector4[]> vectorArrays = new Dictionary<int, Vector4[]>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private HashSet<string> keywords = new HashSet<string>();
        private HashSet<string> disabledPasses = new HashSet<string>();
        private int renderQueueValue = -1;

        private Material() : this(Shader.Find("Standard"))
        {
        }

        public Material(Shader shader)
        {
            shaderValue = shader;
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyAll(source);
        }

        public Material(string contents)
        {
            shaderValue = Shader.Find(contents);
        }

        internal override Object CloneShallow()
        {
            var c = (Material)base.CloneShallow();
            c.instanceOwner = null;
            c.CopyAll(this);
            return c;
        }

        private void CopyAll(Material source)
        {
            shaderValue = source.shaderValue;
            floats = new Dictionary<int, float>(source.floats);
            vectors = new Dictionary<int, Vector4>(source.vectors);
            textures = new Dictionary<int, Texture>(source.textures);
            texOffsets = new Dictionary<int, Vector2>(source.texOffsets);
            texScales = new Dictionary<int, Vector2>(source.texScales);
            matrices = new Dictionary<int, Matrix4x4>(source.matrices);
            floatArrays = new Dictionary<int, float[]>(source.floatArrays);
            vectorArrays = new Dictionary<int, Vector4[]>(source.vectorArrays);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new HashSet<string>(source.keywords);
            disabledPasses = new HashSet<string>(source.disabledPasses);
            renderQueueValue = source.renderQueueValue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public int renderQueue { get => renderQueueValue >= 0 ? renderQueueValue : shaderValue != null ? shaderValue.renderQueue : 2000; set => renderQueueValue = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Returns true for any name once a shader is set, while Unity checks whether the shader
        /// declares that property.
        /// </summary>
        public bool HasProperty(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || matrices.ContainsKey(id) || shaderValue != null;

        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => vectors[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => vectors.TryGetValue(id, out var v) ? (Color)v : (shaderValue != null ? Color.white : Color.clear);
        public void SetTexture(string name, Texture value) => textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var v) ? v : null;
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();

        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            b.CopyFrom(this);
            return b;
        }

        internal void CopyFrom(MaterialPropertyBlock o)
        {
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in o.matrices) matrices[kv.Key] = kv.Value;
        }

        public void Clear()
        {
            floats.Clear(); vectors.Clear(); textures.Clear(); matrices.Clear();
        }
        public void SetColor(string name, Color value) => vectors[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => vectors[id] = value;
        public void SetVector(string name, Vector4 value) => vectors[Shader.PropertyToID(name)] = value;
    }
}
