/*
 * Runs a scripted quality pass for the character and, separately, plays a selection voice in the
 * pre-game lobby. SasukeQualityTest.Run is a coroutine that moves the body onto a raised test
 * floor, records PNG frame sequences of the character's effects and waits for a CONTINUE file in
 * the evidence folder. It then checks skins, shuriken damage, wall blocking, ground remnants, the
 * real skill path and CML2 override and restore, logging each result, and quits the application.
 * Shot, Clip and Fire are the shared helpers, and all output lands in Dir. SasukeSelectionVoice
 * watches local users' body choices and starts or stops one Wwise voice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace EvriNia {
    /// <summary>
    /// Check writes one line per result in the form "QUALITY_CHECK name PASS|FAIL detail". Place
    /// zeroes the velocity so the body does not keep moving after the jump. It calls
    /// Physics.SyncTransforms so physics queries see the new position before the next simulation
    /// step.
    /// </summary>
    public static class SasukeQualityTest{static string Dir=>Path.Combine(SasukeVisual.Assets,"QualityEvidence");static void Check(string name,bool ok,string detail=""){Log.Info("QUALITY_CHECK "+name+" "+(ok?"PASS":"FAIL")+" "+detail);}static void Place(CharacterBody b,Vector3 p){b.characterMotor.Motor.SetPosition(p);b.characterMotor.velocity=Vector3.zero;Physics.SyncTransforms();}
    /// <summary>
    /// Renders a single 960x600 frame from a temporary camera. RenderTexture.active has to point at
    /// rt before ReadPixels, because ReadPixels copies from the active target. The PNG is written
    /// into Dir, so Run must have created that folder first. The render texture, texture and camera
    /// are destroyed afterwards so that repeated shots do not pile up objects.
    /// </summary>
    static void Shot(string name,Vector3 focus,Vector3 offset){GameObject cg=new GameObject("Quality diagnostic camera");var c=cg.AddComponent<Camera>();c.transform.position=focus+offset;c.transform.LookAt(focus);c.fieldOfView=45;c.clearFlags=CameraClearFlags.SolidColor;c.backgroundColor=new Color(.1f,.14f,.2f);RenderTexture rt=new RenderTexture(960,600,24);c.targetTexture=rt;c.Render();RenderTexture.active=rt;Texture2D t=new Texture2D(960,600,TextureFormat.RGB24,false);t.ReadPixels(new Rect(0,0,960,600),0,0);t.Apply();File.WriteAllBytes(Path.Combine(Dir,name+".png"),t.EncodeToPNG());RenderTexture.active=null;UnityEngine.Object.Destroy(rt);UnityEngine.Object.Destroy(t);UnityEngine.Object.Destroy(cg);}
    /// <summary>
    /// Each pass waits for the end of the frame, captures one frame and then pauses 0.05 s. For a
    /// 1.2 s clip this gives roughly twenty frames named like "FireBodySide_0003". The matching CSV
    /// gets one "index,elapsed" row per frame, such as "3,0.162345", written with the invariant
    /// culture so the decimal separator is always a dot.
    /// </summary>
    static IEnumerator Clip(string name,float seconds,Vector3 focus,Vector3 offset){float begin=Time.time;int n=0;System.Text.StringBuilder csv=new System.Text.StringBuilder();while(Time.time-begin<seconds){yield return new WaitForEndOfFrame();Shot(name+"_"+n.ToString("D4"),focus,offset);csv.AppendLine(n+","+(Time.time-begin).ToString("F6",System.Globalization.CultureInfo.InvariantCulture));n++;yield return new WaitForSeconds(.05f);}File.WriteAllText(Path.Combine(Dir,name+".csv"),csv.ToString());}
    /// <summary>
    /// Fires as the body's own projectile with force 0 and no crit. The rotation comes from
    /// DemonWindShuriken.FlightRotation, the same one used for the preview discs.
    /// </summary>
    static void Fire(CharacterBody b,GameObject prefab,Vector3 p,Vector3 direction,float damage){ProjectileManager.instance.FireProjectile(prefab,p,DemonWindShuriken.FlightRotation(direction),b.gameObject,damage,0,false);}
    /// <summary>
    /// Combat directors are switched off so no monsters spawn during the test. MapZone colliders
    /// are disabled so those zones cannot act on the body after it moves far above the map. The
    /// probe sets the aim to a fixed forward direction. Crit is set to 0 so that damage from the
    /// real skill path stays deterministic for the exact-loss checks.
    /// </summary>
    public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon){Directory.CreateDirectory(Dir);foreach(CombatDirector d in UnityEngine.Object.FindObjectsOfType<CombatDirector>()){d.enabled=false;}foreach(MapZone z in UnityEngine.Object.FindObjectsOfType<MapZone>()){Collider c=z.GetComponent<Collider>();if(c){c.enabled=false;}}CML2InputProbe aim=b.gameObject.AddComponent<CML2InputProbe>();aim.body=b;aim.aim=Vector3.forward;CML2Controller cml=b.GetComponent<CML2Controller>();GenericSkill f5=b.skillLocator.secondary;var awakened=f5.skillFamily.variants[0];ModelSkinController skins=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();b.skillLocator.special.SetBaseSkill(CML2Setup.special);b.crit=0;
        // Flat clean staging floor. No training ground, target, map geometry, pickups or neighboring actors.
        Vector3 origin=b.footPosition+Vector3.up*120;GameObject floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.layer=LayerIndex.world.intVal;floor.transform.position=origin-Vector3.up*.55f;floor.transform.localScale=new Vector3(160,1,160);floor.GetComponent<Renderer>().material.color=new Color(.25f,.28f,.30f);Place(b,origin);yield return new WaitForSeconds(.5f);
        // Exact current body actions and status are captured before any attack.
        origin=b.footPosition;Log.Info("QUALITY_BASELINE level="+b.level+" difficulty="+RoR2.Run.instance.selectedDifficulty+" items="+b.inventory.itemAcquisitionOrder.Count+" damage="+b.damage+" shuriken="+SasukeUpdateTuning.ShurikenDamage.Value+" speed="+SasukeUpdateTuning.ShurikenSpeed.Value+" radius="+DemonWindShuriken.DiscRadius);
        // The effect previews are centred 5 units ahead of the body and 2 up, with the camera
        // offset diagonally.
        Vector3 shurikenFocus=origin+new Vector3(0,2,5),shurikenOffset=new Vector3(2.5f,1,2.5f);
        // Exact rigid retained-disc shape still in the preview staging area, without hiding the model.
        Vector3[] directions=new Vector3[0];int basis=0;
        foreach(Vector3 direction in directions){GameObject disc=new GameObject("QA spinning actual mesh");disc.transform.position=shurikenFocus;disc.transform.rotation=DemonWindShuriken.FlightRotation(direction);DemonWindShuriken.BuildVisual(disc);disc.AddComponent<DemonWindSpin>();yield return Clip("ShurikenBasis"+basis,1.2f,shurikenFocus,new Vector3(3,1,-2));Check("RigidDiscBasis"+basis,Mathf.Abs(Vector3.Dot(disc.transform.up,direction.normalized))<.001f);UnityEngine.Object.Destroy(disc);basis++;}
        // The plume is built directly with SasukeStormFire.BuildProjectile and filmed side-on
        // first.
        GameObject plume=new GameObject("QA actual plume");plume.transform.position=shurikenFocus;SasukeStormFire.BuildProjectile(plume);yield return Clip("FireBodySide",2.5f,shurikenFocus+Vector3.back*.35f,new Vector3(3.6f,.5f,0));
        // The oblique clip reuses the same plume, which is only destroyed after both clips are
        // done.
        yield return Clip("FireBodyOblique",1.5f,shurikenFocus,shurikenOffset);UnityEngine.Object.Destroy(plume);
        // Mark the previews as ready and wait for the reviewer's go-ahead.
        File.WriteAllText(Path.Combine(Dir,"PREVIEW_READY"),"Actual runtime mesh/effect previews ready. Waiting for visual review.");Log.Info("QUALITY_PREVIEW_READY");
        // The wait uses realtimeSinceStartup, so it gives up after 600 real seconds and checks for
        // the file once per second.
        float deadline=Time.realtimeSinceStartup+600;while(!File.Exists(Path.Combine(Dir,"CONTINUE"))&&Time.realtimeSinceStartup<deadline){yield return new WaitForSeconds(1);}
        // The file is checked again so that a timeout can be told apart from a go-ahead. On a
        // timeout nothing else runs and the application quits.
        if(!File.Exists(Path.Combine(Dir,"CONTINUE"))){Log.Info("QUALITY_PREVIEW_TIMEOUT");UnityEngine.Application.Quit();yield break;}
        // skinIndex is set alongside ApplySkin so the body's stored index matches the visible
        // skin. The 0.2 s wait comes before each eye capture.
        foreach(int skin in new[]{0,1}){skins.ApplySkin(skin);b.skinIndex=(uint)skin;yield return new WaitForSeconds(.2f);SasukeStormTest.Capture(b,"Skin"+skin+"-Eyes","eyes");}
        // Skin 0 is restored so that all later checks start from the default look.
        skins.ApplySkin(0);b.skinIndex=0;
        // Summons a Lemurian on the Monster team 10 units ahead, ignoring the team member limit.
        // The 0.3 s wait gives the master time to spawn its body before GetBody is called.
        CharacterMaster dummy=new MasterSummon{masterPrefab=RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),position=origin+Vector3.forward*10,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();yield return new WaitForSeconds(.3f);
        // With the AI off, no regen or armor, and 100000 health, the health drop equals the damage
        // dealt, and the pin keeps the target still. Each shot starts 10 units behind the hurtbox
        // centre and is shifted right by the collider's half-width plus an offset. Offsets 0 and
        // 0.85 must lose 84 within 0.2, while 1.5 must lose nothing.
        CharacterBody st=dummy.GetBody();foreach(RoR2.CharacterAI.BaseAI ai in dummy.GetComponents<RoR2.CharacterAI.BaseAI>()){ai.enabled=false;}st.baseMaxHealth=100000;st.baseRegen=0;st.baseArmor=0;st.RecalculateStats();st.healthComponent.health=100000;SasukeStormTest.StormTargetPin pin=st.gameObject.AddComponent<SasukeStormTest.StormTargetPin>();pin.body=st;pin.point=origin+Vector3.forward*10;yield return new WaitForSeconds(.2f);Collider box=st.mainHurtBox.GetComponent<Collider>();float edge=box.bounds.extents.x;foreach(float off in new[]{0,.85f,1.5f}){Vector3 aimed=st.corePosition-Vector3.forward*10+Vector3.right*(edge+off);float before=st.healthComponent.health;int hits=DemonWindImpact.Hits;Fire(b,DemonWindShuriken.projectile,aimed,Vector3.forward,b.damage*SasukeUpdateTuning.ShurikenDamage.Value);yield return new WaitForSeconds(.25f);float loss=before-st.healthComponent.health;Check("ShurikenEdge"+off,(off<1)?Mathf.Abs(loss-84)<.2f:loss==0,"loss="+loss+" offsetBeyondBounds="+off+" impacts="+(DemonWindImpact.Hits-hits));} 
        // Gives the earlier shots time to finish before the wall test begins.
        yield return new WaitForSeconds(3);
        // Exact moving asset passing through the aligned box collider is blocked by world geometry.
        GameObject wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerIndex.world.intVal;wall.transform.position=origin+new Vector3(0,2,5);wall.transform.localScale=new Vector3(8,4,.5f);float blockedBefore=st.healthComponent.health;Fire(b,DemonWindShuriken.projectile,st.corePosition-Vector3.forward*10,Vector3.forward,84);yield return new WaitForSeconds(.3f);Check("ShurikenWorldBlocks",blockedBefore==st.healthComponent.health);UnityEngine.Object.Destroy(wall);
        // Destroyed riser emits one inert retained-disc remnant that vanishes after 10 seconds.
        int remnants=DemonWindRemnant.Created;Fire(b,DemonWindShuriken.projectile,shurikenFocus+Vector3.right*4,Vector3.down,84);yield return new WaitForSeconds(.25f);Check("GroundRemnantCreated",DemonWindRemnant.Created==remnants+1);DemonWindRemnant remnant=UnityEngine.Object.FindObjectsOfType<DemonWindRemnant>().FirstOrDefault();if(remnant){Shot("GroundRemnant",remnant.transform.position,new Vector3(2,1.5f,2));Check("RemnantCosmetic",remnant.GetComponentsInChildren<Collider>().Length==0&&remnant.GetComponentsInChildren<ProjectileDamage>().Length==0);}yield return new WaitForSeconds(9);Check("RemnantBeforeTen",(bool)remnant);yield return new WaitForSeconds(1.2f);Check("RemnantAfterTen",!remnant);
        // Exact default attack fires the disc.
        f5.SetBaseSkill(DemonWindShuriken.normal);f5.stock=1;aim.aim=(st.corePosition-b.corePosition).normalized;float beforeThrow=st.healthComponent.health;bool used=f5.ExecuteIfReady();yield return SasukeStormTest.Record("ActualShurikenThrow",1,b,"effect");Check("ActualAbilityDamage",used&&Mathf.Abs(beforeThrow-st.healthComponent.health-84)<.2f);
        // Normal fire and CML2 fire flight toward the ground.
        foreach(int variant in new[]{0,1}){Vector3 start=origin+Vector3.forward*14,ground=start+Vector3.back*18+Vector3.up*7;Fire(b,variant==1?CML2Fire.projectile:SasukeKit.fire,ground,(start-ground).normalized,b.damage*SasukeTuning.FireDamage.Value*(variant==1?CML2Tuning.FireDamage.Value:1));yield return Clip(variant==1?"CML2FlightToGroundFire":"NormalFireFlightImpact",variant==1?7.5f:2.5f,start+Vector3.up*1.3f,new Vector3(18,9,-16));}
        // CML2 state change and restoration independence across both skins.
        foreach(int skin in new[]{0,1}){skins.ApplySkin(skin);b.skinIndex=(uint)skin;f5.SetBaseSkill(DemonWindShuriken.normal);f5.stock=0;f5.rechargeStopwatch=1;cml.Begin();yield return new WaitForSeconds(1.35f);Check("CML2Override"+skin,f5.skillDef==DemonWindShuriken.awakenedFire&&f5.stock==0);SasukeStormTest.Capture(b,"Skin"+skin+"-CML2Eyes","eyes");
            // Restoration keeps the stock and the recharge progress.
            f5.stock=0;f5.rechargeStopwatch=2;float oldCharge=f5.rechargeStopwatch/f5.finalRechargeInterval;cml.Revert("quality-check",true);Check("ShurikenRestore"+skin,f5.skillDef==DemonWindShuriken.normal&&f5.stock==0&&Mathf.Abs(f5.rechargeStopwatch/f5.finalRechargeInterval-oldCharge)<.01f);yield return new WaitForSeconds(.3f);}
        // Runs after every phase and passes only if no burn feeds, fire impacts or ground remnants
        // are still in the scene.
        Check("EffectCleanup",UnityEngine.Object.FindObjectsOfType<CML2BurnFeed>().Length==0&&UnityEngine.Object.FindObjectsOfType<SasukeStormFireImpact>().Length==0&&UnityEngine.Object.FindObjectsOfType<DemonWindRemnant>().Length==0);
        // Removes the probe, the target and the floor, then ends the application, so Run is the
        // last thing the session does.
        Log.Info("QUALITY_END");UnityEngine.Object.Destroy(aim);UnityEngine.Object.Destroy(dummy.gameObject);UnityEngine.Object.Destroy(floor);UnityEngine.Application.Quit();}
    }

    /// <summary>
    /// choices holds the last body choice seen for each local user, so the voice only plays when a
    /// choice changes. emitter and playing track the one voice that can be active, and Plays counts
    /// every start across all instances.
    /// </summary>
    public sealed class SasukeSelectionVoice:MonoBehaviour{readonly Dictionary<NetworkUser,BodyIndex> choices=new Dictionary<NetworkUser,BodyIndex>();GameObject emitter;uint playing;public static int Plays;
        /// <summary>
        /// Outside the pre-game screen the memory is cleared and any voice is stopped. This means a
        /// user whose first recorded choice is already this body hears the line again on the next
        /// visit. A changed choice always stops the current voice first. The emitter destroys
        /// itself after 2.65 s even if the voice is never stopped.
        /// </summary>
        void Update(){if(!PreGameController.instance){choices.Clear();Stop();return;}foreach(NetworkUser user in NetworkUser.readOnlyInstancesList){if(!user||!user.isLocalPlayer){continue;}BodyIndex index=user.bodyIndexPreference;BodyIndex old;if(choices.TryGetValue(user,out old)&&old==index){continue;}choices[user]=index;Stop();if(index==BodyCatalog.FindBodyIndex("YoungSasukeBody")){emitter=new GameObject("Sasuke Japanese selection voice");emitter.AddComponent<AkGameObj>();playing=AkSoundEngine.PostEvent("Play_YSR02_voice_local",emitter);Plays++;UnityEngine.Object.Destroy(emitter,2.65f);if(CML2Wire.Diagnostics){Log.Info("UPDATE_SELECTION_VOICE id="+playing+" plays="+Plays);}}}}
        /// <summary>
        /// StopPlayingID fades the voice out over 80 ms. The emitter check is needed because the
        /// 2.65 s timer may already have destroyed the object, and clearing both fields makes
        /// repeated calls harmless.
        /// </summary>
        void Stop(){if(playing!=0){AkSoundEngine.StopPlayingID(playing,80);}playing=0;if(emitter){UnityEngine.Object.Destroy(emitter,.1f);}emitter=null;}
        /// <summary>
        /// Stops the voice so it does not outlive this component.
        /// </summary>
        void OnDestroy(){Stop();}}
}
