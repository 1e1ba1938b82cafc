/*
 * Runs a scripted series of checks on the body's special ability, logs each as PASS or FAIL, then
 * quits the application. Run must be started as a coroutine with the player body and its weapon
 * state machine. It turns off combat directors and lifts the body onto a large cube floor 100
 * units up, and most steps return to that origin. Begin gives each later check a freshly activated
 * special. One TakeDamage hook shares hits, loss and watched with the sweep loop. The last steps
 * depend on their order: items, override, death, respawn, then a stage advance that replaces the
 * body.
 */
using BepInEx;
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using RoR2;
using UnityEngine;
using KinematicCharacterController;
using EntityStates;
using RoR2.UI;
using RoR2.Skills;
using RoR2.CharacterAI;
using R2API.Utils;
namespace EvriNia { public static class CML2Revision02Edges {
 /// <summary>
 /// Every result line reads "R02_CHECK name PASS|FAIL detail", and the detail is empty unless one
 /// is passed.
 /// </summary>
 static void Check(string n,bool ok,string d="")=>Log.Info("R02_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);
 /// <summary>
 /// Stock is refilled to maxStock after the revert so ExecuteIfReady can fire even when an earlier
 /// step drained it; the 1.4 s wait lets the activation settle.
 /// </summary>
 static IEnumerator Begin(CharacterBody b){b.GetComponent<CML2Controller>().Revert("edge-reset",true);b.skillLocator.special.stock=b.skillLocator.special.maxStock;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);}
 public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon){
  Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"R02Evidence"));Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
  // Logs the loaded assembly's path and its SHA-256 as dash-free hex, which ties each log to the
  // exact binary that ran.
  using(var sha=SHA256.Create())Log.Info("R02_FINAL_LOADED dll="+typeof(HenryPlugin).Assembly.Location+" sha256="+BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(typeof(HenryPlugin).Assembly.Location))).Replace("-",""));
  // Disabling every CombatDirector stops them running, so no spawns interfere with the checks.
  foreach(var atk in UnityEngine.Object.FindObjectsOfType<CombatDirector>())atk.enabled=false;
  var ctl=b.GetComponent<CML2Controller>();var visual=SasukeVisual.Find(b);var skills=b.skillLocator;
  skills.special.SetBaseSkill(CML2Setup.special);
  var input=b.gameObject.AddComponent<CML2InputProbe>();input.body=b;
  Vector3 origin=b.footPosition+Vector3.up*100f;
  var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.layer=LayerIndex.world.intVal;
  // The cube is 1 unit thick and centred 0.55 below origin, so its top sits at origin minus 0.05,
  // just under the feet.
  floor.transform.position=origin-Vector3.up*.55f;floor.transform.localScale=new Vector3(200,1,200);
  b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.5f);
  // Origin is re-read after the body settles; two short jump presses 0.05 s apart make a jump and
  // then a second, airborne jump.
  origin=b.footPosition;input.jump=true;yield return new WaitForSeconds(.04f);input.jump=false;yield return new WaitForSeconds(.05f);input.jump=true;yield return new WaitForSeconds(.04f);input.jump=false;
  Check("NormalFlipPlayback",visual.current=="DoubleJump_Flip" && visual.player.IsPlaying("DoubleJump_Flip"),"current="+visual.current);
  yield return CML2Revision02Test.RecordComparison("Final-NormalJumpFlip",.5f,b);
  b.characterMotor.Motor.SetPosition(origin,true);b.characterMotor.velocity=Vector3.down*2;yield return new WaitForSeconds(.5f);
  // For outfits 0 and 1 the skin and skinIndex are both set, then game audio is captured to a
  // per-outfit wav around one activation.
  int[] outfits=new[]{0,1}; for(int oi=0;oi<outfits.Length;oi++){int outfit=outfits[oi];
   b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(outfit);
   b.skinIndex=(uint)outfit;
   AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets,"R02Evidence","FrozenBuild-Outfit"+outfit+"-GameOutput.wav"));
   // Stock is forced to 1 so the activation can fire after the previous outfit's revert.
   yield return new WaitForSeconds(.6f);skills.special.stock=1;skills.special.ExecuteIfReady();
   yield return CML2Revision02Test.RecordComparison("FrozenBuild-Outfit"+outfit+"-Activation",4,b);
   AkSoundEngine.StopOutputCapture();ctl.Revert("audio-outfit",true);yield return new WaitForSeconds(.2f);
  }
  int hits=0;float loss=0;HealthComponent watched=null;
  // Health is read before orig runs, so loss is the real drop. A hit counts only when the target
  // is watched and the attacker is this body, and watched stays null until the first sweep.
  On.RoR2.HealthComponent.TakeDamage+=(orig,h,info)=>{float before=h.health;orig(h,info);if(h==watched && info.attacker==b.gameObject){hits++;loss+=before-h.health;Log.Info("R02_EDGE_DAMAGE hits="+hits+" raw="+info.damage+" proc="+info.procCoefficient+" rejected="+info.rejected);}};
  string[] targets={"WispMaster","BeetleQueenMaster"};
  foreach(string target in targets){
  // Vertical offsets of the dash start relative to the target's hurtbox centre.
  float[] heights={-8,0,8};
  for(int hi=0;hi<heights.Length;hi++){float height=heights[hi];
   weapon.SetNextStateToMain();input.move=Vector3.zero;input.sprint=false;input.jump=false;
   b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.2f);
   yield return Begin(b);input.jump=true;yield return new WaitForSeconds(.4f);input.jump=false;
   // A missing prefab logs a FAIL and skips that height.
   var prefab=MasterCatalog.FindMasterPrefab(target);Check("TargetPrefab_"+target,prefab!=null);if(prefab==null)continue;
   var summon=new MasterSummon{masterPrefab=prefab,position=origin+Vector3.up*25+Vector3.forward*15,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();yield return new WaitForSeconds(.25f);
   var dummy=summon.GetBody();foreach(var ai in summon.GetComponents<BaseAI>())ai.enabled=false;
   // 100000 health with no regen or armor keeps the dummy alive, so loss reflects only this body's
   // damage.
   dummy.baseMaxHealth=100000;dummy.baseRegen=0;dummy.baseArmor=0;dummy.RecalculateStats();dummy.healthComponent.health=100000;
   // Disabling its motors, with RigidbodyMotor matched by type name, keeps the dummy hanging in
   // place.
   if(dummy.characterMotor)dummy.characterMotor.enabled=false;foreach(var m in dummy.GetComponents<MonoBehaviour>())if(m.GetType().Name=="RigidbodyMotor")m.enabled=false;
   Vector3 center=dummy.mainHurtBox.transform.position;
   // The start is 11 units behind the centre plus the height; for height 8 that is centre minus 11
   // forward plus 8 up.
   Vector3 start=center-Vector3.forward*11+Vector3.up*height;b.characterMotor.Motor.SetPosition(start,true);b.characterMotor.Motor.ForceUnground();b.characterMotor.velocity=Vector3.zero;
   // The counters are reset just before the carry state starts, so only this dash is counted.
   input.aim=(center-b.corePosition).normalized;input.move=Vector3.forward;input.sprint=true;watched=dummy.healthComponent;hits=0;loss=0;
   weapon.SetNextState(new ChidoriCarry{charge=1});yield return new WaitForSeconds(2.5f);
   // Passes only on exactly one hit with positive loss; two hits from one dash fail.
   Check("SprintSweep_"+target+"_height"+height,hits==1 && loss>0,"hits="+hits+" loss="+loss+" flight="+ctl.ActiveFlight+" state="+weapon.state.GetType().Name);
   input.move=Vector3.zero;weapon.SetNextStateToMain();if(dummy)UnityEngine.Object.Destroy(dummy.gameObject);UnityEngine.Object.Destroy(summon.gameObject);yield return new WaitForSeconds(.1f);
  }
  }
  input.move=Vector3.zero;input.sprint=false;input.aim=Vector3.forward;input.jump=false;
  // Expiry is forced while the weapon machine sits in each of these states.
  string[] ownerStates={"charge","carry","cast","melee"};
  foreach(string ownerState in ownerStates){
  yield return Begin(b);
  b.characterMotor.Motor.SetPosition(origin+Vector3.up*12,true);b.characterMotor.Motor.ForceUnground();input.jump=true;yield return new WaitForSeconds(.35f);input.jump=false;
  input.utility=ownerState=="charge";
  weapon.SetNextState(ownerState=="charge"?(EntityStates.EntityState)new ChidoriCharge():ownerState=="carry"?(EntityStates.EntityState)new ChidoriCarry{charge=.5f}:ownerState=="cast"?(EntityStates.EntityState)new Fireball():new CML2Melee());
  // endAt is set 0.25 s ahead and the 0.5 s wait makes sure expiry has passed.
  ctl.endAt=CML2Controller.Now+.25f;yield return new WaitForSeconds(.5f);
  Check("ExpiryCleanup_"+ownerState,!ctl.ActiveFlight && !ctl.Transformed && b.characterMotor.useGravity && !b.HasBuff(CML2Setup.buff));
  input.utility=false;weapon.SetNextStateToMain();
  }
  b.characterMotor.Motor.SetPosition(origin,true);yield return Begin(b);
  b.inventory.GiveItem(RoR2.DLC1Content.Items.EquipmentMagazineVoid,1);b.inventory.GiveItem(RoR2.RoR2Content.Items.AlienHead,1);yield return new WaitForSeconds(.3f);
  // Passes only if the items raise maxStock to 2, ExecuteIfReady refuses, and stock is unchanged.
  int beforeStock=skills.special.stock;Check("StockModifierNoRefresh",skills.special.maxStock==2 && !skills.special.ExecuteIfReady() && beforeStock==skills.special.stock,"recharge="+skills.special.finalRechargeInterval);
  // After stock and stopwatch are zeroed, the loop waits for one charge, or gives up at the
  // recharge time plus 1 s.
  ctl.Revert("modifier-end",true);skills.special.stock=0;skills.special.rechargeStopwatch=0;float cleanupRecharge=skills.special.finalRechargeInterval;float cleanupStart=CML2Controller.Now;
  while(skills.special.stock==0 && CML2Controller.Now-cleanupStart<cleanupRecharge+1)yield return null;
  // The refill must land within 0.08 s of finalRechargeInterval; for an interval of 8, elapsed
  // must fall between 7.92 and 8.08.
  Check("ModifiedRecharge",skills.special.stock==1 && Mathf.Abs((CML2Controller.Now-cleanupStart)-cleanupRecharge)<.08f,"elapsed="+(CML2Controller.Now-cleanupStart)+" expected="+cleanupRecharge);
  b.inventory.RemoveItem(RoR2.DLC1Content.Items.EquipmentMagazineVoid.itemIndex,1);b.inventory.RemoveItem(RoR2.RoR2Content.Items.AlienHead.itemIndex,1);
  yield return Begin(b);var original=skills.special.skillFamily.variants[0].skillDef;skills.special.SetSkillOverride(typeof(CML2Revision02Edges),original,GenericSkill.SkillOverridePriority.Replacement);yield return new WaitForSeconds(.2f);
  Check("SpecialReplacementCleanup",!ctl.ActiveFlight && !ctl.Transformed && b.characterMotor.useGravity);skills.special.UnsetSkillOverride(typeof(CML2Revision02Edges),original,GenericSkill.SkillOverridePriority.Replacement);
  // The master is kept because the body is gone after death.
  yield return Begin(b);var master=b.master;b.healthComponent.Suicide();yield return new WaitForSeconds(.15f);
  Check("DeathCleanup",ctl.phase==0 && !ctl.ActiveFlight && b.characterMotor.useGravity);yield return new WaitForSeconds(2);
  // After respawn the body is fetched again from the master.
  master.Respawn(origin,Quaternion.identity,false);yield return new WaitForSeconds(.8f);b=master.GetBody();
  Check("RespawnCleanup",b!=null && !CML2Controller.Active(b) && !CML2Controller.Flying(b) && b.characterMotor.useGravity);
  // Polls once a second, for up to 90 s, until the master has a body other than originalBody.
  yield return Begin(b);var originalBody=b;RoR2.Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("golemplains"));for(int i=0;i<90;i++){yield return new WaitForSeconds(1);var next=master?master.GetBody():null;if(next!=null&&next!=originalBody){b=next;break;}}
  yield return new WaitForSeconds(2);
  // The new stage's body must be inactive, obey gravity and start with zero special stock.
  Check("StageCleanup",b!=null && b!=originalBody && !CML2Controller.Active(b) && !CML2Controller.Flying(b) && b.characterMotor.useGravity && b.skillLocator.special.stock==0,"stock="+b.skillLocator.special.stock);
  // The end marker lets a log reader tell that the run finished.
  Log.Info("R02_EDGES_END");Application.Quit();
 }
}}
