/*
 * Runs one hit of a four-step melee combo as an entity state. Each step plays its clip, samples
 * hit points along a limb's animated path during a short contact window, and chains to the next
 * step if primary is held after contact. Step is serialized, so remote copies play the same swing.
 */
namespace EvriNia;
using EntityStates;
using RoR2;
using UnityEngine;
using System.Collections.Generic;
using Networking=UnityEngine.Networking;
public sealed class CML2Melee:BaseSkillState{
public int step;float speed,contact,chain,duration;bool queued,swingPlayed,contactPlayed;SasukeVisual visual;
readonly HashSet<HealthComponent> victims=new HashSet<HealthComponent>();
/// <summary>
/// The step weights 5, 6, 6.5 and 10 sum to 27.5, so a full combo deals the scaled base once; e.g.
/// the fourth hit carries 10/27.5, about 36% of it.
/// </summary>
public static float Coefficient(int step)=>(SasukeTuning.Punch.Value+SasukeTuning.Kick.Value+SasukeTuning.Heel.Value)/1.4f*2.2f*CML2Tuning.PrimaryDps.Value*(new[]{5f,6,6.5f,10})[Mathf.Clamp(step,0,3)]/27.5f;
string Clip=>"CML2_Primary"+(step+1);
string Limb=>step==1?"foot.R":step==2?"storm_00t0_l_whand":step==3?"storm_00t0_r_whand":"hand.R";
/// <summary>
/// Timings are 30 fps frame counts divided by attack speed. At speed 1, step 0 makes contact at
/// 5/30 ≈ 0.167 s, may chain at 0.433 s and ends at 0.633 s; the 0.1 floor keeps the division
/// bounded.
/// </summary>
public override void OnEnter(){base.OnEnter();speed=Mathf.Max(.1f,attackSpeedStat);chain=(new[]{13f,14,14,25})[step]/30/speed;duration=(step==3?25:(new[]{19f,20,20})[step])/30/speed;contact=(new[]{5f,7,7,10})[step]/30/speed;
visual=SasukeVisual.Find(characterBody);if(visual)visual.Play(Clip,speed,duration,true);characterBody.SetAimTimer(duration+1);}
public override void FixedUpdate(){base.FixedUpdate();
if(!CML2Controller.Active(characterBody)){if(isAuthority)outer.SetNextStateToMain();return;}
if(!swingPlayed&&fixedAge>=contact-.05f/speed){swingPlayed=true;CML2Wire.Melee(characterBody,2);}
if(fixedAge>=contact&&inputBank.skill1.down)queued=true;
// [a,b] is the slice of the last fixed step that overlaps the 1/15 s contact window. Four evenly
// spaced samples across it catch fast limbs between ticks, and victims keeps each target to one
// hit per step.
float a=Mathf.Max(contact,fixedAge-Time.fixedDeltaTime),b=Mathf.Min(contact+1f/15/speed,fixedAge);
if(b>=a&&fixedAge>=contact)for(int i=0;i<=3;i++){float anim=Mathf.Lerp(a,b,i/3f)*speed;Vector3 p=visual?visual.ContactPoint(Clip,Limb,anim):characterBody.corePosition+inputBank.aimDirection;
if(SasukeCombat.Hit(characterBody,p,SasukeTuning.MeleeRadius.Value,Coefficient(step),SasukeTuning.MeleeProc.Value,victims,false)&&Networking.NetworkServer.active){CML2Vfx.Emit(p,2);if(!contactPlayed){contactPlayed=true;CML2Wire.Melee(characterBody,(byte)(step==3?6:5));}}}
// Only steps 0–2 can chain; the fourth hit always ends in Idle once its duration passes.
if(isAuthority&&(fixedAge>=duration||(step<3&&queued&&fixedAge>=chain)))outer.SetNextState(step<3&&queued?new CML2Melee{step=step+1}:(EntityState)new Idle());}
public override void OnExit(){if(visual)visual.lockUntil=0;base.OnExit();}
public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
public override void OnSerialize(Networking.NetworkWriter w){base.OnSerialize(w);w.Write(step);}
public override void OnDeserialize(Networking.NetworkReader r){base.OnDeserialize(r);step=r.ReadInt32();}}
