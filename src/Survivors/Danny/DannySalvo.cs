/*
 * Sets up and runs a two-stage secondary skill. The aim state finds a ground point and shows a
 * preview. The fire state drops three mines in a row across that point from above. Initialize must
 * run first, since it builds the mark and slow buffs and the mine prefab that the states and blast
 * handling use. At full charge, ConsumeMarks spends a target's mark from this owner for bonus
 * damage plus a slow.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    public static class DannySalvo
    {
        public static GameObject MinePrefab;
        public static BuffDef Mark, Slow;
        public static Sprite Icon, MarkIcon;

        public static void Initialize()
        {
            DannySalvoTuning.Initialize(HenryPlugin.instance.Config);
            var t=DannyJetpack.Assets.LoadAsset<Texture2D>("deadpack_salvo_psd");
            Icon=Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f));
            var m=DannyJetpack.Assets.LoadAsset<Texture2D>("status_marked_psd");
            MarkIcon=Sprite.Create(m,new Rect(0,0,m.width,m.height),new Vector2(.5f,.5f),256f);
            Mark=Modules.Content.CreateAndAddBuff("DannySalvoMarked",MarkIcon,new Color(1f,.65f,.1f),true,true);
            Slow=Modules.Content.CreateAndAddBuff("DannySalvoSlow",Icon,new Color(.4f,.7f,1f),false,true);
            // While Slow is present, move-speed reduction gains 2/3 on its multiplier; presence
            // counts, not stack count.
            RecalculateStatsAPI.GetStatCoefficients+=(body,args)=>{if(body.HasBuff(Slow))args.moveSpeedReductionMultAdd+=2f/3f;};
            NetworkingAPI.RegisterMessageType<DannySalvoFxMessage>();
            // The grenade clone keeps its networked projectile setup, but its impact explosion,
            // simple movement and torque behaviours are stripped. Its rigidbody is made kinematic
            // and gravity-free, and its colliders become triggers, so none of the grenade's own
            // flight or impact logic remains beside DannySalvoMine.
            MinePrefab=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/CommandoGrenadeProjectile"),"DannySalvoMine",true);
            foreach(var b in MinePrefab.GetComponents<MonoBehaviour>())
            if(b is ProjectileImpactExplosion||b is ProjectileSimple||b.GetType().Name=="ApplyTorque")Object.DestroyImmediate(b);
            var pc=MinePrefab.GetComponent<ProjectileController>();
            pc.allowPrediction=false;pc.procCoefficient=0.6f;pc.startSound="";
            var rb=MinePrefab.GetComponent<Rigidbody>();rb.useGravity=false;rb.isKinematic=true;
            foreach(var c in MinePrefab.GetComponents<Collider>())c.isTrigger=true;
            MinePrefab.AddComponent<DannySalvoMine>();
            // A throwaway ghost carries the controller, trail and scaled missile model; it is
            // cloned into a prefab for the projectile and then destroyed.
            var ghost=new GameObject("DannySalvoMineGhost");
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<DannyMissileTrail>();
            var missile=Object.Instantiate(DannyJetpack.Assets.LoadAsset<GameObject>("deadpack_missile_model_visual"),ghost.transform);
            missile.transform.localScale=Vector3.one*1.35f;
            DannyRocketProjectile.SetGhost(pc,PrefabAPI.InstantiateClone(ghost,"DannySalvoMineGhostPrefab",false));
            Object.DestroyImmediate(ghost);
            Modules.Content.AddProjectilePrefab(MinePrefab);
        }

        /// <summary>
        /// Returns true with a point on upward-facing ground (normal.y above 0.35); otherwise it
        /// still sets target to a flat fallback point and returns false.
        /// </summary>
        public static bool FindTarget(Ray ray,Vector3 feet,out Vector3 target)
        {
            var range=DannySalvoTuning.Range;
            // The ray may travel twice the range, but a hit counts only within range horizontally
            // from the feet.
            if(Physics.Raycast(ray,out var hit,range*2f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>.35f&&Vector3.ProjectOnPlane(hit.point-feet,Vector3.up).magnitude<=range)
            {target=hit.point;return true;}
            var direction=Vector3.ProjectOnPlane(ray.direction,Vector3.up);
            // Aiming straight up or down leaves no horizontal component, so world forward stands
            // in.
            if(direction.sqrMagnitude<.001f)direction=Vector3.forward;
            var layFlat=feet+direction.normalized*range;
            // A wall between the feet and the fallback point pulls it back to 0.2 units in front
            // of the wall.
            if(Physics.Raycast(feet+Vector3.up,direction.normalized,out hit,range,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
            layFlat=hit.point-direction.normalized*.2f;
            if(Physics.Raycast(layFlat+Vector3.up*40f,Vector3.down,out hit,180f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>.35f)
            {target=hit.point;return true;}
            target=layFlat;return false;
        }

        public static void ConsumeMarks(CharacterBody owner,BlastAttack attack,BlastAttack.Result result,float charge)
        {
            // Only a charge of at least 0.999 cashes in marks.
            if(charge<.999f||result.hitPoints==null)return;
            // Distinct merges several hurtbox hits on one body into one HealthComponent, so each
            // target pays once.
            foreach(var health in result.hitPoints.Where(h=>h.hurtBox).Select(h=>h.hurtBox.healthComponent).Where(h=>h&&h.alive).Distinct())
            {
                var mark=health.GetComponent<DannySalvoMark>();
                // Consume fails when this owner's mark is absent or expired, and removes it on
                // success.
                if(!mark||!mark.Consume(owner.gameObject))continue;
                health.body.AddTimedBuff(Slow,DannySalvoTuning.SlowSeconds);
                // The bonus hit scales from the owner's damage with proc coefficient 0, so it
                // triggers no on-hit procs.
                health.TakeDamage(new DamageInfo{attacker=owner.gameObject,inflictor=owner.gameObject,damage=owner.damage*DannySalvoTuning.MarkDamage,crit=attack.crit,procCoefficient=0f,position=health.body.corePosition,damageType=DamageType.Generic});
                DannySalvoFxMessage.SendFx(owner.gameObject,NetworkInstanceId.Invalid,health.body.corePosition,4);
            }
        }
    }

    /// <summary>
    /// Keeps a per-owner expiry time on a target; the buff count mirrors how many owners hold a
    /// live mark, so two attackers give two stacks.
    /// </summary>
    public sealed class DannySalvoMark : MonoBehaviour
    {
        CharacterBody body;
        readonly Dictionary<GameObject,float> owners=new Dictionary<GameObject,float>();
        public void Apply(GameObject owner)
        {
            body=GetComponent<HealthComponent>().body;
            owners[owner]=Time.time+DannySalvoTuning.MarkSeconds;
            Refresh();
            DannySalvoFxMessage.SendFx(owner,body.GetComponent<NetworkIdentity>().netId,body.corePosition,5);
        }
        public bool HasOwner(GameObject owner)=>owners.TryGetValue(owner,out var until)&&until>=Time.time;
        public bool Consume(GameObject owner){if(!owners.TryGetValue(owner,out var until)||until<Time.time)return false;owners.Remove(owner);Refresh();return true;}
        /// <summary>
        /// Server-only pruning of expired or destroyed owners; Refresh then disables the component
        /// once empty, stopping these ticks until Apply re-enables it.
        /// </summary>
        void FixedUpdate(){if(!NetworkServer.active)return;foreach(var owner in owners.Where(p=>!p.Key||p.Value<Time.time).Select(p=>p.Key).ToArray())owners.Remove(owner);Refresh();}
        void Refresh(){if(body&&NetworkServer.active)body.SetBuffCount(DannySalvo.Mark.buffIndex,owners.Count);enabled=owners.Count>0;}
    }

    public class DannySalvoAim : BaseSkillState
    {
        Vector3 target;bool valid;DannySalvoPreview preview;
        /// <summary>
        /// Aim lasts up to one second while the secondary is held, with a preview placed each tick
        /// on the authority.
        /// </summary>
        public override void OnEnter(){base.OnEnter();if(isAuthority)preview=new GameObject("Danny Salvo Preview").AddComponent<DannySalvoPreview>();characterBody.SetAimTimer(2f);}
        public override void FixedUpdate()
        {
            base.FixedUpdate();if(!isAuthority)return;
            valid=DannySalvo.FindTarget(GetAimRay(),characterBody.footPosition,out target);
            if(preview)preview.Place(target,GetAimRay().direction,valid);
            // A valid target moves on to firing; an invalid one refunds the stock and returns to
            // the main state.
            if(fixedAge>=1f||!inputBank.skill2.down)
            {if(valid)outer.SetNextState(new DannySalvoFire{Target=target,LineDirection=Vector3.ProjectOnPlane(GetAimRay().direction,Vector3.up).normalized});else{skillLocator.secondary.AddOneStock();outer.SetNextStateToMain();}}
        }
        public override void OnExit(){if(preview)Object.Destroy(preview.gameObject);base.OnExit();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
    }

    public class DannySalvoFire : BaseSkillState
    {
        public Vector3 Target,LineDirection;int launched;DannyJetpack audio;uint loop;
        public override void OnEnter()
        {
            base.OnEnter();
            DannyVoice.Action(gameObject,1);
            audio=GetComponent<DannyJetpack>();if(audio){audio.PlayOneShot("deadpack_salvo_cast_01");loop=audio.PlayCue("deadpack_salvo_proj_lp_01");}
            var rig=GetComponent<DannyBodyDriver>();if(rig&&rig.Rig)rig.Rig.Salvo();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();if(!isAuthority)return;
            // Three mines fire at 0.16, 0.31 and 0.46 s into the state, before it ends at 0.8 s.
            if(launched<3&&fixedAge>=0.16f+launched*0.15f)
            {
                // A vertical aim flattens to a zero line, so facing direction is used instead.
                var line=LineDirection;if(line.sqrMagnitude<.1f)line=characterDirection.forward;
                // Offsets of -1, 0 and +1 spacing center the row on the target.
                var point=Target+line*((launched-1)*DannySalvoTuning.Spacing);
                if(Physics.Raycast(point+Vector3.up*8f,Vector3.down,out var floorHit,120f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))point=floorHit.point;
                var spawnHeight=12f;
                // A ceiling within 12 units lowers the spawn to 0.3 below it, never under 0.6.
                if(Physics.Raycast(point+Vector3.up*.3f,Vector3.up,out var ceilingHit,12f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                spawnHeight=Mathf.Max(.6f,ceilingHit.distance-.3f);
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {projectilePrefab=DannySalvo.MinePrefab,owner=gameObject,position=point+Vector3.up*spawnHeight,
                rotation=Quaternion.LookRotation(Vector3.down),damage=damageStat*DannySalvoTuning.Damage,force=0f,crit=RollCrit()});
                if(audio)audio.PlayOneShot("deadpack_salvo_fire_rocket_01");
                launched++;
            }
            if(fixedAge>=0.8f)outer.SetNextStateToMain();
        }
        public override void OnExit(){if(audio)audio.StopCue(loop);base.OnExit();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        /// <summary>
        /// Target and line direction are sent so remote copies match the authority; the write order
        /// must mirror OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Target);writer.Write(LineDirection);}
        public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Target=reader.ReadVector3();LineDirection=reader.ReadVector3();}
    }
}
