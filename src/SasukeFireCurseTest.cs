/*
 * Runs a coroutine-driven visual check of the curse look, the CML2 transformation and the fire
 * projectiles on a live body. Each stage logs a FIRE_CURSE line through Check. Text in the
 * RUN_POLISH_TEST asset file can hand the whole run to another routine. The main path walks both
 * skins, then measures projectile render sizes, then fires four test shots and logs a cleanup
 * result. Closure instead casts through simulated input, switches outfit during an active curse,
 * and kills the body.
 */
using RoR2;
using System.Linq;
using System.Collections;
using UnityEngine;
using RoR2.Projectile;
namespace EvriNia {
 /// <summary>
 /// Check only logs a result: a failing check never stops the coroutine, so later stages still run
 /// after an earlier failure.
 /// </summary>
 public static class SasukeFireCurseTest { static void Check(string n,bool ok,string d=""){Log.Info("FIRE_CURSE "+n+" "+(ok?"PASS":"FAIL")+" "+d);}
 public static IEnumerator Run(CharacterBody b,CML2InputProbe input,Vector3 origin){
  // The markers are tested in this order, so a file holding both CURSE_FINE and CURSE_UV_FIX runs
  // only the fine test. Each branch ends the run after its routine finishes.
  if(System.IO.File.ReadAllText(System.IO.Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("CURSE_FINE")){yield return SasukeCurseFineTest.Run(b);yield break;}
  if(System.IO.File.ReadAllText(System.IO.Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("CURSE_UV_FIX")){yield return SasukeCurseCorrectionTest.Run(b);yield break;}
  if(System.IO.File.ReadAllText(System.IO.Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("CURSE_CLOSURE")){yield return Closure(b,input);yield break;}
  var v=SasukeVisual.Find(b);var skins=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();var c=b.GetComponent<CML2Controller>();
  // The point light is destroyed only after the skin loop, so it lights every
  // Before/Face/Whole/Back clip for both skins.
  var light=new GameObject("Temporary skin inspection fill").AddComponent<Light>();light.type=LightType.Point;light.range=15;light.intensity=2.4f;light.transform.position=origin+new Vector3(-2,3,4);
  for(int skin=0;skin<2;skin++){
   b.skinIndex=(uint)skin;skins.ApplySkin(skin);yield return new WaitForSeconds(0.2f);
   yield return SasukeFirePolishTest.Clip("Skin"+skin+"Before",0.25f,()=>v.Bone("head").position,b.characterDirection.forward*0.75f-Vector3.Cross(Vector3.up,b.characterDirection.forward)*0.15f+Vector3.up*0.07f);
   // The special slot is set to whichever variant enters CurseActivate, and its stock is forced to
   // 1 so ExecuteIfReady does not fail on cooldown.
   var skill=b.skillLocator.special;skill.SetBaseSkill(skill.skillFamily.variants.First(x=>x.skillDef.activationState.stateType==typeof(CurseActivate)).skillDef);skill.stock=1;bool alternate=skill.ExecuteIfReady();
   yield return new WaitForSeconds(.35f);
   // A pass needs the curse buff, eyes and curse skin active while the CML2 controller is not
   // transformed, so the curse and the transformation stay separate.
   Check("AlternateActivation"+skin,alternate&&b.HasBuff(SasukeKit.curse)&&v.EyesActive&&v.GetComponent<SasukeCurseSkin>().Active&&!c.Transformed,"surfaces="+v.GetComponent<SasukeCurseSkin>().SurfaceCount);
   yield return SasukeFirePolishTest.Clip("Skin"+skin+"Face",.7f,()=>v.Bone("head").position,b.characterDirection.forward*0.75f-Vector3.Cross(Vector3.up,b.characterDirection.forward)*0.15f+Vector3.up*0.07f);
   yield return SasukeFirePolishTest.Clip("Skin"+skin+"Whole",.7f,()=>b.footPosition+Vector3.up*0.85f,b.characterDirection.forward*2.5f-Vector3.Cross(Vector3.up,b.characterDirection.forward)*1.4f+Vector3.up*0.35f);
   yield return SasukeFirePolishTest.Clip("Skin"+skin+"Back",.4f,()=>b.footPosition+Vector3.up*0.85f,-b.characterDirection.forward*2.3f-Vector3.Cross(Vector3.up,b.characterDirection.forward)*1.5f+Vector3.up*0.35f);
   // Any existing curse is cleared, then a 0.2 s curse is added. After the 0.35 s wait it has
   // lapsed, so the expiry check sees visuals that followed the buff's removal.
   b.ClearTimedBuffs(SasukeKit.curse);b.AddTimedBuff(SasukeKit.curse,0.2f);yield return new WaitForSeconds(0.35f);
   Check("AlternateExpiry"+skin,!v.GetComponent<SasukeCurseSkin>().Active&&!v.EyesActive);
   yield return SasukeFirePolishTest.Clip("Skin"+skin+"After",.25f,()=>v.Bone("head").position,b.characterDirection.forward*0.75f-Vector3.Cross(Vector3.up,b.characterDirection.forward)*0.15f+Vector3.up*0.07f);
   skill.SetBaseSkill(skill.skillFamily.variants.First(x=>x.skillDef is CML2SkillDef).skillDef);c.Begin();yield return new WaitForSeconds(1.5f);
   // Skin 0 must show AwakenedBlueCostume and skin 1 AwakenedBlackCostume while transformed, with
   // the curse skin off.
   Check("CML2Separate"+skin,c.Transformed&&!v.GetComponent<SasukeCurseSkin>().Active&&v.transform.Find(skin==0?"AwakenedBlueCostume":"AwakenedBlackCostume").gameObject.activeInHierarchy);
   yield return SasukeFirePolishTest.Clip("Skin"+skin+"CML2",.3f,()=>b.footPosition+Vector3.up,new Vector3(-2,.5f,4));c.Revert("focused-skin-check",true);yield return new WaitForSeconds(.3f);}
  Object.Destroy(light.gameObject);
  // The scales are 1.32, 2.376, 2.376 and 2.97, so the two middle labels render at the same size.
  string[] labels={"PreviousNormalSize","PreviousCML2Size","NewNormalSize","NewCML2Size"};float[] scales={1.32f,1.32f*1.8f,1.32f*1.8f,1.32f*2.25f};
  // Bounds start from the first renderer and grow to enclose all of them. The yield before this
  // gives BuildProjectile's children a frame to appear.
  for(int size=0;size<4;size++){var g=new GameObject(labels[size]);g.transform.position=origin+Vector3.up*45;g.transform.localScale=Vector3.one*scales[size];SasukeStormFire.BuildProjectile(g);var move=g.AddComponent<FirePolishMove>();yield return null;var renderers=g.GetComponentsInChildren<MeshRenderer>();var bounds=renderers[0].bounds;foreach(var renderer in renderers)bounds.Encapsulate(renderer.bounds);Log.Info("FIRE_SIZE "+labels[size]+" renderBounds="+bounds.size.ToString("F4")+" scale="+scales[size]);yield return SasukeFirePolishTest.Clip(labels[size],.8f,()=>g.transform.position-Vector3.forward*3,new Vector3(18,4,-3));Object.Destroy(g);yield return new WaitForSeconds(.7f);}
  for(int shotIndex=0;shotIndex<4;shotIndex++){
   // Odd indices fire the large CML2 projectile. Shots 0 and 1 fly level along world forward, shot
   // 2 angles down (y -0.35) and shot 3 angles up (y 0.4), both normalized.
   bool large=shotIndex%2==1;GameObject prefab=large?CML2Fire.projectile:SasukeKit.fire;Vector3 aim=shotIndex<2?Vector3.forward:new Vector3(0.3f,shotIndex==2?-.35f:.4f,1).normalized;ProjectileController shot=null;FireStraightProbe probe=null;Vector3 from=origin+Vector3.up*45;
   // Until the shot exists the camera targets the muzzle point; after that it trails 3 units
   // behind the shot along the aim.
   yield return SasukeFirePolishTest.Clip((large?"CML2":"Normal")+(shotIndex<2?"Level":"Angled"),1.25f,()=>shot?shot.transform.position-aim*3:from,new Vector3(18,4,-3),()=>{
    // Damage is body damage times the fire tuning, and times the CML2 multiplier for large shots
    // only. The nearest active owned Sasuke projectile to the muzzle is taken as this shot.
    ProjectileManager.instance.FireProjectile(prefab,from,Util.QuaternionSafeLookRotation(aim),b.gameObject,b.damage*SasukeTuning.FireDamage.Value*(large?CML2Tuning.FireDamage.Value:1),0,false,DamageColorIndex.Default,null,-1);shot=Object.FindObjectsOfType<ProjectileController>().Where(x=>x.owner==b.gameObject&&x.name.StartsWith("Sasuke")&&x.gameObject.activeInHierarchy).OrderBy(x=>(x.transform.position-from).sqrMagnitude).FirstOrDefault();if(shot){probe=shot.gameObject.AddComponent<FireStraightProbe>();probe.origin=from;probe.direction=aim;}
   });
   // With no probe the check fails and speed logs as 0.
   Check("Shot"+shotIndex,probe&&probe.angle<0.1f&&probe.side<0.03f&&probe.omega<0.01f,"speed="+(probe?probe.speed:0)+" collider="+prefab.GetComponent<SphereCollider>().radius+" AoE="+prefab.GetComponent<ProjectileImpactExplosion>().blastRadius);
   if(shot)Object.Destroy(shot.gameObject);yield return new WaitForSeconds(.8f);
  }
  Check("Cleanup",Object.FindObjectsOfType<SasukeFireSurface>().All(x=>!x.gameObject.activeInHierarchy)&&Object.FindObjectsOfType<SasukeFireFlow>().All(x=>!x.gameObject.activeInHierarchy));Log.Info("FIRE_CURSE_END");}
 static IEnumerator Closure(CharacterBody b,CML2InputProbe input){
  var v=SasukeVisual.Find(b);var c=b.GetComponent<CML2Controller>();var skill=b.skillLocator.secondary;skill.SetBaseSkill(skill.skillFamily.variants.First(x=>x.skillDef.activationState.stateType==typeof(Fireball)).skillDef);
  for(int large=0;large<2;large++){if(large==1){var special=b.skillLocator.special;special.SetBaseSkill(CML2Setup.special);special.stock=1;Check("CML2Activation",special.ExecuteIfReady());yield return new WaitForSeconds(1.6f);}
   var camera=Object.FindObjectsOfType<RoR2.CameraRigController>().FirstOrDefault(x=>x.sceneCam);
   input.aim=camera?(camera.sceneCam.transform.forward+Vector3.up*.08f).normalized:Vector3.forward;
   skill.stock=1;bool accepted=false;
   // Simulated gameplay input is used here, so the cast goes through the normal skill path rather
   // than a direct projectile spawn.
   yield return SasukeFirePolishTest.Clip(large==0?"GameplayNormal":"GameplayCML2",3,()=>b.corePosition,Vector3.zero,()=>accepted=skill.ExecuteIfReady(),true);
   Check("GameplayCast"+large,accepted);if(large==1)c.Revert("visual-closure",true);
   yield return new WaitForSeconds(.3f);}
  var skins=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
  b.AddTimedBuff(SasukeKit.curse,5);yield return new WaitForSeconds(.1f);
  b.skinIndex=1;skins.ApplySkin(1);yield return new WaitForSeconds(.1f);
  // The outfit switch happens while the 5 s curse is still running, and the curse look must
  // survive it.
  Check("ActiveOutfitSwitch",v.GetComponent<SasukeCurseSkin>().Active&&v.EyesActive&&v.transform.Find("ChuninCostume").gameObject.activeSelf);
  b.healthComponent.Suicide();yield return new WaitForSeconds(.15f);
  // A destroyed visual also passes, since nothing is left to show the curse.
  Check("DeathRestoresSkin",!v||(!v.GetComponent<SasukeCurseSkin>().Active&&!v.EyesActive));
  Log.Info("FIRE_CURSE_CLOSURE_END");}
}}
