/*
 * Builds the character's fire aura and impact bursts at runtime. Prepare must run first, because
 * it creates the shared soft-dot material that every system made by Particles uses, and then
 * builds the three impact prefabs. AddFireEnvelope decorates an existing flame object and attaches
 * SasukeFirePulse to animate it. Burst builds a one-shot template, clones it into an effect prefab
 * and relies on SasukeBurst to play and remove each instance.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using EvriNia.Modules;
using R2API;

namespace EvriNia
{
    public static class SasukeVfx
    {
        public static GameObject fireImpact, blueImpact, purpleImpact;
        static Material hot, smoke;
        public static void Prepare()
        {
            hot = SasukeEffects.Transparent();
            var tex = new Texture2D(64,64,TextureFormat.RGBA32,false); var px=new Color[4096];
            // Alpha is the square of 1 minus the squared distance from the centre. The centre gets
            // about 1, a texel halfway to the edge gets 0.75 squared (about 0.56), and the edges
            // and corners get 0.
            for(int y=0;y<64;y++)for(int x=0;x<64;x++){float dx=(x-31.5f)/31.5f,dy=(y-31.5f)/31.5f;float a=Mathf.Clamp01(1f-dx*dx-dy*dy);px[y*64+x]=new Color(1,1,1,a*a);}tex.SetPixels(px);tex.Apply(false,true);hot.mainTexture=tex;hot.SetFloat("_Boost",2.2f);
            smoke=SasukeEffects.Transparent();
            fireImpact=SasukeStormFire.BuildImpact(false);blueImpact=Burst("SasukeElectricImpact02",new Color(.3f,.7f,1));purpleImpact=Burst("SasukePurpleImpact02",new Color(.75f,.22f,1));
        }
        /// <summary>
        /// The new system is stopped and cleared before it is configured, because Unity rejects
        /// some main-module changes, such as duration, while a system is playing. Start size is
        /// random between half and full size. Hierarchy scaling lets parent scale, from pulsing or
        /// effect scaling, resize the particles.
        /// </summary>
        public static ParticleSystem Particles(GameObject parent,string name,Color color,float size,float life,float speed,bool loop)
        { var g=new GameObject(name);g.transform.SetParent(parent.transform,false);var ps=g.AddComponent<ParticleSystem>();ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var m=ps.main;m.loop=loop;m.duration=1;m.startLifetime=life;m.startSize=new ParticleSystem.MinMaxCurve(size*.5f,size);m.startSpeed=speed;m.startColor=color;m.simulationSpace=ParticleSystemSimulationSpace.World;m.maxParticles=100;m.scalingMode=ParticleSystemScalingMode.Hierarchy;
        // Looping systems emit 65/s; each particle fades from its colour to dark.
        var e=ps.emission;e.rateOverTime=loop?65:0;var sh=ps.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=.25f;
        var col=ps.colorOverLifetime;col.enabled=true;var grad=new Gradient();grad.SetKeys(new[]{new GradientColorKey(color,0),new GradientColorKey(new Color(.15f,.07f,.04f),1)},new[]{new GradientAlphaKey(.9f,0),new GradientAlphaKey(0,1)});col.color=grad;
        g.GetComponent<ParticleSystemRenderer>().sharedMaterial=hot;return ps;}
        public static void AddFireEnvelope(GameObject source)
        {
            // Shrink the existing flame mesh, then add flames, smoke and flame tongues around it.
            var filter=source.GetComponent<MeshFilter>();
            if(filter)
            {
                // Reading mesh gives this object its own copy, so scaling its vertices to 65%
                // leaves the shared mesh alone. Bounds are recalculated so that culling matches
                // the smaller shape.
                var mesh=filter.mesh;
                var v=mesh.vertices; for(int i=0;i<v.Length;i++)v[i]*=.65f; mesh.vertices=v;
                mesh.RecalculateBounds();
            }
            var flames=Particles(source,"Flame envelope",new Color(1f,.4f,.04f),.85f,.2f,.7f,true);
            var shape=flames.shape; shape.radius=.4f;
            Particles(source,"Short smoke trail",new Color(.2f,.15f,.12f,.35f),.45f,.18f,.1f,true);
            for(int i=0;i<7;i++)
            {
                var tongue=GameObject.CreatePrimitive(PrimitiveType.Sphere); UnityEngine.Object.DestroyImmediate(tongue.GetComponent<Collider>());
                tongue.name="FlameTongue"; tongue.transform.SetParent(source.transform,false);
                // The seven tongues sit 2π/7 (about 51 degrees) apart on a radius-0.28 circle
                // behind the origin, alternating two orange glows. SasukeFirePulse overwrites
                // their position and scale every frame.
                float angle=i*Mathf.PI*2f/7f;
                tongue.transform.localPosition=new Vector3(Mathf.Cos(angle)*.28f,Mathf.Sin(angle)*.28f,-.18f);
                tongue.transform.localScale=new Vector3(.22f,.22f,.85f);
                tongue.GetComponent<Renderer>().sharedMaterial=SasukeEffects.Glow(i%2==0?new Color(1f,.22f,.01f):new Color(1f,.55f,.015f));
            }
            source.AddComponent<SasukeFirePulse>();
        }
        static GameObject Burst(string name,Color color)
        {
            // applyScale lets the spawn scale size the whole burst. DoNotPool opts the burst out
            // of pooling, matching SasukeBurst destroying each instance.
            var root=new GameObject(name);root.AddComponent<EffectComponent>().applyScale=true;
            root.AddComponent<VFXAttributes>().DoNotPool=true;
            // Base colour is BRIGHT — the burst should visibly register as an
            // impact against Henry's dark body, not a translucent haze.
            Particles(root,"Expanding burst",color,.55f,.5f,2.5f,false);
            // Both systems here are non-looping with a zero emission rate, so they produce
            // particles only through the Emit calls in SasukeBurst.Start.
            Particles(root,"Dissipating smoke",new Color(.2f,.18f,.2f,.45f),.55f,.85f,.6f,false);
            var core=GameObject.CreatePrimitive(PrimitiveType.Sphere);UnityEngine.Object.DestroyImmediate(core.GetComponent<Collider>());
            core.name="ImpactFlash";core.transform.SetParent(root.transform,false);
            core.GetComponent<Renderer>().sharedMaterial=SasukeEffects.Glow(Color.Lerp(color,Color.white,.8f));
            core.transform.localScale=Vector3.one*.18f;
            // A ring of radial sparks.
            for(int i=0;i<12;i++)
            {
                var arc=new GameObject("RadialArc");arc.transform.SetParent(root.transform,false);
                var lr=arc.AddComponent<LineRenderer>();lr.useWorldSpace=false;
                lr.sharedMaterial=SasukeEffects.Glow(color);lr.positionCount=5;
                lr.startWidth=.025f;lr.endWidth=.002f;
                float a=i*Mathf.PI*2f/12f;
                // The spokes are 30 degrees apart, each with a random vertical tilt from -0.15 to
                // 0.45. Every line runs through five points from the origin to its tip, and each
                // point after the first is jittered by up to 0.12.
                var dir=new Vector3(Mathf.Cos(a),UnityEngine.Random.Range(-.15f,.45f),Mathf.Sin(a));
                for(int s=0;s<5;s++)lr.SetPosition(s,dir*(s/4f)+(s==0?Vector3.zero:UnityEngine.Random.insideUnitSphere*.12f));
            }
            if(name=="SasukeFireImpact02") root.AddComponent<SasukeFireImpactAudio>();
            root.AddComponent<SasukeBurst>();
            // Only the clone survives: the scene-built template is destroyed, and the clone goes
            // to Content.CreateAndAddEffectDef.
            var clone=PrefabAPI.InstantiateClone(root,name,false);UnityEngine.Object.DestroyImmediate(root);Content.CreateAndAddEffectDef(clone);return clone;
        }
    }
    // Breathes the fire envelope and circles and flickers the flame tongues.
    public class SasukeFirePulse : MonoBehaviour
    {
        Vector3 size;
        void Start()
        {
            size=transform.localScale;
            foreach(var ps in GetComponentsInChildren<ParticleSystem>())ps.Play();
        }
        void Update()
        {
            // Scale breathes ±6% around the size captured in Start, at 32 radians per second
            // (about 5 cycles a second).
            transform.localScale=size*(1+.06f*Mathf.Sin(Time.time*32f));
            int i=0;
            foreach(Transform tongue in transform)
            {
                if(tongue.name!="FlameTongue")continue;
                // i counts only FlameTongue children, so the particle children do not disturb the
                // 2π/7 spacing. The ring spins at 9 radians per second, and each tongue's length
                // swings between 0.4 and 0.9, phased by the already-incremented i.
                float a=Time.time*9f+(i++)*Mathf.PI*2f/7f;
                tongue.localPosition=new Vector3(Mathf.Cos(a)*.27f,Mathf.Sin(a)*.27f,-.12f);
                tongue.localScale=new Vector3(.2f,.2f,.65f+.25f*Mathf.Sin(Time.time*25f+i));
            }
        }
    }
    // One-shot impact flash: a growing core flash, flickering radial arcs and a particle
    // burst, destroyed after 1.1 seconds.
    public class SasukeBurst : MonoBehaviour
    {
        float born;
        void Update()
        {
            float t=Time.time-born;
            var flash=transform.Find("ImpactFlash");
            // Mathf.Lerp clamps its fraction, so the flash grows from 0.15 to 0.75 over 0.16 s and
            // is then hidden.
            if(flash){flash.gameObject.SetActive(t<.16f);flash.localScale=Vector3.one*Mathf.Lerp(.15f,.75f,t/.16f);}
            foreach(Transform c in transform)
            {
                // Arcs show for 0.3 s but are hidden on every third 1/60 s step. For example, at t
                // = 0.05 the step is 3, and 3 % 3 is 0, so the arcs are off.
                if(c.name=="RadialArc")c.gameObject.SetActive(t<.30f&&((int)(t*60))%3!=0);
            }
        }
        void Start()
        {
            born=Time.time;
            foreach(var ps in GetComponentsInChildren<ParticleSystem>())
            {
                // The case-sensitive name test sends 16 particles to "Dissipating smoke" and 40 to
                // the burst.
                ps.Play();ps.Emit(ps.name.Contains("smoke")?16:40);
            }
            UnityEngine.Object.Destroy(gameObject,1.1f);
        }
    }
}
