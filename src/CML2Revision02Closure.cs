/*
 * Runs a scripted sequence of in-game checks on the player's body and writes each result as a pass
 * or fail log line, then quits the game. Run is a single coroutine. It first clears out spawners
 * and map zones, builds a large floor high above the map, and installs a damage hook and a
 * detonation detour. These record the body's own hits and explosions into shared static fields.
 * The run then works through charge transitions, melee reach, an airborne heel, fire projectiles,
 * spawn overlap, burn fields, team and self damage controls, and outfit activation audio. Each
 * case sets label before it acts so the hook logs are tagged with the current case.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia{public static class CML2Revision02Closure{
 /// <summary>
 /// The prefix and name make each result line searchable in the log, and d carries the measured
 /// values behind the verdict.
 /// </summary>
 static void Check(string n,bool ok,string d=""){Log.Info("R02_CHECK Closure_"+n+" "+(ok?"PASS":"FAIL")+" "+d);}
 /// <summary>
 /// Reads the private melee serial from SasukeAudio by reflection, and cases take the difference
 /// before and after to count melee audio events; the cast unboxes, so the field must hold a uint.
 /// </summary>
 static uint Serial(CharacterBody b)=>(uint)typeof(SasukeAudio).GetField("lastMeleeSerial",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(b.GetComponent<SasukeAudio>());
 /// <summary>
 /// Zeroing velocity stops leftover motion from carrying the body off the spot, and SyncTransforms
 /// makes physics queries in the same frame see the new position.
 /// </summary>
 static void Place(CharacterBody b,Vector3 foot){b.characterMotor.Motor.SetPosition(foot,true);b.characterMotor.velocity=Vector3.zero;Physics.SyncTransforms();}
 /// <summary>
 /// Zero armor leaves damage unreduced and zero regen keeps health from recovering, so any health
 /// drop is a hit; RecalculateStats runs first so max health is raised before health is filled.
 /// </summary>
 static void Tough(CharacterBody b){b.baseMaxHealth=100000f;b.baseArmor=0f;b.baseRegen=0f;b.RecalculateStats();b.healthComponent.health=100000f;}
 /// <summary>
 /// Spawns a VultureEggBody on the server and returns its body to serve as a target.
 /// </summary>
 static CharacterBody Egg(Vector3 p){var o=Object.Instantiate(RoR2.BodyCatalog.FindBodyPrefab("VultureEggBody"),p,Quaternion.identity);NetworkServer.Spawn(o);return o.GetComponent<CharacterBody>();}
 /// <summary>
 /// Written by Run and read by the hooks; label names the current case in every hook log line.
 /// </summary>
 static string label;static Vector3 detonation;static int detonations;
 /// <summary>
 /// Counts the body's damage events per target health component for the whole run.
 /// </summary>
 static readonly System.Collections.Generic.Dictionary<HealthComponent,int> damageHits=new System.Collections.Generic.Dictionary<HealthComponent,int>();
 static MonoMod.RuntimeDetour.Hook hook;
 /// <summary>
 /// Reverts the controller, then gives the special exactly one stock and fires it; the 1.4 s wait
 /// lets the resulting state settle before the caller continues.
 /// </summary>
 static System.Collections.IEnumerator Begin(CharacterBody b){b.GetComponent<CML2Controller>().Revert("closure-reset",true);b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);}
 public static System.Collections.IEnumerator Run(CharacterBody b,EntityStateMachine weapon){
  string dir=System.IO.Path.Combine(SasukeVisual.Assets,"R02Evidence");System.IO.Directory.CreateDirectory(dir);
  System.IO.Directory.CreateDirectory(System.IO.Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
  // Logs a SHA-256 of the loaded plugin assembly so results can be matched to the exact bytes that
  // produced them.
  using(var sha=System.Security.Cryptography.SHA256.Create())Log.Info("R02_CLOSURE_LOADED sha256="+System.BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(typeof(HenryPlugin).Assembly.Location))).Replace("-",""));
  // Disabling combat directors stops new monsters from joining and disturbing the health
  // measurements.
  foreach(var d in Object.FindObjectsOfType<CombatDirector>())d.enabled=false;
  // MapZone colliders are disabled so moving the body far above the map does not trigger their
  // handling.
  foreach(var zone in Object.FindObjectsOfType<MapZone>()){var c=zone.GetComponent<Collider>();if(c)c.enabled=false;}
  var controller=b.GetComponent<CML2Controller>();var visual=SasukeVisual.Find(b);b.skillLocator.special.SetBaseSkill(CML2Setup.special);
  // The input probe supplies skill, jump and aim input; zero crit and attack speed 1 keep damage
  // and timings repeatable.
  var input=b.gameObject.AddComponent<CML2InputProbe>();input.body=b;input.aim=Vector3.forward;b.baseCrit=0f;b.baseAttackSpeed=1f;b.RecalculateStats();
  // The cube is 1 unit thick, so its top sits 0.05 below the new foot position and the body lands
  // almost at once on a 400 by 400 platform.
  var home=b.footPosition+Vector3.up*300f;var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.layer=RoR2.LayerIndex.world.intVal;floor.transform.position=home-Vector3.up*.55f;floor.transform.localScale=new Vector3(400f,1f,400f);Place(b,home);
  // home is re-read after settling so later placements use the real resting foot height.
  yield return new WaitForSeconds(.5f);home=b.footPosition;
  // Loss is measured around orig, so it reflects the damage actually applied; only hits whose
  // attacker is the tested body are counted and logged.
  On.RoR2.HealthComponent.TakeDamage+=(orig,h,d)=>{float before=h.health;orig(h,d);if(d.attacker==b.gameObject){if(!damageHits.ContainsKey(h))damageHits[h]=0;damageHits[h]++;Log.Info("R02_CLOSURE_DAMAGE case="+label+" target="+(h.body?h.body.name:h.name)+" id="+h.GetInstanceID()+" loss="+(before-h.health)+" proc="+d.procCoefficient);}};
  // Only projectiles owned by the body update detonation and detonations, and this happens before
  // orig runs, while the projectile still exists.
  hook=new MonoMod.RuntimeDetour.Hook(typeof(ProjectileImpactExplosion).GetMethod("Detonate",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance),(System.Action<System.Action<ProjectileImpactExplosion>,ProjectileImpactExplosion>)((orig,p)=>{var pc=p.GetComponent<ProjectileController>();if(pc&&pc.owner==b.gameObject){detonation=p.transform.position;detonations++;Log.Info("R02_CLOSURE_DETONATE case="+label+" pos="+detonation+" projectile="+p.name);}orig(p);}));

  // Eight cases: each combination of flight or ordinary air, a short entry or a long hold, and a
  // takeoff or a landing transition.
  foreach(bool flight in new[]{false,true})foreach(bool hold in new[]{false,true})foreach(bool takeoff in new[]{true,false}){
   label="Charge_"+(flight?"Flight":"OrdinaryAir")+"_"+(hold?"Hold":"Entry")+"_"+(takeoff?"Takeoff":"Landing");
   input.utility=false;input.jump=false;weapon.SetNextStateToMain();Place(b,home);
   yield return new WaitForSeconds(.25f);
   yield return Begin(b);
   // Landing cases start 100 units up and ungrounded; flight cases also hold jump for 0.35 s to
   // enter flight before charging.
   if(!takeoff){Place(b,home+Vector3.up*100f);b.characterMotor.Motor.ForceUnground(.1f);
    if(flight){input.jump=true;yield return new WaitForSeconds(.35f);input.jump=false;}}
   input.utility=true;weapon.SetNextState(new ChidoriCharge());
   // A 1.65 s hold passes the 1.4 s mark, so the wrapped branch of the phase formula below is
   // exercised; 0.35 s stays in the opening segment.
   yield return new WaitForSeconds(hold?1.65f:.35f);
   var charge=weapon.state;float ageBefore=charge.fixedAge;float chargeBefore=Mathf.Clamp01(ageBefore/SasukeTuning.ChargeSeconds.Value);
   bool flightBefore=controller.ActiveFlight;bool airBefore=!b.characterMotor.isGrounded;
   // Takeoff lifts the body 15 units while it charges, with jump held for flight; landing drops it
   // onto the floor with a small downward velocity so it grounds.
   if(takeoff){Place(b,home+Vector3.up*15f);b.characterMotor.Motor.ForceUnground(.1f);if(flight)input.jump=true;}
   else{Place(b,home);b.characterMotor.velocity=Vector3.down*3f;}
   yield return new WaitForSeconds(takeoff&&flight?.36f:.16f);
   input.jump=false;
   yield return new WaitForEndOfFrame();
   var core=b.transform.Find("Chidori pooled core");var hand=visual.Bone("hand.L");
   // -1 marks a missing or hidden core and always fails the distance test.
   float handDistance=core&&core.gameObject.activeSelf?Vector3.Distance(core.position,hand.position):-1f;
   float ageAfter=weapon.state.fixedAge;float clipTime=visual.player[visual.current].time;bool airAfter=!b.characterMotor.isGrounded;
   // Takeoff passes only when the body was grounded before, is airborne after, and is in flight if
   // that case asked for it; landing passes only when the body was airborne before, is grounded
   // after, and is not in flight.
   bool transitioned=takeoff?(!airBefore&&airAfter&&(!flight||controller.ActiveFlight)):(airBefore&&!airAfter&&!controller.ActiveFlight);
   // The clip is expected to play straight for 1.4 s and then loop every 1.2 s; for example,
   // ageAfter 1.81 gives phase 0.41, which the clip time must match within 0.09.
   float phase=ageAfter<1.4f?ageAfter:(ageAfter-1.4f)%1.2f;
   bool inPhase=Mathf.Abs(clipTime-phase)<.09f;
   // Continuation requires the same state object, an age that kept growing, and a charge fraction
   // that did not drop across the transition.
   bool continued=charge==weapon.state&&ageAfter>ageBefore&&Mathf.Clamp01(ageAfter/SasukeTuning.ChargeSeconds.Value)>=chargeBefore;
   Check(label,continued&&transitioned&&inPhase&&handDistance>=0f&&handDistance<.03f,"ageBefore="+ageBefore+" ageAfter="+ageAfter+" clip="+visual.current+" clipTime="+clipTime+" handDistance="+handDistance+" airborneBefore="+airBefore+" phaseExpected="+phase+" flightBefore="+flightBefore+" flightAfter="+controller.ActiveFlight+" grounded="+b.characterMotor.isGrounded);
   yield return CML2Revision02Test.RecordComparison("Closure-"+label,.3f,b);
   input.utility=false;weapon.SetNextStateToMain();controller.Revert("closure-charge",true);
  }
  Place(b,home);yield return new WaitForSeconds(.3f);
  // Two eggs sit 1.2 units ahead and 0.4 apart, so a single close swing can reach both.
  var eggs=new[]{Egg(home+Vector3.forward*1.2f+Vector3.right*.2f),Egg(home+Vector3.forward*1.2f-Vector3.right*.2f)};
  yield return new WaitForSeconds(.3f);
  foreach(var egg in eggs)Tough(egg);

  // LionCombo is tested over three steps and the other combo over four, both at attack speed 3,
  // with game output captured per combo.
  foreach(bool cml2 in new[]{false,true}){
   controller.Revert("closure-melee",true);
   if(cml2)yield return Begin(b);
   b.baseAttackSpeed=3f;b.RecalculateStats();
   AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(dir,"Closure-Melee-"+cml2+"-AS3.wav"));
   foreach(bool close in new[]{false,true})foreach(int hit in Enumerable.Range(0,cml2?4:3)){
    label="MultiMelee_"+cml2+"_"+close+"_"+hit;
    // Close puts both eggs at 1.2 units; far puts them at 40, out of reach.
    for(int i=0;i<2;i++)eggs[i].transform.position=home+Vector3.forward*(close?1.2f:40f)+Vector3.right*(i==0?.2f:-.2f);
    Physics.SyncTransforms();
    float[] healthBefore=eggs.Select(egg=>egg.healthComponent.health).ToArray();
    uint serialBefore=Serial(b);
    Log.Info("R02_CLOSURE_CASE_BEGIN "+label);
    EntityState melee;if(!cml2)melee=new LionCombo{step=hit};else melee=new CML2Melee{step=hit};
    weapon.SetNextState(melee);
    yield return new WaitForSeconds(.5f);
    // Unsigned difference of the serial counts the audio events fired during the 0.5 s swing.
    uint audioEvents=Serial(b)-serialBefore;
    int damaged=eggs.Where((egg,index)=>egg.healthComponent.health<healthBefore[index]).Count();
    // Close swings must damage both eggs with two serial increments; far swings must damage
    // neither egg with exactly one increment.
    Check(label,close?(damaged==2&&audioEvents==2u):(damaged==0&&audioEvents==1u),"damaged="+damaged+" audioEvents="+audioEvents);
    Log.Info("R02_CLOSURE_CASE_END "+label);
   }
   AkSoundEngine.StopOutputCapture();
  }

  controller.Revert("closure-heel",true);b.baseAttackSpeed=1f;b.RecalculateStats();
  // Heel case: the body is placed 8 units up and ungrounded, with one egg just ahead of its feet
  // and the other moved 60 units away.
  Place(b,home+Vector3.up*8f);b.characterMotor.Motor.ForceUnground(.1f);
  input.aim=Vector3.forward;
  eggs[0].transform.position=b.footPosition+Vector3.forward*1.2f;eggs[1].transform.position=home+Vector3.forward*60f;Physics.SyncTransforms();
  float heelBefore=eggs[0].healthComponent.health;
  label="AirborneHeel";weapon.SetNextState(new LionCombo{step=2});
  yield return new WaitForSeconds(.4f);
  Check(label,eggs[0].healthComponent.health<heelBefore,"loss="+(heelBefore-eggs[0].healthComponent.health)+" clip="+visual.current);
  weapon.SetNextStateToMain();Place(b,home);
  yield return new WaitForSeconds(.3f);

  // kind 0 fires the basic projectile, kind 1 fires the larger one under the curse buff, and kind
  // 2 fires after Begin; each is fired directly at the egg or at a wall beside it.
  foreach(int kind in new[]{0,1,2})foreach(bool splash in new[]{false,true}){
   controller.Revert("closure-fire",true);b.ClearTimedBuffs(SasukeKit.curse);
   if(kind==1)b.AddTimedBuff(SasukeKit.curse,60f);
   if(kind==2)yield return Begin(b);
   // Any burns component left from earlier cases is removed; the yield lets Destroy complete
   // before firing.
   var staleBurns=b.GetComponent<CML2Burns>();if(staleBurns)Object.Destroy(staleBurns);
   yield return null;
   label="Fire_"+kind+"_"+(splash?"Splash":"Direct");
   eggs[0].transform.position=home+Vector3.forward*12f+Vector3.up*5f;eggs[1].transform.position=home+Vector3.forward*70f;Physics.SyncTransforms();
   var center=eggs[0].mainHurtBox.transform.position;
   // For splash cases the aim point is 4 units to the right, and the 1 by 2 by 0.4 wall placed 0.6
   // ahead of it makes the projectile detonate away from the egg.
   var aimPoint=center+(splash?Vector3.right*4f:Vector3.zero);
   GameObject wall=null;
   if(splash){wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=RoR2.LayerIndex.world.intVal;wall.transform.position=aimPoint+Vector3.forward*.6f;wall.transform.localScale=new Vector3(1f,2f,.4f);}
   float fireBefore=eggs[0].healthComponent.health;
   detonations=0;
   // The projectile starts 8 units behind the aim point and, with identity rotation, travels along
   // +Z; damage is body damage times FireDamage times 1, the curse multiplier, or the CML2
   // multiplier, depending on kind.
   ProjectileManager.instance.FireProjectile(kind==2?CML2Fire.projectile:kind==1?SasukeKit.largeFire:SasukeKit.fire,aimPoint-Vector3.forward*8f,Quaternion.identity,b.gameObject,b.damage*SasukeTuning.FireDamage.Value*(kind==2?CML2Tuning.FireDamage.Value:kind==1?SasukeTuning.CurseFireDamage.Value:1f),0f,false,DamageColorIndex.Default,null,-1f,null);
   yield return new WaitForSeconds(.7f);
   float separation=Vector3.Distance(detonation,center);
   // Direct cases pass only if detonation is within 2 units of the egg center, and splash cases
   // only if it is farther away; both need a detonation and a health loss.
   Check(label,detonations>0&&eggs[0].healthComponent.health<fireBefore&&(splash?separation>2f:separation<2f),"loss="+(fireBefore-eggs[0].healthComponent.health)+" detonations="+detonations+" eggCenterSeparation="+separation+" elevatedNoBurnTerrain=true");
   if(wall)Object.Destroy(wall);
  }

  label="CML2SpawnOverlap";
  eggs[0].transform.position=home+Vector3.forward*12f+Vector3.up*5f;Physics.SyncTransforms();
  var overlap=eggs[0].mainHurtBox.transform.position;float overlapBefore=eggs[0].healthComponent.health;
  detonations=0;
  // Spawned exactly at the hurtbox center, the projectile must detonate within 1 unit and deal
  // damage within 0.25 s.
  ProjectileManager.instance.FireProjectile(CML2Fire.projectile,overlap,Quaternion.identity,b.gameObject,b.damage*SasukeTuning.FireDamage.Value*CML2Tuning.FireDamage.Value,0f,false,DamageColorIndex.Default,null,-1f,null);
  yield return new WaitForSeconds(.25f);
  Check(label,detonations>0&&Vector3.Distance(detonation,overlap)<1f&&eggs[0].healthComponent.health<overlapBefore,"travel="+Vector3.Distance(detonation,overlap)+" loss="+(overlapBefore-eggs[0].healthComponent.health));

  label="NaturalFireballBurn";
  foreach(var egg in eggs)egg.transform.position=home+Vector3.forward*90f;
  var oldBurns=b.GetComponent<CML2Burns>();if(oldBurns)Object.Destroy(oldBurns);
  yield return null;
  // Aiming 0.35 down, then normalizing, sends the fireball into the floor so it leaves a burn
  // field.
  Place(b,home);input.aim=(Vector3.forward+Vector3.down*.35f).normalized;detonations=0;weapon.SetNextState(new Fireball());
  yield return new WaitForSeconds(2f);
  var burns=b.GetComponent<CML2Burns>();
  // fields is the private burn list read by reflection, and stays null when no burns component
  // exists.
  var fields=burns?typeof(CML2Burns).GetField("fields",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(burns) as System.Collections.IList:null;
  // Without a field, home is used, so placement still runs and the check then fails on fields.
  Vector3 field=fields!=null&&fields.Count>0?((CML2Burns.Field)fields[0]).p:home;
  eggs[0].transform.position=field+Vector3.up*.1f;Physics.SyncTransforms();
  var hurtCollider=eggs[0].mainHurtBox.GetComponent<Collider>();
  var closest=hurtCollider.ClosestPoint(field);
  bool blocked=Physics.Linecast(field+Vector3.up*.2f,closest,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
  Log.Info("R02_BURN_PLACEMENT initial field="+field+" root="+eggs[0].transform.position+" boundsMin="+hurtCollider.bounds.min+" closest="+closest+" blocked="+blocked);
  // Lifts the egg so its hurtbox bottom sits 0.25 above the field; for example, field.y 10 and
  // bounds.min.y 9.8 moves it up 0.45.
  eggs[0].transform.position=eggs[0].transform.position+Vector3.up*(field.y+.25f-hurtCollider.bounds.min.y);Physics.SyncTransforms();
  var corrected=hurtCollider.ClosestPoint(field);
  Log.Info("R02_BURN_PLACEMENT corrected boundsMin="+hurtCollider.bounds.min+" closest="+corrected+" blocked="+Physics.Linecast(field+Vector3.up*.2f,corrected,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore)+" eligible="+SasukeCombat.AttackTarget(eggs[0].mainHurtBox,b)+" height="+Mathf.Abs(corrected.y-field.y));
  float burnBefore=eggs[0].healthComponent.health;
  yield return new WaitForSeconds(.7f);
  // Health is sampled after the fireball has already landed, so the measured loss comes from the
  // burn field alone.
  Check(label,detonations>0&&fields!=null&&eggs[0].healthComponent.health<burnBefore,"fieldCount="+(fields!=null?fields.Count:-1)+" burnOnlyLoss="+(burnBefore-eggs[0].healthComponent.health));
  if(burns)Object.Destroy(burns);
  weapon.SetNextStateToMain();
  foreach(var egg in eggs)Object.Destroy(egg.gameObject);
  controller.Revert("closure-controls",true);b.ClearTimedBuffs(SasukeKit.curse);input.aim=Vector3.forward;

  // Lemurians on the Player and Neutral teams act as controls, and a LionCombo must leave their
  // health exactly unchanged.
  foreach(TeamIndex team in new[]{TeamIndex.Player,TeamIndex.Neutral}){
   var lemurian=Object.Instantiate(RoR2.BodyCatalog.FindBodyPrefab("LemurianBody"),home+Vector3.forward*1.2f,Quaternion.identity);NetworkServer.Spawn(lemurian);
   yield return new WaitForSeconds(.2f);
   var target=lemurian.GetComponent<CharacterBody>();target.teamComponent.teamIndex=team;
   // Hurtboxes carry their own team index, so they are set along with the team component.
   foreach(var hurtBox in target.hurtBoxGroup.hurtBoxes)hurtBox.teamIndex=team;
   // Disabling the motor keeps the target in place in front of the body.
   Tough(target);if(target.characterMotor)target.characterMotor.enabled=false;
   float controlBefore=target.healthComponent.health;
   label="ActualHealthControl_"+team;weapon.SetNextState(new LionCombo());
   yield return new WaitForSeconds(.7f);
   Check(label,target.healthComponent.health==controlBefore,"loss="+(controlBefore-target.healthComponent.health)+" bodyIndex="+target.bodyIndex);
   Object.Destroy(lemurian);
  }
  float selfBefore=b.healthComponent.health;
  label="SelfHealthControl";
  // The body hits its own core position, and the check requires exactly zero self-loss.
  SasukeCombat.Hit(b,b.corePosition,2f,1f,1f,new System.Collections.Generic.HashSet<HealthComponent>(),false);
  Check(label,b.healthComponent.health==selfBefore,"loss="+(selfBefore-b.healthComponent.health));
  Log.Info("R02_UNVERIFIED ActualCrateHealth: no verified stock damageable crate prefab identified; no synthetic crate substituted.");
  b.baseAttackSpeed=1f;b.RecalculateStats();input.utility=false;input.jump=false;input.aim=Vector3.forward;weapon.SetNextStateToMain();Place(b,home);
  yield return new WaitForSeconds(.3f);

  // Each of outfit 0 and 1 is applied, then its special activation is recorded to its own
  // game-output file, and the controller must end up transformed.
  foreach(int skin in new[]{0,1}){
   controller.Revert("closure-final-audio",true);
   b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);b.skinIndex=(uint)skin;
   AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(dir,"Closure-Outfit"+skin+"-GameOutput.wav"));
   yield return new WaitForSeconds(.6f);
   b.skillLocator.special.stock=1;b.skillLocator.special.ExecuteIfReady();
   yield return CML2Revision02Test.RecordComparison("Closure-Outfit"+skin+"-Activation",4f,b);
   AkSoundEngine.StopOutputCapture();
   Check("FinalAudioActivation_"+skin,controller.Transformed);
  }
  // Quitting ends the run once every check has been logged.
  Log.Info("R02_CLOSURE_END");UnityEngine.Application.Quit();
 }
}}
