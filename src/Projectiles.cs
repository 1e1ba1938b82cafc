/*
 * Setup registers the thrown-blade skill and builds everything it needs. It loads the blade mesh
 * from JSON, clones and strips a grenade projectile, attaches a spinning ghost and creates a
 * remnant effect prefab. Setup must run before BuildVisual, because BuildVisual reuses the mesh
 * and material that Setup stores. DemonWindThrow shows a held copy of the blade, fires from the
 * hand at .12/speed and returns to the main state at .4/speed. Remnants hold a shared list capped
 * at 16, each lasting 10 s.
 */
namespace EvriNia
{
    using EntityStates; using System; using System.Collections.Generic; using System.IO; using System.Linq; using R2API; using RoR2; using RoR2.Skills; using UnityEngine; using UnityEngine.Networking; using Mesh=UnityEngine.Mesh; using Material=UnityEngine.Material; using Object=UnityEngine.Object; using ProjectileManager=RoR2.Projectile.ProjectileManager; using ProjectileSimple=RoR2.Projectile.ProjectileSimple; using ProjectileController=RoR2.Projectile.ProjectileController; using ProjectileImpactExplosion=RoR2.Projectile.ProjectileImpactExplosion; using ProjectileGhostController=RoR2.Projectile.ProjectileGhostController; using ProjectileSingleTargetImpact=RoR2.Projectile.ProjectileSingleTargetImpact; using LanguageAPI=R2API.LanguageAPI; using PrefabAPI=R2API.PrefabAPI;

    public static class DemonWindShuriken
    {
        /// <summary>
        /// DiscRadius is the largest horizontal (XZ) distance of any vertex after scaling.
        /// </summary>
        public static SkillDef normal, awakenedFire; public static GameObject projectile; static Mesh mesh; static Material material; public static GameObject remnant; public static float DiscRadius;
        // A 22% visual-solid growth with unchanged UVs.
        public const float VisualGrowth = 1.22f;

        public static void Setup(GameObject body)
        {
            // The first variant of the secondary family is the template that awakenedFire is
            // cloned from.
            var secondary = body.GetComponent<SkillLocator>().secondary; var donor = secondary.skillFamily.variants[0].skillDef;
            // The cooldown is read from config once here, so later config changes do not affect
            // this SkillDef.
            normal = ScriptableObject.CreateInstance<SasukeAttackSkillDef>(); normal.skillName = "SasukeDemonWind"; normal.name = normal.skillName; normal.skillNameToken = "SASUKE_DEMON_WIND"; normal.skillDescriptionToken = "SASUKE_DEMON_WIND_DESC"; normal.icon = SasukeIcons.Get("secondary_shuriken"); normal.activationState = new EntityStates.SerializableEntityStateType(typeof(DemonWindThrow)); normal.activationStateMachineName = "Weapon"; normal.baseMaxStock = 1; normal.requiredStock = 1; normal.stockToConsume = 1; normal.rechargeStock = 1; normal.baseRechargeInterval = SasukeUpdateTuning.ShurikenCooldown.Value; normal.fullRestockOnAssign = false; normal.resetCooldownTimerOnUse = true; normal.mustKeyPress = true; normal.isCombatSkill = true; normal.interruptPriority = InterruptPriority.PrioritySkill;
            Modules.Content.AddEntityState(typeof(DemonWindThrow)); Modules.Content.AddSkillDef(normal); Modules.Skills.AddSkillToFamily(secondary.skillFamily, normal);
            // awakenedFire is registered as content but is not added to the skill family.
            awakenedFire = UnityEngine.Object.Instantiate(donor); awakenedFire.name = "SasukeDemonWindAwakenedFire"; awakenedFire.fullRestockOnAssign = false; Modules.Content.AddSkillDef(awakenedFire);
            LanguageAPI.Add(normal.skillNameToken, "Demon Wind Shuriken"); LanguageAPI.Add(normal.skillDescriptionToken, $"Quickly throw a large spinning blade for <style=cIsDamage>{SasukeUpdateTuning.ShurikenDamage.Value*100:0}% damage</style>. Stops at the first enemy or wall. CML2 replaces it with Great Fireball.");
            // Reading throws if the JSON file is missing or does not match Geometry.
            var path=Path.Combine(SasukeVisual.Assets,"Shuriken","DemonWind.json"); DemonWindShuriken.Geometry data; using(FileStream file=File.OpenRead(path))data=(DemonWindShuriken.Geometry)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DemonWindShuriken.Geometry)).ReadObject(file);
            // Each vertex (x,y,z) becomes (-x,z,-y), scaled by 1.22, so (1,2,3) becomes
            // (-1.22,3.66,-2.44). Triangle indices are offset by the part's first vertex so that
            // the parts merge into one mesh. _Cull 0 matches Unity's CullMode.Off, so both faces
            // render.
            List<Vector3> vertices=new List<Vector3>();List<Vector2> uvs=new List<Vector2>();List<int> triangles=new List<int>();foreach(var part in data.meshes){int first=vertices.Count;for(int i=0;i<part.v.Length/3;i++){vertices.Add(new Vector3(-part.v[i*3],part.v[i*3+2],-part.v[i*3+1])*VisualGrowth);uvs.Add(new Vector2(part.uv[i*2],part.uv[i*2+1]));}foreach(var t in part.tri)triangles.Add(first+t);}DiscRadius=vertices.Max(v=>new Vector2(v.x,v.z).magnitude);mesh=new Mesh();mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();material=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));Texture2D texture=new Texture2D(2,2);ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(SasukeVisual.Assets,"Shuriken","wfmsbody_0.png")));material.mainTexture=texture;material.SetFloat("_SpecularStrength",.3f);material.SetInt("_Cull",0);
            // The explosion and single-target impact components are removed, leaving
            // DemonWindImpact to handle hits. Without gravity, ProjectileSimple flies the blade
            // straight for 3 s. The ghost template is cloned to a prefab and then discarded. The
            // projectile's own renderers are disabled, so only the ghost is seen. The sphere
            // collider shrinks to a .1 trigger.
            var bullet = Modules.Asset.CloneProjectilePrefab("CommandoGrenadeProjectile","SasukeDemonWindProjectile"); foreach(var old in bullet.GetComponents<ProjectileImpactExplosion>()) UnityEngine.Object.DestroyImmediate(old); foreach(var swap in bullet.GetComponents<ProjectileSingleTargetImpact>()) UnityEngine.Object.DestroyImmediate(swap); bullet.GetComponent<Rigidbody>().useGravity=false; var simple=bullet.GetComponent<ProjectileSimple>()??bullet.AddComponent<ProjectileSimple>(); simple.desiredForwardSpeed=SasukeUpdateTuning.ShurikenSpeed.Value; simple.lifetime=3; var controller=bullet.GetComponent<ProjectileController>(); controller.procCoefficient=1; var source = new GameObject("Demon Wind source ghost"); BuildVisual(source); source.AddComponent<ProjectileGhostController>(); source.AddComponent<DemonWindSpin>(); controller.ghostPrefab=PrefabAPI.InstantiateClone(source,"SasukeDemonWindGhost",false); Object.Destroy(source); typeof(ProjectileController).GetField("ghostPrefabAddress",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public)?.SetValue(controller,null); foreach(var collider in bullet.GetComponentsInChildren<Renderer>(true)) collider.enabled=false; var detector=bullet.GetComponent<SphereCollider>(); if((bool)detector){detector.radius=.1f;detector.isTrigger=true;} bullet.AddComponent<DemonWindImpact>(); projectile=bullet; Modules.Content.AddProjectilePrefab(bullet);
            // The remnant is not pooled and does not apply effect scale; the template is destroyed
            // right after cloning.
            var fire=new GameObject("DemonWindGroundRemnant"); fire.AddComponent<EffectComponent>().applyScale=false; fire.AddComponent<VFXAttributes>().DoNotPool=true; fire.AddComponent<DemonWindRemnant>(); remnant=PrefabAPI.InstantiateClone(fire,fire.name+"Prefab",false); UnityEngine.Object.DestroyImmediate(fire); Modules.Content.CreateAndAddEffectDef(remnant);
        }
        public static Quaternion FlightRotation(Vector3 direction)
        {
            // The up vector is built perpendicular to the aim. For (0,0,1): side = (1,0,0), up =
            // (0,1,0), which gives the identity rotation. A vertical aim makes the cross product
            // zero, so side falls back to right.
            direction.Normalize(); Vector3 side=Vector3.Cross(Vector3.up,direction); if(side.sqrMagnitude<.0001f)side=Vector3.right; side.Normalize(); return Quaternion.LookRotation(direction,Vector3.Cross(direction,side));
        }

        public static GameObject BuildVisual(GameObject root)
        {
            // The child name must match what DemonWindSpin looks for.
            GameObject four=new GameObject("Four source blades"); four.transform.SetParent(root.transform,false); four.AddComponent<MeshFilter>().sharedMesh=mesh; four.AddComponent<MeshRenderer>().sharedMaterial=material; return four;
        }
        /// <summary>
        /// v has three floats per vertex and uv has two, while tri indexes vertices within its own
        /// part.
        /// </summary>
        [Serializable] public class Part { public string name; public float[] v,n,uv; public int[] tri; }
        [Serializable] public class Geometry { public Part[] meshes; }
    }

    /// <summary>
    /// The angle comes from absolute time at 1900°/s, so every spinning blade turns in phase.
    /// </summary>
    public sealed class DemonWindSpin : MonoBehaviour { void Update() { Transform four=transform.Find("Four source blades"); if((bool)four)four.localRotation=Quaternion.AngleAxis(Time.time*1900,Vector3.up); } }

    public sealed class DemonWindThrow : SasukeState
    {
        float speed; bool fired; GameObject held;
        public override void OnEnter()
        {
            // speed is floored at .1, which keeps the pose and timing divisions finite.
            base.OnEnter(); speed=Mathf.Max(.1f,attackSpeedStat); Pose("DemonWind_Throw",.4f/speed,speed,true); characterBody.SetAimTimer(1); if((bool)visual){var hand=visual.Bone("hand.R");held=new GameObject("Held Demon Wind Shuriken");held.transform.SetParent(hand,false);held.transform.localRotation=Quaternion.Euler(75,0,15);held.transform.localScale=Vector3.one*.72f;DemonWindShuriken.BuildVisual(held);}
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // At attack speed 2 the blade fires at .06 s and the state ends at .2 s.
            if(!fired && fixedAge>=.12f/speed)
            {
                fired=true; if((bool)held)Destroy(held);
                if(NetworkServer.active)
                {
                    // If world geometry lies between the body's core and the hand, the spawn point
                    // moves to the hit point and backs off .25 along the aim, which keeps it out
                    // of the wall.
                    var aim=GetAimRay();var hand=(bool)visual?visual.Bone("hand.R"):null;Vector3 spawn=hand?hand.position:characterBody.corePosition;if(Physics.Linecast(characterBody.corePosition,spawn,out RaycastHit clear,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))spawn=clear.point-aim.direction*.25f;
                    // Damage is damageStat × ShurikenDamage, with zero force; the projectile
                    // spawns on the server only.
                    ProjectileManager.instance.FireProjectile(DemonWindShuriken.projectile,spawn,DemonWindShuriken.FlightRotation(aim.direction),gameObject,damageStat*SasukeUpdateTuning.ShurikenDamage.Value,0,RollCrit());CML2Wire.Melee(characterBody,0);
                }
            }
            if(isAuthority && fixedAge>=.4f/speed) outer.SetNextStateToMain();
        }
        /// <summary>
        /// The held model is also removed if the state is interrupted before firing.
        /// </summary>
        public override void OnExit() { if((bool)held)Destroy(held); base.OnExit(); }
    }

    public sealed class DemonWindRemnant : MonoBehaviour
    {
        public static int Created; static readonly List<DemonWindRemnant> active = new List<DemonWindRemnant>();
        /// <summary>
        /// Created counts every remnant ever made. The list evicts the oldest once 16 are alive,
        /// and each remnant destroys itself after 10 s.
        /// </summary>
        void Start() { Created++; active.RemoveAll(x=>!x); if(active.Count>=16){var old=active[0];active.RemoveAt(0);if(old)Destroy(old.gameObject);} active.Add(this); var visual = DemonWindShuriken.BuildVisual(gameObject); visual.transform.localRotation=Quaternion.Euler(0,37,28);Destroy(gameObject,10); }
        void OnDestroy() { active.Remove(this); }
    }
}
