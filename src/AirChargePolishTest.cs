/*
 * Drives a transformed character through a scripted air-charge sequence in each of two outfits,
 * logging PASS/FAIL lines and recording per-frame CSV rows and screenshots. Run first stops enemy
 * spawning, disables map-zone colliders, builds a large floor high above the start and adds a
 * scripted input component. Then, per outfit, it transforms, enters flight, holds and releases the
 * charge, sprints, tests takeoff and landing mid-charge, and forces the transformation deadline.
 * Record calls are yielded between steps, so evidence and timing share one coroutine, and each
 * Check reads weapon state, visual clip and controller flags at that moment.
 */
namespace EvriNia;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using RoR2;
using UnityEngine;

public static class AirChargePolishTest {
/// <summary>
/// Output folder for CSVs and screenshots; Run creates it before any Record call writes there.
/// </summary>
static string Dir=>Path.Combine(SasukeVisual.Assets,"AirChargeEvidence");
/// <summary>
/// One log line per assertion; d carries diagnostics such as the current clip and state age.
/// </summary>
static void Check(string n,bool ok,string d="")=>Log.Info("AIRCHARGE_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);
/// <summary>
/// Moves through the kinematic motor rather than the transform and zeroes velocity so no momentum
/// carries over. Syncing transforms lets grounding and overlap queries on the next frames see the
/// new position.
/// </summary>
static void Place(CharacterBody b,Vector3 p){((KinematicCharacterController.BaseCharacterController)b.characterMotor).Motor.SetPosition(p);b.characterMotor.velocity=Vector3.zero;Physics.SyncTransforms();}
static IEnumerator Record(string name,float duration,CharacterBody b){
// When the control file contains EXPIRY_PROBE, capture is skipped but the same time is waited, so
// later steps keep their timing. The control file must exist, since it is read on every call.
if(File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("EXPIRY_PROBE")){yield return new WaitForSeconds(duration);yield break;}
// Samples after end of frame and then waits 0.055 s, so a 1.4 s recording yields at most about 25
// rows; handDistance is -1 whenever the pooled core is absent or inactive.
float start=Time.time;int f=0;var v=SasukeVisual.Find(b);var sb=new System.Text.StringBuilder("frame,time,clip,clipTime,grounded,flight,handDistance\n");
while(Time.time-start<duration){yield return new WaitForEndOfFrame();var a=b.transform.Find("Chidori pooled core");
var d=a&&a.gameObject.activeSelf?Vector3.Distance(a.position,v.Bone("hand.L").position):-1f;
sb.AppendLine(string.Join(",",f,Time.time-start,v.current,v.player[v.current].time,b.characterMotor.isGrounded,b.GetComponent<CML2Controller>().ActiveFlight,d));
// Frame numbers are zero-padded to four digits, e.g. ACP-Outfit0-Transform-Side-0003, so files
// sort in capture order.
SasukeStormTest.Capture(b,"ACP-"+name+"-Side-"+f.ToString("D4"),"side");SasukeStormTest.Capture(b,"ACP-"+name+"-Front-"+f.ToString("D4"),"portrait");
ScreenCapture.CaptureScreenshot(Path.Combine(Dir,name+"-Gameplay-"+(f++).ToString("D4")+".png"));yield return new WaitForSeconds(0.055f);}
// The CSV is written only after the loop finishes, so a stopped coroutine leaves no partial file.
File.WriteAllText(Path.Combine(Dir,name+".csv"),sb.ToString());}

public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon){
Directory.CreateDirectory(Dir);Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
// Logs the SHA-256 of the loaded plugin assembly in hex, so each log can be tied to the exact
// binary tested.
using(var x=SHA256.Create())Log.Info("AIRCHARGE_DLL "+System.BitConverter.ToString(x.ComputeHash(File.ReadAllBytes(typeof(HenryPlugin).Assembly.Location))).Replace("-",""));
// Disabling directors and map-zone colliders keeps spawns and zone triggers from interfering with
// a body placed 120 units up.
foreach(var d in Object.FindObjectsOfType<CombatDirector>())d.enabled=false;
foreach(var z in Object.FindObjectsOfType<MapZone>()){var k=z.GetComponent<Collider>();if(k)k.enabled=false;}
var c=b.GetComponent<CML2Controller>();var v=SasukeVisual.Find(b);
// From here on, the probe's jump, utility, sprint and move flags are the only input the steps
// toggle.
var input=b.gameObject.AddComponent<CML2InputProbe>();input.body=b;input.aim=Vector3.forward;b.skillLocator.special.SetBaseSkill(CML2Setup.special);
// The cube is one unit thick and centred 0.55 below origin, so its top sits 0.05 below the placed
// feet.
var origin=b.footPosition+Vector3.up*120f;var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.layer=LayerIndex.world.intVal;floor.transform.position=origin-Vector3.up*.55f;floor.transform.localScale=new Vector3(500,1,500);
// Origin is re-read after half a second of settling, so later Place calls use where the feet
// actually rest.
Place(b,origin);yield return new WaitForSeconds(.5f);origin=b.footPosition;
// Each pass clears input, returns to the main state and reverts the transformation, so outfit 0
// results don't carry into outfit 1.
foreach(var skin in new[]{0,1}){input.utility=input.jump=input.sprint=false;input.move=Vector3.zero;
weapon.SetNextStateToMain();c.Revert("aircharge-test-reset",true);Place(b,origin);yield return new WaitForSeconds(.3f);
((b.modelLocator.modelTransform).GetComponent<ModelSkinController>()).ApplySkin(skin);b.skinIndex=(uint)skin;
// Stock is forced to 1 so the transform fires even if cooldown remains from the previous pass.
b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();
yield return Record("Outfit"+skin+"-Transform",1.4f,b);
// After 0.4 s of held jump, the body is lifted 12 units and ForceUnground stops the motor snapping
// back for 0.1 s, so flight is checked airborne.
input.jump=true;yield return new WaitForSeconds(.4f);input.jump=false;Place(b,origin+Vector3.up*12);((KinematicCharacterController.BaseCharacterController)b.characterMotor).Motor.ForceUnground(.1f);
yield return new WaitForSeconds(.2f);Check("FlightEntry"+skin,c.ActiveFlight);
input.utility=true;weapon.SetNextState(new ChidoriCharge());
yield return Record("Outfit"+skin+"-SignsHold",3.6f,b);var charge=weapon.state;Check("SustainedHold"+skin,charge is ChidoriCharge&&v.current=="CML2_Chidori_AirChargingHold","age="+charge.fixedAge+" clip="+v.current);
input.utility=false;yield return Record("Outfit"+skin+"-ReleaseCarry",1.2f,b);
Check("OrdinaryCarry"+skin,weapon.state is ChidoriCarry&&v.current=="CML2_Chidori_AirCarry","");
input.move=Vector3.forward;input.sprint=true;yield return Record("Outfit"+skin+"-SprintCarry",1.5f,b);
Check("SprintCarry"+skin,weapon.state is ChidoriCarry&&v.SprintPoseWeight>.95f);
input.sprint=false;input.move=Vector3.zero;weapon.SetNextStateToMain();
// A short 0.35 s and a long 1.65 s ground charge are each lifted 100 units, then returned. Takeoff
// and Landing both require the same state object with a growing fixedAge, so the charge was not
// restarted, while the clip moves into and out of an Air variant.
foreach(var hold in new[]{false,true}){
Place(b,origin);input.jump=false;yield return new WaitForSeconds(.3f);
input.utility=true;weapon.SetNextState(new ChidoriCharge());yield return new WaitForSeconds(hold?1.65f:.35f);
var same=weapon.state;var age=same.fixedAge;
Place(b,origin+Vector3.up*100f);((KinematicCharacterController.BaseCharacterController)b.characterMotor).Motor.ForceUnground(.1f);yield return new WaitForSeconds(.16f);
Check("Takeoff"+skin+"_"+hold,same==weapon.state&&weapon.state.fixedAge>age&&v.current.Contains("Air"),"clip="+v.current+" age="+weapon.state.fixedAge);
yield return Record("Outfit"+skin+"-Takeoff"+hold,.25f,b);
age=weapon.state.fixedAge;Place(b,origin);b.characterMotor.velocity=Vector3.down*3;yield return new WaitForSeconds(.18f);
Check("Landing"+skin+"_"+hold,same==weapon.state&&weapon.state.fixedAge>age&&!v.current.Contains("Air"),"clip="+v.current+" age="+weapon.state.fixedAge);
input.utility=false;weapon.SetNextStateToMain();}
input.utility=true;Place(b,origin+Vector3.up*40f);((KinematicCharacterController.BaseCharacterController)b.characterMotor).Motor.ForceUnground(.1f);
weapon.SetNextState(new ChidoriCharge());yield return new WaitForSeconds(.4f);
// Pulls the transformation deadline to 0.1 s ahead while charging in the air, to test expiry
// mid-charge.
c.endAt=CML2Controller.Now+.1f;
if(File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("EXPIRY_PROBE")){
// For 1.2 s, counts only frames after the transformation ends, tracking the largest
// core-to-left-hand distance and frame time without any captures.
float t=Time.time+1.2f;int frames=0;float maxDistance=0,maxDt=0;
while(Time.time<t){
    yield return new WaitForEndOfFrame();
    if(!c.Transformed){
        var p=b.transform.Find("Chidori pooled core");
        if(p&&p.gameObject.activeSelf){
            maxDistance=Mathf.Max(maxDistance,Vector3.Distance(p.position,v.Bone("hand.L").position));
            ++frames;
            maxDt=Mathf.Max(maxDt,Time.deltaTime);
        }
    }
}
Log.Info("AIRCHARGE_EXPIRY_LIGHT skin="+skin+" frames="+frames+" maxHandDistance="+maxDistance+" maxDeltaTime="+maxDt);
}else yield return Record("Outfit"+skin+"-DeadlineExpiry",.7f,b);
// Passes only when transformation and flight are both off and the clip no longer has the CML2_
// prefix.
Check("Expiry"+skin,!c.Transformed&&!c.ActiveFlight&&!v.current.StartsWith("CML2_"),"clip="+v.current);
input.utility=false;weapon.SetNextStateToMain();}
// Quits the application, so nothing runs after this coroutine in the session.
Object.Destroy(input);Object.Destroy(floor);Log.Info("AIRCHARGE_END");Application.Quit();
}}
