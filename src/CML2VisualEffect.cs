/*
 * Builds procedural particle puffs and line-renderer arcs for an effect object, with the pattern
 * chosen by the integer kind and the size taken from the EffectComponent's effectData.scale. Start
 * builds everything once, and Update then runs a timeline on it: a late puff, stopping emission,
 * hiding the arcs and destroying the object at a time fixed per kind. A static list shared by all
 * instances keeps at most 24 alive and evicts the oldest first. Kind 5 scatters ground patches,
 * and each one waits for a CML2BurnFeed stream to reach it before it starts burning.
 */
namespace EvriNia
{
    using RoR2; using UnityEngine; using System.Collections.Generic; using System.Linq;

    public sealed class CML2VisualEffect : UnityEngine.MonoBehaviour
    {
        public int kind;
        /// <summary>
        /// The particles list holds every puff so Update can stop them together, and arcs holds
        /// every line so they can be hidden together; radius comes from effectData.scale.
        /// </summary>
        readonly List<UnityEngine.ParticleSystem> particles = new List<UnityEngine.ParticleSystem>(); readonly List<UnityEngine.LineRenderer> arcs = new List<UnityEngine.LineRenderer>(); float start, end; bool revealPuff; float radius;
        static readonly List<CML2VisualEffect> active = new List<CML2VisualEffect>();
        /// <summary>
        /// Builds a child with a one-shot burst: emission is off and Emit(count) fires once. It
        /// simulates in world space, so the particles stay put if the effect moves. Lifetime is
        /// random between 60% and 100% of life, and start size between 50% and 100% of size. Alpha
        /// fades from .85 to .45 to 0. For size 4.2, particles start 2.1 to 4.2 across from a
        /// sphere of radius 1.26.
        /// </summary>
        UnityEngine.ParticleSystem Puff(string name, UnityEngine.Material mat, UnityEngine.Vector3 local, float size, float life, UnityEngine.Color color, int count, float speed = 0)
        {
            var physical = new UnityEngine.GameObject(name); physical.transform.SetParent(transform,false); physical.transform.localPosition = local; var puff = physical.AddComponent<UnityEngine.ParticleSystem>(); puff.Stop(true,UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear); var main = puff.main; main.loop = false; main.duration = 1; main.maxParticles = count; main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(life*.6f,life); main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(size*.5f,size); main.startSpeed = speed; main.startRotation = new UnityEngine.ParticleSystem.MinMaxCurve(0,6.28f); main.startColor = color; main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World; var shape = puff.shape; shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere; shape.radius = size*.3f; var em=puff.emission; em.enabled=false; var c=puff.colorOverLifetime; c.enabled=true; var gdraw=new UnityEngine.Gradient(); gdraw.SetKeys(new[]{new UnityEngine.GradientColorKey(UnityEngine.Color.white,0),new UnityEngine.GradientColorKey(UnityEngine.Color.white,1)},new[]{new UnityEngine.GradientAlphaKey(.85f,0),new UnityEngine.GradientAlphaKey(.45f,.4f),new UnityEngine.GradientAlphaKey(0,1)}); c.color=gdraw; puff.GetComponent<UnityEngine.ParticleSystemRenderer>().sharedMaterial=mat; puff.Play(); puff.Emit(count); particles.Add(puff); return puff;
        }
        void Start()
        {
            // Destroyed entries are pruned first, since Unity's bool check is false for them, so
            // the cap of 24 counts only live effects. Lifetimes are: kind 5 lasts BurnDuration+1,
            // so BurnDuration 4 lives 5 s; kind 3 lasts 2.5 s, kind 0 1.2 s and all others 0.9 s.
            // An EffectComponent with effectData must be on the same object.
            active.RemoveAll(x => !(bool)x); if(active.Count>=24){var old=active[0];active.RemoveAt(0);if(old)Object.Destroy(old.gameObject);} active.Add(this); start=Time.time; var info=GetComponent<EffectComponent>(); radius=info.effectData.scale; end = start + (kind==5 ? CML2Tuning.BurnDuration.Value+1 : kind==3 ? 2.5f : kind==0 ? 1.2f : 0.9f);
            if (kind==3)
            {
                // Three rings of 8 points, each ring turned 0.3 rad and raised 2.1 units, with
                // radii of 55%, 33% and 13% of radius. At radius 10 they sit at 5.5, 3.3 and 1.3
                // across, at heights 0, 2.1 and 4.2. Each point gets a flame puff and a smoke
                // puff, 48 puffs in all.
                for (int layer=0; layer<3; layer++) for (int i=0; i<8; i++){float a=i*Mathf.PI/4+layer*.3f; float r=radius*(layer==0?.55f:layer==1?.33f:.13f); var pos=new UnityEngine.Vector3(Mathf.Cos(a)*r,layer*2.1f,Mathf.Sin(a)*r); Puff("Layered fire burst",CML2Vfx.flame,pos,layer==2?3:4.2f,.8f,new UnityEngine.Color(1,.25f,0.015f),12,2); Puff("Rolling smoke",CML2Vfx.smoke,pos,3,1.8f,new UnityEngine.Color(.17f,.12f,.12f,.65f),8,1.3f);}
                Puff("Pressure embers",CML2Vfx.flame,UnityEngine.Vector3.zero,.16f,1.1f,new UnityEngine.Color(1,.75f,.2f),80,14); Puff("Short debris",CML2Vfx.smoke,UnityEngine.Vector3.zero,.12f,.65f,new UnityEngine.Color(.22f,.15f,.11f),24,10); SasukeAudio.FireImpact(gameObject);
            }
            else if (kind==5)
            {
                // Places up to 25 points on a spiral, turning 2.399963 rad each step, with r =
                // radius*sqrt(i/25) so the points spread evenly over the disc's area. A point is
                // skipped if a 4-unit downward probe from 2 units up misses, if the slope has
                // normal.y ≤ .5, or if world geometry blocks the line from the caster, so fire
                // does not pass through walls. A surviving patch is left looping but not playing
                // until its feed arrives. Feed time runs from .18 s at the centre to about .4 s at
                // the rim. Max(1,radius) keeps the division finite.
                const int max=25; for(int i=0;i<max;i++){float a=i*2.399963f,r=radius*Mathf.Sqrt(i/(float)max);UnityEngine.RaycastHit h;UnityEngine.Vector3 p=transform.position+new UnityEngine.Vector3(Mathf.Cos(a)*r,2,Mathf.Sin(a)*r);if(!Physics.Raycast(p,UnityEngine.Vector3.down,out h,4,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||h.normal.y<=.5f||Physics.Linecast(transform.position+UnityEngine.Vector3.up*.3f,h.point+UnityEngine.Vector3.up*.3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;var persistent=Puff("Terrain fire",CML2Vfx.flame,h.point-transform.position+UnityEngine.Vector3.up*.25f,2,.55f,new UnityEngine.Color(1,.28f,.025f,.7f),18,.6f);persistent.Stop(true,UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);SasukeStormFire.GroundFlame(persistent);var lifeEmit=persistent.emission;lifeEmit.enabled=true;lifeEmit.rateOverTime=12;var lifeMain=persistent.main;lifeMain.loop=true;CML2BurnFeed feed=gameObject.AddComponent<CML2BurnFeed>();feed.patch=persistent;feed.source=info.effectData.start;feed.fallback=transform.position+UnityEngine.Vector3.up*.3f;feed.destination=h.point+UnityEngine.Vector3.up*.25f;feed.duration=.18f+.22f*(r/Mathf.Max(1,radius));}
            }
            else if(kind==4)
            {
                // Size is capped at 3 so large radii don't produce an oversized cloud.
                Puff("Neutral black pressure",CML2Vfx.smoke,UnityEngine.Vector3.zero,Mathf.Min(3,radius*.35f),.55f,new UnityEngine.Color(.015f,.015f,.015f,.85f),36,4);
                Puff("Neutral white flash",CML2Vfx.chakra,UnityEngine.Vector3.zero,1.1f,.16f,UnityEngine.Color.white,16,3);
                // 24 jagged arcs run from the centre to random points at 60–97% of radius. The two
                // end points are exact and the six inner points are jittered by up to min(.45,
                // 4.5% of radius). Every fourth arc is a thin white one.
                for(int i=0;i<24;i++){var interior=BlackArc("Black Chidori interior",i%4==0,8);var goal=Random.onUnitSphere*radius*Random.Range(.6f,.97f);for(int p=0;p<8;p++){float u=p/7f;interior.SetPosition(p,goal*u+(p==0||p==7?UnityEngine.Vector3.zero:Random.insideUnitSphere*Mathf.Min(.45f,radius*.045f)));}}
                // Three great circles in the XZ, XY and YZ planes. 49 points over 48 steps put the
                // last point back on the first, which closes the loop; the middle circle is thin.
                for(int c=0;c<3;c++){var boundary=BlackArc("Black Chidori radius boundary",c==1,49);boundary.startWidth=boundary.endWidth=c==1?.035f:.085f;for(int p=0;p<49;p++){float angle=p*Mathf.PI*2/48;UnityEngine.Vector3 offset=c==0?new UnityEngine.Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle)):c==1?new UnityEngine.Vector3(Mathf.Cos(angle),Mathf.Sin(angle),0):new UnityEngine.Vector3(0,Mathf.Cos(angle),Mathf.Sin(angle));boundary.SetPosition(p,offset*radius);}}
                RoR2.Util.PlaySound("Play_mage_m2_impact",gameObject);
            }
            else
            {
                // Kinds 0, 1, 2 and any value not handled above all fall through to here.
                var dark=new UnityEngine.Color(.4f,.07f,.65f,.7f);
                Puff("Dark chakra",CML2Vfx.smoke,UnityEngine.Vector3.zero,kind==0?2.1f:kind==4?3:1,kind==0?1.1f:.65f,new UnityEngine.Color(.08f,.025f,.12f,.8f),kind==0?70:40,kind==4?5:1.3f);
                Puff("Chakra edge",CML2Vfx.chakra,UnityEngine.Vector3.zero,kind==4?1.6f:.8f,.4f,dark,45,kind==4?8:2);
                // Kind 0 gets 18 short arcs of 1.5 units, and every third one uses a white glow.
                if(kind==4||kind==0)for(int i=0;i<18;i++){UnityEngine.GameObject go=new UnityEngine.GameObject("Branching violet arc");go.transform.SetParent(transform,false);var l=go.AddComponent<UnityEngine.LineRenderer>();l.sharedMaterial=SasukeEffects.Glow(i%3==0?UnityEngine.Color.white:dark);l.positionCount=7;l.useWorldSpace=false;l.startWidth=.035f;l.endWidth=.005f;UnityEngine.Vector3 dir=Random.onUnitSphere*(kind==4?radius*.8f:1.5f);for(int p=0;p<7;p++)l.SetPosition(p,dir*p/6+Random.insideUnitSphere*.15f);arcs.Add(l);}
                if(kind==1)
                {
                    // The AkGameObj is added if missing, so the object can act as a Wwise emitter
                    // before the event is posted.
                    if(!GetComponent<AkGameObj>())gameObject.AddComponent<AkGameObj>(); AkSoundEngine.PostEvent(kind==0?"Play_YSCML2_awaken":"Play_YSCML2_revert",gameObject);
                }
                else if(kind!=0 && kind!=2)RoR2.Util.PlaySound(kind==4?"Play_mage_m2_impact":kind==0?"Play_voidman_m2_chargeUp":"Play_loader_m1_impact",gameObject);
            }
        }
        /// <summary>
        /// Lines are in local space, so they follow the effect. White lines taper from .04 to .012
        /// and black ones from .12 to .04. Every line is added to arcs so Update hides it.
        /// </summary>
        UnityEngine.LineRenderer BlackArc(string name,bool white,int count)
        {UnityEngine.GameObject go=new UnityEngine.GameObject(name);go.transform.SetParent(transform,false);UnityEngine.LineRenderer line=go.AddComponent<UnityEngine.LineRenderer>();line.sharedMaterial=white?CML2ChidoriPalette.White:CML2ChidoriPalette.Black;line.useWorldSpace=false;line.positionCount=count;line.startWidth=white?.04f:.12f;line.endWidth=white?.012f:.04f;line.startColor=line.endColor=UnityEngine.Color.white;arcs.Add(line);return line;}
        void Update()
        {
            float a=Time.time-start;
            // revealPuff makes this dense cover puff spawn exactly once, on the first frame at or
            // after 0.5 s.
            if(kind==0&&!revealPuff&&a>=.5f){revealPuff=true;Puff("Awakened wing reveal cover",CML2Vfx.smoke,new UnityEngine.Vector3(0,.1f,0),3.4f,.65f,new UnityEngine.Color(.08f,.025f,.12f,.95f),90,.5f);}
            // Emission stops without clearing, so the existing flames fade out during the extra
            // second before the object is destroyed.
            if(kind==5&&a>CML2Tuning.BurnDuration.Value)foreach(var p in particles)if((bool)p)p.Stop(false,UnityEngine.ParticleSystemStopBehavior.StopEmitting);
            // Arcs are brief flashes, hidden after .3 s for kind 4 and after .22 s otherwise.
            if(a>(kind==4?.3f:.22f))foreach(var line in arcs)if((bool)line)line.enabled=false;
            if(Time.time>end)Object.Destroy(gameObject);
        }
        /// <summary>
        /// Arc materials are destroyed with the effect, except for kind 4, whose lines use the
        /// CML2ChidoriPalette materials.
        /// </summary>
        void OnDestroy(){active.Remove(this);if(kind!=4)foreach(var line in arcs)if((bool)line)Object.Destroy(line.sharedMaterial);}
    }
}
