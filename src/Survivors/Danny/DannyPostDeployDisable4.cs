/*
 * Server-side salvo mines fly on a curved, wobbling arc from the owner's jetpack nozzle to the
 * ground below their spawn point, then sit armed and explode when an enemy is in clear sight
 * within the blast radius. Landing, detonation and fizzling are sent to clients as a
 * DannySalvoFxMessage, whose Kind byte chooses between adding a radius ring, removing it, marking
 * a target and which sound the local owner hears. DannySalvoPreview draws ground rings, both as a
 * three-ring placement aid and as per-mine rings kept in a static dictionary keyed by network id.
 * DannySalvoMarkedVisual keeps a camera-facing icon above a body while it is refreshed or holds
 * the mark buff.
 */
namespace EvriNia.Survivors.Danny;

using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The counters and the active list are static and shared by every mine, so a new mine can find the
/// older mines of the same owner.
/// </summary>
public sealed class DannySalvoMine:MonoBehaviour{
public static int SpawnedCount;
public static int DetonatedCount;
/// <summary>
/// Reused buffer for overlap checks; colliders beyond the 48th in one check are ignored.
/// </summary>
private readonly Collider[] nearby=new Collider[48];
private ProjectileController controller;private ProjectileDamage damage;private TeamFilter team;
private CharacterBody owner;
/// <summary>
/// age counts flight time, groundAge counts time since landing, and scan is the countdown to the
/// next proximity check.
/// </summary>
private float age,groundAge,scan;
private bool grounded,finished;
private Vector3 launch,destination,previous;
private float travel;
public bool Grounded=>grounded;
private static readonly List<DannySalvoMine> active=new();
private NetworkInstanceId Id=>GetComponent<NetworkIdentity>().netId;

private void Start(){
 controller=GetComponent<ProjectileController>();damage=GetComponent<ProjectileDamage>();team=GetComponent<TeamFilter>();
 // Everything after this runs only on the server, and FixedUpdate returns early on clients too, so
 // clients never move or trigger a mine.
 if(!NetworkServer.active)return;
 owner=controller.owner?controller.owner.GetComponent<CharacterBody>():null;
 active.Add(this);SpawnedCount++;
 Log.Message("DANNY_MINE_SPAWN: position="+transform.position+", team="+team.teamIndex);
 launch=owner?owner.corePosition+Vector3.up*0.7f:transform.position;
 if(owner&&owner.modelLocator&&owner.modelLocator.modelTransform){
  // The nozzle alternates on the global spawn count, which was already incremented above: the
  // first mine (count 1) uses the right side and the second uses the left.
  Transform nozzle=owner.modelLocator.modelTransform.GetComponentsInChildren<Transform>()
   .FirstOrDefault(t=>t.name==(SpawnedCount%2==0?"jetpack_nosecone_end_L":"jetpack_nosecone_end_R"));
  if(nozzle)launch=nozzle.position;
 }
 // With no world surface within 120 units below, the mine finishes without exploding and the owner
 // gets kind 3.
 if(!Physics.Raycast(transform.position,Vector3.down,out RaycastHit hit,120f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
  Finish(false);else{
  destination=hit.point+Vector3.up*0.7f;
  Log.Message("DANNY_MISSILE_PATH: launch="+launch+", destination="+destination);
  // Flight time is distance over 45, clamped: 20 units gives 0.44, raised to 0.6 s; 90 units gives
  // 2, capped at 1.5 s.
  travel=Mathf.Clamp(Vector3.Distance(launch,destination)/45f,0.6f,1.5f);
  transform.position=previous=launch;
  // This mine is already in the list, so a thirteenth live mine fizzles the earliest one still
  // listed.
  var extra=active.Where(m=>m&&m.controller&&m.controller.owner==controller.owner).ToArray();
  if(extra.Length>12)extra[0].Finish(false);
 }}
private void FixedUpdate(){
 if(!NetworkServer.active||finished)return;
 if(!owner||!owner.healthComponent||!owner.healthComponent.alive){Finish(false);return;}
 age+=Time.fixedDeltaTime;
 if(!grounded){
  // Quadratic Bezier; the control point is the midpoint raised by a quarter of the distance,
  // clamped to 3..12, so a 20-unit path peaks on a point 5 units up.
  float progress=Mathf.Clamp01(age/travel),arc=1f-progress;
  Vector3 eased=arc*arc*launch+2f*arc*progress*((launch+destination)*.5f+Vector3.up*Mathf.Clamp((destination-launch).magnitude*.25f,3f,12f))+progress*progress*destination;
  // The horizontal side vector vanishes for near-vertical paths, so world right is used instead.
  Vector3 side=Vector3.Cross((destination-launch).normalized,Vector3.up);if(side.sqrMagnitude<.1f)side=Vector3.right;
  // Side wobble of four full cycles per flight, phase-shifted by instance id and scaled by
  // sin(progress·π), so it is zero at launch and landing, with amplitude 0.65.
  Vector3 next=eased+side.normalized*Mathf.Sin(progress*Mathf.PI*8f+GetInstanceID())*Mathf.Sin(progress*Mathf.PI)*.65f;
  Vector3 step=next-transform.position;
  // A steep hit (normal y under 0.35, such as walls) explodes on contact; a flatter hit becomes
  // the new destination, 0.7 off the surface, and the mine lands this tick.
  if(step.sqrMagnitude>.001f&&Physics.SphereCast(transform.position,.15f,step.normalized,out RaycastHit surface,step.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){
   if(surface.normal.y<.35f){transform.position=surface.point;Finish(true);return;}
   destination=surface.point+surface.normal*.7f;progress=1f;
  }
  if(step.sqrMagnitude>.001f)transform.rotation=Util.QuaternionSafeLookRotation(step.normalized);
  transform.position=progress>=1f?destination:next;
  // Kind 0 tells clients to draw an armed radius ring at the landing point.
  if(progress>=1f){transform.rotation=Util.QuaternionSafeLookRotation(Vector3.down);grounded=true;DannySalvoFxMessage.SendFx(owner.gameObject,Id,transform.position,0);}
  return;
 }
 groundAge+=Time.fixedDeltaTime;
 // Expiry after landing explodes rather than fizzles.
 if(groundAge>=DannySalvoTuning.Lifetime){Finish(true);return;}
 if(groundAge<DannySalvoTuning.ArmSeconds)return;
 // scan starts at zero, so the first check runs on the first armed tick, then every 0.08 s.
 scan-=Time.fixedDeltaTime;if(scan>0)return;scan=.08f;
 int count=Physics.OverlapSphereNonAlloc(transform.position,DannySalvoTuning.Radius,nearby,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
 for(int i=0;i<count;i++){
  HurtBox box=nearby[i].GetComponent<HurtBox>();CharacterBody body=box&&box.healthComponent&&box.healthComponent.alive?box.healthComponent.body:null;
  if(!body||!body.teamComponent||body.teamComponent.teamIndex==team.teamIndex)continue;
  Vector3 ray=body.corePosition-(transform.position+Vector3.up*.2f);
  // Fires when the target's core is practically at the mine or when no world geometry lies between
  // it and a point 0.2 above the mine; one such enemy is enough.
  if(ray.sqrMagnitude<=.01f||!Physics.Raycast(transform.position+Vector3.up*.2f,ray.normalized,ray.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){Finish(true);break;}
 }
}

/// <summary>
/// The finished flag makes this run once. Without an owner, nothing is fired and no message is
/// sent.
/// </summary>
private void Finish(bool explode){
 if(finished)return;
 finished=true;
 Log.Message("DANNY_MISSILE_FINISH: age="+age+", position="+transform.position+", explode="+explode);
 if(explode&&owner){
  DetonatedCount++;
  // No falloff, so every body in the radius takes the full projectile damage, with proc
  // coefficient 0.6.
  var result=new BlastAttack{attacker=owner.gameObject,inflictor=gameObject,teamIndex=team.teamIndex,position=transform.position,radius=DannySalvoTuning.Radius,baseDamage=damage.damage,crit=damage.crit,procCoefficient=.6f,baseForce=150f,attackerFiltering=AttackerFiltering.NeverHitSelf,falloffModel=BlastAttack.FalloffModel.None}.Fire();
  // Each distinct living victim gets a DannySalvoMark, or reuses its existing one, tied to the
  // owner.
  if(result.hitPoints!=null)foreach(HealthComponent victim in result.hitPoints.Where(h=>h.hurtBox).Select(h=>h.hurtBox.healthComponent).Where(h=>h&&h.alive).Distinct())(victim.GetComponent<DannySalvoMark>()??victim.gameObject.AddComponent<DannySalvoMark>()).Apply(owner.gameObject);
  GameObject fx=DannyOriginalEffects.ChargeImpactPrefab;if(fx)EffectManager.SpawnEffect(fx,new EffectData{origin=transform.position,scale=DannySalvoTuning.Radius},true);
  // Kind 2 when the blast hit something, else 1; clients remove the ring for both.
  DannySalvoFxMessage.SendFx(owner.gameObject,Id,transform.position,result.hitCount>0?(byte)2:(byte)1);
 }else if(owner)DannySalvoFxMessage.SendFx(owner.gameObject,Id,transform.position,3);
 NetworkServer.Destroy(gameObject);
}
/// <summary>
/// Keeps the shared list free of destroyed mines.
/// </summary>
private void OnDestroy()=>active.Remove(this);
}

public sealed class DannySalvoFxMessage:INetMessage{
public NetworkInstanceId Owner,Mine;public Vector3 Position;public byte Kind;
public static void SendFx(GameObject owner,NetworkInstanceId mine,Vector3 point,byte kind){
 new DannySalvoFxMessage{Owner=owner.GetComponent<NetworkIdentity>().netId,Mine=mine,Position=point,Kind=kind}.Send(NetworkDestination.Clients);
}
/// <summary>
/// Deserialize must read the fields in the same order Serialize writes them.
/// </summary>
public void Serialize(NetworkWriter writer){writer.Write(Owner);writer.Write(Mine);writer.Write(Position);writer.Write(Kind);}
public void Deserialize(NetworkReader reader){Owner=reader.ReadNetworkId();Mine=reader.ReadNetworkId();Position=reader.ReadVector3();Kind=reader.ReadByte();}
public void OnReceived(){
 // Kind 5 treats Mine as the id of the object to mark and does nothing else.
 if(Kind==5){
  var target=ClientScene.FindLocalObject(Mine);if(target)(target.GetComponent<DannySalvoMarkedVisual>()??target.AddComponent<DannySalvoMarkedVisual>()).Refresh();return;
 }
 // Every kind other than 0 removes the ring registered for that id.
 if(Kind==0)DannySalvoPreview.RegisterMine(Mine,Position);else DannySalvoPreview.RemoveMine(Mine);
 GameObject owner=ClientScene.FindLocalObject(Owner);var jet=owner?owner.GetComponent<DannyJetpack>():null;
 // Sounds play only on the client that owns the jetpack.
 if(!jet||!jet.IsLocal)return;
 if(Kind==0)jet.PlayOneShot("deadpack_salvo_proj_lodge_ground_01");
 if(Kind==1||Kind==2)jet.PlayOneShot("deadpack_salvo_impact_01");
 if(Kind==2)jet.PlayOneShot("deadpack_salvo_hit_01");
 if(Kind==4)jet.PlayOneShot("deadpack_salvo_mark_proc_01");
}
}

public sealed class DannySalvoMarkedVisual:MonoBehaviour{
private CharacterBody body;private GameObject icon;private Material material;private float refreshed;
public void Refresh()=>refreshed=Time.time;
private void Start(){
 body=GetComponent<CharacterBody>();icon=new GameObject("Danny Salvo Mark");
 SpriteRenderer renderer=icon.AddComponent<SpriteRenderer>();renderer.sprite=DannySalvo.MarkIcon;
 material=new Material(DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame"));material.mainTexture=DannySalvo.MarkIcon.texture;
 renderer.sharedMaterial=material;
}
private void LateUpdate(){
 // Ends once the body is gone or dead, or when 0.5 s have passed since the last refresh and the
 // body lacks the mark buff.
 if(!body||!body.healthComponent.alive||(Time.time-refreshed>.5f&&!body.HasBuff(DannySalvo.Mark))){Destroy(this);return;}
 if(!icon)return;
 icon.transform.position=body.corePosition+Vector3.up*(body.radius+1f);
 Camera camera=Camera.main;if(camera)icon.transform.rotation=camera.transform.rotation;
}
/// <summary>
/// The icon and the cloned material belong to this component, so they are destroyed with it.
/// </summary>
private void OnDestroy(){
 if(icon)Destroy(icon);
 if(material)Destroy(material);
}
}

public sealed class DannySalvoPreview:MonoBehaviour{
/// <summary>
/// A negative lifetime means the object never destroys itself; only mine rings set one.
/// </summary>
private float lifetime=-1f;private LineRenderer[] rings;private Material material;
private static readonly Dictionary<NetworkInstanceId,GameObject> mines=new();
private void Initialize(int count){
 material=new Material(DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame"));material.mainTexture=Texture2D.whiteTexture;
 rings=new LineRenderer[count];
 for(int ringIndex=0;ringIndex<count;ringIndex++){
  GameObject ringObject=new("Salvo radius");ringObject.transform.SetParent(transform,false);
  LineRenderer ring=ringObject.AddComponent<LineRenderer>();rings[ringIndex]=ring;ring.sharedMaterial=material;
  ring.useWorldSpace=false;ring.loop=true;ring.positionCount=48;ring.widthMultiplier=.07f;
  ring.startColor=ring.endColor=new Color(1f,.65f,.1f,.65f);
  // 48 local-space points on a circle of the blast radius; loop closes the ring.
  for(int index=0;index<48;index++){
   float angle=index*Mathf.PI*2f/48;
   ring.SetPosition(index,new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*DannySalvoTuning.Radius);
  }
 }
}
public void Place(Vector3 centre,Vector3 direction,bool valid){
 if(rings==null)Initialize(3);
 // Rings sit at -Spacing, 0 and +Spacing along the horizontal part of direction, falling back to
 // world forward when direction is nearly vertical.
 Vector3 back=Vector3.ProjectOnPlane(direction,Vector3.up).normalized;if(back.sqrMagnitude<.1f)back=Vector3.forward;
 for(int ringIndex=0;ringIndex<3;ringIndex++){
  Vector3 ground=centre+back*((ringIndex-1)*DannySalvoTuning.Spacing);
  // Each ring snaps to ground found from 8 units above; on a miss, it keeps the unsnapped point.
  if(Physics.Raycast(ground+Vector3.up*8f,Vector3.down,out RaycastHit hit,120f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))ground=hit.point;
  rings[ringIndex].transform.position=ground+Vector3.up*.12f;
  rings[ringIndex].enabled=valid;
 }
}
public static void RegisterMine(NetworkInstanceId id,Vector3 position){
 // Removing first means a repeated id replaces its old ring instead of leaking it.
 RemoveMine(id);
 GameObject owner=new("Danny armed mine radius");owner.transform.position=position;
 // The ring outlives the mine by 0.5 s, so it still disappears if no removal message arrives.
 var preview=owner.AddComponent<DannySalvoPreview>();preview.Initialize(1);preview.lifetime=DannySalvoTuning.Lifetime+.5f;
 mines[id]=owner;
}
public static void RemoveMine(NetworkInstanceId id){
 if(mines.TryGetValue(id,out GameObject owner)){if(owner)Destroy(owner);mines.Remove(id);}
}
private void Update(){
 if(lifetime<0)return;
 lifetime-=Time.deltaTime;if(lifetime<=0)Destroy(gameObject);
}
private void OnDestroy(){
 if(material)Destroy(material);
 // Drops entries for this object and for already-destroyed objects, so rings that expired on their
 // own leave no stale keys.
 foreach(NetworkInstanceId id in mines.Where(p=>p.Value==gameObject||!p.Value).Select(p=>p.Key).ToArray())mines.Remove(id);
}
}
