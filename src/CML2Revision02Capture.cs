/*
 * Runs a scripted capture coroutine. It builds a private floor high above the map and puts each of
 * two skins through transformation, flight and carry recordings while capturing game audio. For
 * each flight and carry pose it records once with the reference pose loaded from JSON and once
 * with the current pose. It then checks that a carry dash hits a pinned wisp exactly once, and
 * plays two combo sets at two attack speeds against a spawned dummy before quitting. Results go to
 * the log as R02_CHECK lines, and recordings and audio go to evidence folders under the asset
 * directory. The body's CML2Controller, SasukeVisual and the input probe are looked up once at the
 * start and shared by every later phase, so they must exist when Run starts.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;
using EvriNia;

namespace EvriNia {
public static class CML2Revision02Capture {
  /// <summary>
  /// Writes one greppable log line per check with a PASS or FAIL token and optional detail. A
  /// failure is only logged and never stops the run.
  /// </summary>
  static void Check(string n,bool ok,string d=""){Log.Info("R02_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);}
  public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon){
    HealthComponent watched=null;int hits=0;
    // Logs a hash of the loaded plugin assembly so the evidence can be tied to the exact binary
    // that produced it.
    using(var sh=System.Security.Cryptography.SHA256.Create())Log.Info("R02_FROZEN_LOADED sha256="+BitConverter.ToString(sh.ComputeHash(File.ReadAllBytes(typeof(HenryPlugin).Assembly.Location))).Replace("-",""));
    Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"R02Evidence"));Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
    // Turning off directors and the colliders on map zones stops monster spawns and keeps the zone
    // triggers from acting on the body while it stands 300 units above the map.
    foreach(var e in UnityEngine.Object.FindObjectsOfType<CombatDirector>())e.enabled=false;
    foreach(var z in UnityEngine.Object.FindObjectsOfType<MapZone>()){var c=z.GetComponent<Collider>();if(c)c.enabled=false;}
    var input=b.gameObject.AddComponent<CML2InputProbe>();input.body=b;var carry=b.GetComponent<CML2Controller>();var vis=SasukeVisual.Find(b);
    b.skillLocator.special.SetBaseSkill(CML2Setup.special);var origin=b.footPosition+Vector3.up*300f;
    // A unit cube centred at origin minus 0.55 with a y scale of 1 has its top at origin minus
    // 0.05. This gives a 1200 by 1200 world-layer floor just under the feet.
    var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.layer=LayerIndex.world.intVal;floor.transform.position=origin-Vector3.up*0.55f;floor.transform.localScale=new Vector3(1200,1,1200);
    b.characterMotor.Motor.SetPosition(origin,true);
    yield return new WaitForSeconds(.5f);
    // Origin is read again after half a second, so later resets use the spot where the body
    // settled rather than the requested point.
    origin=b.footPosition;
    // A marker file picks the mode. TEARDOWN_ONLY fires the special, checks the transformation and
    // quits. WISP_ONLY skips the flight and carry recordings and runs a single wisp pass.
    if(File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("TEARDOWN_ONLY")){
      b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(2.5f);
      Check("TeardownActive",carry.Transformed);Log.Info("R02_TEARDOWN_QUIT");Application.Quit();yield break;
    }
    // The baseline file must exist and parse, or the run throws here before any recording.
    ModelData data;using(var file=File.OpenRead(Path.Combine(SasukeVisual.Assets,"R02Baseline","AwakenedBlue.json")))data=(ModelData)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ModelData)).ReadObject(file);
    bool wispOnly=File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("WISP_ONLY");
    foreach(int outfit in new[]{0,1}){
      // skinIndex is set next to ApplySkin so the body reports the same skin the model shows.
      b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(outfit);b.skinIndex=(uint)outfit;
      input.move=input.move=Vector3.zero;input.sprint=input.jump=false;
      input.aim=Vector3.forward;b.characterMotor.Motor.SetPosition(origin,true);b.characterMotor.velocity=Vector3.down*2f;
      yield return new WaitForSeconds(.4f);
      // Capture starts 0.6 s before the special fires, so the audio includes the moments before
      // the activation sound.
      AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets,"R02Evidence","Verified-Outfit"+outfit+"-GameOutput.wav"));
      yield return new WaitForSeconds(.6f);
      b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();
      yield return CML2Revision02Test.RecordComparison("Verified-Outfit"+outfit+"-Activation",4,b);
      AkSoundEngine.StopOutputCapture();
      if(wispOnly){carry.Revert("retest-audio",true);continue;}
      // A jump, then a move 20 units up with forced unground and zero velocity, starts the flight
      // from the air. Forward move plus sprint then drives it for 1.5 s before anything is
      // recorded.
      input.jump=true;yield return new WaitForSeconds(.4f);input.jump=false;b.characterMotor.Motor.SetPosition(origin+Vector3.up*20f,true);
      b.characterMotor.Motor.ForceUnground(.1f);b.characterMotor.velocity=Vector3.zero;input.move=Vector3.forward;input.sprint=true;
      yield return new WaitForSeconds(1.5f);
      foreach(bool carried in new[]{false,true}){
        if(carried){weapon.SetNextState(new ChidoriCarry{charge=1});yield return new WaitForSeconds(1.3f);}
        // The detail compares actual speed with moveSpeed times 1.25, so a moveSpeed of 7 gives a
        // target of 8.75.
        Check("ComparisonStart_"+outfit+"_"+carried,carry.ActiveFlight&&vis.SprintPoseWeight>.99f,"clip="+vis.current+" speed="+b.characterMotor.velocity.magnitude+" target="+(b.moveSpeed*1.25f));
        // The private pose field is swapped for the baseline clip with the same name for one
        // recording, then restored, so the two recordings differ only in pose data. First throws
        // if the baseline has no clip of that name.
        var field=typeof(SasukeVisual).GetField(carried?"chargedSprintPose":"sprintPose",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
        var revised=(ClipData)field.GetValue(vis);field.SetValue(vis,System.Linq.Enumerable.First(data.clips,x=>x.name==revised.name));
        yield return CML2Revision02Test.RecordComparison("Verified-Outfit"+outfit+"-"+(carried?"Carry":"Flight")+"-BaselinePoseEmulation",4.2f,b);
        Check("ComparisonBeforeEnd_"+outfit+"_"+carried,carry.ActiveFlight&&vis.SprintPoseWeight>.99f);
        field.SetValue(vis,revised);
        yield return CML2Revision02Test.RecordComparison("Verified-Outfit"+outfit+"-"+(carried?"Carry":"Flight")+"-Revised",4.2f,b);
        Check("ComparisonAfterEnd_"+outfit+"_"+carried,carry.ActiveFlight&&vis.SprintPoseWeight>.99f);
      }
      input.move=Vector3.zero;input.sprint=false;weapon.SetNextStateToMain();carry.Revert("verified-outfit",true);
    }
    watched=null;hits=0;
    // hits counts only damage this body deals to the watched health component. The hook is added
    // once and stays for the rest of the run.
    On.RoR2.HealthComponent.TakeDamage+=(orig,h,d)=>{orig(h,d);if(h==watched&&d.attacker==b.gameObject)hits++;};
    // Each pin is the vertical offset of the start point from the wisp: 8 below, level, or 8
    // above.
    foreach(float pin in wispOnly?new[]{-8f}:new[]{-8f,0,8f}){
      input.move=Vector3.zero;input.sprint=input.jump=false;input.aim=Vector3.forward;b.characterMotor.Motor.SetPosition(origin,true);
      b.characterMotor.velocity=Vector3.down*2;yield return new WaitForSeconds(.4f);
      b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);
      input.jump=true;yield return new WaitForSeconds(.4f);input.jump=false;
      var m=MasterCatalog.FindMasterPrefab("WispMaster");
      var summon=new MasterSummon{masterPrefab=m,position=origin+Vector3.up*30+Vector3.forward*20,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true};
      var master=summon.Perform();yield return new WaitForSeconds(.3f);var body=master.GetBody();
      // With its AI, motors and physics off and its health raised, the wisp stays still and alive,
      // so the hit count depends only on the dash.
      foreach(var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())ai.enabled=false;
      body.baseMaxHealth=100000;body.baseArmor=body.baseRegen=0;body.RecalculateStats();body.healthComponent.health=100000;
      foreach(var mb in body.GetComponents<MonoBehaviour>())if(mb.GetType().Name=="RigidbodyMotor")mb.enabled=false;
      if(body.characterMotor)body.characterMotor.enabled=false;var rb=body.GetComponent<Rigidbody>();
      if(rb){rb.velocity=Vector3.zero;rb.useGravity=false;rb.isKinematic=true;}
      // The start point is 11 units back along world forward from the wisp, shifted up or down by
      // the pin.
      var target=body.mainHurtBox.transform.position;var pinned=target-Vector3.forward*11+Vector3.up*pin;
      b.characterMotor.Motor.SetPosition(pinned,true);b.characterMotor.Motor.ForceUnground(.1f);b.characterMotor.velocity=Vector3.zero;
      // Waiting one physics step and one frame lets the move take effect before the aim is
      // computed from corePosition.
      yield return new WaitForFixedUpdate();
      yield return null;
      input.aim=(target-b.corePosition).normalized;input.move=Vector3.ProjectOnPlane(input.aim,Vector3.up).normalized;
      Log.Info("R02_WISP_APPROACH core="+b.corePosition+" target="+target+" aim="+input.aim+" move="+input.move);
      input.sprint=true;watched=body.healthComponent;hits=0;weapon.SetNextState(new ChidoriCarry{charge=1});
      // The sweep lasts 2.5 s and is sampled every fixed update. The closest distance and peak
      // speed are kept to explain a wrong hit count.
      float end=Time.time+2.5f,minDistance=1000,maxSpeed=0;var targetInitial=target;
      while(Time.time<end){
        minDistance=Mathf.Min(minDistance,Vector3.Distance(b.corePosition,body.mainHurtBox.transform.position));
        maxSpeed=Mathf.Max(maxSpeed,b.characterMotor.velocity.magnitude);
        yield return new WaitForFixedUpdate();
      }
      // Only exactly one hit passes, so both zero hits and two hits fail.
      Check("PinnedWispSweep_"+pin,hits==1,"hits="+hits+" minDistance="+minDistance+" targetDelta="+Vector3.Distance(targetInitial,body.mainHurtBox.transform.position)+" maxSpeed="+maxSpeed+" collider="+body.mainHurtBox.GetComponent<Collider>().enabled+" eligible="+SasukeCombat.AttackTarget(body.mainHurtBox,b));
      input.move=Vector3.zero;weapon.SetNextStateToMain();UnityEngine.Object.Destroy(master.gameObject);carry.Revert("wisp-end",true);
    }
    b.characterMotor.Motor.SetPosition(origin,true);b.characterMotor.velocity=Vector3.down*2;input.move=Vector3.zero;input.sprint=false;input.aim=Vector3.forward;
    yield return new WaitForSeconds(.5f);
    var dummy=UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"),origin+Vector3.forward*1.2f,Quaternion.identity);
    NetworkServer.Spawn(dummy);yield return new WaitForSeconds(.3f);
    var dummyBody=dummy.GetComponent<CharacterBody>();dummyBody.baseMaxHealth=100000;dummyBody.baseArmor=dummyBody.baseRegen=0;
    dummyBody.RecalculateStats();dummyBody.healthComponent.health=100000;
    // The first pass plays LionCombo steps 0 to 2 untransformed. The second fires the special and
    // plays CML2Melee steps 0 to 3.
    foreach(bool melee in new[]{false,true}){
      if(melee){
        b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(2.5f);
      }
      AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets,"R02Evidence","Verified-Melee-"+melee+".wav"));
      foreach(float speed in new[]{1f,3f}){
      b.baseAttackSpeed=speed;b.RecalculateStats();
      foreach(bool first in new[]{false,true}){
        foreach(int step in System.Linq.Enumerable.Range(0,melee?4:3)){
          // For the first set of steps the dummy sits out of reach at 40, and for the second it
          // sits in reach at 1.2. SyncTransforms makes physics see the move before the new state
          // starts hitting.
          dummy.transform.position=origin+Vector3.forward*(first?1.2f:40f);Physics.SyncTransforms();
          weapon.SetNextState(melee?(EntityState)new CML2Melee{step=step}:new LionCombo{step=step});
          // The wait scales with attack speed: 1.15 s at speed 1 and about 0.48 s at speed 3.
          yield return new WaitForSeconds(1f/speed+.15f);
        }
      }
      }
      AkSoundEngine.StopOutputCapture();
    }
    // The dummy, input probe and floor are removed before quitting. The skin, attack speed and
    // disabled directors are left as they are.
    UnityEngine.Object.Destroy(dummy);UnityEngine.Object.Destroy(input);UnityEngine.Object.Destroy(floor);Log.Info("R02_CAPTURE_END");Application.Quit();
  }
}
}
