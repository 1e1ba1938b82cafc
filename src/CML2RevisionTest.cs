/*
 * Runs a scripted coroutine fixture that stops spawning, disables map zone colliders, kills
 * monsters and lifts the character onto a generated platform. It then drives the character through
 * the transform special, flight, sprint, charge and strike states in each of the two skins. Run is
 * the entry point: it logs build and tuning identity, runs the per-outfit sequence, checks charge
 * clip timing across landing and revert, can wait out the timed transform and its recharge, then
 * hands over to Combat for radius, wall, form, palette and clean-up checks. Record samples each
 * phase into a CSV and captures, and input is faked through a CML2InputProbe whose move, sprint
 * and utility fields steer every phase.
 */
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace EvriNia
{
    public static class CML2RevisionTest
    {
        /// <summary>
        /// All traces and screenshots go into this folder under the visual assets path, and Run
        /// creates it before anything writes there.
        /// </summary>
        private static string Dir => Path.Combine(SasukeVisual.Assets, "CML2Evidence");
        /// <summary>
        /// Writes one tagged line per assertion with the name, PASS or FAIL and optional detail; a
        /// failed check never stops the run, so failures show only in the log.
        /// </summary>
        private static void Check(string n, bool ok, string d="") => Log.Info("REV01_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);
        /// <summary>
        /// Teleports to p, forces the motor off the ground for a short window and zeroes velocity,
        /// so the next state starts airborne and at rest.
        /// </summary>
        private static void Air(CharacterBody b, Vector3 p) { b.characterMotor.Motor.SetPosition(p, true); b.characterMotor.Motor.ForceUnground(0.1f); b.characterMotor.velocity=Vector3.zero; }
        /// <summary>
        /// Samples roughly every 0.06 s after an end-of-frame wait until duration elapses, writing
        /// one CSV row and one capture per sample and a gameplay screenshot every fourth sample;
        /// the CSV is written only once the loop ends.
        /// </summary>
        private static IEnumerator Record(string n,float duration,CharacterBody b,string view="action"){
            float start=Time.time;int frame=0;var v=SasukeVisual.Find(b);
            var csv=new StringBuilder("frame,time,clip,clipTime,poseWeight,travelRatio,vx,vy,vz,handCoreDistance,arcRootDistance,wingMaxComponentError\n");
            // Reads the private static model data through reflection; skin index 1 selects the
            // black asset and any other index the blue one, matching the costume chosen two lines
            // below.
            var asset=typeof(SasukeVisual).GetField(b.skinIndex==1?"awakeBlack":"awakeBlue",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).GetValue(null) as ModelData;
            var wingClip=asset.clips.First(x=>x.name=="CML2_Flight");
            var rig=v.transform.Find(b.skinIndex==1?"AwakenedBlackCostume":"AwakenedBlueCostume").GetComponentsInChildren<Transform>(true);
            // Keeps each wing bone paired with its index in the asset's bone list, because clip
            // frames store bone rotations by that same index.
            var wings=asset.bones.Select((bone,i)=>new{bone,i}).Where(x=>x.bone.name.Contains("_warm")||x.bone.name.Contains("_whand")||x.bone.name.Contains("_wfinger")).ToArray();
            while(Time.time-start<duration){
                yield return new WaitForEndOfFrame();var c=v.player[v.current];float wingMax=0f;
                // Maps a time onto a fractional flight-clip frame: the clip time while flight
                // plays, otherwise wall-clock time, wrapped into the clip length. Example: a 1 s
                // clip with 31 frames at time 0.5 gives wf 15, blending frames 15 and 16 with
                // weight 0; wb is clamped so the last frame never reads past the array.
                float wf=Mathf.Repeat(v.current=="CML2_Flight"?c.time:Time.time,wingClip.duration)/wingClip.duration*(wingClip.frames.Length-1);int wa=Mathf.FloorToInt(wf),wb=Mathf.Min(wa+1,wingClip.frames.Length-1);
                // The sign flip treats q and -q as the same rotation before each component is
                // compared, and wingMax keeps the largest component error across all wing bones in
                // this sample.
                foreach(var x in wings){var t=rig.First(node=>node.name==x.bone.name);var qa=SasukeVisual.Rot(wingClip.frames[wa].bones[x.i].q);var qb=SasukeVisual.Rot(wingClip.frames[wb].bones[x.i].q);Quaternion expected=v.current=="CML2_Flight"?Quaternion.Lerp(qa,qb,wf-wa):Quaternion.Slerp(qa,qb,wf-wa);float sign=Quaternion.Dot(expected,t.localRotation)<0?-1:1;for(int q=0;q<4;q++)wingMax=Mathf.Max(wingMax,Mathf.Abs(expected[q]-t.localRotation[q]*sign));}
                // Hand-to-core distance, or -1 when the core is missing or inactive, so the trace
                // tells an absent effect apart from a zero distance.
                var core=b.transform.Find("Chidori pooled core");var hand=v.Bone("hand.L");float handCore=core&&core.gameObject.activeSelf?Vector3.Distance(core.position,hand.position):-1f;
                // The arc uses the same -1 value unless the core is active and carries a
                // LineRenderer, whose first point is measured against the hand.
                var line=core?core.GetComponentInChildren<LineRenderer>():null;float arcRoot=core&&core.gameObject.activeSelf&&line?Vector3.Distance(line.GetPosition(0),hand.position):-1f;
                var velocity=b.characterMotor.velocity;csv.AppendLine(string.Join(",",frame,(Time.time-start).ToString("F4"),v.current,c.time.ToString("F4"),v.SprintPoseWeight.ToString("F4"),v.SprintTravelRatio.ToString("F4"),velocity.x.ToString("F4"),velocity.y.ToString("F4"),velocity.z.ToString("F4"),handCore.ToString("F6"),arcRoot.ToString("F6"),wingMax.ToString("F7")));
                SasukeStormTest.Capture(b,n+"_"+frame.ToString("D4"),view);
                if(frame%4==0)ScreenCapture.CaptureScreenshot(Path.Combine(Dir,n+"_Gameplay_"+frame.ToString("D4")+".png"));
                frame++;yield return new WaitForSeconds(0.06f);
            }
            File.WriteAllText(Path.Combine(Dir,n+"-trace.csv"),csv.ToString());
        }
        /// <summary>
        /// Per-target state for Combat: the summoned master and body, the small trigger sphere that
        /// is moved to place the target, and the hit count, last raw damage and last proc
        /// coefficient filled in by the damage hook.
        /// </summary>
        private sealed class Target{public CharacterMaster master;public CharacterBody body;public SphereCollider sphere;public int hits;public float raw;public float proc;}
        /// <summary>
        /// Must run as a coroutine with the character's body and its weapon state machine, since
        /// every phase waits on game time.
        /// </summary>
        public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon)
        {
            Directory.CreateDirectory(Dir);
            var path=typeof(HenryPlugin).Assembly.Location;
            // Logs the loaded assembly path, its SHA-256 hash, the module version id, the config
            // path and the blast radius settings, tying every log to the build and tuning that
            // produced it.
            using(var s=SHA256.Create())Log.Info("REV01_LOADED dll="+path+" sha256="+BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(path))).Replace("-","")+
                " mvid="+typeof(HenryPlugin).Module.ModuleVersionId+" config="+HenryPlugin.instance.Config.ConfigFilePath+
                " radius="+SasukeTuning.ChidoriBlast.Value+" sharingan="+SasukeTuning.EmpoweredChidoriBlast.Value+
                " cml="+CML2Tuning.ChidoriRadius.Value+" full="+CML2Tuning.FullChargeChidoriRadius.Value);
            // Disables directors and map zone colliders and kills existing monsters, so only the
            // scripted targets can be present once the body is moved up.
            foreach(var d in UnityEngine.Object.FindObjectsOfType<CombatDirector>())d.enabled=false;
            foreach(var z in UnityEngine.Object.FindObjectsOfType<MapZone>())
            {var c=z.GetComponent<Collider>();if(c)c.enabled=false;}
            foreach(var other in CharacterBody.readOnlyInstancesList.ToArray())if(other!=b&&other.teamComponent&&other.teamComponent.teamIndex==TeamIndex.Monster)
                other.healthComponent.Suicide(null,null,default);
            var v=SasukeVisual.Find(b);var cml=b.GetComponent<CML2Controller>();var skills=b.skillLocator;
            // Zero base crit keeps strike damage fixed, which the exact damage comparison in
            // Combat depends on.
            var skins=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();b.baseCrit=0f;b.RecalculateStats();
            var fresh=new Loadout();var body=BodyCatalog.FindBodyIndex("YoungSasukeBody");
            // A new Loadout must default to variant 1 in skill slot 3 for this body.
            Check("FreshDefault",fresh.bodyLoadoutManager.GetSkillVariant(body,3)==1,
                "variant="+fresh.bodyLoadoutManager.GetSkillVariant(body,3));
            // Both skins need their named icons, the transform special's icon must differ from the
            // family's first variant, and the buff must share the special's icon.
            Check("Icons",skins.skins.Length==2&&skins.skins[0].icon.name=="YoungSasuke_skin_blue_white"&&
                skins.skins[1].icon.name=="YoungSasuke_skin_chunin_black"&&CML2Setup.special.icon!=skills.special.skillFamily.variants[0].skillDef.icon&&
                CML2Setup.buff.iconSprite==CML2Setup.special.icon,"");
            // Builds a 150 by 150 world-layer slab 100 units above the feet with its top just
            // below the origin, moves there and waits half a second; origin is then reread from
            // the feet so later teleports use the settled height.
            Vector3 origin=b.footPosition+Vector3.up*100f;
            var platform=GameObject.CreatePrimitive(PrimitiveType.Cube);platform.layer=LayerIndex.world.intVal;
            platform.transform.position=origin-Vector3.up*0.55f;platform.transform.localScale=new Vector3(150f,1f,150f);
            platform.GetComponent<Renderer>().material.color=new Color(.3f,.3f,.3f);
            b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.5f);
            origin=b.footPosition;
            // A shadowless directional light keeps captures lit on the floating platform; Run
            // destroys it at the end.
            var fill=new GameObject("Temporary revision review fill").AddComponent<Light>();fill.type=LightType.Directional;
            fill.intensity=.8f;fill.color=Color.white;fill.transform.rotation=Quaternion.Euler(40,30,0);fill.shadows=LightShadows.None;
            // From here the probe supplies input, and the special slot is forced to the transform
            // skill so ExecuteIfReady triggers it.
            var input=b.gameObject.AddComponent<CML2InputProbe>();input.body=b;skills.special.SetBaseSkill(CML2Setup.special);
            foreach(int outfit in new[]{0,1})
            {
                // skinIndex is set alongside the applied skin because Record reads it to choose
                // the matching asset and costume.
                skins.ApplySkin(outfit);b.skinIndex=(uint)outfit;
                b.characterMotor.Motor.SetPosition(origin,true);input.move=Vector3.zero;input.sprint=false;input.utility=false;
                // Each outfit restarts on the ground with one stock, transforms, waits 1.5 s, then
                // goes airborne 8 units up before flying forward.
                skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(1.5f);
                Air(b,origin+Vector3.up*8f);yield return new WaitForSeconds(.4f);
                input.move=Vector3.forward;
                yield return Record("Rev01-Outfit"+outfit+"-SlowFlight",1.2f,b,"action");
                // Slow flight must play the flight clip with zero sprint pose, while sprinting
                // forward must push the pose weight above 0.99.
                Check("SlowFlight"+outfit,v.current=="CML2_Flight"&&v.SprintPoseWeight==0,"");
                input.sprint=true;
                yield return Record("Rev01-Outfit"+outfit+"-SprintFlight",1.8f,b,"action");
                Check("SprintFlight"+outfit,v.current=="CML2_Flight"&&v.SprintPoseWeight>.99f,"weight="+v.SprintPoseWeight+" ratio="+v.SprintTravelRatio+" speed="+b.moveSpeed);
                input.move=Vector3.zero;yield return new WaitForSeconds(.8f);
                // Sprint held with no move, sideways or backward input must leave the pose weight
                // at zero; each direction gets 0.8 s to settle.
                Check("StationarySprint"+outfit,v.SprintPoseWeight==0,"");
                input.move=Vector3.right;yield return new WaitForSeconds(.8f);
                Check("StrafeSprint"+outfit,v.SprintPoseWeight==0,"");
                input.move=Vector3.back;yield return new WaitForSeconds(.8f);
                Check("BackwardSprint"+outfit,v.SprintPoseWeight==0,"");
                input.move=Vector3.forward;yield return new WaitForSeconds(.8f);
                // Holding utility as ChidoriCharge starts and movement stops should leave the
                // airborne charging hold clip playing after 3.2 s.
                input.utility=true;weapon.SetNextState(new ChidoriCharge());input.move=Vector3.zero;
                yield return Record("Rev01-Outfit"+outfit+"-AirCharge",3.2f,b,"action");
                Check("AirCharge"+outfit,v.current=="CML2_Chidori_AirChargingHold"&&v.SprintPoseWeight==0,"age="+weapon.state.fixedAge+" clip="+v.current);
                input.utility=false;input.move=Vector3.forward;
                yield return Record("Rev01-Outfit"+outfit+"-ChargedSprint",1.9f,b,"action");
                // Releasing utility while moving forward should turn the charge into ChidoriCarry;
                // carry is null otherwise, so the detail then logs an empty charge.
                var carry=weapon.state as ChidoriCarry;
                Check("ChargedSprint"+outfit,weapon.state is ChidoriCarry&&v.SprintPoseWeight>.99f,"charge="+carry?.charge+" weight="+v.SprintPoseWeight);
                input.move=Vector3.zero;
                // A full strike aimed 5 units ahead must not show the sprint pose.
                weapon.SetNextState(new ChidoriStrike{charge=1,hasPoint=true,point=b.corePosition+Vector3.forward*5});
                yield return Record("Rev01-Outfit"+outfit+"-BlackImpact",.7f,b,"blast");
                Check("StrikeNoPose"+outfit,v.SprintPoseWeight==0,"");
                yield return new WaitForSeconds(.8f);
                // After returning the weapon to main and reverting, the base costume for the
                // current skin must be active again with no sprint pose.
                weapon.SetNextStateToMain();cml.Revert("revision-outfit",true);yield return new WaitForSeconds(.2f);
                Check("Restore"+outfit,v.transform.Find(outfit==0?"OriginalCostume":"ChuninCostume").gameObject.activeSelf&&v.SprintPoseWeight==0,"");
            }
            // Timing checks: transform on the ground, start the charge, then lift off after 0.2 s;
            // the air signs clip time must track the state's fixed age within 0.12 s.
            input.sprint=false;input.move=Vector3.zero;b.characterMotor.Motor.SetPosition(origin,true);
            skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(1.5f);
            input.utility=true;weapon.SetNextState(new ChidoriCharge());yield return new WaitForSeconds(.2f);
            Air(b,origin+Vector3.up*6f);yield return new WaitForSeconds(.2f);
            Check("AirSignsAge",v.current=="CML2_Chidori_AirSignsCharge"&&Mathf.Abs(v.player[v.current].time-weapon.state.fixedAge)<.12f,
                "stateAge="+weapon.state.fixedAge+" clipTime="+v.player[v.current].time);
            yield return new WaitForSeconds(.8f);
            // Placing the body 0.04 below origin with downward speed forces a landing; about 1.3 s
            // into the charge the grounded signs clip must play with age beyond 1.2.
            b.characterMotor.Motor.SetPosition(origin-Vector3.up*.04f,true);b.characterMotor.velocity=Vector3.down*3f;
            yield return new WaitForSeconds(.1f);
            Check("LandingSignsAge",v.current=="CML2_Chidori_SignsCharge"&&weapon.state.fixedAge>1.2f,"age="+weapon.state.fixedAge+" clip="+v.current);
            // Back in the air the charge must show the air hold clip, and reverting mid-charge
            // must fall back to the base hold clip while staying in ChidoriCharge.
            Air(b,origin+Vector3.up*6f);yield return new WaitForSeconds(.3f);
            Check("AirHoldAfter1_4",v.current=="CML2_Chidori_AirChargingHold","age="+weapon.state.fixedAge);
            cml.Revert("revision-charge-expiry",true);yield return new WaitForSeconds(.1f);
            Check("HoldRevertAlias",v.current=="Chidori_ChargingHold"&&weapon.state is ChidoriCharge&&v.SprintPoseWeight==0,"");
            input.utility=false;weapon.SetNextStateToMain();
            // Skipped when the control file contains QUICK, because this block waits out the whole
            // active time and the recharge.
            if(!File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("QUICK"))
            {
                b.characterMotor.Motor.SetPosition(origin,true);yield return new WaitForSeconds(.3f);
                skills.special.stock=1;skills.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);
                // Start time is derived from endAt minus the configured duration, so the first
                // check tests that the configured duration is 45 s and the second the observed
                // end.
                float startAt=cml.endAt-CML2Tuning.Duration.Value;
                Check("Active45Configured",Mathf.Abs(cml.endAt-startAt-45f)<.01f,"");
                while(cml.Transformed)yield return null;
                float activeAt=CML2Controller.Now;
                Check("Active45Observed",Mathf.Abs(activeAt-startAt-45f)<.15f,"elapsed="+(activeAt-startAt));
                while(skills.special.stock==0&&CML2Controller.Now-activeAt<82)yield return null;
                Check("Recharge80Observed",skills.special.stock==1&&Mathf.Abs(CML2Controller.Now-activeAt-80)<.2f,"elapsed="+(CML2Controller.Now-activeAt));
            }
            // MEDIA_ONLY skips the combat checks, which run 20 units above the origin.
            if(!File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("MEDIA_ONLY"))
                yield return Combat(b,weapon,cml,input,origin+Vector3.up*20f);
            UnityEngine.Object.Destroy(input);UnityEngine.Object.Destroy(fill.gameObject);UnityEngine.Object.Destroy(platform);
            Log.Info("REV01_FIXTURE_END");
            // VERIFY_PHASES chains into the follow-up fixture; otherwise the application quits
            // once the fixture ends.
            if(File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("VERIFY_PHASES"))
            {
                yield return CML2RevisionFollowup.Run(b,weapon);
            }else Application.Quit();
        }
        private static IEnumerator Combat(CharacterBody b,EntityStateMachine weapon,CML2Controller c,CML2InputProbe input,Vector3 center)
        {
            var targets=new List<Target>();
            // Records only damage whose attacker is the tested body and always calls orig, so
            // damage still applies to every target.
            On.RoR2.HealthComponent.hook_TakeDamage hook=(orig,h,d)=>{
                var t=targets.FirstOrDefault(x=>x.body&&x.body.healthComponent==h);
                if(t!=null&&d.attacker==b.gameObject){t.hits++;t.raw=d.damage;t.proc=d.procCoefficient;}
                orig(h,d);};
            On.RoR2.HealthComponent.TakeDamage+=hook;
            // Each lemurian spawns 30+i units to the right, and one frame passes before its body
            // is read and configured.
            for(int i=0;i<24;i++)
            {
                var m=new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
                    position=center+Vector3.right*(30+i),rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();
                yield return null;
                var cb=m.GetBody();
                foreach(var ai in m.GetComponents<BaseAI>())ai.enabled=false;
                // Huge health, no regen, armor, AI or motor, and disabled native hurtbox colliders
                // leave each target hittable only through the spheres added below.
                cb.baseMaxHealth=100000;cb.baseRegen=0;cb.baseArmor=0;cb.RecalculateStats();cb.healthComponent.health=100000;
                foreach(var hurtbox in cb.hurtBoxGroup.hurtBoxes){var col=hurtbox.GetComponent<Collider>();if(col)col.enabled=false;}
                if(cb.characterMotor)cb.characterMotor.enabled=false;
                // This 0.1-radius trigger on the precise-entity layer is the target's placed hit
                // point, so its position decides inside or outside the blast.
                var sphere=new GameObject("Revision known sphere "+i);sphere.layer=LayerIndex.entityPrecise.intVal;
                sphere.transform.SetParent(cb.transform,false);sphere.transform.position=center;
                var collider=sphere.AddComponent<SphereCollider>();collider.radius=.1f;collider.isTrigger=true;
                var hurtBox=sphere.AddComponent<HurtBox>();hurtBox.healthComponent=cb.healthComponent;
                hurtBox.teamIndex=TeamIndex.Monster;hurtBox.hurtBoxGroup=cb.hurtBoxGroup;
                targets.Add(new Target{master=m,body=cb,sphere=collider});
                // A smaller second hurtbox on the same health component sits at the same spot; the
                // checks demand exactly one hit per target, so a strike must not count a body
                // twice.
                var duplicate=new GameObject("Revision duplicate hurtbox "+i){layer=LayerIndex.entityPrecise.intVal};
                duplicate.transform.SetParent(sphere.transform,false);var dc=duplicate.AddComponent<SphereCollider>();
                dc.radius=.08f;dc.isTrigger=true;var dh=duplicate.AddComponent<HurtBox>();
                dh.healthComponent=cb.healthComponent;dh.teamIndex=TeamIndex.Monster;dh.hurtBoxGroup=cb.hurtBoxGroup;
            }
            // Starts airborne 2 units behind center, transformed with the curse cleared, matching
            // the uncursed, transformed arguments passed to EffectiveImpactRadius below.
            input.sprint=false;input.move=Vector3.zero;Air(b,center-Vector3.forward*2);
            c.Revert("revision-combat-reset",true);b.ClearTimedBuffs(SasukeKit.curse);b.skillLocator.special.stock=1;
            b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(1.5f);
            // Two charge levels sit just either side of 0.999, the threshold the form radius check
            // also uses.
            var levels=new[]{0f,.5f,.9989f,.999f,1f};
            foreach(float charge in levels)
            {
                foreach(var t in targets){t.hits=0;t.raw=0;}
                float radius=ChidoriStrike.EffectiveImpactRadius(charge,false,true);
                int inside=0;
                for(int i=0;i<targets.Count;i++)
                {
                    var t=targets[i];
                    // Cycles six axis directions; the first 18 targets sit 0.05 inside the radius
                    // and the last 6 sit 0.25 outside. Example: i 7 gives i%6 1, down, at
                    // radius-0.05, and the i%3 offset keeps targets off identical points.
                    var dir=i%6==0?Vector3.up:i%6==1?Vector3.down:i%6==2?Vector3.forward:i%6==3?Vector3.back:i%6==4?Vector3.right:Vector3.left;
                    float distance=i<18?radius-.05f:radius+.25f;
                    if(i<18)inside++;
                    t.sphere.transform.position=center+dir*distance+Vector3.one*(i%3)*.002f;
                }
                // Moved colliders are synced so the strike's overlap query sees their new
                // positions.
                Physics.SyncTransforms();
                weapon.SetNextState(new ChidoriStrike{charge=charge,hasPoint=true,point=center});
                yield return new WaitForSeconds(.15f);
                int count=targets.Count(t=>t.hits==1);
                // Passing needs exactly inside one-hit targets, each inner target hit once for the
                // body's damage times Damage(charge) times 2 with the configured proc, and no hits
                // outside.
                bool ok=count==inside&&targets.Take(18).All(t=>t.hits==1&&Mathf.Abs(t.raw-b.damage*ChidoriStrike.Damage(charge)*2f)<.1f&&t.proc==SasukeTuning.ChidoriProc.Value)&&
                    targets.Skip(18).All(t=>t.hits==0);
                Check("BoundaryCrowd_"+charge,ok,"radius="+radius+" oneHitTargets="+count+" expected="+inside+" counts="+string.Join(",",targets.Select(t=>t.hits)));
                yield return new WaitForSeconds(1.3f);
            }
            // Parks all targets far right, then puts target 0 10 units ahead behind a world wall 5
            // units ahead; a full strike at center must not reach it.
            foreach(var t in targets)
            {
                t.hits=0;t.sphere.transform.position=center+Vector3.right*(40+targets.IndexOf(t));
            }
            targets[0].sphere.transform.position=center+Vector3.forward*10;
            var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerIndex.world.intVal;
            wall.transform.position=center+Vector3.forward*5;wall.transform.localScale=new Vector3(5,5,.4f);
            Physics.SyncTransforms();
            weapon.SetNextState(new ChidoriStrike{charge=1,hasPoint=true,point=center});yield return new WaitForSeconds(.2f);
            Check("WallExclusion",targets[0].hits==0,"");
            On.RoR2.HealthComponent.TakeDamage-=hook;
            UnityEngine.Object.Destroy(wall);yield return new WaitForSeconds(1.3f);
            // Modes: 0 plain, 1 cursed for 30 s, 2 transformed and cursed for 10 s. Expected
            // radius is 13.5 at full and 6.75 at half in mode 2, 9 at full in mode 1, and 4.5
            // otherwise, where full means charge of at least 0.999.
            for(int mode=0;mode<3;mode++)
            {
                c.Revert("revision-form",true);b.ClearTimedBuffs(SasukeKit.curse);
                if(mode==1)b.AddTimedBuff(SasukeKit.curse,30f);
                if(mode==2){b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);b.AddTimedBuff(SasukeKit.curse,10f);}
                foreach(float charge in new[]{.5f,1f})
                {
                    float radius=ChidoriStrike.EffectiveImpactRadius(charge,b.HasBuff(SasukeKit.curse),CML2Controller.Active(b));
                    Log.Info("REV01_FORM mode="+mode+" charge="+charge+" radius="+radius);
                    weapon.SetNextState(new ChidoriStrike{charge=charge,hasPoint=true,point=center});
                    yield return Record("Rev01-Form"+mode+"-Impact"+charge,.6f,b,"effect");
                    yield return new WaitForSeconds(.85f);
                    Check("FormRadius_"+mode+"_"+charge,Mathf.Abs(radius-(mode==2?(charge>=.999f?13.5f:6.75f):mode==1&&charge>=.999f?9f:4.5f))<.001f,"");
                }
            }
            // Spawns the impact effect at full scale twice for captured blasts; the names only
            // label the records.
            foreach(var blast in new[]{"NeutralBright","NeutralDark"}){
                EffectManager.SpawnEffect(CML2Vfx.chidoriImpact,new EffectData{origin=b.corePosition+Vector3.forward*5,scale=13.5f},true);
                yield return Record("Rev01-"+blast+"-Blast",.4f,b,"blast");
                yield return new WaitForSeconds(.7f);
            }
            // Transforms the tested body, then summons a player-team copy with AI off, the first
            // special variant, a curse and its own carry, so both pooled cores are lit together.
            b.ClearTimedBuffs(SasukeKit.curse);c.Revert("revision-palette",true);b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);
            var twoFormMaster=new MasterSummon{masterPrefab=MasterCatalog.FindMasterPrefab("YoungSasukeMonsterMaster"),
                position=b.footPosition+Vector3.right*3,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Player,ignoreTeamMemberLimit=true}.Perform();
            yield return new WaitForSeconds(.5f);
            var twoForm=twoFormMaster.GetBody();
            foreach(var ai in twoFormMaster.GetComponents<BaseAI>())ai.enabled=false;
            twoForm.skillLocator.special.SetBaseSkill(twoForm.skillLocator.special.skillFamily.variants[0].skillDef);
            twoForm.AddTimedBuff(SasukeKit.curse,8f);
            EntityStateMachine.FindByCustomName(twoForm.gameObject,"Weapon").SetNextState(new ChidoriCarry{charge=1});
            weapon.SetNextState(new ChidoriCarry{charge=1});
            yield return Record("Rev01-TwoForms",1.1f,b,"wide");
            var renderers=b.transform.Find("Chidori pooled core").GetComponent<Renderer>();
            var twoFormRenderer=twoForm.transform.Find("Chidori pooled core").GetComponent<Renderer>();
            foreach(var blast in new[]{"NeutralBright","NeutralDark"})yield return Record("Rev01-"+blast+"-Carry",.4f,b,"wide");
            // The tested core must use the black palette, the copy a different material, and the
            // copy must be neither transformed nor in sprint pose.
            Check("TwoFormMaterials",renderers.sharedMaterial==CML2ChidoriPalette.Black&&twoFormRenderer.sharedMaterial!=renderers.sharedMaterial&&!CML2Controller.Active(twoForm)&&
                SasukeVisual.Find(twoForm).SprintPoseWeight==0,"");
            weapon.SetNextStateToMain();UnityEngine.Object.Destroy(twoFormMaster.gameObject);
            foreach(var t in targets)if(t.master)UnityEngine.Object.Destroy(t.master.gameObject);
            yield return new WaitForSeconds(1.5f);
            // Counts loaded materials around 16 impacts; afterwards no CML2VisualEffect may
            // remain, both palette materials must still exist and at most two extra materials may
            // appear.
            int before=UnityEngine.Resources.FindObjectsOfTypeAll<Material>().Length;
            for(int i=0;i<16;i++){EffectManager.SpawnEffect(CML2Vfx.chidoriImpact,new EffectData{origin=center+Vector3.right*(i%4),scale=13.5f},true);yield return new WaitForSeconds(.08f);}
            yield return new WaitForSeconds(1.5f);
            int after=UnityEngine.Resources.FindObjectsOfTypeAll<Material>().Length;
            Check("RepeatedImpactCleanup",UnityEngine.Object.FindObjectsOfType<CML2VisualEffect>().Length==0&&CML2ChidoriPalette.Black&&CML2ChidoriPalette.White&&after<=before+2,"materialsBefore="+before+" after="+after);
            c.Revert("revision-end",true);
        }
    }
}
