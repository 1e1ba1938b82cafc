/*
 * Replays a shorter set of scenes on the same body. It applies skin 0, logs which costume children
 * are active, and takes baseline and drag frame timings with SasukeFinalPolishTest.Perf. It then
 * records a normal and a cursed full-charge drag and fires normal and cursed fireballs at a wall.
 * A fireball launched straight down from 5 forward and 3 up checks impacts on terrain, and the run
 * ends with a skin 1 portrait, a count of leftovers and Application.Quit. No damage handler is
 * subscribed, so no damage is logged here.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia {
 public static class SasukeFinalEffectsTest {
 public static System.Collections.IEnumerator Run(CharacterBody b, EntityStateMachine weapon, Vector3 origin) {
  var v=SasukeVisual.Find(b);
  var skins=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
  skins.ApplySkin(0);b.skinIndex=0;
  yield return new WaitForSeconds(.3f);
  // Logs activeSelf for both costume children after skin 0 and the 0.3-second wait, showing which
  // costume the skin turned on.
  Log.Info("FP2_BEGIN blue="+v.transform.Find("OriginalCostume").gameObject.activeSelf
   +" black="+v.transform.Find("ChuninCostume").gameObject.activeSelf);
  SasukeStormTest.Capture(b,"Release-Model","portrait");
  var input=b.gameObject.AddComponent<SasukeSprintProbe>();input.body=b;input.sprint=false;
  yield return SasukeFinalPolishTest.Perf(b,"retake-baseline");
  // The carry starts directly at charge 1 with sprint on, skipping the charge state.
  input.sprint=true;weapon.SetNextState(new ChidoriCarry{charge=1});
  yield return SasukeStormTest.Record("FinalGroundDrag",.7f,b,"side");
  SasukeStormTest.Capture(b,"Release-Chidori","action");
  yield return SasukeFinalPolishTest.Perf(b,"retake-full-drag");
  input.sprint=false;weapon.SetNextState(new ChidoriRecovery());yield return new WaitForSeconds(.7f);
  // The body is reset to origin with zero velocity, then the curse buff gets 1.1 seconds before
  // the cursed drag starts.
  b.characterMotor.Motor.SetPosition(origin,true);b.characterMotor.velocity=Vector3.zero;
  b.AddTimedBuff(SasukeKit.curse,10f);yield return new WaitForSeconds(1.1f);
  input.sprint=true;weapon.SetNextState(new ChidoriCarry{charge=1});
  yield return SasukeStormTest.Record("FinalCurseDrag",.7f,b,"side");
  SasukeStormTest.Capture(b,"Release-CurseChidori","action");
  input.sprint=false;weapon.SetNextState(new ChidoriRecovery());yield return new WaitForSeconds(.65f);
  b.ClearTimedBuffs(SasukeKit.curse);b.characterMotor.Motor.SetPosition(origin,true);
  b.characterMotor.velocity=Vector3.zero;
  var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);
  // The wall sits 12 forward, centered 5 up with height 12, so it spans about -1 to 11 vertically.
  wall.layer=LayerIndex.world.intVal;wall.transform.position=origin+Vector3.forward*12+Vector3.up*5;
  wall.transform.localScale=new Vector3(20,12,1);wall.GetComponent<Renderer>().material.color=new Color(.3f,.28f,.25f);
  foreach(bool curse in new[]{false,true}){
   // The normal pass clears the curse and the cursed pass adds it for 20 seconds, with 0.2 seconds
   // to apply before firing.
   if(curse)b.AddTimedBuff(SasukeKit.curse,20f);else b.ClearTimedBuffs(SasukeKit.curse);
   // Created is a running total, so the impacts for each shot are its difference across the record
   // window.
   yield return new WaitForSeconds(.2f);int before=SasukeStormFireImpact.Created;
   weapon.SetNextState(new Fireball());
   yield return SasukeStormTest.Record(curse?"FinalCurseFire":"FinalNormalFire",2.3f,b,"effect");
   Log.Info("FP2_WALL curse="+curse+" impacts="+(SasukeStormFireImpact.Created-before));
  }
  b.ClearTimedBuffs(SasukeKit.curse);Object.Destroy(wall);yield return new WaitForSeconds(.2f);
  int ground=SasukeStormFireImpact.Created;
  // Fired through ProjectileManager rather than a state, aimed straight down and owned by the
  // body. Its damage is the body's damage times SasukeTuning.FireDamage.Value, with zero force and
  // no crit.
  ProjectileManager.instance.FireProjectile(SasukeKit.fire,origin+Vector3.forward*5+Vector3.up*3,
   Util.QuaternionSafeLookRotation(Vector3.down),b.gameObject,b.damage*SasukeTuning.FireDamage.Value,0,false);
  yield return SasukeStormTest.Record("FinalGroundFire",1.2f,b,"effect");
  Log.Info("FP2_TERRAIN impacts="+(SasukeStormFireImpact.Created-ground));
  skins.ApplySkin(1);b.skinIndex=1;yield return new WaitForSeconds(.3f);
  SasukeStormTest.Capture(b,"Release-Chunin","portrait");
  // The wait lets projectiles and impacts expire before counting those still in the scene.
  yield return new WaitForSeconds(1.2f);
  Log.Info("FP2_CLEANUP projectiles="+Object.FindObjectsOfType<ProjectileController>().Count(p=>p.name.Contains("Sasuke"))
   +" impacts="+Object.FindObjectsOfType<SasukeStormFireImpact>().Length
   +" particles="+b.GetComponent<SasukeGroundDrag>().LiveParticles);
  Object.Destroy(input);Log.Info("FP2_END");Application.Quit();
 }
}
}
