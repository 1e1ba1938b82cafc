/*
 * Adds extra crystal geometry to a character's skinned mesh. InvokerCrystalGeometry turns a
 * packaged binary mesh into a Unity Mesh and builds a palette-textured material for one of four
 * palettes. InvokerCrystalInserts.Ensure puts a component on the skin, and Refresh creates a child
 * SkinnedMeshRenderer that draws that mesh with the skin's own bones. Register then adds the child
 * to the CharacterModel's renderer list, and OnDestroy takes it out again. Meshes and materials
 * are built lazily into static caches that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Henry.Components {
    public static class InvokerCrystalGeometry {
        /// <summary>
        /// Reads a fixed layout: a header value, then the vertex, index and bind-pose counts. After
        /// that come whole blocks of positions, normals, UVs, bone indices, bone weights, bind
        /// matrices and triangle indices. Any bad value throws InvalidDataException and no mesh is
        /// returned.
        /// </summary>
        public static Mesh Read(byte[] data,string name) {
            using(var stream=new MemoryStream(data))
            using(var reader=new BinaryReader(stream)) {
                if(reader.ReadInt32()!=0x31435249)throw new InvalidDataException("Invalid crystal mesh header");
                int vertexCount=reader.ReadInt32(),indexCount=reader.ReadInt32(),bindCount=reader.ReadInt32();
                // Allowed ranges are 1 to 16000 vertices, a positive index count that is a
                // multiple of 3, and 1 to 128 bind poses.
                if(vertexCount<=0||vertexCount>16000||indexCount<=0||indexCount%3!=0||bindCount<=0||bindCount>128)
                    throw new InvalidDataException("Invalid crystal mesh counts");
                Vector3[] vertices=new Vector3[vertexCount],normals=new Vector3[vertexCount];
                Vector2[] uv=new Vector2[vertexCount];BoneWeight[] weights=new BoneWeight[vertexCount];
                Matrix4x4[] binds=new Matrix4x4[bindCount];int[] triangles=new int[indexCount];
                for(int i=0;i<vertexCount;i++)vertices[i]=Vector(reader);
                for(int i=0;i<vertexCount;i++)normals[i]=Vector(reader);
                for(int i=0;i<vertexCount;i++)uv[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                // The stream holds the four bone indices of every vertex first; the weights follow
                // as a separate block, which the next loop merges into the same structs.
                for(int i=0;i<vertexCount;i++)weights[i]=new BoneWeight{boneIndex0=reader.ReadInt32(),boneIndex1=reader.ReadInt32(),boneIndex2=reader.ReadInt32(),boneIndex3=reader.ReadInt32()};
                for(int i=0;i<vertexCount;i++) {
                    var weight=weights[i];weight.weight0=reader.ReadSingle();weight.weight1=reader.ReadSingle();weight.weight2=reader.ReadSingle();weight.weight3=reader.ReadSingle();weights[i]=weight;
                    // The first bone index must fall inside the bind poses, and the four weights
                    // must sum to 1 within 0.001. For example, 0.6+0.4+0+0 passes, while
                    // 0.6+0.3+0+0 is 0.1 short and throws.
                    if(weight.boneIndex0<0||weight.boneIndex0>=bindCount||Mathf.Abs(weight.weight0+weight.weight1+weight.weight2+weight.weight3-1)>.001f)throw new InvalidDataException("Invalid crystal bone weight");
                }
                for(int i=0;i<bindCount;i++) {
                    // Each matrix is read row by row, so the first four floats fill row 0.
                    var m=default(Matrix4x4);for(int r=0;r<4;r++)for(int c=0;c<4;c++)m[r,c]=reader.ReadSingle();
                    binds[i]=m;
                }
                for(int i=0;i<indexCount;i++) {
                    triangles[i]=reader.ReadInt32();
                    if(triangles[i]<0||triangles[i]>=vertexCount)throw new InvalidDataException("Invalid crystal index");
                }
                // The data must be used up exactly, so a file with extra bytes is rejected even if
                // everything before them was valid.
                if(stream.Position!=stream.Length)throw new InvalidDataException("Unexpected crystal mesh trailing data");
                var mesh=new Mesh{name=name,vertices=vertices,normals=normals,uv=uv,boneWeights=weights,bindposes=binds,triangles=triangles};
                mesh.RecalculateBounds();return mesh;
            }
        }
        private static Vector3 Vector(BinaryReader r){return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
        /// <summary>
        /// Palettes 1, 2 and 3 each pick their own accent colour, and palette 0 (or any other
        /// value) gets the last one. The housing colour is one shade for palettes 0 and 2 and
        /// another for 1 and 3.
        /// </summary>
        public static Material Material(Shader shader,int palette) {
            Color accent=palette==2?new Color(.025f,1f,.10f):palette==3?new Color(1f,.035f,.40f):palette==1?new Color(.025f,.24f,1f):new Color(1f,.55f,.12f);
            Color housing=palette==2||palette==0?new Color(.34f,.24f,.12f):new Color(.29f,.32f,.38f);
            // Eight one-texel slots: a near-black base, the housing, then the accent scaled by
            // different factors and a version blended toward white.
            var diffuse=Palette("Invoker crystal surfaces "+palette.ToString(),new[]{
                new Color(.025f,.028f,.035f),housing,accent*.12f,accent*.27f,accent*.52f,accent*.80f,accent*.34f,Color.Lerp(accent,Color.white,.24f)
            });
            // Uses the same eight slots as the diffuse strip; the first two are black so those
            // surfaces give off no light, and the texture is created as linear.
            var emissive=Palette("Invoker crystal energy "+palette.ToString(),new[]{
                Color.black,Color.black,accent*.020f,accent*.065f,accent*.130f,accent*.230f,accent*.095f,accent*.330f
            },true);
            var material=new Material(shader){name="Invoker faceted crystals "+palette.ToString()};
            material.SetTexture("_MainTex",diffuse);material.SetColor("_Color",Color.white);
            // Each optional property is set only if the shader has it, so one routine serves
            // shaders with different property sets; _MainTex and _Color are set on every shader.
            if(material.HasProperty("_MainColor"))material.SetColor("_MainColor",Color.white);
            if(material.HasProperty("_Cutoff"))material.SetFloat("_Cutoff",0);
            material.DisableKeyword("DITHER");
            if(material.HasProperty("_EmTex"))material.SetTexture("_EmTex",emissive);
            if(material.HasProperty("_EmColor"))material.SetColor("_EmColor",Color.white);
            if(material.HasProperty("_EmPower"))material.SetFloat("_EmPower",palette==0?5f:6f);
            if(material.HasProperty("_NormalStrength"))material.SetFloat("_NormalStrength",0);
            if(material.HasProperty("_SpecularStrength"))material.SetFloat("_SpecularStrength",.32f);
            if(material.HasProperty("_SpecularExponent"))material.SetFloat("_SpecularExponent",12f);
            if(material.HasProperty("_Cull"))material.SetFloat("_Cull",(float)UnityEngine.Rendering.CullMode.Back);
            // The Standard shader uses its own emission properties, so the keyword, map and an
            // intensity matching _EmPower (5 for palette 0, 6 otherwise) are set here.
            if(shader.name=="Standard") {
                material.EnableKeyword("_EMISSION");material.SetTexture("_EmissionMap",emissive);
                material.SetColor("_EmissionColor",Color.white*(palette==0?5f:6f));material.SetFloat("_Glossiness",.40f);
            }
            return material;
        }
        /// <summary>
        /// Width equals the colour count, with one row and no mipmaps. Point filtering and clamping
        /// keep each texel a flat colour, and Apply(false,true) uploads it and drops the
        /// CPU-readable copy.
        /// </summary>
        private static Texture2D Palette(string name,Color[] colors,bool linear=false){var t=new Texture2D(colors.Length,1,TextureFormat.RGBA32,false,linear){name=name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};t.SetPixels(colors);t.Apply(false,true);return t;}
    }
    public sealed class InvokerCrystalInserts:MonoBehaviour {
        private const string ChildName="InvokerFacetedCrystals";
        /// <summary>
        /// Index 0 holds the classic geometry and index 1 the Oracle geometry; the four materials
        /// are indexed by palette and use the shader of the first skin that requested them.
        /// </summary>
        private static readonly Mesh[] Meshes=new Mesh[2];
        private static readonly Material[] Materials=new Material[4];
        /// <summary>
        /// Starts at -1 so the first successful Refresh always assigns a material and registers it.
        /// </summary>
        private int currentPalette=-1;
        private SkinnedMeshRenderer inserts,owner;private CharacterModel model;
        private Mesh selectedSource;
        private Transform boundRoot;
        /// <summary>
        /// Set on any exception; after that, Refresh does nothing for the rest of this component's
        /// life.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Palettes outside 0 to 3 are ignored, and the same component on the skin is reused across
        /// calls.
        /// </summary>
        public static void Ensure(SkinnedMeshRenderer skin,int palette) {
            if(!skin||palette<0||palette>3)return;
            var owner=skin.GetComponent<InvokerCrystalInserts>();if(!owner)owner=skin.gameObject.AddComponent<InvokerCrystalInserts>();
            owner.Refresh(skin,palette);
        }
        private void Refresh(SkinnedMeshRenderer skin,int palette) {
            if(failed)return;
            try {
                owner=skin;
                if(!model)model=skin.GetComponentInParent<CharacterModel>();
                if(!inserts) {
                    // An existing child with this name is reused so repeated refreshes do not
                    // stack duplicates; the layer is copied so the child renders with the skin.
                    var child=skin.transform.Find(ChildName);
                    if(!child){var go=new GameObject(ChildName){layer=skin.gameObject.layer};go.transform.SetParent(skin.transform,false);child=go.transform;}
                    inserts=child.GetComponent<SkinnedMeshRenderer>();
                    if(!inserts)inserts=child.gameObject.AddComponent<SkinnedMeshRenderer>();
                    inserts.quality=SkinQuality.Bones4;inserts.updateWhenOffscreen=true;inserts.shadowCastingMode=ShadowCastingMode.On;
                }
                // The mesh is rebound only when the skin's mesh, root bone or selected geometry changes; if the bone
                // count does not match the bind poses, the inserts are hidden.
                int geometry=palette==3?1:0;
                if(!Meshes[geometry])Meshes[geometry]=InvokerCrystalGeometry.Read(Read(geometry==1?"Oracle":"Classic"),"Invoker crystals "+geometry.ToString());
                if(selectedSource!=skin.sharedMesh||boundRoot!=skin.rootBone||inserts.sharedMesh!=Meshes[geometry]) {
                    var bones=skin.bones;
                    // This returns before the material and registration steps, so the inserts stay
                    // hidden until a later call finds a matching bone count.
                    if(bones.Length!=Meshes[geometry].bindposes.Length) {inserts.enabled=false;return;}
                    inserts.sharedMesh=Meshes[geometry];inserts.bones=bones;inserts.rootBone=skin.rootBone;
                    inserts.localBounds=skin.localBounds;selectedSource=skin.sharedMesh;boundRoot=skin.rootBone;
                }
                if(!Materials[palette])Materials[palette]=InvokerCrystalGeometry.Material(skin.sharedMaterial.shader,palette);
                bool materialChanged=currentPalette!=palette;
                if(materialChanged){inserts.sharedMaterial=Materials[palette];currentPalette=palette;}
                // The skin's enabled and forced-off state is copied on every refresh, so the
                // inserts show and hide with it.
                inserts.enabled=skin.enabled;inserts.forceRenderingOff=skin.forceRenderingOff;
                Register(materialChanged);
            } catch(Exception error){failed=true;if(inserts)inserts.enabled=false;Debug.LogError("Invoker crystal inserts disabled: "+error);}
        }
        /// <summary>
        /// Loads the embedded resource named by geometry and copies all of its bytes into an array
        /// for InvokerCrystalGeometry.Read.
        /// </summary>
        private static byte[] Read(string geometry){
            using(var stream=typeof(InvokerCrystalInserts).Assembly.GetManifestResourceStream("Invoker.Crystals."+geometry+".bin")){if(stream==null)throw new InvalidDataException("Missing packaged crystal mesh");using(var copy=new MemoryStream()){stream.CopyTo(copy);return copy.ToArray();}}
        }
        /// <summary>
        /// Adds the inserts to the model's renderer list once. On later calls it only rewrites the
        /// entry's default material, and only when the palette changed.
        /// </summary>
        private void Register(bool changed) {
            if(!model)return;
            var original=model.baseRendererInfos??Array.Empty<CharacterModel.RendererInfo>();
            for(int i=0;i<original.Length;i++)if(original[i].renderer==inserts) {
                if(changed){
                    // The entry is edited as a copy and stored back, and the array is then
                    // assigned back to the property.
                    var existing=original[i];
                    existing.defaultMaterial=Materials[currentPalette];
                    original[i]=existing;
                    model.baseRendererInfos=original;
                }
                return;
            }
            // Appends one entry that casts shadows, accepts overlays and is not hidden on death.
            var expanded=new CharacterModel.RendererInfo[original.Length+1];
            Array.Copy(original,expanded,original.Length);
            expanded[original.Length]=new CharacterModel.RendererInfo{
                renderer=inserts,defaultMaterial=Materials[currentPalette],defaultShadowCastingMode=ShadowCastingMode.On,
                ignoreOverlays=false,hideOnDeath=false
            };
            model.baseRendererInfos=expanded;
        }
        /// <summary>
        /// Hides the inserts only; a later Refresh turns them back on from the skin's state.
        /// </summary>
        private void OnDisable(){if(inserts)inserts.enabled=false;}
        private void OnDestroy(){
            if(!model||model.baseRendererInfos==null||!inserts)return;
            var current=model.baseRendererInfos;int count=0;
            // Counts the entries that are not the inserts first; if the count matches the length,
            // the list is left alone. Otherwise, for example, 5 entries with one insert entry give
            // a new array of 4.
            foreach(var info in current)if(info.renderer!=inserts)count++;
            if(count==current.Length)return;
            var withoutInserts=new CharacterModel.RendererInfo[count];int next=0;
            foreach(var info in current)if(info.renderer!=inserts)withoutInserts[next++]=info;
            model.baseRendererInfos=withoutInserts;
        }
    }
}
