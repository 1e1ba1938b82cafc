/*
 * Drives a scripted test as a coroutine. It advances the run to a fixed stage and waits for the
 * same master to spawn a new body. Then it disables combat directors, hardens the body and attacks
 * each living vulture egg in turn, cycling three forms and logging PASS/FAIL lines. Next it places
 * a huge floor cube high above the body. For each of two skins it records activation audio and
 * comparisons, drives jump input through a probe to test flight under stun and freeze, and swaps
 * sprint poses with baseline clips by reflection before quitting.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Bootstrap;

namespace EvriNia {
    public static class CML2Revision02Followup {
        /// <summary>
        /// Results exist only as log lines with a fixed prefix, the check name, PASS or FAIL and an
        /// optional detail; nothing is counted here.
        /// </summary>
        static void Check(string n,bool ok,string d="") => Log.Info("R02_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);
        public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon) {
            // The old body is kept so the new stage's body can be recognised as a different body
            // from the same master.
            var natural=b.master; var oldBody=b;
            // The evidence folder is made here too, since this phase may run without the earlier ones.
            Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
            RoR2.Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("shipgraveyard"));
            // Polls once a second for up to 90 seconds; if no new body appears, b stays the old
            // body and the run quits after the failed arrival check.
            for(int wait=0;wait<90;wait++){ yield return new WaitForSeconds(1f); var advanced=natural?natural.GetBody():null; if(advanced && advanced!=oldBody){ b=advanced; break; } }
            yield return new WaitForSeconds(5f);
            Check("NaturalStageArrived",b && b!=oldBody,"scene="+SceneManager.GetActiveScene().name);
            if(!b||b==oldBody){Application.Quit();yield break;}
            // Every director found is disabled so the encounter is driven only by this script's
            // attacks.
            foreach(var cd in UnityEngine.Object.FindObjectsOfType<RoR2.CombatDirector>()) cd.enabled=false;
            var probe=b.gameObject.AddComponent<CML2InputProbe>(); probe.body=b;
            weapon=EntityStateMachine.FindByCustomName(b.gameObject,"Weapon"); var control=b.GetComponent<CML2Controller>();
            // Very high health and zero crit chance make each attack's outcome depend only on the
            // combo used.
            var skills=b.skillLocator; skills.special.SetBaseSkill(CML2Setup.special); b.baseMaxHealth=100000f;b.baseCrit=0f;b.RecalculateStats();b.healthComponent.health=100000f;
            int eggIndex=BodyCatalog.FindBodyIndex("VultureEggBody");
            // The egg list is a snapshot, so eggs that die or vanish later are skipped by the
            // alive check in the loop.
            var eggs=RoR2.CharacterBody.readOnlyInstancesList.Where(e=>e.bodyIndex==eggIndex && e.healthComponent.alive).ToArray();
            Log.Info("R02_NATURAL_EGGS count="+eggs.Length+" items="+b.inventory.itemAcquisitionOrder.Count);
            int kills=0;
            foreach(var target in eggs){
                if(target==null || !target.healthComponent.alive) continue;
                // The form follows kills, not the loop index, so a failed egg repeats the same
                // form on the next egg; kills 0, 1, 2, 3 give forms 0, 1, 2, 0. Reverting and
                // clearing the curse first keeps one form's state from leaking into the next.
                control.Revert("natural-next",true); b.ClearTimedBuffs(SasukeKit.curse); int form=kills%3;
                if(form==1) b.AddTimedBuff(SasukeKit.curse,20f);
                if(form==2){skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);}
                Vector3 targetPos=target.mainHurtBox.transform.position;
                // The body is teleported 1.5 units toward negative z from the egg's feet and
                // lifted 0.1, then velocity is zeroed and it settles for 0.3 seconds.
                Vector3 position=target.footPosition-Vector3.forward*1.5f+Vector3.up*.1f;
                b.characterMotor.Motor.SetPosition(position,true);b.characterMotor.velocity=Vector3.zero;yield return new WaitForSeconds(.3f);
                // Aim runs from the settled body's core to the hurt box position captured before
                // the move.
                probe.aim=(targetPos-b.corePosition).normalized;
                float before=target.healthComponent.health;
                Log.Info("R02_NATURAL_TARGET form="+form+" position="+targetPos+" hp="+before+" bounds="+target.mainHurtBox.GetComponent<Collider>().bounds+" team="+target.teamComponent.teamIndex);
                // Form 2 uses CML2Melee with step kills%4; forms 0 and 1 use LionCombo with step
                // kills%3.
                weapon.SetNextState(form==2?(EntityState)new CML2Melee{step=kills%4}:(EntityState)new LionCombo{step=kills%3});
                yield return new WaitForSeconds(1.2f);
                bool dead=target==null || !target.healthComponent.alive;
                Check("NaturalEgg"+kills,dead,"form="+form+" remaining="+(target?target.healthComponent.health:0f));
                if(dead) kills++;
                // The file name uses kills after the increment, so after one kill a failed next
                // egg also writes NaturalEgg1.png.
                ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets,"R02Evidence","NaturalEgg"+kills+".png"));
                if(kills>=6)break;
            }
            yield return new WaitForSeconds(8f);
            var remaining=RoR2.CharacterBody.readOnlyInstancesList.Where(x=>x && x.baseNameToken.Contains("SUPERROBOball".ToUpperInvariant())).ToArray();
            Log.Info("R02_NATURAL_AFTER kills="+kills+" monsters="+string.Join(",",RoR2.CharacterBody.readOnlyInstancesList.Where(x=>x.teamComponent.teamIndex==TeamIndex.Monster).Select(x=>x.name)));
            Check("NaturalEncounterProgress",RoR2.CharacterBody.readOnlyInstancesList.Any(x=>x.name.Contains("SuperRoboBallBoss")),"kills="+kills);
            probe.aim=Vector3.forward;
            control.Revert("comparison",true);b.ClearTimedBuffs(SasukeKit.curse);
            var semantic=SasukeVisual.Find(b);Vector3 start=b.footPosition+Vector3.up*100f;
            // The cube is 1 unit thick and centred 0.55 below the start, so its top sits 0.05
            // under the teleport point on the world layer.
            var ground=GameObject.CreatePrimitive(PrimitiveType.Cube);ground.layer=LayerIndex.world.intVal;ground.transform.position=start-Vector3.up*.55f;ground.transform.localScale=new Vector3(600f,1f,600f);
            b.characterMotor.Motor.SetPosition(start,true);yield return new WaitForSeconds(.5f);
            // Each pass applies skin 0 or 1 to both the model and the body's skinIndex.
            foreach(var form in new[]{0,1}) {
                b.modelLocator.modelTransform.GetComponent<RoR2.ModelSkinController>().ApplySkin(form);b.skinIndex=(uint)form;
                probe.move=Vector3.zero;probe.sprint=false;probe.jump=false;b.characterMotor.Motor.SetPosition(start,true);yield return new WaitForSeconds(.3f);
                // Audio capture spans the 0.6 second lead-in and the 4 second activation
                // recording.
                AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets,"R02Evidence","Final-Outfit"+form+"-GameOutput.wav"));
                yield return new WaitForSeconds(.6f);
                skills.special.stock=1;skills.special.ExecuteIfReady();yield return CML2Revision02Test.RecordComparison("Final-Outfit"+form+"-Activation",4f,b);
                AkSoundEngine.StopOutputCapture();
                // Press, release, press at 0.05 second steps gives a second jump while airborne,
                // which should play the awakened flip rather than the ordinary one.
                probe.jump=true;yield return new WaitForSeconds(.05f);probe.jump=false;yield return new WaitForSeconds(.05f);probe.jump=true;yield return new WaitForSeconds(.05f);probe.jump=false;
                Check("AwakenedFlipPlayback"+form,semantic.current=="CML2_DoubleJump_Flip" && semantic.player.IsPlaying("CML2_DoubleJump_Flip") && !semantic.player.IsPlaying("DoubleJump_Flip"),"current="+semantic.current);
                yield return CML2Revision02Test.RecordComparison("Final-Outfit"+form+"-OrdinaryJumpFlip",.5f,b);
                b.characterMotor.Motor.SetPosition(start,true);b.characterMotor.velocity=Vector3.down*2f;yield return new WaitForSeconds(.3f);
                // Stun lands 0.23 seconds into a held jump; 0.15 seconds later flight must be off
                // and gravity back on.
                var body=EntityStateMachine.FindByCustomName(b.gameObject,"Body");probe.jump=true;yield return new WaitForSeconds(.23f);body.SetNextState(new EntityStates.StunState{stunDuration=.5f});yield return new WaitForSeconds(.15f);Check("StunNearHold"+form,!control.ActiveFlight && b.characterMotor.useGravity,"");yield return new WaitForSeconds(.55f);
                // Holding jump through the stun must not resume flight; only a release and a fresh
                // press may.
                Check("HeldAfterStun"+form,!control.ActiveFlight,"");probe.jump=false;yield return new WaitForSeconds(.1f);probe.jump=true;yield return new WaitForSeconds(.35f);Check("ReentryAfterStun"+form,control.ActiveFlight,"");
                body.SetNextState(new EntityStates.FrozenState{freezeDuration=.5f});yield return new WaitForSeconds(.15f);Check("FreezeFlightCleanup"+form,!control.ActiveFlight && b.characterMotor.useGravity,"");
                // A downward velocity from the start point must leave the body grounded and not
                // flying after 0.7 seconds.
                b.characterMotor.Motor.SetPosition(start,true);b.characterMotor.velocity=Vector3.down*2f;yield return new WaitForSeconds(.7f);Check("InterruptedLandingReleaseGate"+form,!control.ActiveFlight && b.characterMotor.isGrounded,"");probe.jump=false;yield return new WaitForSeconds(.1f);probe.jump=true;yield return new WaitForSeconds(.4f);probe.jump=false;
                probe.move=Vector3.forward;probe.sprint=true;yield return new WaitForSeconds(1f);
                // Skin 0 reads the blue baseline and skin 1 the black one.
                var path=Path.Combine(SasukeVisual.Assets,"R02Baseline",form==0?"AwakenedBlue.json":"AwakenedBlack.json");ModelData data;
                using(var stream=File.OpenRead(path))data=(ModelData)new DataContractJsonSerializer(typeof(ModelData)).ReadObject(stream);
                foreach(bool carry in new[]{false,true}) {
                    if(carry){probe.utility=false;weapon.SetNextState(new ChidoriCarry{charge=1f});yield return new WaitForSeconds(1f);}
                    string name=carry?"chargedSprintPose":"sprintPose";var field=typeof(SasukeVisual).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic);
                    var revised=(ClipData)field.GetValue(semantic);
                    // The baseline clip with the same name replaces the private pose for one
                    // recording and is put back before the revised recording, so each pair differs
                    // only in that clip.
                    field.SetValue(semantic,data.clips.First(x=>x.name==revised.name));
                    yield return CML2Revision02Test.RecordComparison("Outfit"+form+"-"+(carry?"Carry":"Flight")+"-BaselinePoseEmulation",4.2f,b);
                    field.SetValue(semantic,revised);
                    yield return CML2Revision02Test.RecordComparison("Outfit"+form+"-"+(carry?"Carry":"Flight")+"-Revised",4.2f,b);
                }
                // Weapon, movement and controller are reset so the next skin starts from the same
                // state.
                weapon.SetNextStateToMain();probe.move=Vector3.zero;control.Revert("comparison-end",true);
            }
            UnityEngine.Object.Destroy(probe);UnityEngine.Object.Destroy(ground);Log.Info("R02_FOLLOWUP_END");Application.Quit();
        }
    }
}
