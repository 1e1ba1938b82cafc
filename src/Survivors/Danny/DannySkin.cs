/*
 * Holds several small Danny pieces. These are a shuffled lobby voice line, helpers for rocket
 * projectile ghosts, selection of bomb ghost models by charge, and the rocket explosion's
 * self-knockback. The knockback is computed on the server when a rocket owned by a living Danny
 * explodes. It is applied directly if the server has authority over that body. Otherwise it is
 * sent to clients as a DannyRocketImpulseMessage, and only the client with authority over the body
 * applies it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelriTro.Runtime;
using R2API;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyLobbyVoice : MonoBehaviour
    {
        /// <summary>
        /// The queue and the cooldown are static, so every lobby instance shares one shuffled
        /// playlist and a one-second gap between lines.
        /// </summary>
        private static readonly Queue<string> lines=new Queue<string>(); private static float next;
        private uint playing;
        private void OnEnable(){StartCoroutine(Speak());} 
        private System.Collections.IEnumerator Speak()
        {
            // The coroutine waits 0.3 s of real time. It gives up outside the pre-game lobby,
            // during the cooldown, or when the asset bundle is not loaded.
            yield return new WaitForSecondsRealtime(.3f); if(!RoR2.PreGameController.instance||Time.unscaledTime<next||!DannyJetpack.Assets)yield break;
            if(!GetComponent<AkGameObj>())gameObject.AddComponent<AkGameObj>();
            // When the queue is empty, it is refilled with every clip name that starts with
            // deadpack_select_, in random order. Each line therefore plays once before any line
            // repeats.
            if(lines.Count==0)foreach(var name in DannyJetpack.Assets.LoadAllAssets<AudioClip>().Select(c=>c.name).Where(n=>n.StartsWith("deadpack_select_")).OrderBy(_=>Random.value))lines.Enqueue(name);
            if(lines.Count>0){playing=AkSoundEngine.PostEvent("Play_Danny_"+lines.Dequeue(),gameObject);next=Time.unscaledTime+1;}
        }
        /// <summary>
        /// Uses the same playing id stored by Speak, and fades the line out over 120 ms.
        /// </summary>
        private void OnDisable(){if(playing!=0)AkSoundEngine.StopPlayingID(playing,120);}
    }

    public static class DannyRocketProjectile
    {
        public static GameObject Prefab;
        /// <summary>
        /// Each reflective step is skipped when its field or property is missing. The public
        /// ghostPrefab is always assigned.
        /// </summary>
        public static void SetGhost(RoR2.Projectile.ProjectileController controller,GameObject ghost)
        {
            typeof(RoR2.Projectile.ProjectileController).GetField("ghostPrefabAddress")?.SetValue(controller,null);
            controller.ghostPrefab=ghost; var reference=typeof(RoR2.Projectile.ProjectileController).GetField("ghostAssetOrDirectReference",BindingFlags.Instance|BindingFlags.NonPublic)?.GetValue(controller);
            reference?.GetType().GetProperty("directRef")?.SetValue(reference,ghost,null);
        }
        /// <summary>
        /// Charge is clamped to 0–1 and mapped to one of 17 slots. For example, 0.5 gives slot 8
        /// and 1.0 gives slot 16.
        /// </summary>
        public static GameObject ForCharge(float charge) { return variants[Mathf.RoundToInt(Mathf.Clamp01(charge)*16)]; }
        private static readonly GameObject[] variants=new GameObject[17];
    }

    public sealed class DannyBombTrail : MonoBehaviour
    {
        /// <summary>
        /// Below 0.35 the suffix is _sml, below 0.75 it is _med, and otherwise _lrg. Only meshes
        /// whose name contains deadpack_globules are toggled, including inactive children.
        /// </summary>
        public static void SelectModel(GameObject ghost,float charge)
        { var size=charge<.35f?"_sml":charge<.75f?"_med":"_lrg"; foreach(var mesh in ghost.GetComponentsInChildren<MeshRenderer>(true)) if(mesh.name.Contains("deadpack_globules"))mesh.enabled=mesh.name.EndsWith(size); }
        private void Start(){var trail=GetComponent<UnityEngine.TrailRenderer>(); if(trail)trail.Clear();}
    }

    public sealed class DannyRocketExplosion : MonoBehaviour
    {
        private RoR2.Projectile.ProjectileImpactExplosion explosion; private RoR2.Projectile.ProjectileController controller; private Rigidbody rigidbody; public float Charge = 1;
        private void Start(){explosion=GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();controller=GetComponent<RoR2.Projectile.ProjectileController>();rigidbody=GetComponent<Rigidbody>();explosion.OnProjectileExplosion+=OnExplosion;}
        /// <summary>
        /// On the server only, 5% of gravity is added each physics step.
        /// </summary>
        private void FixedUpdate(){ if(NetworkServer.active&&rigidbody)rigidbody.velocity+=Physics.gravity*.05f*Time.fixedDeltaTime; }
        private void OnExplosion(RoR2.BlastAttack attack,RoR2.BlastAttack.Result result)
        {
            if(!NetworkServer.active||!controller.owner)return; var owner=controller.owner.GetComponent<RoR2.CharacterBody>();
            // Marks are consumed before the line-of-sight and strength checks, so they are spent
            // even when no jump impulse follows.
            if(!owner||!owner.healthComponent.alive)return; DannySalvo.ConsumeMarks(owner,attack,result,Charge); var driver=owner.GetComponent<DannyBodyDriver>(); if(!driver)return;
            Vector3 core=owner.footPosition+Vector3.up*.7f;
            // A ray runs from the blast toward a point 0.7 units above Danny's feet, starting 0.08
            // units out and stopping 0.1 units short. Any world hit cancels the impulse. The ray
            // is skipped when the two points are within 0.1 units of each other.
            var away=core-attack.position;if(away.sqrMagnitude>.01f&&Physics.Raycast(attack.position+away.normalized*.08f,away.normalized,away.magnitude-.1f,(int)RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return;
            // The move speed ratio is current speed over base speed, with the divisor floored at
            // 0.1. Impulses with a magnitude below 0.1 are dropped.
            Vector3 impulse=DannyGunRules.RocketImpulse(core,attack.position,Charge,owner.moveSpeed/Mathf.Max(.1f,owner.baseMoveSpeed)); if(impulse.sqrMagnitude<.01f)return;
            if(owner.hasEffectiveAuthority){driver.ApplyRocketImpulse(impulse);var fire=owner.GetComponent<DannyJetpack>();if(fire)fire.PlayOneShot("deadpack_wpn_charged_hit_01");}
            else new DannyRocketImpulseMessage{BodyId=owner.GetComponent<NetworkIdentity>().netId,Impulse=impulse}.Send(R2API.Networking.NetworkDestination.Clients);
            Log.Message($"DANNY_ROCKET_JUMP: impulse={impulse}, selfDamage=0");
        }
        private void OnDestroy(){if(explosion)explosion.OnProjectileExplosion-=OnExplosion;}
    }

    public sealed class DannyRocketImpulseMessage : R2API.Networking.Interfaces.INetMessage
    {
        public NetworkInstanceId BodyId; public Vector3 Impulse;
        /// <summary>
        /// Writes fields in the order Deserialize reads them.
        /// </summary>
        public void Serialize(NetworkWriter writer){writer.Write(BodyId);writer.Write(Impulse);}        
        public void Deserialize(NetworkReader reader){BodyId=reader.ReadNetworkId();Impulse=reader.ReadVector3();}        
        /// <summary>
        /// The body must exist locally, belong to this client's authority, and be alive before the
        /// impulse is applied.
        /// </summary>
        public void OnReceived(){var obj=ClientScene.FindLocalObject(BodyId);if(!obj)return;var body=obj.GetComponent<RoR2.CharacterBody>();if(!body||!body.hasEffectiveAuthority||!body.healthComponent.alive)return;var driver=body.GetComponent<DannyBodyDriver>();if(driver)driver.ApplyRocketImpulse(Impulse);}        
    }
}
