/*
 * Drives the character's lightning-charge visuals from pooled objects: a glowing core with a light
 * and twelve line-renderer arcs at the left hand, an eye flash when the curse begins, and ground
 * dust plus SasukeGroundDrag while running at full charge with the carry buff. PrepareAssets
 * builds static textures and materials once, shared by every instance. PrepareBody builds per-body
 * pools once the visual exists. SetCharge keeps visuals alive for 0.15 s per call. Update handles
 * curse edges and the eye fade and draws the charge when CML2Controller is inactive.
 * CML2AttachmentPass runs after other scripts and draws the active state against the posed hand.
 */
using RoR2; using System; using System.Collections.Generic; using System.Diagnostics; using UnityEngine; using UnityEngine.Networking;
namespace EvriNia
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after other LateUpdates, so AfterCML2Pose
    /// reads the hand bone after it has been posed.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1812", Justification = "Unity instantiates this component reflectively.")]
    [DefaultExecutionOrder(10000)]
    public sealed class CML2AttachmentPass : MonoBehaviour
    {
        private SasukeEffects owner;
        private void Awake(){owner=GetComponent<SasukeEffects>();}
        private void LateUpdate(){if(owner)owner.AfterCML2Pose();}
    }
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1812", Justification = "Unity instantiates this component reflectively.")]
    public class SasukeEffects:MonoBehaviour{
        private readonly List<LineRenderer>arcs=new List<LineRenderer>();private readonly List<SkinnedMeshRenderer>marks=new List<SkinnedMeshRenderer>();private readonly List<ParticleSystem>dust=new List<ParticleSystem>();
        /// <summary>
        /// Created once per process and guarded by prepared; every instance shares these, so they
        /// are never destroyed per body.
        /// </summary>
        private static Texture2D eyeTexture;private static Texture2D[]reveals;private static Material glow,transparent,blueGlow,purpleGlow,blackGlow;private static bool prepared;
        private bool continuingCML2Attachment;
        private CharacterBody body;private SasukeVisual visual;private Transform hand;private GameObject core,eye;private Light light;private Material eyeMaterial;private SasukeGroundDrag drag;private Material markMaterial;
        /// <summary>
        /// until is the time the charge visuals stop showing. nextArc and nextDust throttle
        /// regeneration. eyeStart starts far in the past so the eye reads as old.
        /// </summary>
        private float charge,until,eyeStart=-99f,nextArc,nextDust,buffStart;private int dustIndex,revealIndex=-1;private bool wasBuff,full,ready;
        private bool blackHandValid;private Vector3 lastBlackHandWorld;
        public int DustPuffs{get;private set;}
        public double LastActivationMilliseconds{get;private set;}
        public int MarkCount{get{return marks.Count;}}
        /// <summary>
        /// Tries each name in turn, ignoring exceptions, and falls back to the standard deferred
        /// shader when none resolves.
        /// </summary>
        public static Shader Find(params string[]names){foreach(string n in names){try{Shader s=Shader.Find(n);if(s)return s;}catch{}} return Shader.Find("Hopoo Games/Deferred/Standard");}
        /// <summary>
        /// An emissive material: a white emission texture tinted by the colour at power 2, so the
        /// colour alone sets the glow.
        /// </summary>
        public static Material Glow(Color color){Material m=new Material(Find("Hopoo Games/Deferred/Standard"));m.color=color;m.SetColor("_EmColor",color);m.SetFloat("_EmPower",2f);m.SetTexture("_EmTex",Texture2D.whiteTexture);return m;}
        /// <summary>
        /// Alpha-blended, with no depth write and no culling; render queue 3001 draws it just after
        /// the default transparent queue of 3000.
        /// </summary>
        public static Material Transparent(){Material m=new Material(Find("Hopoo Games/FX/Cloud Remap"));m.SetColor("_TintColor",Color.white);m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);m.SetInt("_ZWrite",0);m.SetInt("_Cull",0);m.SetFloat("_AlphaBoost",1f);m.SetFloat("_AlphaBias",0f);m.SetFloat("_Boost",1f);m.SetFloat("_InvFade",0f);m.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.LessEqual);m.EnableKeyword("DISABLEREMAP");m.DisableKeyword("USE_CLOUDS");m.DisableKeyword("CALCTEXTUREALPHA");m.renderQueue=3001;return m;}
        public static void PrepareAssets(){if(prepared)return;var stopwatch=Stopwatch.StartNew();
            // LoadImage resizes the 2x2 placeholder to the file's real size.
            Texture2D pupil=new Texture2D(2,2);ImageConversion.LoadImage(pupil,System.IO.File.ReadAllBytes(System.IO.Path.Combine(SasukeVisual.Assets,"Sharingan.png")));
            eyeTexture=new Texture2D(256,256,TextureFormat.RGBA32,false);var pixels=new Color[256*256];
            // The image is resampled to 256x256 and cut to a disc of radius 119.5 px around the
            // centre 127.5. The corner pixel gives u≈-1.07, so it lies outside with alpha 0.
            for(int y=0;y<256;y++)for(int x=0;x<256;x++){var c=pupil.GetPixelBilinear(x/255f,y/255f);float u=(x-127.5f)/119.5f,v=(y-127.5f)/119.5f;c.a=u*u+v*v<=1f?1:0;pixels[y*256+x]=c;}
            eyeTexture.SetPixels(pixels);eyeTexture.Apply();UnityEngine.Object.Destroy(pupil);
            glow=Glow(Color.white);blackGlow=CML2ChidoriPalette.Black;
            blueGlow=Glow(new Color(.2f,.65f,1f));purpleGlow=Glow(new Color(.75f,.15f,1f));transparent=Transparent();
            Texture2D soft=new Texture2D(32,32,TextureFormat.RGBA32,false);Color[]softPixels=new Color[1024];
            // The alpha falls off radially as (1-r²)²; the centre pixels stay near 1 and the edge
            // reaches 0, giving a soft puff.
            for(int y=0;y<32;y++)for(int x=0;x<32;x++){float u=(x-15.5f)/15.5f,v=(y-15.5f)/15.5f;float a=Mathf.Clamp01(1f-u*u-v*v);softPixels[y*32+x]=new Color(1f,1f,1f,a*a);}
            // No mipmaps are built and the pixel copy is released, since only the GPU reads this
            // texture.
            soft.SetPixels(softPixels);soft.Apply(false,true);transparent.mainTexture=soft;
            // prepared is set only after every asset exists.
            prepared=true;Log.Info("FX_PREPARE_STATIC_MS="+stopwatch.Elapsed.TotalMilliseconds.ToString("F2"));}
        void Start(){body=GetComponent<CharacterBody>();PrepareAssets();PrepareBody();}

        public void PrepareBody()
        {
            if(ready)return;
            // Returns without setting ready while the visual is not yet found; Update retries
            // every frame.
            visual=SasukeVisual.Find(body);if(!visual)return;var st=Stopwatch.StartNew();hand=visual.Bone("hand.L");
            // The collider is removed so the effect sphere never blocks physics.
            core=GameObject.CreatePrimitive(PrimitiveType.Sphere);Destroy(core.GetComponent<Collider>());core.name="Chidori pooled core";core.transform.SetParent(transform);core.GetComponent<Renderer>().sharedMaterial=glow;
            light=core.AddComponent<Light>();
            // The arcs use world-space points, so moving the core does not move them; black mode
            // shifts them by hand.
            for(int i=0;i<12;i++){var go=new GameObject("Chidori branch");go.transform.SetParent(core.transform);var lr=go.AddComponent<LineRenderer>();lr.sharedMaterial=glow;lr.positionCount=7;lr.useWorldSpace=true;arcs.Add(lr);}
            core.SetActive(false);
            eye=GameObject.CreatePrimitive(PrimitiveType.Quad);Destroy(eye.GetComponent<Collider>());eye.name="Sharingan pooled flash";eye.transform.SetParent(transform);eye.transform.localScale=Vector3.one*2.7f;
            // Each body gets its own copy, so fading its tint never alters the shared transparent
            // material.
            eyeMaterial=new Material(transparent);eyeMaterial.mainTexture=eyeTexture;eyeMaterial.SetFloat("_Boost",1.5f);eye.GetComponent<Renderer>().sharedMaterial=eyeMaterial;eye.SetActive(false);
            for(int i=0;i<8;i++){
                var ground=new GameObject("Pooled terrain dust");var ps=ground.AddComponent<ParticleSystem>();ps.Stop();
                var m=ps.main;m.loop=false;m.duration=.2f;m.startLifetime=new ParticleSystem.MinMaxCurve(.35f,.65f);m.maxParticles=40;m.startSize=new ParticleSystem.MinMaxCurve(.55f,1.25f);m.startSpeed=.65f;
                var shape=ps.shape;shape.radius*=1.2f;shape.angle=Mathf.Min(60f,shape.angle+7f);
                m.startColor=new Color(.5f,.45f,.35f,.42f);var color=ps.colorOverLifetime;color.enabled=true;Gradient gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},new[]{new GradientAlphaKey(.7f,0f),new GradientAlphaKey(0f,1f)});color.color=gradient;shape.radius=.38f;m.simulationSpace=ParticleSystemSimulationSpace.World;
                // With emission off, particles appear only through the explicit Emit calls when
                // dust is placed.
                var emit=ps.emission;emit.enabled=false;ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=transparent;dust.Add(ps);
            }
            drag=gameObject.AddComponent<SasukeGroundDrag>();drag.Initialize(transparent,glow);
            // The late pass is added only once, and only after the pools exist.
            ready=true;if(!GetComponent<CML2AttachmentPass>())gameObject.AddComponent<CML2AttachmentPass>();Log.Info("FX_PREPARE_BODY_MS="+st.Elapsed.TotalMilliseconds.ToString("F2")+" overlays="+marks.Count);
        }

        /// <summary>
        /// active keeps visuals shown 0.15 s past this call, so callers must keep calling; inactive
        /// sets until to 0 and hides them on the next draw.
        /// </summary>
        public void SetCharge(float level,bool active){charge=Mathf.Clamp01(level);until=active?Time.time+.15f:0f;}
        public void ActivateVisual()
        {
            if(!ready)return;
            // The flash is placed 0.7 units ahead of the body along the aim direction.
            var st=Stopwatch.StartNew();buffStart=Time.time;eyeStart=Time.time;revealIndex=-1;eye.transform.position=body.corePosition+body.inputBank.aimDirection*.7f;eye.SetActive(true);
            body.GetComponent<SasukeAudio>()?.Sharingan();
            LastActivationMilliseconds=st.Elapsed.TotalMilliseconds;
            Log.Info("CURSE_ACTIVATE_CPU_MS="+LastActivationMilliseconds.ToString("F3"));
        }
        public void Reveal(float t){}

        void Update()
        {
            // A missing or dead body deactivates every frame and skips everything else.
            if(!body || !body.healthComponent || !body.healthComponent.alive){Deactivate();return;}
            if(!ready){PrepareBody();if(!ready)return;}
            bool active=CML2Controller.Active(body),curse=body.HasBuff(SasukeKit.curse);
            // Reacts only to rising and falling edges of the curse buff, tracked by wasBuff.
            if(curse&&!wasBuff)ActivateVisual();
            if(!curse&&wasBuff){foreach(var m in marks)m.enabled=false;eye.SetActive(false);}
            wasBuff=curse;
            if(curse)Reveal(Mathf.Clamp01((Time.time-buffStart)/SasukeTuning.CurseReveal.Value));
            // The eye is fully opaque for 0.22 s, then fades linearly over 0.65 s. At age 0.545
            // the alpha is 1-0.325/0.65=0.5, and the eye is hidden after 0.87 s. It faces the
            // camera each frame.
            if(eye.activeSelf){float age=Time.time-eyeStart;eyeMaterial.SetColor("_TintColor",new Color(1,1,1,age<.22f?1f:Mathf.Clamp01(1f-(age-.22f)/.65f)));if(Camera.main)eye.transform.rotation=Camera.main.transform.rotation;if(age>.87f)eye.SetActive(false);}
            // Skipped while the late pass is drawing, so the charge is drawn only once per frame.
            if(!active&&!continuingCML2Attachment)UpdateChargeVisual(false,curse);
        }

        public void AfterCML2Pose()
        {
            if(!ready||!body||!body.healthComponent||!body.healthComponent.alive){continuingCML2Attachment=false;return;}
            // While the controller is active the black style is drawn here. The flag records
            // whether visuals are still within until so drawing can continue after it ends.
            if(CML2Controller.Active(body)){UpdateChargeVisual(true,body.HasBuff(SasukeKit.curse));continuingCML2Attachment=Time.time<until;return;}
            // Once the controller stops, the normal style keeps drawing in this late pass until
            // until expires.
            if(continuingCML2Attachment){UpdateChargeVisual(false,body.HasBuff(SasukeKit.curse));if(Time.time>=until)continuingCML2Attachment=false;}
        }

        void UpdateChargeVisual(bool black,bool empowered)
        {
            // Leaving black mode drops the stored hand position, so the next black pass does not
            // apply a stale offset.
            if(!black)blackHandValid=false;
            // Hiding also clears full, so the full-charge sound can play again on the next charge.
            hand=visual.Bone("hand.L");bool shown=Time.time<until&&hand;core.SetActive(shown);if(!shown){blackHandValid=false;full=false;if(drag)drag.StopContact();return;}
            if(black)
            {
                // Carry the live world offset of the hand into the current beam;
                // translation only, no added hand-relative rotation.
                if(!blackHandValid)nextArc=0f;
                // If the hand moved 0.1 up since the last pass, every enabled arc point shifts 0.1
                // up.
                Vector3 translation=blackHandValid?(hand.position-lastBlackHandWorld):Vector3.zero;
                foreach(var a in arcs)if(a.enabled)for(int p=0;p<a.positionCount;p++)a.SetPosition(p,a.GetPosition(p)+translation);
                lastBlackHandWorld=hand.position;blackHandValid=true;
            }
            core.transform.position=hand.position;
            core.GetComponent<Renderer>().sharedMaterial=black?blackGlow:glow;
            // Scale runs from 0.13 to 0.25, intensity from 2 to 6 and range from 3 to 6. At charge
            // 0.5 that gives 0.19, 4 and 4.5.
            core.transform.localScale=Vector3.one*Mathf.Lerp(.13f,.25f,charge);Color c=black?Color.white:(empowered?new Color(.75f,.15f,1f):new Color(.2f,.65f,1f));light.color=c;light.intensity=2f+charge*4f;light.range=3f+charge*3f;
            if(charge>=.999f&&!full){full=true;Util.PlaySound("Play_mage_m2_charge",gameObject);light.intensity=8f;}
            if(Time.time>=nextArc){
                // Arcs are rebuilt every 0.045 s rather than every frame, which gives the flicker.
                nextArc=Time.time+.045f;
                for(int a=0;a<arcs.Count;a++)
                {
                    // In normal mode 4+round(charge×8) arcs show: 4 at charge 0, 8 at 0.5 and 12
                    // at 1. Black mode shows all 12.
                    var lr=arcs[a];lr.sharedMaterial=black?(a%4==0?CML2ChidoriPalette.White:blackGlow):(a%3==0?glow:(empowered?purpleGlow:blueGlow));lr.enabled=black||a<4+Mathf.RoundToInt(charge*8f);
                    lr.startColor=Color.Lerp(c,Color.white,black?(a%3==0?.9f:.25f):(a%3==0?.7f:.1f));lr.endColor=c;lr.startWidth=black?(a%4==0?.018f+charge*.018f:.045f+charge*.04f):.015f+charge*.03f;lr.endWidth=black&&a%4!=0?.012f:.002f;
                    // Reach rises from 0.4 to the tuned maximum, times 1.2 in black; near full
                    // charge every fourth arc reaches 1.45 times further.
                    Vector3 start=hand.position;float reach=Mathf.Lerp(.4f,SasukeTuning.LightningReach.Value,charge)*(black?1.2f:1f);
                    if(charge>.98f&&a%4==0)reach*=1.45f;
                    Vector3 end=start+UnityEngine.Random.onUnitSphere*reach*UnityEngine.Random.Range(.45f,1f);
                    // Arcs 8–11 start from the fourth point of arcs 0–3, so they fork mid-bolt. At
                    // full charge while running, arc 0 ends on the ground below the hand.
                    if(a>=8)start=arcs[a-8].GetPosition(3);RaycastHit hit;if(a==0&&charge>=.999f&&body.HasBuff(SasukeKit.carry)&&body.characterMotor.isGrounded&&body.characterMotor.velocity.sqrMagnitude>1f&&Physics.Raycast(hand.position+Vector3.up*.1f,Vector3.down,out hit,SasukeTuning.DustDistance.Value,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))end=hit.point+hit.normal*.02f;
                    // The first point stays on the start, and the other points are jittered up to
                    // 0.14 units.
                    for(int p=0;p<7;p++)lr.SetPosition(p,Vector3.Lerp(start,end,p/6f)+(p==0?Vector3.zero:UnityEngine.Random.insideUnitSphere*.14f));
                }
            }

            // Only horizontal speed counts, so falling alone never triggers ground effects.
            bool pc=charge>=.999f&&body.HasBuff(SasukeKit.carry)&&body.characterMotor.isGrounded&&new Vector2(body.characterMotor.velocity.x,body.characterMotor.velocity.z).sqrMagnitude>1f;
            if(!pc&&drag)drag.StopContact();
            if(pc&&Time.time>nextDust)
            {
                // The interval is 1.8/speed, clamped. At speed 20 that is 0.09 s; at speed 5 it
                // clamps to 0.16 s, and at speed 60 to 0.035 s.
                nextDust=Time.time+Mathf.Clamp(1.8f/body.characterMotor.velocity.magnitude,.035f,.16f);RaycastHit hit;
                if(Physics.Raycast(hand.position+Vector3.up*.1f,Vector3.down,out hit,SasukeTuning.DustDistance.Value,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                {
                    // The eight pooled systems are reused round-robin, and each puff is placed 0.2
                    // units behind the motion along the surface.
                    var d=dust[dustIndex++%dust.Count];Vector3 away=-Vector3.ProjectOnPlane(body.characterMotor.velocity,hit.normal).normalized;
                    d.transform.position=hit.point+hit.normal*.03f+away*.2f;d.transform.rotation=Quaternion.LookRotation(hit.normal);d.Play();d.Emit(20);
                    if(drag)drag.Emit(hit.point,hit.normal,hand.position,body.characterMotor.velocity,empowered,black);
                    DustPuffs++;
                }
            }
        }

        public void SaveDiagnosticMask(){}

        void Deactivate()
        {
            // Every reference is checked, so this also works before PrepareBody has run and when
            // called repeatedly.
            until=0;blackHandValid=false;if(drag)drag.StopContact();if(core)core.SetActive(false);if(eye)eye.SetActive(false);foreach(var m in marks)if(m)m.enabled=false;
            // Only the server, and only for a dead body, clears the curse and carry buffs.
            if(body&&body.healthComponent&&!body.healthComponent.alive&&NetworkServer.active){body.ClearTimedBuffs(SasukeKit.curse);body.SetBuffCount(SasukeKit.carry.buffIndex,0);}
        }
        void OnDestroy()
        {
            Deactivate();
            if(core)Destroy(core);if(eye)Destroy(eye);
            foreach(var m in marks)if(m){Destroy(m.sharedMesh);Destroy(m.gameObject);}
            if(markMaterial)Destroy(markMaterial);if(eyeMaterial)Destroy(eyeMaterial);
            // The dust objects were created without a parent, so they are destroyed explicitly
            // here.
            foreach(var d in dust)if(d)Destroy(d.gameObject);
        }
    }
}
