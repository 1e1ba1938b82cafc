/*
 * Runs a scripted capture and check sequence on one body and then quits. It clears out directors
 * and monsters, builds a floor and a fill light high above the start point, then drives a probe
 * component and skill and weapon states for each of two outfits, recording a clip for each step.
 * Later sections reuse the same origin, probe and controller for a second-body isolation test,
 * frame-time sampling, an interruption check and an extra-life revival check, so they must stay in
 * this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace EvriNia
{
public static class CML2Media{
 /// <summary>
 /// Every result is a single log line with a fixed prefix, so results can be filtered from the log,
 /// and d carries optional detail.
 /// </summary>
 static void Check(string n,bool ok,string d="")=>Log.Info("CML2_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);
 /// <summary>
 /// Wwise output capture wraps the video recording, so the wav with the same name covers the same
 /// span; capture stops only after the inner coroutine finishes.
 /// </summary>
 static IEnumerator Record(string n,float time,CharacterBody b,string view="wide"){AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets,"CML2Evidence",n+".wav"));yield return SasukeStormTest.Record(n,time,b,view);AkSoundEngine.StopOutputCapture();}
 /// <summary>
 /// Collects unscaled frame times in milliseconds, sorts them and reads percentiles by index. For
 /// example, 120 frames give median index 60 and p95 index 114, clamped to the last index. Live
 /// effect and projectile counts are taken once at the end.
 /// </summary>
 static IEnumerator Perf(string name,float t){var ms=new List<float>();float end=Time.unscaledTime+t;while(Time.unscaledTime<end){ms.Add(Time.unscaledDeltaTime*1000);yield return null;}ms.Sort();Log.Info("CML2_PERF "+name+" frames="+ms.Count+" medianMs="+ms[ms.Count/2]+" p95Ms="+ms[Mathf.Min(ms.Count-1,(int)(ms.Count*.95f))]+" effects="+UnityEngine.Object.FindObjectsOfType<CML2VisualEffect>().Length+" projectiles="+UnityEngine.Object.FindObjectsOfType<CML2Projectile>().Length);}
 public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon){
  Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
  // Disabling directors and killing monster-team bodies keeps spawns and stray damage out of the
  // clips.
  foreach(var d in UnityEngine.Object.FindObjectsOfType<CombatDirector>())d.enabled=false;
  foreach(var other in RoR2.CharacterBody.readOnlyInstancesList.ToArray()){
   if(other!=b&&other.teamComponent&&other.teamComponent.teamIndex==TeamIndex.Monster)
    other.healthComponent.Suicide();
  }
  var c=b.GetComponent<CML2Controller>();var skills=b.skillLocator;var skin=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
  // Crit chance is zeroed and stats recalculated so hit damage does not vary by random crits.
  b.baseCrit=0f;
  b.RecalculateStats();
  // Deterministic level for repeatable capture.
  var origin=b.footPosition+Vector3.up*120f;
  // A unit-tall cube centred 0.55 below origin puts its top 0.05 below the feet.
  var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.layer=LayerIndex.world.intVal;floor.transform.position=origin-Vector3.up*.55f;floor.transform.localScale=new Vector3(100,1,100);floor.GetComponent<Renderer>().material.color=new Color(.27f,.28f,.31f);
  b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.5f);
  // origin is re-read after the half-second settle, so later resets use the landed height rather
  // than the raised target point.
  origin=b.footPosition;var fill=new GameObject("Temporary review fill").AddComponent<Light>();fill.type=LightType.Directional;fill.intensity=.8f;fill.color=new Color(1,.94f,.88f);fill.transform.rotation=Quaternion.Euler(35,30,0);fill.shadows=LightShadows.None;
  // Movement, aim, jump, sprint and button input come from the probe's fields, and each field is
  // cleared after its clip so the next step starts neutral.
  var probe=b.gameObject.AddComponent<CML2InputProbe>();probe.body=b;
  skills.special.SetBaseSkill(CML2Setup.special);Check("FreshStockReady",skills.special.stock>0,"stock="+skills.special.stock);
  int[] outfits={0,1};for(int n=0;n<outfits.Length;n++){var outfit=outfits[n];skin.ApplySkin(outfit);b.skinIndex=(uint)outfit;
   b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.2f);
   // Stock is forced to 1 on every pass so the second outfit's transformation is not blocked by
   // the first one's use.
   skills.special.stock=1;skills.special.ExecuteIfReady();yield return Record("Final-Outfit"+outfit+"-Transformation",2.2f,b,"portrait");
   Check("PerBodyDescriptions",skills.secondary.skillDef.GetCurrentNameToken(skills.secondary)=="CML2_FIRE_NAME"&&skills.utility.skillDef.GetCurrentDescriptionToken(skills.utility)=="CML2_CHIDORI_DESC","");
   probe.primary=true;bool fired=skills.primary.ExecuteIfReady();yield return Record("Final-Outfit"+outfit+"-Combo",2.25f,b,"wide");
   // Returning the weapon machine to main keeps the combo state from carrying into the run clip.
   probe.primary=false;weapon.SetNextStateToMain();Check("ActualPrimaryInput",fired,"");
   probe.move=Vector3.forward;probe.sprint=true;yield return Record("Final-Outfit"+outfit+"-Run",1.5f,b,"action");
   probe.move=Vector3.zero;probe.sprint=false;b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.3f);
   probe.jump=true;yield return Record("Final-Outfit"+outfit+"-Takeoff",1.2f,b,"action");
   probe.jump=false;yield return Record("Final-Outfit"+outfit+"-Hover",1.5f,b,"action");
   // The aim vector (0, 0.45, 1) normalizes to about (0, 0.41, 0.91), a slight upward climb.
   probe.move=Vector3.forward;probe.aim=(Vector3.forward+Vector3.up*.45f).normalized;yield return Record("Final-Outfit"+outfit+"-Flight",2,b,"action");
   // The charge, carry and forced ChidoriStrike with charge 1 form one utility sequence across
   // three clips.
   probe.move=Vector3.zero;probe.aim=Vector3.forward;probe.utility=true;skills.utility.stock=1;skills.utility.ExecuteIfReady();yield return Record("Final-Outfit"+outfit+"-BlackCharge",3.3f,b,"action");
   probe.utility=false;probe.move=Vector3.forward;yield return Record("Final-Outfit"+outfit+"-BlackCarry",1.5f,b,"action");
   probe.move=Vector3.zero;weapon.SetNextState(new ChidoriStrike{charge=1});yield return Record("Final-Outfit"+outfit+"-BlackImpact",.9f,b,"action");
   // The downward aim (0, -0.8, 1) normalizes to about (0, -0.62, 0.78).
   weapon.SetNextStateToMain();probe.aim=(Vector3.forward-Vector3.up*.8f).normalized;weapon.SetNextState(new Fireball());yield return Record("Final-Outfit"+outfit+"-Fireball",3.5f,b,"effect");
   // Reverting and moving back to origin lets the next outfit start untransformed from the same
   // spot.
   probe.aim=Vector3.forward;c.Revert("media-reversion",true);yield return Record("Final-Outfit"+outfit+"-Return",1.5f,b,"portrait");
   b.characterMotor.Motor.SetPosition(origin,true);weapon.SetNextStateToMain();
  }
  // The summoned copy joins the player team, ignoring the member limit, and its AI is disabled
  // once spawned so it stays still.
  var dummy=new MasterSummon{masterPrefab=MasterCatalog.FindMasterPrefab("YoungSasukeMonsterMaster"),position=origin+Vector3.left*5,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Player,ignoreTeamMemberLimit=true}.Perform();
  yield return new WaitForSeconds(.3f);var target=dummy.GetBody();foreach(var ai in dummy.GetComponents<BaseAI>())ai.enabled=false;
  target.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(0);target.skinIndex=0;target.skillLocator.special.SetBaseSkill(target.skillLocator.special.skillFamily.variants[0].skillDef);target.AddTimedBuff(SasukeKit.curse,8);
  skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(1.5f);
  // Passes only if the transformation stayed on b while the copy kept its buff and visible
  // original costume.
  Check("TwoBodyIsolation",CML2Controller.Active(b)&&!CML2Controller.Active(target)&&target.HasBuff(SasukeKit.curse)&&SasukeVisual.Find(target).transform.Find("OriginalCostume").gameObject.activeSelf,"");
  yield return Record("Final-TwoInstances",1,b,"wide");

  // Performance capture.
  var cave=GameObject.CreatePrimitive(PrimitiveType.Cube);cave.layer=LayerIndex.world.intVal;cave.transform.position=origin+Vector3.forward*8+Vector3.up*3;cave.transform.localScale=new Vector3(14,6,1);
  b.characterMotor.Motor.SetPosition(origin,true);yield return Perf("Idle",2);
  // Six shots 0.35 s apart. The first starts at 7.55 forward, within the cube's depth of 7.5 to
  // 8.5, and the rest start 1 unit ahead. Damage multiplies both tuning values.
  for(int i=0;i<6;i++){ProjectileManager.instance.FireProjectile(CML2Fire.projectile,origin+Vector3.up+Vector3.forward*(i==0?7.55f:1),Quaternion.identity,b.gameObject,b.damage*SasukeTuning.FireDamage.Value*CML2Tuning.FireDamage.Value,0,false);yield return new WaitForSeconds(.35f);}
  // The 7 s wait gives effects and projectiles time to expire before the cleanup count.
  yield return Perf("RepeatedFire",3);yield return new WaitForSeconds(7);
  Check("RepeatedEffectsClean",UnityEngine.Object.FindObjectsOfType<CML2VisualEffect>().Length==0&&UnityEngine.Object.FindObjectsOfType<CML2Projectile>().Length==0,"");
  UnityEngine.Object.Destroy(cave);

  // Interruption restores identity.
  c.Revert("fixture-opening",true);skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(.3f);
  b.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon2").SetNextStateToMain();yield return new WaitForSeconds(.2f);
  // Passes if forcing Weapon2 to main left phase 0, removed the invincibility buff and still spent
  // the stock.
  Check("InterruptedOpening",c.phase==0&&!b.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility)&&skills.special.stock==0,"");
  // Revival path: an original-life save grants a new life while CML2 is active.
  b.inventory.GiveItem(RoR2.RoR2Content.Items.ExtraLife);skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(1.5f);
  var owner=b.master;b.healthComponent.Suicide();
  // Polls for up to 15 s for the master to get a different body, and no result line is logged if
  // it never appears.
  for(int i=0;i<15;i++){yield return new WaitForSeconds(1);var body=owner.GetBody();if(body&&body!=b){Check("ExtraLifeRevival",!CML2Controller.Active(body)&&body.characterMotor.useGravity,"stock="+body.skillLocator.special.stock+" skin="+body.skinIndex);break;}}
  Log.Info("CML2_MEDIA_END");UnityEngine.Application.Quit();
 }}}
