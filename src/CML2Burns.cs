/*
 * Gives the transformed fireball burning ground. A cloned fireball explodes immediately if it
 * spawns touching terrain or a hostile hurt box. On server detonation over fairly flat ground, it
 * registers a burn field on its owner. The owner's CML2Burns keeps up to eight fields and, on a
 * shared interval, damages each target once from the strongest field reaching it. Prepare must run
 * before the prefab is used; its hook covers every impact explosion but acts only on those
 * carrying CML2Projectile.
 */
namespace EvriNia;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Networking=UnityEngine.Networking;
using MonoMod.RuntimeDetour;
using BepInEx.Configuration;
using System.Collections.Generic;
public static class CML2Fire{public static GameObject projectile;static MonoMod.RuntimeDetour.Hook detonateHook;
/// <summary>
/// The blast radius is the product of two config multipliers read once here, so later config
/// changes don't resize it.
/// </summary>
public static void Prepare(){projectile=R2API.PrefabAPI.InstantiateClone(SasukeKit.fire,"SasukeCML2Fireball",true);var e=(ProjectileExplosion)projectile.GetComponent<ProjectileImpactExplosion>();e.blastRadius=SasukeTuning.FireRadius.Value*CML2Tuning.FireRadius.Value;
var cml2Explosion=CML2Vfx.fireImpact;e.explosionEffect=cml2Explosion;var pc=projectile.GetComponent<ProjectileController>();var g=R2API.PrefabAPI.InstantiateClone(pc.ghostPrefab,"CML2FireballGhost",false);g.transform.localScale*=1.25f;pc.ghostPrefab=g;projectile.AddComponent<CML2Projectile>();EvriNia.Modules.Content.AddProjectilePrefab(projectile);
// The burn is laid down before the original Detonate runs; the detonated flag stops a repeat call
// from adding a second field.
detonateHook=new Hook(typeof(ProjectileImpactExplosion).GetMethod("Detonate",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic),(System.Action<System.Action<ProjectileImpactExplosion>,ProjectileImpactExplosion>)((o,s)=>{var c=s.GetComponent<CML2Projectile>();if(c&&Networking.NetworkServer.active&&!c.detonated)c.OnDetonate();o(s);}));}}
public sealed class CML2Projectile:MonoBehaviour{public bool detonated;ProjectileController pc;ProjectileDamage damage;
void Start(){pc=GetComponent<ProjectileController>();damage=GetComponent<ProjectileDamage>();if(!Networking.NetworkServer.active)return;
// A 0.13-radius world check or a 0.55-radius hostile overlap at spawn counts as an immediate hit,
// for projectiles spawned inside geometry or enemies.
bool ground=Physics.CheckSphere(transform.position,.13f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
var attacker=pc.owner?pc.owner.GetComponent<CharacterBody>():null;
if(!ground&&attacker)foreach(var c in Physics.OverlapSphere(transform.position,.55f,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var h=c.GetComponent<HurtBox>();if(SasukeCombat.AttackTarget(h,attacker)){ground=true;break;}}
if(ground)((ProjectileImpactExplosion)GetComponent<ProjectileImpactExplosion>()).Detonate();}
/// <summary>
/// A field is placed only if a ray from 0.5 above finds ground within 4.5 units whose normal has y
/// of at least 0.5, i.e. at most 60 degrees of slope; mid-air and wall hits leave no burn.
/// </summary>
public void OnDetonate(){if(detonated)return;detonated=true;if(!pc)pc=GetComponent<ProjectileController>();if(!damage)damage=GetComponent<ProjectileDamage>();if(!pc.owner)return;var p=transform.position;if(!Physics.Raycast(p+Vector3.up*.5f,Vector3.down,out var h,4.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||h.normal.y<.5f)return;
var burn=pc.owner.GetComponent<CML2Burns>()??pc.owner.AddComponent<CML2Burns>();
burn.Add(h.point,((ProjectileExplosion)GetComponent<ProjectileImpactExplosion>()).blastRadius,damage.damage,damage.crit,p);}}
public sealed class CML2Burns:MonoBehaviour{public struct Field{public Vector3 p;public float radius,end,damage;public bool crit;}
readonly List<Field> fields=new List<Field>();readonly Dictionary<HealthComponent,Field> hits=new Dictionary<HealthComponent,Field>();float nextTick;CharacterBody owner;
public void Add(Vector3 p,float radius,float impact,bool crit)=>Add(p,radius,impact,crit,p+Vector3.up*.3f);
public void Add(Vector3 p,float radius,float impact)=>Add(p,radius,impact,false);
/// <summary>
/// The tick is at least 0.1 s and the duration at least one tick. BurnFraction of the impact is
/// spread over the tick count: defaults of 6 s and 0.5 s give 12 ticks, so an impact of 100 burns
/// for 0.5·100/12 ≈ 4.17 per tick.
/// </summary>
public void Add(Vector3 p,float radius,float impact,bool crit,Vector3 source){owner=GetComponent<CharacterBody>();float tick=Mathf.Max(.1f,CML2Tuning.BurnTick.Value),duration=Mathf.Max(tick,CML2Tuning.BurnDuration.Value);
// The clock restarts only when no fields exist, so adding a field never delays an existing
// schedule.
if(fields.Count==0)nextTick=Time.fixedTime+tick;
// Caps the list at eight fields by dropping the oldest first.
if(fields.Count>=8)fields.RemoveAt(0);fields.Add(new Field{p=p,radius=radius,end=Time.fixedTime+duration,damage=impact*CML2Tuning.BurnFraction.Value/Mathf.Max(1,Mathf.RoundToInt(duration/tick)),crit=crit});
EffectManager.SpawnEffect(CML2Vfx.burningGround,new EffectData{origin=p,start=source,scale=radius,genericFloat=duration},true);}
/// <summary>
/// nextTick advances by a fixed step, not from now, so the schedule doesn't drift; after a long
/// gap, missed ticks run one per fixed update.
/// </summary>
void FixedUpdate(){if(!Networking.NetworkServer.active||!owner)return;float now=Time.fixedTime;if(now+.001f<nextTick)return;nextTick+=Mathf.Max(.1f,CML2Tuning.BurnTick.Value);hits.Clear();
// Shared hits deliberately use each target's greatest field score, not the sum of overlapping fields.
foreach(var f in fields){if(now>f.end+.025f)continue;
foreach(var c in Physics.OverlapSphere(f.p,f.radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var h=c.GetComponent<HurtBox>();if(!SasukeCombat.AttackTarget(h,owner))continue;
// Hurt boxes more than 2.5 units above or below the field centre, or blocked by world geometry
// from just above it, are skipped.
var closest=c.ClosestPoint(f.p);if(Mathf.Abs(closest.y-f.p.y)>2.5f)continue;
if(Physics.Linecast(f.p+Vector3.up*.2f,closest,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
if(!hits.TryGetValue(h.healthComponent,out var old)||f.damage>old.damage)hits[h.healthComponent]=f;}}
// Damage comes from the owner object with a proc coefficient of 0.05, and the global on-hit events
// are raised here after each hit.
foreach(var pair in hits){var h=pair.Key;var f=pair.Value;var info=new DamageInfo{attacker=gameObject,inflictor=gameObject,damage=f.damage,crit=f.crit,procCoefficient=.05f,position=h.body?h.body.corePosition:h.transform.position,damageType=DamageType.Generic};
h.TakeDamage(info);GlobalEventManager.instance.OnHitEnemy(info,h.gameObject);GlobalEventManager.instance.OnHitAll(info,h.gameObject);}
// Removal allows 1 ms of tolerance, while the skip check above allows 25 ms past the end, so a
// tick that falls on the end time still deals damage.
fields.RemoveAll(f=>now>=f.end-.001f);}}
public static class CML2Tuning{public static ConfigEntry<float> Duration,Cooldown,PrimaryDps,FireDamage,FireRadius,BurnDuration,BurnTick,BurnFraction,ChidoriDamage,ChidoriRadius,FullChargeChidoriRadius;
/// <summary>
/// Every entry binds in one shared section with the given default; e.g. BurnInterval 0.5 and
/// BurnDuration 6 give twelve burn ticks.
/// </summary>
public static void Init(ConfigFile c){Duration=F(c,"Duration",45);Cooldown=F(c,"CooldownAfterEnd",35);PrimaryDps=F(c,"PrimarySustainedMultiplier",1.75f);FireDamage=F(c,"FireballImpactMultiplier",2.5f);FireRadius=F(c,"FireballRadiusMultiplier",1.5f);BurnDuration=F(c,"BurnDuration",6);BurnTick=F(c,"BurnInterval",.5f);BurnFraction=F(c,"BurnTotalImpactFraction",.5f);ChidoriDamage=F(c,"ChidoriDamageMultiplier",2);ChidoriRadius=F(c,"ChidoriRadiusMultiplier",1.5f);FullChargeChidoriRadius=F(c,"FullChargeChidoriRadiusMultiplier",2);}
static ConfigEntry<float> F(ConfigFile c,string n,float v)=>c.Bind("Curse Mark Level 2",n,v,"CML2 only. Existing normal/Sharingan settings are unchanged.");}
