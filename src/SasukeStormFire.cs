/*
 * Builds the fireball's visuals and hit effects from files in the StormFire asset folder. Prepare
 * runs once and creates shared materials, caching meshes by file name. BuildProjectile then
 * attaches three animated mesh shells, particle emitters and a trail to a projectile root.
 * BuildImpact registers an effect prefab whose SasukeStormFireImpact spawns two timed rings of
 * flame and smoke. The "contact" materials use a soft-particle shader found at run time, which
 * fades particles where they meet terrain.
 */
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace EvriNia {
 public static class SasukeStormFire {
  /// <summary>
  /// Mirrors the JSON mesh files. v holds three floats per vertex, uv two floats per vertex, and
  /// tri holds triangle indices. The serializer matches these field names to the file's keys.
  /// </summary>
  [System.Serializable] public class Geometry { public float[] v, n, uv; public int[] tri; }
  /// <summary>
  /// All materials are static and shared by every projectile and impact. ready stops Prepare from
  /// rebuilding them.
  /// </summary>
  static Material core, shell, detail, flame, smoke, bodyCore, flow, contactFlame, contactSmoke; static bool ready;
  /// <summary>
  /// Both fields cache the first successful shader lookup. The bundle loaded from disk stays
  /// referenced here.
  /// </summary>
  static Shader nativeContactShader; static AssetBundle nativeShaderBundle;
  static Texture2D Texture(string file){Texture2D tex=new Texture2D(2,2); tex.LoadImage(File.ReadAllBytes(Path.Combine(SasukeVisual.Assets,"StormFire",file))); tex.wrapMode=TextureWrapMode.Repeat; tex.filterMode=FilterMode.Bilinear; return tex;}
  /// <summary>
  /// Builds a round alpha mask for smoke sprites. Each pixel maps to p in [-1,1] on both axes, and
  /// mask = clamp01((1-|p|)*2.2), so the centre is opaque out to |p|≈0.545 and fades to zero at the
  /// rim. The source alpha only modulates the result between .55 and 1. Example: |p|=0.8 gives mask
  /// .44, and with source alpha 0 the final alpha is .44²*.55≈.106. Apply(false,true) uploads the
  /// texture and drops the CPU copy, so the result is no longer readable.
  /// </summary>
  static Texture2D SmokeMask(Texture2D source){Color[] pixels=source.GetPixels(); int width=source.width, height=source.height;
   for(int y=0;y<height;y++) for(int x=0;x<width;x++){Vector2 p=new Vector2((x+.5f)/width*2-1,(y+.5f)/height*2-1); float mask=Mathf.Clamp01((1-p.magnitude)*2.2f); float texture=Mathf.Lerp(.55f,1,pixels[y*width+x].a); pixels[y*width+x]=new Color(1,1,1,mask*mask*texture);}
   var mask2=new Texture2D(width,height,TextureFormat.RGBA32,false); mask2.SetPixels(pixels); mask2.Apply(false,true); return mask2;}
  static readonly Dictionary<string,Mesh> meshes=new Dictionary<string,Mesh>();
  /// <summary>
  /// Meshes are cached by file name and shared by every Surface. SasukeFireSurface copies the mesh
  /// before deforming it, so the cached mesh is never edited.
  /// </summary>
  static Mesh Mesh(string file){ if(meshes.TryGetValue(file,out Mesh cached)) return cached; Geometry g; using(FileStream s=File.OpenRead(Path.Combine(SasukeVisual.Assets,"StormFire",file+".json"))) g=(Geometry)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Geometry)).ReadObject(s);
   Mesh m=new Mesh(); Vector3[] vertices=new Vector3[g.v.Length/3]; Vector2[] uv=new Vector2[vertices.Length];
   // Each stored (x,y,z) becomes (x,z,-y) and is scaled by .62, so (1,2,3) maps to
   // (.62,1.86,-1.24). The file's n array is not read, and normals are recalculated instead.
   for(int i=0;i<vertices.Length;i++){vertices[i]=new Vector3(g.v[i*3],g.v[i*3+2],-g.v[i*3+1])*.62f; uv[i]=new Vector2(g.uv[i*2],g.uv[i*2+1]);}
   m.vertices=vertices; m.uv=uv; m.triangles=g.tri; m.RecalculateNormals(); m.RecalculateBounds(); meshes[file]=m; return m;}
  /// <summary>
  /// Idempotent: after the first call, every later call returns at once. contactFlame and
  /// contactSmoke are derived from flame and smoke, so they must be built last.
  /// </summary>
  public static void Prepare(){ if(ready) return; core=SasukeEffects.Glow(new Color(1,.32f,.035f)); core.mainTexture=Texture("4efb_gkk1_maplus00_0.png"); core.SetTexture("_EmTex",core.mainTexture); core.SetFloat("_EmPower",1.05f);
   shell=SasukeEffects.Transparent(); shell.mainTexture=Texture("4efb_gkk1_fire06_0.png"); shell.SetColor("_TintColor",new Color(1,.38f,.025f,.72f)); shell.SetFloat("_Boost",1.6f);
   detail=SasukeEffects.Transparent(); detail.mainTexture=Texture("4efb_gkk1_fire02_0.png"); detail.SetColor("_TintColor",new Color(1,.65f,.08f,.6f)); detail.SetFloat("_Boost",1.5f);
   flame=SasukeEffects.Transparent(); flame.mainTexture=Texture("Fire03-Ordered-Smooth128.png"); flame.mainTexture.wrapMode=TextureWrapMode.Clamp; flame.SetFloat("_Boost",1.2f);
   smoke=SasukeEffects.Transparent(); smoke.mainTexture=SmokeMask(Texture("4efb_gkk1_fire05_0.png")); smoke.mainTexture.wrapMode=TextureWrapMode.Clamp;
   bodyCore=new Material(core); bodyCore.mainTexture=Texture("4efb_gkk1_maplus00_0.png"); bodyCore.SetTexture("_EmTex",bodyCore.mainTexture); bodyCore.SetColor("_Color",new Color(1,1,.85f)); bodyCore.SetColor("_EmColor",new Color(1,.9f,.55f)); bodyCore.SetFloat("_EmPower",1.05f);
   // These replace the shell and detail tints set a few lines above, so the later values are the
   // ones rendered.
   shell.SetColor("_TintColor",new Color(1,.35f,.015f,.58f)); detail.SetColor("_TintColor",new Color(1,.67f,.1f,.72f));
   flow=SasukeEffects.Transparent(); flow.mainTexture=Texture("Fire-Flow-Ribbon.png"); flow.SetFloat("_Boost",1.15f);
   contactFlame=ContactMaterial(flame); contactSmoke=ContactMaterial(smoke); ready=true;}
  /// <summary>
  /// Searches three sources in order: shaders already in memory, any loaded bundle whose name
  /// contains the built-in shader bundle tag, and finally the first matching bundle file under the
  /// streaming assets folder. Returns null if all three fail.
  /// </summary>
  internal static Shader NativeContactShader(){ if(nativeContactShader) return nativeContactShader;
   foreach(var loaded in Resources.FindObjectsOfTypeAll<Shader>()) if(loaded.name=="Legacy Shaders/Particles/Alpha Blended") return nativeContactShader=loaded;
   foreach(var bundle in AssetBundle.GetAllLoadedAssetBundles()) if(bundle.name.Contains("calmwater_unitybuiltinshaders")) foreach(var shader in bundle.LoadAllAssets<Shader>()) if(shader.name=="Legacy Shaders/Particles/Alpha Blended") return nativeContactShader=shader;
   string aa=Path.Combine(Application.streamingAssetsPath,"aa","StandaloneWindows64"); if(Directory.Exists(aa)){var candidates=Directory.GetFiles(aa,"calmwater_unitybuiltinshaders_*.bundle"); if(candidates.Length>0){nativeShaderBundle=AssetBundle.LoadFromFile(candidates[0]); if(nativeShaderBundle) foreach(var shader in nativeShaderBundle.LoadAllAssets<Shader>()) if(shader.name=="Legacy Shaders/Particles/Alpha Blended") return nativeContactShader=shader;}}
   return null;}
  /// <summary>
  /// Copies the source texture onto a soft-particle material. The tint is multiplied by _Boost*.5
  /// and its alpha is halved. For example, tint (1,.38,.025,.72) with boost 1.6 becomes
  /// (.8,.304,.02,.36). The render queue is copied so draw order matches the source. If no shader
  /// is found, the source material itself is returned, not a copy.
  /// </summary>
  static Material ContactMaterial(Material source){ Shader shader=NativeContactShader(); if(!shader){Log.Error("Fireball soft-contact shader unavailable; retaining source material."); return source;} var mat=new Material(shader){name="Sasuke Fireball soft terrain contact",mainTexture=source.mainTexture}; Color tint=source.GetColor("_TintColor"); float boost=source.GetFloat("_Boost"); mat.SetColor("_TintColor",new Color(tint.r*boost*.5f,tint.g*boost*.5f,tint.b*boost*.5f,tint.a*.5f)); mat.SetFloat("_InvFade",1f); mat.EnableKeyword("SOFTPARTICLES_ON"); mat.renderQueue=source.renderQueue; Log.Info("FIRE_CONTACT_SHADER "+shader.name); return mat;}
  /// <summary>
  /// Adds one shadowless mesh child, scaled uniformly, using the shared cached mesh.
  /// </summary>
  static GameObject Surface(GameObject root,string name,Material mat,float scale,string geometry="4efb_gkk1_00_00"){ var o=new GameObject(name); o.transform.SetParent(root.transform,false); o.transform.localScale=Vector3.one*scale; o.AddComponent<MeshFilter>().sharedMesh=Mesh(geometry); var mr=o.AddComponent<MeshRenderer>(); mr.sharedMaterial=mat; mr.shadowCastingMode=ShadowCastingMode.Off; mr.receiveShadows=false; return o;}
  /// <summary>
  /// Three nested shells at scales .88, 1.02 and 1.07 each get their own layer index, which
  /// SasukeFireSurface uses to pick its deformation strength and UV scroll.
  /// </summary>
  public static void BuildProjectile(GameObject root){ Prepare(); Surface(root,"Recovered source flame center",bodyCore,.88f,"4efb_gkk1_00_00").AddComponent<SasukeFireSurface>().layer=0; Surface(root,"Source flame mantle",shell,1.02f,"4efb_gkk1_01_03").AddComponent<SasukeFireSurface>().layer=1; Surface(root,"Source peeling flame detail",detail,1.07f,"4efb_gkk1_00_03").AddComponent<SasukeFireSurface>().layer=2;
   // Rotating 180° about Y points each emitter's cone backwards. The edge particles simulate in
   // local space so they stay attached to the body, unlike the wakes.
   var edge=Emitter(root,"Local flowing flame edges",flame,1.25f,.34f,3.2f,42,true); edge.transform.localPosition=Vector3.back*.14f; edge.transform.localRotation=Quaternion.Euler(0,180,0); var em=edge.main; em.simulationSpace=ParticleSystemSimulationSpace.Local; var s=edge.shape; s.shapeType=ParticleSystemShapeType.Cone; s.angle=9; s.radius=.28f; var e=edge.emission; e.rateOverTime=95; Atlas(edge,.38f,.94f);
   // The wake emits 3.3 particles per metre travelled and none over time, so it only appears while
   // the projectile moves. Its world-space particles are left behind along the path.
   var wake=Emitter(root,"Source flame wake",flame,1.6f,.3f,1.6f,96,true); wake.transform.localPosition=Vector3.back*.62f; wake.transform.localRotation=Quaternion.Euler(0,180,0); Atlas(wake,.36f,.995f); var em2=wake.emission; em2.rateOverTime=0; em2.rateOverDistance=3.3f; var s2=wake.shape; s2.shapeType=ParticleSystemShapeType.Cone; s2.angle=7; s2.radius=.25f; AddFlow(root,"Continuous source flame wake",1.15f,.22f);
   // The smoke emits .65 particles per metre. The motion component relies on these two wake names
   // when it detaches the wakes on destroy.
   var sm=Emitter(root,"Source smoke wake",smoke,1.3f,.48f,.6f,36,true); var em3=sm.emission; em3.rateOverTime=0; em3.rateOverDistance=.65f; var m=sm.main; m.startColor=new Color(.24f,.18f,.13f,.3f); sm.transform.localRotation=Quaternion.Euler(0,180,0); root.AddComponent<SasukeStormFireMotion>(); }
  /// <summary>
  /// Uses both rates, so the stream emits 28 particles a second while still and adds 2.8 per metre
  /// of motion.
  /// </summary>
  public static ParticleSystem GroundStream(GameObject parent){Prepare(); var ps=Emitter(parent,"Explosion-fed flame stream",contactFlame,1.7f,.3f,.25f,40,true); Atlas(ps,.33f,.98f); var e=ps.emission; e.rateOverTime=28f; e.rateOverDistance=2.8f; return ps;}
  /// <summary>
  /// Reconfigures a particle system supplied by the caller, which must have a
  /// ParticleSystemRenderer. Its limit is 18 live particles.
  /// </summary>
  public static void GroundFlame(ParticleSystem p){Prepare(); p.GetComponent<ParticleSystemRenderer>().sharedMaterial=contactFlame; Atlas(p,.28f,.97f); var m=p.main; m.startColor=Color.white; m.startSize=new ParticleSystem.MinMaxCurve(1.6f,2.4f); m.startLifetime=new ParticleSystem.MinMaxCurve(.55f,.75f); m.maxParticles=18;}
  /// <summary>
  /// Trail widths ignore transform scale, so SasukeFireFlow rescales the width once at Start. The
  /// curve tapers the trail from full width to zero, and the alpha fades from .78 to 0 along its
  /// length.
  /// </summary>
  static void AddFlow(GameObject parent,string name,float width,float seconds){var o=new GameObject(name); o.transform.SetParent(parent.transform,false); o.transform.localPosition=Vector3.back*.45f; var t=o.AddComponent<TrailRenderer>(); t.sharedMaterial=flow; t.time=seconds; t.minVertexDistance=.1f; t.widthMultiplier=width; t.widthCurve=new AnimationCurve(new Keyframe(0,1),new Keyframe(.25f,.86f),new Keyframe(.7f,.4f),new Keyframe(1,0)); var g=new Gradient(); g.SetKeys(new GradientColorKey[]{new GradientColorKey(new Color(1,.95f,.7f),0),new GradientColorKey(new Color(1,.46f,.08f),.7f),new GradientColorKey(new Color(.5f,.14f,.02f),1)},new GradientAlphaKey[]{new GradientAlphaKey(.78f,0),new GradientAlphaKey(.52f,.55f),new GradientAlphaKey(0,1)}); t.colorGradient=g; t.textureMode=LineTextureMode.Stretch; t.shadowCastingMode=ShadowCastingMode.Off; t.receiveShadows=false; o.AddComponent<SasukeFireFlow>(); }
  public static void Animate(){}
  /// <summary>
  /// The sheet has 16×8 = 128 frames and plays once per particle life from fraction from to
  /// fraction to. For example, .38–.94 covers roughly frames 48 to 120.
  /// </summary>
  static void Atlas(ParticleSystem p,float from=0,float to=.995f){var a=p.textureSheetAnimation; a.enabled=true; a.numTilesX=16; a.numTilesY=8; a.animation=ParticleSystemAnimationType.WholeSheet; a.frameOverTime=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,from,1,to)); a.cycleCount=1;}
  /// <summary>
  /// AddComponent can start the system playing, and main settings such as duration cannot be
  /// changed while it plays, so it is stopped and cleared first. Each start value is randomised
  /// between 65% (70% for lifetime) and 100% of the argument, so size 5 yields 3.25–5. Emission
  /// over time starts at zero, so callers either set a rate or call Emit. Particles fade in to .85
  /// alpha by 8% of their life and grow from .65 to 1.2 times their size.
  /// </summary>
  static ParticleSystem Emitter(GameObject root,string name,Material mat,float size,float life,float speed,int limit,bool loop){ var o=new GameObject(name); o.transform.SetParent(root.transform,false); var ps=o.AddComponent<ParticleSystem>(); ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); var main=ps.main; main.loop=loop; main.duration=1; main.maxParticles=limit; main.startLifetime=new ParticleSystem.MinMaxCurve(life*.7f,life); main.startSize=new ParticleSystem.MinMaxCurve(size*.65f,size); main.startSpeed=new ParticleSystem.MinMaxCurve(speed*.65f,speed); main.startRotation=new ParticleSystem.MinMaxCurve(0,6.28f); main.startColor=Color.white; main.simulationSpace=ParticleSystemSimulationSpace.World; main.scalingMode=ParticleSystemScalingMode.Hierarchy; main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate; var e=ps.emission; e.rateOverTime=0; var s=ps.shape; s.shapeType=ParticleSystemShapeType.Sphere; s.radius=.2f; var c=ps.colorOverLifetime; c.enabled=true; var g=new Gradient(); g.SetKeys(new GradientColorKey[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.55f,.29f,.13f),1)},new GradientAlphaKey[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.85f,.08f),new GradientAlphaKey(.6f,.55f),new GradientAlphaKey(0,1)}); c.color=g; var size2=ps.sizeOverLifetime; size2.enabled=true; size2.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.65f,1,1.2f)); ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=mat; return ps; }
  /// <summary>
  /// The temporary object is cloned into a prefab and then destroyed. applyScale is false, so the
  /// effect scale is read as a radius by SasukeStormFireImpact instead of scaling the transform.
  /// Pooling is disabled, so Start runs for every spawned instance.
  /// </summary>
  public static GameObject BuildImpact(bool large=false){ Prepare(); var o=new GameObject(large?"CML2SourceFireImpact":"SasukeStormFireImpact"); o.AddComponent<EffectComponent>().applyScale=false; o.AddComponent<VFXAttributes>().DoNotPool=true; o.AddComponent<SasukeStormFireImpact>().large=large; var p=PrefabAPI.InstantiateClone(o,o.name+"Prefab",false); Object.DestroyImmediate(o); Modules.Content.CreateAndAddEffectDef(p); return p;}
  public static void ImpactLayer(GameObject root,float radius,bool large,int layer){
   // Layer 0 is a ground ring of 9 bursts. Later layers use 6 bursts raised to launch*.38, which
   // is 2.66 large or about 1.75 small.
   float launch=large?7:4.6f; int bursts=layer==0?9:6;
   // Bursts are spaced evenly around a circle, and each layer is rotated by .4 rad. With radius
   // 10, layer 0 places 9 bursts 2.2 units out, 40° apart. Each burst emits 8 flame particles
   // once.
   for(int i=0;i<bursts;i++){float angle=i*Mathf.PI*2/bursts+layer*.4f; float reach=radius*(layer==0?.22f:.1f); var f=Emitter(root,"Source impact flame lobe",contactFlame,large?7.1f:5f,.95f,large?2.4f:1.8f,10,false); f.transform.localPosition=new Vector3(Mathf.Cos(angle)*reach,layer*launch*.38f,Mathf.Sin(angle)*reach); Atlas(f,.1f,.995f); f.Play(); f.Emit(8);
    // The smoke sits on the same spot as its flame burst and emits 5 particles.
    var sm=Emitter(root,"Source rolling impact smoke",contactSmoke,large?4.8f:3.4f,1.3f,.9f,8,false); sm.transform.localPosition=f.transform.localPosition; var m=sm.main; m.startColor=new Color(.23f,.2f,.17f,.32f); sm.Play(); sm.Emit(5);}
   // Only the ground layer throws the 48 fast small fragments.
   if(layer==0){var p=Emitter(root,"Source incandescent fragments",flame,.18f,.7f,large?13f:9f,56,false); Atlas(p,0,.995f); p.Play(); p.Emit(48);}
  }
  /// <summary>
  /// Emits six ignition particles once and returns no transform.
  /// </summary>
  public static Transform ImpactCore(GameObject root){ var p=Emitter(root,"Source incandescent ignition",contactFlame,5.5f,.48f,1.1f,8,false); Atlas(p,.35f,.98f); p.Play(); p.Emit(6); return null;}
 }
 public sealed class SasukeFireSurface : MonoBehaviour {
  public int layer; Mesh owned; Vector3[] source,vertices; Renderer renderer; MaterialPropertyBlock block; float lo,hi;
  /// <summary>
  /// The mesh is instantiated so deformation never touches the cached shared mesh. The undeformed
  /// vertices are kept in source, and the z bounds set the range used by the along value in
  /// LateUpdate.
  /// </summary>
  void Start(){MeshFilter f=GetComponent<MeshFilter>(); owned=Object.Instantiate(f.sharedMesh); owned.MarkDynamic(); f.sharedMesh=owned; source=owned.vertices; vertices=new Vector3[source.Length]; lo=owned.bounds.min.z; hi=owned.bounds.max.z; renderer=GetComponent<Renderer>(); block=new MaterialPropertyBlock();}
  /// <summary>
  /// along runs from 0 at the lowest local z to 1 at the highest. lick is two travelling sine waves
  /// with 3 and 5 lobes around the axis. neck narrows the rear to .72 and widens to 1 by along .65,
  /// so along .325 gives .86. bulge is zero at both ends because of sin(along*π). Rear vertices are
  /// pulled back by .6*burn², which is .6 at the tail and .15 at the midpoint. Only the outer
  /// layers scroll their texture, at .42 per second, through a property block so the shared
  /// materials stay unchanged.
  /// </summary>
  void LateUpdate(){ if(!owned) return; float t=Time.time; for(int i=0;i<source.Length;i++){Vector3 p=source[i]; float along=Mathf.InverseLerp(lo,hi,p.z),burn=1-along,angle=Mathf.Atan2(p.y,p.x); float lick=Mathf.Sin(along*11-t*9)*(.72f+.2f*Mathf.Cos(angle*3))+.32f*Mathf.Sin(along*19-t*13)*(.75f+.15f*Mathf.Cos(angle*5)); float neck=Mathf.Lerp(.72f,1f,Mathf.SmoothStep(0,1,along/.65f)); float bulge=1+lick*(layer==0?.09f:.12f)*Mathf.Sin(along*Mathf.PI); p.x*=neck*bulge;p.y*=neck*bulge; p.z-=.6f*burn*burn; if(layer>0)p.z-=Mathf.Max(0,lick)*burn*.18f; vertices[i]=p;} owned.vertices=vertices; owned.RecalculateNormals(); owned.RecalculateBounds(); block.SetVector("_MainTex_ST",new Vector4(1,1,0,layer==0?0:-t*.42f)); block.SetVector("_EmTex_ST",new Vector4(1,1,0,layer==0?0:-t*.42f)); renderer.SetPropertyBlock(block);}
  /// <summary>
  /// Meshes created at run time are not freed with the object, so the copy is destroyed here.
  /// </summary>
  void OnDestroy(){if(owned) Destroy(owned);}
 }
 public sealed class SasukeFireFlow : MonoBehaviour { TrailRenderer trail; float width; void Start(){trail=GetComponent<TrailRenderer>(); width=trail.widthMultiplier; trail.widthMultiplier=width*transform.lossyScale.x;} }
 public sealed class SasukeStormFireMotion : MonoBehaviour {
  bool live; ParticleSystem[] wakes;
  /// <summary>
  /// Plays every child system, since Emitter left them stopped. The wakes are found by their exact
  /// names from BuildProjectile, so renaming them there breaks the lookup.
  /// </summary>
  void Start(){live=true; var found=new List<ParticleSystem>(); foreach(var ps in GetComponentsInChildren<ParticleSystem>()){ps.Play(); if(ps.name=="Source flame wake"||ps.name=="Source smoke wake") found.Add(ps);} wakes=found.ToArray();}
  /// <summary>
  /// Wakes are detached into world space and stop emitting without clearing, so their trailing
  /// particles outlive the projectile. The .65 s delay exceeds the wake lifetimes of .3 and .48 s.
  /// live skips this work if Start never ran.
  /// </summary>
  void OnDestroy(){ if(!live||wakes==null) return; foreach(var ps in wakes){if(ps){ps.transform.SetParent(null,true); ps.Stop(false,ParticleSystemStopBehavior.StopEmitting); Destroy(ps.gameObject,.65f);}}}
 }
 public sealed class SasukeStormFireImpact : MonoBehaviour {
  public static int Created; public bool large;
  float start,radius; Transform core; bool second; static readonly List<SasukeStormFireImpact> active=new List<SasukeStormFireImpact>();
  /// <summary>
  /// Keeps at most 12 impacts alive. Entries already destroyed are dropped first, then the oldest
  /// is destroyed when the list is full. The radius comes from the effect scale clamped to 1–25.
  /// The impact removes itself after 2 s.
  /// </summary>
  void Start(){ Created++; active.RemoveAll(x=>!x); if(active.Count>=12){var oldest=active[0]; active.RemoveAt(0); if(oldest) Destroy(oldest.gameObject);} active.Add(this); start=Time.time; radius=Mathf.Clamp(GetComponent<EffectComponent>().effectData.scale,1,25); core=SasukeStormFire.ImpactCore(gameObject);
   SasukeStormFire.ImpactLayer(gameObject,radius,large,0);
   SasukeAudio.FireImpact(gameObject);
   Destroy(gameObject,2);}
  /// <summary>
  /// The raised second ring spawns exactly once, on the first frame past .1 s.
  /// </summary>
  void Update(){float age=Time.time-start; if(!second&&age>.1f){second=true; SasukeStormFire.ImpactLayer(gameObject,radius,large,1);} if(core){core.localScale=Vector3.one*Mathf.Lerp(.2f,radius*.38f,Mathf.Clamp01(age/.24f)); block.SetColor("_TintColor",new Color(1,.4f,.03f,Mathf.Clamp01(1-age/.3f)*.65f)); core.GetComponent<Renderer>().SetPropertyBlock(block); if(age>.22f)Destroy(core.gameObject);}}
  MaterialPropertyBlock block=new MaterialPropertyBlock();
  /// <summary>
  /// Start also purges destroyed entries, covering impacts removed without this call.
  /// </summary>
  void OnDestroy(){ active.Remove(this);}
 }
}
