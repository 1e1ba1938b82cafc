/*
 * Drives a character's effects by polling its state every frame. While SetCharge keeps being
 * called, a glowing sphere with a light and flickering line arcs follows the left-hand bone. When
 * the curse buff appears, an eye quad flashes and fades, and a cut-out copy of the shirt mesh
 * appears whose texture is revealed from the top down. The carry buff spawns dust bursts while
 * moving on the ground. Death or destruction runs Cleanup, which frees the created objects,
 * materials and textures and, on the server, removes both buffs.
 */
using RoR2;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    /// <summary>
    /// Must sit on the same object as the CharacterBody, which Start fetches with GetComponent.
    /// </summary>
    public class SasukeOldEffects : MonoBehaviour
    {
        private readonly List<LineRenderer> arcs = new List<LineRenderer>();
        /// <summary>
        /// One overlay renderer for each shirt renderer that had matching faces.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> marks = new List<SkinnedMeshRenderer>();
        private CharacterBody body; private SasukeVisual visual; private Transform hand; private GameObject core, eye;
        /// <summary>
        /// cursePixels holds the tinted, unrevealed mask; Reveal scales a clone of it, so repeated
        /// reveals never compound.
        /// </summary>
        private Light light; private Texture2D curseTexture; private Color[] cursePixels;
        /// <summary>
        /// until is the time the lightning hides; full makes the full-charge sound play once per
        /// charge.
        /// </summary>
        private float charge, until, nextArc, nextDust, buffStart, lastReveal; private bool wasBuff, full;
        public int DustPuffs { get; private set; }
        /// <summary>
        /// Tries each name in order, skipping names that return null or throw, then falls back to
        /// the deferred standard shader.
        /// </summary>
        public static Shader Find(params string[] names) { foreach (string s in names) { try { Shader r=Shader.Find(s); if(r) return r; } catch {} } return Shader.Find("Hopoo Games/Deferred/Standard"); }
        /// <summary>
        /// The emission properties are set only when the shader has them.
        /// </summary>
        public static Material Glow(Color color) { Material m=new Material(Find("Hopoo Games/Deferred/Standard")); m.color=color; if(m.HasProperty("_EmColor"))m.SetColor("_EmColor",color); if(m.HasProperty("_EmPower"))m.SetFloat("_EmPower",2f); if(m.HasProperty("_EmTex"))m.SetTexture("_EmTex",Texture2D.whiteTexture); return m; }
        public static Material Transparent() { Material m=new Material(Find("Sprites/Default","Hopoo Games/FX/Cloud Remap")); m.SetColor("_TintColor",Color.white); m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha); m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); m.SetInt("_ZWrite",0); m.SetInt("_Cull",0); m.SetFloat("_AlphaBoost",1f); m.SetFloat("_AlphaBias",0f); m.SetFloat("_Boost",1f); m.SetFloat("_InvFade",0f); m.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.LessEqual); m.EnableKeyword("DISABLEREMAP"); m.DisableKeyword("USE_CLOUDS"); m.DisableKeyword("CALCTEXTUREALPHA"); m.renderQueue=3000; return m; }
        /// <summary>
        /// Each active call keeps the lightning visible for 0.15 s, so the caller must keep calling
        /// it; active false hides it on the next Update.
        /// </summary>
        public void SetCharge(float level,bool active){charge=Mathf.Clamp01(level);until=active?Time.time+.15f:0;}
        /// <summary>
        /// The hand bone may not exist yet; Update keeps retrying the lookup.
        /// </summary>
        private void Start(){body=GetComponent<CharacterBody>();visual=SasukeVisual.Find(body);if(visual)hand=visual.Bone("hand.L");}
        /// <summary>
        /// Built lazily on the first visible frame: a collider-free sphere with a light and twelve
        /// 7-point world-space arcs parented under it.
        /// </summary>
        private void MakeLightning(){core=GameObject.CreatePrimitive(PrimitiveType.Sphere);Destroy(core.GetComponent<Collider>());core.name="Chidori left-hand core";core.transform.SetParent(transform);core.GetComponent<Renderer>().material=Glow(Color.white);light=core.AddComponent<Light>();light.range=4;for(int i=0;i<12;i++){GameObject o=new GameObject("Chidori branch");o.transform.SetParent(core.transform);LineRenderer l=o.AddComponent<LineRenderer>();l.material=Glow(Color.cyan);l.positionCount=7;l.useWorldSpace=true;arcs.Add(l);}}
        private void Update(){
            if(!body||!body.healthComponent||!body.healthComponent.alive){Cleanup();return;}
            if(!hand){visual=SasukeVisual.Find(body);if(visual)hand=visual.Bone("hand.L");}
            // Edge detection: the mark and eye flash are created only on the frame the buff
            // appears, and the mark is removed on the frame it ends.
            bool buff=body.HasBuff(SasukeKit.curse);if(buff&&!wasBuff){buffStart=Time.time;MakeMark();FlashEye();}if(!buff&&wasBuff)ClearMark();wasBuff=buff;
            // Throttled to one reveal every 0.15 s and run 0.3 s past the reveal time, so a
            // threshold of 1 is applied. With CurseReveal at 2, one second in gives a threshold of
            // 0.5.
            if(buff&&curseTexture&&Time.time-buffStart<SasukeTuning.CurseReveal.Value+.3f&&Time.time-lastReveal>.15f){lastReveal=Time.time;Reveal(Mathf.Clamp01((Time.time-buffStart)/SasukeTuning.CurseReveal.Value));}
            // Hiding also resets full, so the sound plays again on the next charge. The sphere
            // scale runs from 0.11 to 0.22, and the light runs from intensity 2 at range 3 to
            // intensity 5 at range 6, jumping to 8 when full charge is first reached.
            if(Time.time>=until||!hand){if(core)core.SetActive(false);full=false;return;}if(!core)MakeLightning();core.SetActive(true);core.transform.position=hand.position;core.transform.localScale=Vector3.one*Mathf.Lerp(.11f,.22f,charge);Color col=buff?new Color(.7f,.15f,1):new Color(.2f,.65f,1);light.color=col;light.intensity=2+charge*3;light.range=3+charge*3;if(charge>=.999f&&!full){full=true;Util.PlaySound("Play_mage_m2_charge",gameObject);light.intensity=8;}
            // Every 0.045 s, 4+round(charge*8) arcs are shown: 4 at charge 0, 8 at 0.5, 12 at 1.
            // Arcs 8 to 11 start at point 3 of arcs 0 to 3, which were already refreshed in this
            // pass, so they branch. Point 0 gets no jitter, so each arc stays anchored.
            if(Time.time>=nextArc){nextArc=Time.time+.045f;for(int i=0;i<arcs.Count;i++){var a=arcs[i];a.enabled=i<4+Mathf.RoundToInt(charge*8);Color ac=Color.Lerp(col,Color.white,i%3==0?.6f:.1f);a.material.color=ac;a.material.SetColor("_EmColor",ac);a.startWidth=.015f+charge*.025f;a.endWidth=.002f;var start=hand.position;var end=start+Random.onUnitSphere*Mathf.Lerp(.35f,SasukeTuning.LightningReach.Value,charge)*Random.Range(.45f,1.2f);if(i>=8)start=arcs[i-8].GetPosition(3);for(int p=0;p<7;p++)a.SetPosition(p,Vector3.Lerp(start,end,p/6f)+(p==0?Vector3.zero:Random.insideUnitSphere*.14f));}}
            // A sqrMagnitude above 1 means a speed above 1. Each hit makes a one-shot burst of 5
            // particles, destroyed after 0.8 s.
            if(body.HasBuff(SasukeKit.carry)&&body.characterMotor.isGrounded&&body.characterMotor.velocity.sqrMagnitude>1&&Time.time>nextDust){nextDust=Time.time+.08f;if(Physics.Raycast(hand.position+Vector3.up*.1f,Vector3.down,out RaycastHit hit,SasukeTuning.DustDistance.Value,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){DustPuffs++;GameObject o=new GameObject("Chidori terrain dust"){transform={position=hit.point+hit.normal*.03f}};var p=o.AddComponent<ParticleSystem>();var main=p.main;main.loop=false;main.duration=.25f;main.startLifetime=.45f;main.startSize=.22f;main.startSpeed=.5f;main.startColor=new Color(.45f,.4f,.32f,.4f);main.simulationSpace=ParticleSystemSimulationSpace.World;var em=p.emission;em.rateOverTime=0f;p.GetComponent<ParticleSystemRenderer>().material=Transparent();p.Emit(5);Destroy(o,.8f);}}
        }
        /// <summary>
        /// Any previous eye is replaced. The quad sits 1.2 up and 0.7 along the aim direction.
        /// Pixels outside an ellipse of 0.467 of the size become transparent: with width 100, x=0
        /// gives u≈-1.07, outside.
        /// </summary>
        private void FlashEye(){if(eye)Destroy(eye);eye=GameObject.CreatePrimitive(PrimitiveType.Quad);Destroy(eye.GetComponent<Collider>());eye.name="Sharingan activation";eye.transform.SetParent(transform);eye.transform.localPosition=Vector3.up*1.2f+transform.InverseTransformDirection(body.inputBank.aimDirection)*.7f;eye.transform.localScale=Vector3.one*2.7f;var tex=new Texture2D(2,2);tex.LoadImage(File.ReadAllBytes(Path.Combine(SasukeVisual.Assets,"Sharingan.png")));var px=tex.GetPixels();for(int y=0;y<tex.height;y++)for(int x=0;x<tex.width;x++){float u=(x-tex.width*.5f)/(tex.width*.467f),v=(y-tex.height*.5f)/(tex.height*.467f);if(u*u+v*v>1)px[y*tex.width+x].a=0;}tex.SetPixels(px);tex.Apply();var m=Transparent();m.mainTexture=tex;eye.GetComponent<Renderer>().material=m;var fade=eye.AddComponent<SasukeOldFade>();fade.duration=.85f;fade.ownedTexture=tex;}
        /// <summary>
        /// Runs once while marks exist. Darker source pixels become more opaque: grayscale 0.12 or
        /// less gives alpha 0.94, 0.445 gives 0.47, 0.77 or more gives 0. Kept faces have their
        /// centroid above y 0.84 and behind z -0.015, with normals facing -z. UVs are a planar x/y
        /// projection, vertices shift 0.004 along -z, and shared bones make the overlay deform with
        /// the shirt.
        /// </summary>
        private void MakeMark(){if(marks.Count>0||!visual)return;curseTexture=new Texture2D(2,2);curseTexture.LoadImage(File.ReadAllBytes(Path.Combine(SasukeVisual.Assets,"Curse.jpg")));var source=curseTexture;cursePixels=source.GetPixels();curseTexture=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);Destroy(source);for(int i=0;i<cursePixels.Length;i++){float a=1-Mathf.Clamp01((cursePixels[i].grayscale-.12f)/.65f);cursePixels[i]=new Color(.26f,.06f,.34f,a*.94f);}curseTexture.wrapMode=TextureWrapMode.Clamp;foreach(var r in visual.GetComponentsInChildren<SkinnedMeshRenderer>().Where(r=>r.name.Contains("shirt and sleeves"))){Mesh original=Instantiate(r.sharedMesh);Vector3[] v=original.vertices,n=original.normals;Vector2[] uv=new Vector2[v.Length];int[] tri=original.triangles;var keep=new List<int>();for(int i=0;i<tri.Length;i+=3){Vector3 c=(v[tri[i]]+v[tri[i+1]]+v[tri[i+2]])/3,nor=(n[tri[i]]+n[tri[i+1]]+n[tri[i+2]])/3;if(c.z<-.015f&&c.y>.84f&&nor.z<-.1f){keep.Add(tri[i]);keep.Add(tri[i+1]);keep.Add(tri[i+2]);}}if(keep.Count==0){Destroy(original);continue;}for(int i=0;i<v.Length;i++){uv[i]=new Vector2(v[i].x/.46f+.5f,(v[i].y-.84f)/.29f);v[i]+=Vector3.back*.004f;}original.vertices=v;original.uv=uv;original.triangles=keep.ToArray();var o=new GameObject("Curse marking on fabric");o.transform.SetParent(r.transform,false);var mark=o.AddComponent<SkinnedMeshRenderer>();mark.sharedMesh=original;mark.bones=r.bones;mark.rootBone=r.rootBone;mark.updateWhenOffscreen=true;var m=Transparent();m.mainTexture=curseTexture;mark.material=m;marks.Add(mark);}}
        /// <summary>
        /// Row visibility is clamped (threshold-(1-y/h))/0.08, so rows fill from the top. At
        /// threshold 0.5, row 0.6 is full, row 0.54 is half and row 0.5 is hidden.
        /// </summary>
        public void Reveal(float threshold){if(!curseTexture)return;Color[] px=(Color[])cursePixels.Clone();int w=curseTexture.width,h=curseTexture.height;for(int y=0;y<h;y++)for(int x=0;x<w;x++)px[y*w+x].a*=Mathf.Clamp01((threshold-(1-(float)y/h))/.08f);curseTexture.SetPixels(px);curseTexture.Apply();}
        /// <summary>
        /// Writes the mask's current revealed state as a PNG into the assets folder.
        /// </summary>
        public void SaveDiagnosticMask(){if(curseTexture)File.WriteAllBytes(Path.Combine(SasukeVisual.Assets,"RuntimeCurseMask.png"),curseTexture.EncodeToPNG());}
        /// <summary>
        /// Nulling curseTexture also stops Update and Reveal from touching the mask.
        /// </summary>
        private void ClearMark(){foreach(var m in marks)if(m){Destroy(m.sharedMesh);Destroy(m.material);Destroy(m.gameObject);}marks.Clear();if(curseTexture)Destroy(curseTexture);curseTexture=null;}
        /// <summary>
        /// Runs every frame while dead, so each step checks first. Buff removal is server-only.
        /// Core materials are destroyed separately because each renderer got its own Glow material.
        /// </summary>
        private void Cleanup(){if(body&&body.healthComponent&&NetworkServer.active&&!body.healthComponent.alive){body.ClearTimedBuffs(SasukeKit.curse);body.SetBuffCount(SasukeKit.carry.buffIndex,0);}if(core){foreach(Renderer r in core.GetComponentsInChildren<Renderer>())Destroy(r.material);Destroy(core);}arcs.Clear();if(eye)Destroy(eye);ClearMark();until=0;}
        private void OnDestroy() { Cleanup(); }
    }
    /// <summary>
    /// Owns ownedTexture and destroys it with the object.
    /// </summary>
    public class SasukeOldFade : MonoBehaviour { public float duration=.8f; public Texture2D ownedTexture; private float age;
        /// <summary>
        /// Alpha falls linearly from 1 to 0 over duration, using _TintColor when the shader has it,
        /// while the quad copies the main camera's rotation.
        /// </summary>
        private void Update(){age+=Time.deltaTime;Renderer r=GetComponent<Renderer>();if(r){Material m=r.material;string prop=m.HasProperty("_TintColor")?"_TintColor":"_Color";Color c=m.GetColor(prop);c.a=Mathf.Clamp01(1-age/duration);m.SetColor(prop,c);}if(Camera.main)transform.rotation=Camera.main.transform.rotation;if(age>=duration)Destroy(gameObject);}
        /// <summary>
        /// r.material returns this renderer's own instance, which is destroyed here with the
        /// texture.
        /// </summary>
        private void OnDestroy(){if(ownedTexture)Destroy(ownedTexture);Renderer r=GetComponent<Renderer>();if(r)Destroy(r.material);}
    }
}
