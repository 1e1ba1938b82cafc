/*
 * Swaps the skin texture on renderers whose names start with "CurseSkin_" between a plain map and
 * a marked map, depending on whether the body carries the curse buff. Initialize runs once, on the
 * first Refresh, giving each such renderer its own material copy and registering that copy with
 * the parent CharacterModel. Refresh then picks the texture on every call. Textures are cached in
 * a static map shared by all instances, while the material copies belong to this component and are
 * destroyed with it.
 */
using RoR2;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvriNia {
    public sealed class SasukeCurseSkin : MonoBehaviour {
        private static readonly Dictionary<string, Texture2D> maps = new Dictionary<string, Texture2D>();
        private readonly List<Material> owned = new List<Material>();
        private readonly List<Texture> marked = new List<Texture>();
        private readonly List<SkinnedMeshRenderer> surfaces = new List<SkinnedMeshRenderer>();
        private CharacterModel model;
        private Texture normal;
        private bool ready;
        public bool Active { get; private set; }
        public int SurfaceCount { get { return owned.Count; } }
        /// <summary>
        /// Loads each PNG from the asset folder once and reuses it afterwards; LoadImage resizes
        /// the 2x2 placeholder to the image's size. Cached textures are never released.
        /// </summary>
        private static Texture2D Map(string name) {
            if (maps.TryGetValue(name, out var existing)) return existing;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            t.LoadImage(File.ReadAllBytes(Path.Combine(SasukeVisual.Assets, name)));
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            maps[name] = t;
            return t;
        }
        private void Initialize() {
            if (ready) return;
            ready = true;
            normal = Map("CurseSkin-Plain.png");
            var m = model = GetComponentInParent<CharacterModel>();
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (!r.name.StartsWith("CurseSkin_")) continue;
                // A copy keeps the texture swap from touching the shared material.
                var mat = new Material(r.sharedMaterial);
                mat.name = "Sasuke instance curse skin";
                r.sharedMaterial = mat;
                owned.Add(mat);
                surfaces.Add(r);
                // Renderers under ChuninCostume get the Chunin marked map and all others get the
                // Original one, and index i lines up across owned, surfaces and marked.
                marked.Add(Map("CurseSkin-" + (r.transform.parent.name == "ChuninCostume"
                    ? "Chunin" : "Original") + ".png"));
                // The model's default material for this renderer is set to the copy, so the model
                // does not fall back to the original material.
                if (m) for (var i = 0; i < m.baseRendererInfos.Length; i++)
                        if (m.baseRendererInfos[i].renderer == r) m.baseRendererInfos[i].defaultMaterial = mat;
            }
        }
        public void Refresh(CharacterBody body) {
            Initialize();
            // The mark shows only while the body is alive, has the curse buff and CML2Controller
            // is not active; a missing body or health component counts as inactive.
            Active = body && body.healthComponent && body.healthComponent.alive
                && body.HasBuff(SasukeKit.curse) && !CML2Controller.Active(body);
            for (var i = 0; i < owned.Count; i++) {
                if (!surfaces[i]) continue;
                // The copy is reassigned on every call, so any material placed on the renderer
                // since then is replaced before the texture is set.
                surfaces[i].sharedMaterial = owned[i];
                if (model) for (var j = 0; j < model.baseRendererInfos.Length; j++)
                        if (model.baseRendererInfos[j].renderer == surfaces[i])
                            model.baseRendererInfos[j].defaultMaterial = owned[i];
                var desired = Active ? marked[i] : normal;
                owned[i].mainTexture = desired;
                // On shaders without _EmTex, only the main texture changes.
                if (owned[i].HasProperty("_EmTex")) owned[i].SetTexture("_EmTex", desired);
            }
        }
        private void OnDestroy() {
            foreach (var m in owned) if (m) Destroy(m);
        }
    }
}
