/*
 * Drives a scripted run of the charge, carry, fireball and combo moves, logging FP_-prefixed lines
 * for each scene and quitting the game at the end. Run is one coroutine that steps through the
 * scenes in a fixed order. It switches the weapon state machine with SetNextState, drives input
 * through an added SasukeSprintProbe and moves the body with Place between scenes. The static
 * damage counters are filled by the Damage handler while it is subscribed to onServerDamageDealt,
 * and they are reset before each measured shot. Perf and Record are yielded from Run, so their
 * waits happen inside the same coroutine; Perf is also reused by SasukeFinalEffectsTest.
 */
using System.Linq;
using EntityStates;
using HG;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EvriNia {
 public static class SasukeFinalPolishTest {
 /// <summary>
 /// Run zeroes both counters before each measured window, so a logged total covers only the hits
 /// since that reset.
 /// </summary>
 static int damageEvents;
 static float damageTotal;
 /// <summary>
 /// Teleports through the motor and zeroes velocity, so momentum from the previous scene doesn't
 /// carry into the next.
 /// </summary>
 static void Place(CharacterBody b,Vector3 p){b.characterMotor.Motor.SetPosition(p,true);b.characterMotor.velocity=Vector3.zero;}
 /// <summary>
 /// Forwards to SasukeStormTest.Record with "side" as the default view, so call sites here can
 /// leave the view out.
 /// </summary>
 static System.Collections.IEnumerator Record(string name,float time,CharacterBody b,string view="side"){
  yield return SasukeStormTest.Record(name,time,b,view);
 }
 static void Damage(DamageReport report){
  // Skips reports with no attacker body and reports whose attacker name lacks "YoungSasuke"
  // (ordinal match), so hits from other sources never add to the counters.
  if(!report.attackerBody||report.attackerBody.name.IndexOf("YoungSasuke",System.StringComparison.Ordinal)<0)return;
  Log.Info("FP_DAMAGE target="+(report.victimBody?report.victimBody.name:"null")+" damage="+report.damageDealt
   +" inflictor="+(report.damageInfo.inflictor?report.damageInfo.inflictor.name:"none"));
  damageEvents++;damageTotal+=report.damageDealt;
 }
 public static System.Collections.IEnumerator Perf(CharacterBody b,string label){
  // Samples unscaled frame time for 1.2 real seconds, so the measurement ignores the game's time
  // scale.
  var dt=new System.Collections.Generic.List<float>();float end=Time.realtimeSinceStartup+1.2f;
  // The condition is true on its first check, so at least one sample is always taken and the
  // indexing below never sees an empty list.
  while(Time.realtimeSinceStartup<end){dt.Add(Time.unscaledDeltaTime);yield return null;}
  dt.Sort();
  // After sorting, the median is the element at Count/2 and p95 is the element at
  // (int)(Count*0.95), capped at Count-1; with 100 frames these are indices 50 and 95. The
  // particle figure sums live particles over every ParticleSystem in the scene, not only this
  // character's.
  Log.Info("FP_PERF "+label+" frames="+dt.Count+" medianMs="+(dt[dt.Count/2]*1000)
   +" p95Ms="+(dt[Mathf.Min(dt.Count-1,(int)(dt.Count*.95f))]*1000)
   +" particles="+Object.FindObjectsOfType<ParticleSystem>().Sum(p=>p.particleCount));
 }
 public static System.Collections.IEnumerator Run(CharacterBody b, EntityStateMachine weapon, Vector3 origin) {
  // SasukeEffects.DustPuffs is read before and after each drag window, and the logged dust value
  // is the difference.
  var v=SasukeVisual.Find(b);var fx=b.GetComponent<SasukeEffects>();
  var input=b.gameObject.AddComponent<SasukeSprintProbe>();input.body=b;input.sprint=false;
  // Zero base crit, recalculated at once, keeps random crits out of the logged damage.
  b.baseCrit=0f;b.RecalculateStats();
  GlobalEventManager.onServerDamageDealt+=Damage;
  Log.Info("FP_BEGIN difficulty="+RoR2.Run.instance.selectedDifficulty+" level="+b.level
   +" damage="+b.damage+" inventory="+b.inventory.itemAcquisitionOrder.Count+" soloHost=true");
  SasukeStormTest.Capture(b,"Release-Model","portrait");
  yield return Perf(b,"baseline");

  input.holdUtility=true;
  weapon.SetNextState(new ChidoriCharge());
  yield return Record("StationaryCharge",3.3f,b,"front");
  Log.Info("FP_CHARGE state="+weapon.state.GetType().Name+" clip="+v.current+" grounded="+b.characterMotor.isGrounded);
  // Besides clearing holdUtility, a released state is pushed straight into the utility button so
  // the release reaches the input bank.
  input.holdUtility=false;b.inputBank.skill3.PushState(false);
  yield return Record("StationaryFullCarry",0.6f,b,"front");
  Log.Info("FP_STATIONARY_CARRY clip="+v.current);
  input.sprint=true;int dust=fx.DustPuffs;
  yield return Record("FullCarryRun",0.9f,b,"side");
  Log.Info("FP_FULL_DRAG dust="+(fx.DustPuffs-dust)+" clip="+v.current);
  SasukeStormTest.Capture(b,"Release-Chidori","action");
  yield return Perf(b,"full-drag");
  input.sprint=false;
  yield return Record("CarryStop",0.45f,b,"side");
  // The snapshot is taken after stopping, so a nonzero count after the 0.35-second wait means
  // puffs kept spawning once sprint ended.
  dust=fx.DustPuffs;yield return new WaitForSeconds(0.35f);
  Log.Info("FP_STOP dust="+(fx.DustPuffs-dust)+" clip="+v.current);
  weapon.SetNextState(new ChidoriRecovery());
  yield return Record("CancelCarry",0.65f,b,"side");

  // The second charge is held for only 0.65 seconds, so the carry that follows starts from a
  // partial charge.
  Place(b,origin);input.holdUtility=true;
  weapon.SetNextState(new ChidoriCharge());
  yield return Record("PartialCharge",0.65f,b,"front");
  input.holdUtility=false;b.inputBank.skill3.PushState(false);
  yield return new WaitForSeconds(0.1f);input.sprint=true;dust=fx.DustPuffs;
  yield return Record("PartialCarry",0.55f,b,"side");
  Log.Info("FP_PARTIAL dust="+(fx.DustPuffs-dust)+" state="+weapon.state.GetType().Name);
  input.sprint=false;weapon.SetNextState(new ChidoriRecovery());yield return new WaitForSeconds(0.65f);

  // The temporary ramp is on the world layer so the motor collides with it. It is a 6 x 0.5 x 8
  // slab placed 3 forward and 0.7 up, pitched -12 degrees about X. The body starts 1.2 up and
  // settles onto it during the 0.4-second wait.
  var ramp=GameObject.CreatePrimitive(PrimitiveType.Cube);
  ramp.layer=LayerIndex.world.intVal;ramp.transform.position=origin+Vector3.forward*3+Vector3.up*.7f;
  ramp.transform.localScale=new Vector3(6,.5f,8);ramp.transform.rotation=Quaternion.Euler(-12,0,0);
  Place(b,origin+Vector3.up*1.2f);
  yield return new WaitForSeconds(.4f);
  // ChidoriCarry is entered directly with charge 1, skipping the charge state.
  input.sprint=true;weapon.SetNextState(new ChidoriCarry{charge=1});dust=fx.DustPuffs;
  yield return Record("SlopeDrag",0.7f,b,"side");
  Log.Info("FP_SLOPE dust="+(fx.DustPuffs-dust)+" grounded="+b.characterMotor.isGrounded);
  Object.Destroy(ramp);
  // ForceUnground keeps the motor from snapping back to the ground at 7 units up, so the carry
  // runs airborne.
  Place(b,origin+Vector3.up*7);b.characterMotor.Motor.ForceUnground(.1f);
  dust=fx.DustPuffs;
  yield return Record("AirCarry",0.5f,b,"side");
  Log.Info("FP_AIR_DRAG dust="+(fx.DustPuffs-dust)+" clip="+v.current);
  input.sprint=false;weapon.SetNextState(new ChidoriRecovery());yield return new WaitForSeconds(.7f);

  Place(b,origin);yield return new WaitForSeconds(.2f);
  // The curse buff lasts through the drag and is removed with ClearTimedBuffs before the wall
  // scenes, so those start without it.
  b.AddTimedBuff(SasukeKit.curse,30f);
  yield return new WaitForSeconds(1.1f);
  input.sprint=true;weapon.SetNextState(new ChidoriCarry{charge=1});
  yield return Record("CurseDrag",0.8f,b,"side");
  SasukeStormTest.Capture(b,"Release-CurseChidori","action");
  input.sprint=false;weapon.SetNextState(new ChidoriRecovery());yield return new WaitForSeconds(.65f);
  b.ClearTimedBuffs(SasukeKit.curse);Place(b,origin);yield return new WaitForSeconds(.2f);

  // The wall sits 12 forward, centered 20 up with height 42, so it spans about -1 to 41 vertically
  // and stays in front of the fireball from every start height below, including 35.
  var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);
  wall.layer=LayerIndex.world.intVal;wall.transform.position=origin+Vector3.forward*12+Vector3.up*20;
  wall.transform.localScale=new Vector3(25,42,1);
  wall.GetComponent<Renderer>().material.color=new Color(.26f,.25f,.22f);
  foreach(string shot in new[]{"FireAscent","FireDescent","FireLanding"}){
   // Start height is 35 for FireDescent, 2 for FireLanding and 0.1 for FireAscent. The ascent
   // launches upward at jumpPower, while the others start falling at 2 units per second.
   Place(b,origin+Vector3.up*(shot=="FireDescent"?35f:shot=="FireLanding"?2f:.1f));
   b.characterMotor.Motor.ForceUnground(.1f);
   b.characterMotor.velocity=Vector3.up*(shot=="FireAscent"?b.jumpPower:-2f);
   // SasukeStormFireImpact.Created is a running total, so the impacts for each shot are its
   // difference across the record window.
   int before=SasukeStormFireImpact.Created;weapon.SetNextState(new Fireball());
   yield return Record(shot,2f,b,"front");
   Log.Info("FP_FIRE_AIR "+shot+" impacts="+(SasukeStormFireImpact.Created-before)
    +" finalGrounded="+b.characterMotor.isGrounded);
  }
  Place(b,origin);yield return new WaitForSeconds(.3f);

  // The dummy is a Lemurian on the Monster team, placed 1.4 forward of origin;
  // ignoreTeamMemberLimit lets the summon go through whatever the team count.
  var master=new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
   position=origin+Vector3.forward*1.4f,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();
  yield return new WaitForSeconds(.25f);
  var target=master.GetBody();
  // The master's AI components are disabled and its health is set to 100000 with zero regen, so
  // the dummy stays put, outlasts every hit and never heals back damage.
  foreach(var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())ai.enabled=false;
  target.baseMaxHealth=100000f;target.baseRegen=0;target.RecalculateStats();
  target.healthComponent.health=100000f;
  var pin=target.gameObject.AddComponent<SasukeStormTest.StormTargetPin>();pin.body=target;
  // The normal pass runs first with the curse cleared, then the cursed pass with a 20-second buff.
  // Each shot resets the counters, so its log line holds only its own hits.
  foreach(bool curse in new[]{false,true}){
   if(curse)b.AddTimedBuff(SasukeKit.curse,20f);else b.ClearTimedBuffs(SasukeKit.curse);
   yield return new WaitForSeconds(.15f);
   pin.point=origin+Vector3.forward*1.4f;
   Place(b,origin);int before=SasukeStormFireImpact.Created;damageEvents=0;damageTotal=0;
   weapon.SetNextState(new Fireball());
   yield return Record("CloseFire"+(curse?"Curse":"Normal"),2.1f,b,"wide");
   Log.Info("FP_CLOSE_FIRE curse="+curse+" impacts="+(SasukeStormFireImpact.Created-before)+" damageEvents="+damageEvents+" damage="+damageTotal);
   // The pin point moves to 10 forward and 2 right, near the wall, for the wall shot.
   pin.point=origin+Vector3.forward*10+Vector3.right*2;
   before=SasukeStormFireImpact.Created;damageEvents=0;damageTotal=0;
   weapon.SetNextState(new Fireball());
   yield return Record("WallFire"+(curse?"Curse":"Normal"),2.1f,b,"effect");
   Log.Info("FP_WALL_FIRE curse="+curse+" impacts="+(SasukeStormFireImpact.Created-before)+" damageEvents="+damageEvents+" damage="+damageTotal);
  }
  b.ClearTimedBuffs(SasukeKit.curse);yield return new WaitForSeconds(.15f);

  // Primary is held for 1.41 seconds under LionCombo, then released the same two ways as the
  // utility button before the machine returns to its main state.
  Place(b,origin);pin.point=origin+Vector3.forward*1.25f;input.holdPrimary=true;
  damageEvents=0;damageTotal=0;
  weapon.SetNextState(new LionCombo());
  yield return Record("PrimaryRegression",1.41f,b,"wide");
  input.holdPrimary=false;b.inputBank.skill1.PushState(false);weapon.SetNextStateToMain();
  Log.Info("FP_COMBO events="+damageEvents+" damage="+damageTotal);
  // The dummy body, its master and the wall are destroyed before the jump scene.
  Object.Destroy(target.gameObject);Object.Destroy(master.gameObject);Object.Destroy(wall);
  yield return new WaitForSeconds(.2f);

  Place(b,origin+Vector3.up*.1f);b.characterMotor.Motor.ForceUnground(.1f);
  b.characterMotor.velocity=Vector3.up*b.jumpPower;yield return Record("JumpRegression",2.3f,b,"side");
  Log.Info("FP_JUMP final="+v.current+" grounded="+b.characterMotor.isGrounded);
  ((ModelSkinController)b.modelLocator.modelTransform.GetComponent(typeof(ModelSkinController))).ApplySkin(1);b.skinIndex=1;
  yield return new WaitForSeconds(.3f);
  SasukeStormTest.Capture(b,"Release-Chunin","portrait");
  // The 1.2-second wait lets projectiles and impacts from earlier scenes expire before leftovers
  // are counted; projectiles are matched by "Sasuke" in their names.
  yield return new WaitForSeconds(1.2f);
  Log.Info("FP_CLEANUP projectiles="+Object.FindObjectsOfType<ProjectileController>().Count(p=>p.name.Contains("Sasuke"))
   +" impacts="+Object.FindObjectsOfType<SasukeStormFireImpact>().Length
   +" dustPoolParticles="+b.GetComponent<SasukeGroundDrag>().LiveParticles);
  // The handler is removed and the probe destroyed before the game quits.
  GlobalEventManager.onServerDamageDealt-=Damage;Object.Destroy(input);
  Log.Info("FP_END");UnityEngine.Application.Quit();
 }
}
}
