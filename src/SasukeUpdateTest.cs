/*
 * Runs scripted in-game checks as coroutines and saves the evidence in an UpdateEvidence folder
 * under SasukeVisual.Assets. The evidence is screenshots, SasukeStormTest.Record clips, a WAV of
 * game audio and UPDATE_CHECK log lines marked PASS or FAIL. Menu checks that choosing the
 * character plays the selection voice exactly once. Run builds a raised arena with a helpless
 * Lemurian target and steps through both skins, the shuriken, the fireball, and the CML2
 * transformation and its reversion. Run quits the application when it finishes. SasukeUpdateTuning
 * binds the wall and shuriken settings that the checks compare against.
 */
using BepInEx.Configuration;
using System.Collections;
using System.IO;
using UnityEngine;
using KinematicCharacterController;
using RoR2;
using UnityEngine.Events;
using static EvriNia.SasukeStormTest;

namespace EvriNia {
	public static class SasukeUpdateTest {
		static string Dir { get { return Path.Combine(SasukeVisual.Assets, "UpdateEvidence"); } }
		static void Check(string n, bool pass, string data="") { Log.Info("UPDATE_CHECK " + n + " " + (pass ? "PASS" : "FAIL") + " " + data); }
		/// <summary>
		/// Moves the body with interpolation bypassed, clears its velocity and syncs transforms.
		/// Physics queries and later position reads then see the new spot at once.
		/// </summary>
		static void Place(CharacterBody b, Vector3 p) { b.characterMotor.Motor.SetPosition(p, true); b.characterMotor.velocity=Vector3.zero; Physics.SyncTransforms(); }
		static IEnumerator Record(string n, float t, CharacterBody b, string view="action") { yield return SasukeStormTest.Record(n,t,b,view); }
		public static IEnumerator Menu() {
			Directory.CreateDirectory(Dir); AkSoundEngine.StartOutputCapture(Path.Combine(Dir,"Japanese-Selection.wav"));
			// First throws if there is no local player. Choosing Commando first makes the later
			// switch to YoungSasukeBody a real change of preference.
			var u = global::System.Linq.Enumerable.First(NetworkUser.readOnlyInstancesList, x => x.isLocalPlayer); u.SetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody")); yield return new WaitForSeconds(.3f);
			int before = SasukeSelectionVoice.Plays; u.SetBodyPreference(BodyCatalog.FindBodyIndex("YoungSasukeBody")); yield return new WaitForSeconds(2.5f);
			// The second check, half a second later, catches a voice that plays again after the
			// selection.
			Check("SelectionOnce", SasukeSelectionVoice.Plays==before+1, "plays="+SasukeSelectionVoice.Plays); ScreenCapture.CaptureScreenshot(Path.Combine(Dir,"Actual-Selection.png")); yield return new WaitForSeconds(.5f); Check("SelectionStable", SasukeSelectionVoice.Plays==before+1, "");
			AkSoundEngine.StopOutputCapture();
		}
		public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon) {
			// Stopping the combat directors keeps new monsters out of the test. Turning off
			// MapZone colliders keeps zone triggers from acting on a body placed far above the
			// map.
			Directory.CreateDirectory(Dir); foreach (var atk in Object.FindObjectsOfType<RoR2.CombatDirector>()) atk.enabled=false; foreach (var atj in Object.FindObjectsOfType<MapZone>()) { var ati=atj.GetComponent<Collider>(); if (ati) ati.enabled=false; }
			var model=SasukeVisual.Find(b); var ctl=b.GetComponent<CML2Controller>(); var probe=b.gameObject.AddComponent<CML2InputProbe>(); probe.body=b; var wallrun=b.GetComponent<WallRun>();
			var shuriken=b.skillLocator.secondary; var fire=shuriken.skillFamily.variants[0].skillDef; var skins=b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
			// crit is zeroed so each hit equals its coefficient exactly. The floor is centred 0.55
			// below the arena point and is 1 unit high, so its top sits 0.05 below that point.
			// After landing, arena is re-read from the real foot position.
			b.skillLocator.special.SetBaseSkill(CML2Setup.special); b.crit=0; var arena=b.footPosition+Vector3.up*120f; var floor=GameObject.CreatePrimitive(PrimitiveType.Cube); floor.layer=LayerIndex.world.intVal; floor.transform.position=arena-Vector3.up*.55f; floor.transform.localScale=new Vector3(160,1,160); floor.GetComponent<Renderer>().material.color=new Color(.25f,.28f,.30f); Place(b,arena); yield return new WaitForSeconds(.5f); arena=b.footPosition;
			Log.Info("UPDATE_BASELINE level="+b.level+" difficulty="+RoR2.Run.instance.selectedDifficulty+" items="+b.inventory.itemAcquisitionOrder.Count+" damage="+b.damage+" move="+b.moveSpeed+" CML2="+CML2Tuning.Duration.Value+"/"+CML2Tuning.Cooldown.Value);
			// Normal/Awakened texture and eye validation across both costumes; local Lemurian target.
			int[] skinsToTest={0,1}; foreach (var skin in skinsToTest) { skins.ApplySkin(skin); b.skinIndex=(uint)skin; yield return new WaitForSeconds(.2f); Capture(b,"Skin"+skin+"-Eyes","eyes"); Capture(b,"Skin"+skin+"-Portrait","portrait");
				// The 0.15s wait captures while the 0.6s curse buff is active. The following 0.6s
				// wait lets the buff lapse before the next skin.
				b.AddTimedBuff(SasukeKit.curse,.6f); yield return new WaitForSeconds(.15f); Capture(b,"Skin"+skin+"-Sharingan","eyes"); yield return new WaitForSeconds(.6f); }
			skins.ApplySkin(0); b.skinIndex=0;
			var dummy=new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),position=arena+Vector3.forward*10,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform(); yield return new WaitForSeconds(.4f);
			// With AI off, regen and armor at zero, each health drop equals the damage dealt and
			// stays visible. 100000 health keeps the target alive through every check.
			var targetBody=dummy.GetBody(); foreach (var ai in dummy.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled=false; targetBody.baseMaxHealth=100000; targetBody.baseRegen=0; targetBody.baseArmor=0; targetBody.RecalculateStats(); targetBody.healthComponent.health=100000;
			var storm=targetBody.gameObject.AddComponent<StormTargetPin>(); storm.body=targetBody; storm.point=arena+Vector3.forward*10; yield return new WaitForSeconds(.2f);
			probe.aim=(targetBody.corePosition-b.corePosition).normalized; foreach (var skin in skinsToTest) { skins.ApplySkin(skin); b.skinIndex=(uint)skin; shuriken.SetBaseSkill(DemonWindShuriken.normal); shuriken.stock=1;
				yield return new WaitForSeconds(.2f); probe.aim=(targetBody.corePosition-b.corePosition).normalized; var before=targetBody.healthComponent.health; var ok=shuriken.ExecuteIfReady();
				yield return Record("Skin"+skin+"-Shuriken",.9f,b,"effect"); var loss=before-targetBody.healthComponent.health;
				// Passes when the loss is within 1 of body damage times ShurikenDamage: at 12
				// damage and the default 7, a loss of 84.
				Check("ShurikenHit"+skin, ok && Mathf.Abs(loss-b.damage*SasukeUpdateTuning.ShurikenDamage.Value)<1f, "loss="+loss+" stock="+shuriken.stock+" aim="+probe.aim); ScreenCapture.CaptureScreenshot(Path.Combine(Dir,"Skin"+skin+"-ShurikenHUD.png")); }
			// The wall stands 5m ahead, between the body and the target 10m out. A shuriken fired
			// along the same aim should leave health unchanged.
			var wall=GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer=LayerIndex.world.intVal; wall.transform.position=arena+new Vector3(0,2,5); wall.transform.localScale=new Vector3(8,4,.5f);
			var wallBefore=targetBody.healthComponent.health; shuriken.stock=1; shuriken.ExecuteIfReady(); yield return new WaitForSeconds(.8f); Check("ShurikenWall", Mathf.Abs(wallBefore-targetBody.healthComponent.health)<.1f, "");
			Object.Destroy(wall);
			foreach (var skin in skinsToTest) { skins.ApplySkin(skin); b.skinIndex=(uint)skin; Place(b,arena); storm.point=arena+Vector3.forward*10; probe.aim=Vector3.forward; shuriken.SetBaseSkill(fire); shuriken.stock=1; yield return new WaitForSeconds(.2f);
				var before=targetBody.healthComponent.health; shuriken.ExecuteIfReady(); yield return Record("Skin"+skin+"-NormalFire",3.3f,b,"effect"); Check("NormalFire"+skin, before>targetBody.healthComponent.health, "loss="+(before-targetBody.healthComponent.health));
				// Empties the stock and sets partial recharge before Begin. The check then shows
				// the transformation swapping in awakenedFire without granting a charge.
				shuriken.SetBaseSkill(DemonWindShuriken.normal); shuriken.stock=0; shuriken.rechargeStopwatch=1f; var held=shuriken.rechargeStopwatch/shuriken.finalRechargeInterval; ctl.Begin(); yield return Record("Skin"+skin+"-Transform",1.35f,b,"portrait"); Check("CML2ShurikenOverride"+skin, shuriken.skillDef==DemonWindShuriken.awakenedFire && shuriken.stock==0, "stock="+shuriken.stock+" progress="+(shuriken.rechargeStopwatch/shuriken.finalRechargeInterval)); ScreenCapture.CaptureScreenshot(Path.Combine(Dir,"Skin"+skin+"-CML2HUD.png"));
				shuriken.stock=1; var greatBefore=targetBody.healthComponent.health; shuriken.ExecuteIfReady(); yield return Record("Skin"+skin+"-GreatFire",3.3f,b,"blast"); yield return new WaitForSeconds(3); Check("CML2FireBurn"+skin, targetBody.healthComponent.health<greatBefore, "health="+targetBody.healthComponent.health);
				// Recharge progress is taken before Revert and must survive within 0.01. For
				// example, a stopwatch of 2 on a 4s interval must still read 0.5 on the restored
				// normal shuriken.
				Capture(b,"Skin"+skin+"-AwakenedEyes","eyes"); shuriken.stock=0; shuriken.rechargeStopwatch=2; float awakened=shuriken.rechargeStopwatch/shuriken.finalRechargeInterval; ctl.Revert("update-check",true); Check("RestoredShuriken"+skin, shuriken.skillDef==DemonWindShuriken.normal && shuriken.stock==0 && Mathf.Abs(shuriken.rechargeStopwatch/shuriken.finalRechargeInterval-awakened)<.01f);
				Place(b,arena); yield return new WaitForSeconds(.2f); }
			// With the fireball equipped instead of the shuriken, the transformation must leave
			// the secondary as fire.
			shuriken.SetBaseSkill(fire); shuriken.stock=0; ctl.Begin(); yield return new WaitForSeconds(1.3f); Check("FireLoadoutCML2", shuriken.skillDef==fire);
			// Setting endAt 0.2s ahead forces expiry. After 0.4s the form must be over, the
			// fireball restored and no flight active.
			ctl.endAt=CML2Controller.Now+.2f; yield return new WaitForSeconds(.4f); Check("ExpiryRestoresFire", !ctl.Transformed && shuriken.skillDef==fire && !ctl.ActiveFlight);
			Check("NoFireEffectAccumulation", Object.FindObjectsOfType<SasukeStormFireImpact>().Length==0);
			Log.Info("UPDATE_END"); Object.Destroy(probe); Object.Destroy(dummy.gameObject); Object.Destroy(floor); Application.Quit();
		}
	}
	public static class SasukeUpdateTuning {
		public static ConfigEntry<float> WallMinimumAngle, WallSpeed;
		public static ConfigEntry<float> ShurikenDamage, ShurikenCooldown, ShurikenSpeed;
		public static void Init(ConfigFile c) {
			WallMinimumAngle=c.Bind("Wall traversal","MinimumTravelAngle",-15f,"Minimum directional angle on upright walls. Hold Jump toward a wall; back + Jump detaches. CML2 flight has priority.");
			WallSpeed=c.Bind("Wall traversal","SpeedAtBaseMovement",10f,"Scales with normal movement modifiers; no character stat changes.");
			ShurikenDamage=c.Bind("Demon Wind Shuriken","DamageCoefficient",7f,"Normal-form single-target damage coefficient. CML2 retains Great Fireball.");
			ShurikenCooldown=c.Bind("Demon Wind Shuriken","Cooldown",4f,"Base recharge. CML2 Great Fireball still uses its existing recharge.");
			ShurikenSpeed=c.Bind("Demon Wind Shuriken","Speed",110f,"Straight swept projectile travel speed in meters per second.");
		}
	}
}
