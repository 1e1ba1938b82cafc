/*
 * Drives a scripted self-test of the timed transformation special and then quits the application.
 * A marker file in the asset folder can hand the whole run to another fixture. Otherwise the run
 * builds an isolated platform and drives the body through a helper component that holds movement,
 * aim and button inputs. It checks activation, flight, charging, firing, melee damage against a
 * pinned target, expiry and recharge, then outfit swap and restore. Each check is one log line,
 * and recordings are taken between steps.
 */
using BepInEx;
using BepInEx.Configuration;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EvriNia
{
    /// <summary>
    /// Keeps a set of inputs that are pushed onto the body's input bank whenever Apply runs, so the
    /// fixture can hold buttons across frames by changing fields.
    /// </summary>
    public class CML2InputProbe : MonoBehaviour
    {
        public CharacterBody body; public Vector3 move, aim = Vector3.forward; public bool jump, primary, utility, sprint;
        /// <summary>
        /// Copies the stored inputs into the input bank. The aim is normalized here, so fields such
        /// as a pitched aim can be assigned without unit length. Nothing happens until body is
        /// assigned.
        /// </summary>
        public void Apply()
        {
            if (!body) return;
            body.inputBank.moveVector = move; body.inputBank.aimDirection = aim.normalized;
            body.inputBank.jump.PushState(jump); body.inputBank.skill1.PushState(primary); body.inputBank.skill3.PushState(utility);
            body.isSprinting = sprint;
        }
        /// <summary>
        /// Releases every held input and sprint when the component is destroyed, so removing the
        /// probe at the end of the run leaves no button stuck down.
        /// </summary>
        void OnDestroy()
        {
            if (body) { body.inputBank.moveVector=Vector3.zero; body.inputBank.jump.PushState(false); body.inputBank.skill1.PushState(false); body.inputBank.skill3.PushState(false); body.isSprinting=false; }
        }
    }

    public static class CML2Test
    {
        /// <summary>
        /// Writes one log line per check in the form "CML2_CHECK name PASS|FAIL data". A failed
        /// check is only logged, so the run always continues.
        /// </summary>
        static void Check(string name, bool ok, string data="") { Log.Info("CML2_CHECK "+name+" "+(ok?"PASS":"FAIL")+" "+data); }
        /// <summary>
        /// Yielding the nested IEnumerator lets the coroutine wait until the shared recorder
        /// finishes the capture of length t.
        /// </summary>
        static IEnumerator Record(string n,float t,CharacterBody b,string view="wide") { yield return SasukeStormTest.Record(n,t,b,view); }
        /// <summary>
        /// Unity coroutine. Every wait below is a yield, so the timing of each check depends on the
        /// frame waits and recording lengths placed in front of it.
        /// </summary>
        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon)
        {
            // The marker file must exist, because File.ReadAllText throws when it is missing. The
            // Contains tests run in order, and the first match hands the run over and stops.
            // Markers that contain another marker, such as "REV02_EDGES" containing both "REV02"
            // and "EDGE", must therefore be tested before the shorter marker.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("AIRCHARGE_POLISH")) { yield return AirChargePolishTest.Run(b,weapon); yield break; }
            // The closure gate is independently selectable and must not be
            // shadowed by or shadow the first correction's review fixture.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("REV02_CLOSURE")) { yield return CML2Revision02Closure.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("REV02_CAPTURE")) { yield return CML2Revision02Capture.Run(b,weapon); yield break; }
            // Each second-correction phase is independently selectable and must
            // not inherit the defects fixed by the earlier correction.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("REV02_EDGES")) { yield return CML2Revision02Edges.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("REV02_FOLLOW")) { yield return CML2Revision02Followup.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("REV02")) { yield return CML2Revision02Test.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("FOLLOWUP")) { yield return CML2RevisionFollowup.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("REVISION")) { yield return CML2RevisionTest.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("EDGE")) { yield return CML2EdgeTest.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("MEDIA")) { yield return CML2Media.Run(b,weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("LIFECYCLE")) { yield return CML2LifecycleTest.Run(b,weapon); yield break; }
            // Only the default path reaches this point, because every marker branch above ends
            // with yield break.
            Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
            var c=b.GetComponent<CML2Controller>(); var v=SasukeVisual.Find(b); var loc=b.skillLocator; var old=loc.special.skillFamily.variants[0].skillDef;
            // Variant 0 is kept as the previous special so it can be restored near the end. The
            // default index 1 selects the new special.
            Check("Family",loc.special.skillFamily.variants.Length==2 && loc.special.skillFamily.defaultVariantIndex==1,"loaded="+loc.special.skillDef.skillName+" old="+old.skillName);
            Check("NormalValues",b.baseMoveSpeed==7&&b.maxJumpCount==2,"move="+b.moveSpeed+" damage="+b.damage+" primary="+SasukeTuning.Punch.Value+","+SasukeTuning.Kick.Value+","+SasukeTuning.Heel.Value);
            Log.Info("CML2_CONTEXT difficulty="+RoR2.Run.instance.selectedDifficulty+" level="+b.level+" items="+b.inventory.itemAcquisitionOrder.Count);
            Vector3 start=b.footPosition+Vector3.up*20;
            // The diagnostic platform is a discrete neutral dark surface without
            // enemy spawns, vehicle seats, portals or crowding. Its thickness and
            // extent prevent the inputs under test from resolving against the
            // world geometry instead of the flight state being tested.
            var floor=GameObject.CreatePrimitive(PrimitiveType.Cube); floor.name="CML2 isolated diagnostic platform"; floor.layer=LayerIndex.world.intVal;
            floor.transform.position=start-Vector3.up*0.6f; floor.transform.localScale=new Vector3(90,1,90); floor.GetComponent<Renderer>().material.color=new Color(.22f,.24f,.27f);
            // The teleport clears interpolation, and the half-second wait lets the motor settle on
            // the platform before start is read again as the real foot position.
            b.characterMotor.Motor.SetPosition(start,true); yield return new WaitForSeconds(.5f);
            start=b.footPosition; var probe=b.gameObject.AddComponent<CML2InputProbe>(); probe.body=b;
            // Forcing one stock and a zero stopwatch guarantees that ExecuteIfReady has a charge
            // to spend, whatever state the skill was in.
            loc.special.SetBaseSkill(CML2Setup.special); loc.special.stock=1; loc.special.rechargeStopwatch=0;
            Check("ActivationAccepted",loc.special.ExecuteIfReady());
            yield return Record("BlueTransformation",1.8f,b);
            float end=c.endAt;
            // The commit time and end time must be 45 seconds apart, with a tolerance of 0.1 s.
            Check("Commit",c.Transformed && Mathf.Abs(c.endAt-c.commitAt-45f)<.1f,"end="+c.endAt+" commit="+c.commitAt+" remain="+c.Remaining+" stock="+loc.special.stock);
            int stock=loc.special.stock;
            // A second activation while the transformation is active must fail and must leave the
            // stock count unchanged.
            Check("ActiveReject",!loc.special.ExecuteIfReady() && loc.special.stock==stock,"");
            yield return Record("BlueIdle",1,b,"portrait");
            // ForceUnground is needed, because otherwise the grounded motor would cancel the
            // upward velocity of 8 before the jump input can start flight.
            b.characterMotor.Motor.ForceUnground(); b.characterMotor.velocity=Vector3.up*8; probe.jump=true;
            // The jump is released and the body gets 0.6 s to settle before the hover height is
            // sampled.
            yield return Record("FlightTakeoff",1.3f,b,"action"); probe.jump=false; yield return new WaitForSeconds(.6f); float hover=b.footPosition.y;
            yield return Record("FlightHover",1.5f,b,"action");
            Check("Hover",Mathf.Abs(b.footPosition.y-hover)<.1f,"dy="+(b.footPosition.y-hover)+" velocity="+b.characterMotor.velocity);
            // The aim (0,0.5,1) becomes about (0,0.447,0.894) once normalized. With forward input,
            // pitched flight is expected to give an upward velocity above 1.
            probe.move=Vector3.forward; probe.aim=(Vector3.forward+Vector3.up*.5f).normalized; yield return Record("FlightForwardUp",1.2f,b,"action");
            Check("PitchedFlight",b.characterMotor.velocity.y>1,"velocity="+b.characterMotor.velocity);
            // The utility stock is forced to 1 so the charge starts even if the skill was on
            // cooldown.
            probe.move=Vector3.zero; probe.aim=Vector3.forward; probe.utility=true; loc.utility.stock=1; loc.utility.ExecuteIfReady();
            yield return Record("BlackChidoriChargeFlight",3.5f,b,"action"); probe.utility=false; probe.move=Vector3.forward;
            yield return Record("BlackChidoriCarryFlight",1.5f,b,"action");
            Check("ChargeDoesNotDropFlight",c.Transformed && !b.characterMotor.useGravity,"state="+weapon.state.GetType().Name+" velocity="+b.characterMotor.velocity);
            // Returning the machine to main first ends the held charge, so the fireball starts
            // from a clean state.
            weapon.SetNextStateToMain(); probe.move=Vector3.zero; weapon.SetNextState(new Fireball());
            yield return Record("AwakenedAirFireball",2.2f,b,"action");
            Check("FireDoesNotDropFlight",c.Transformed && Mathf.Abs(b.characterMotor.velocity.y)<.1f,"");
            b.characterMotor.Motor.SetPosition(start,true); b.characterMotor.velocity=Vector3.zero; yield return new WaitForSeconds(.3f);
            probe.primary=true; weapon.SetNextState(new CML2Melee()); yield return Record("AwakenedCombo",2.4f,b,"wide"); probe.primary=false; weapon.SetNextStateToMain();
            // The target spawns 1.3 units in front of the start point on the monster team, so
            // melee hits it.
            CharacterMaster master=new MasterSummon { masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),position=start+Vector3.forward*1.3f,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform(); yield return new WaitForSeconds(.3f);
            // With AI disabled, a maximum health of 100000, no regeneration and no armor, the
            // target stays alive and every hit removes exactly its raw damage. The pin keeps the
            // target at the given point.
            CharacterBody target=master.GetBody(); foreach(var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled=false; target.baseMaxHealth=100000; target.baseRegen=0; target.baseArmor=0; target.RecalculateStats(); target.healthComponent.health=100000; var pin=target.gameObject.AddComponent<SasukeStormTest.StormTargetPin>(); pin.body=target; pin.point=start+Vector3.forward*1.3f;
            // Each combo step is tested at attack speeds 1 and 1.5. The wait of 1.1/speed shortens
            // to about 0.73 s at speed 1.5, so faster swings must still land in the shorter
            // window. The expected loss is body damage times the step's coefficient, within 0.1.
            foreach(float speed in new[]{1f,1.5f}) { b.baseAttackSpeed=speed; b.RecalculateStats(); for(int step=0;step<4;step++) { b.characterMotor.Motor.SetPosition(start,true); yield return new WaitForSeconds(.1f); float health=target.healthComponent.health; weapon.SetNextState(new CML2Melee { step=step }); yield return new WaitForSeconds(1.1f/speed); float loss=health-target.healthComponent.health; Check("PrimaryContact_"+speed+"_"+step,Mathf.Abs(loss-b.damage*CML2Melee.Coefficient(step))<.1f,"loss="+loss+" expected="+b.damage*CML2Melee.Coefficient(step)); } }
            // The target is moved 7 units out so the fireball travels before it hits.
            b.baseAttackSpeed=1; b.RecalculateStats(); pin.point=start+Vector3.forward*7; b.characterMotor.Motor.SetPosition(start,true); yield return new WaitForSeconds(.3f);
            // The 8.2 s recording is the window in which impact damage and any later damage are
            // collected into one health difference.
            float h0=target.healthComponent.health; weapon.SetNextState(new Fireball()); yield return Record("BurningFireball",8.2f,b,"effect");
            // The expected total is the product of body damage, FireDamage, 2.5 and 1.5, with a
            // tolerance of 1.
            float loss0=h0-target.healthComponent.health; Check("FireImpactAndBurn",Mathf.Abs(loss0-b.damage*SasukeTuning.FireDamage.Value*2.5f*1.5f)<1,"loss="+loss0+" full="+(b.damage*SasukeTuning.FireDamage.Value*2.5f*1.5f));
            pin.point=start+Vector3.forward*1.4f; yield return new WaitForSeconds(.2f); float h=target.healthComponent.health;
            // charge=1 starts the strike at full charge, so the expected damage uses ChidoriMax.
            weapon.SetNextState(new ChidoriStrike { charge=1 });
            yield return Record("BlackChidoriImpact",1.1f,b);
            float chidoriLoss=h-target.healthComponent.health;
            Check("BlackChidoriDamage",Mathf.Abs(chidoriLoss-b.damage*SasukeTuning.ChidoriMax.Value*2f)<1,"loss="+chidoriLoss);
            // While the transformation is active, the special's recharge stopwatch must stay near
            // zero.
            Check("RechargeHeld",loc.special.rechargeStopwatch<.05f,"recharge="+loc.special.rechargeStopwatch+" remaining="+c.Remaining);
            // The body is lifted 8 units and ungrounded so that expiry happens in mid-air.
            b.characterMotor.Motor.SetPosition(start+Vector3.up*8,true); b.characterMotor.Motor.ForceUnground();b.characterMotor.velocity=Vector3.zero;
            while(c.Transformed) yield return null; yield return Record("AirborneExpiry",1.5f,b,"action");
            // After expiry, phase must be 0 and the primary skill must no longer be the
            // transformed primary.
            Check("Expired",c.phase==0 && loc.primary.skillDef!=CML2Setup.primary,"deadline="+end+" now="+CML2Controller.Now+" gravity="+b.characterMotor.useGravity+" stock="+loc.special.stock+" recharge="+loc.special.rechargeStopwatch);
            // A stopwatch between 2 and 5 after a 2 s wait shows that recharge starts at expiry
            // and not before.
            yield return new WaitForSeconds(2);Check("RechargeAfterEnd",loc.special.rechargeStopwatch>2&&loc.special.rechargeStopwatch<5,"recharge="+loc.special.rechargeStopwatch);
            // The skin is applied to the model and skinIndex is also set on the body, so both the
            // visuals and the body agree on outfit 1.
            b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(1); b.skinIndex=1; b.characterMotor.Motor.SetPosition(start,true);
            loc.special.stock=1; loc.special.ExecuteIfReady(); yield return Record("BlackTransformation",2,b,"portrait");
            yield return Record("BlackOutfitIdle",1,b,"portrait");
            probe.primary=true; weapon.SetNextState(new CML2Melee()); yield return Record("BlackOutfitCombo",2.3f,b,"wide");
            probe.primary=false; weapon.SetNextStateToMain();
            // Reverts directly instead of waiting out the timer, so restoration of the black
            // outfit is tested quickly.
            c.Revert("fixture-revert",true); yield return Record("BlackOutfitRestoration",1,b,"portrait");
            // Restoration means the ChuninCostume child is active again and the
            // AwakenedBlackCostume child is inactive.
            Check("OutfitRestore",v.transform.Find("ChuninCostume").gameObject.activeSelf && !v.transform.Find("AwakenedBlackCostume").gameObject.activeSelf,"");
            // Once the transformation buffer has ended, the effect-bearing
            // special variant supplies Sharingan itself.
            loc.special.SetBaseSkill(old); loc.special.stock=1; loc.special.ExecuteIfReady(); yield return new WaitForSeconds(.8f);
            Check("SharinganAlternate",b.HasBuff(SasukeKit.curse)&&!c.Transformed,"damage="+b.damage+" duration="+SasukeTuning.CurseDuration.Value);
            // The probe's OnDestroy releases its inputs and the spawned master is removed.
            // Application.Quit ends the whole session after the end marker is logged.
            b.ClearTimedBuffs(SasukeKit.curse);UnityEngine.Object.Destroy(probe);UnityEngine.Object.Destroy(master.gameObject); Log.Info("CML2_FIXTURE_END"); Application.Quit();
        }
    }
}
