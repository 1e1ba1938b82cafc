/*
 * Runs one long coroutine that moves the caster onto a built platform, removes other monsters, and
 * then triggers scripted states and skills. A TakeDamage hook keeps a running count of hits and
 * health lost on one watched target. Each check resets that count with Reset, triggers an action,
 * waits a fixed time, then compares the count or the caster's state with expected values and logs
 * the result through Check. The static fields link the hook and the coroutine, so only one run
 * should be active at a time. The sequence ends by advancing the stage and quitting the
 * application.
 */
using System.Collections;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace EvriNia {
public static class CML2LifecycleTest {
	static CharacterBody caster;
	/// <summary>
	/// Only damage to this component is counted, and only when the attacker is the caster's game
	/// object.
	/// </summary>
	static HealthComponent watched;
	static float loss;
	static int hits;
	/// <summary>
	/// Makes sure the hook is attached only once. Without it, each call to Run would add another
	/// handler and count every hit several times.
	/// </summary>
	static bool audit;
	static void Check(string n, bool ok, string d = "")
		=> Log.Info("CML2_CHECK " + n + " " + (ok ? "PASS" : "FAIL") + " " + d);
	/// <summary>
	/// Call this after positioning and before triggering an action, so damage taken during setup is
	/// not counted.
	/// </summary>
	static void Reset(HealthComponent h) { watched = h; loss = 0; hits = 0; }
	/// <summary>
	/// Sets the special's base skill and refills its stock to max so ExecuteIfReady can fire. It
	/// then waits 1.3 s before the caller goes on.
	/// </summary>
	static IEnumerator Begin(CharacterBody b) {
		var special = b.skillLocator.special;
		special.SetBaseSkill(CML2Setup.special); special.stock = special.maxStock; special.ExecuteIfReady();
		yield return new WaitForSeconds(1.3f);
	}
	/// <summary>
	/// Summons a Monster-team master and returns null if the summon fails.
	/// </summary>
	static CharacterBody Spawn(string prefab, Vector3 pos) {
		var m = new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>(
			"Prefabs/CharacterMasters/" + prefab), position = pos, rotation = Quaternion.identity,
			teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
		if (!m) return null;
		// Turning off every BaseAI keeps the target from moving or fighting back.
		foreach (var ai in m.GetComponents<BaseAI>()) ai.enabled = false;
		var body = m.GetBody();
		// With no armor or regen, the health lost equals the damage applied. 100000 health keeps
		// the dummy alive through every check.
		body.baseMaxHealth = 100000; body.baseRegen = 0; body.baseArmor = 0;
		body.RecalculateStats(); body.healthComponent.health = 100000;
		return body;
	}
	public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon) {
		Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets, "CML2Evidence"));
		caster = b;
		if (!audit) {
			audit = true;
			On.RoR2.HealthComponent.TakeDamage += (orig, h, d) => {
				// Health is read before and after orig, so loss is the health actually removed,
				// not the raw d.damage that is also logged.
				var before = h.health;
				orig(h, d);
				// caster is read each time the hook fires, so reassigning it after a respawn
				// counts hits from the new body.
				if (h == watched && d.attacker == caster.gameObject) {
					hits++;
					loss += before - h.health;
					Log.Info("CML2_DAMAGE raw=" + d.damage + " loss=" + (before - h.health)
						+ " proc=" + d.procCoefficient + " crit=" + d.crit
						+ " time=" + Time.fixedTime);
				}
			};
		}
		// With directors off and existing monsters killed, only the dummies spawned below can take
		// damage.
		foreach (var director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
		foreach (var enemy in CharacterBody.readOnlyInstancesList.ToArray())
			if (enemy != b && enemy.teamComponent && enemy.teamComponent.teamIndex == TeamIndex.Monster)
				enemy.healthComponent.Suicide();
		// Zero crit and a fixed base damage make each hit predictable, so expected loss can be
		// computed from b.damage.
		b.baseCrit = 0;
		b.baseDamage = 12f;
		b.baseMaxHealth = 100000;
		b.RecalculateStats();
		b.healthComponent.health = 100000;
		var controller = b.GetComponent<CML2Controller>();
		SasukeVisual.Find(b);
		var skills = b.skillLocator; var anchor = b.footPosition + Vector3.up * 120;
		var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
		ground.layer = LayerIndex.world.intVal; ground.name = "CML2 controlled platform";
		// The cube is 1 unit thick and centred 0.55 below the anchor, so its top sits 0.05 below
		// where the caster is placed.
		ground.transform.position = anchor - Vector3.up * 0.55f;
		ground.transform.localScale = new Vector3(80, 1, 80);
		ground.GetComponent<Renderer>().material.color = new Color(.3f,.31f,.34f);
		b.characterMotor.Motor.SetPosition(anchor);
		yield return new WaitForSeconds(.5f);
		// Reading the anchor again after the body settles puts later positions relative to where
		// it actually landed.
		anchor = b.footPosition;
		var input = b.gameObject.AddComponent<CML2InputProbe>(); input.body = b;
		var dummy = Spawn("LemurianMaster", anchor + Vector3.forward * 1.3f);
		yield return new WaitForSeconds(.2f);
		// The pin holds the dummy at pin.point. Later steps move the dummy by changing pin.point.
		var pin = dummy.gameObject.AddComponent<SasukeStormTest.StormTargetPin>();
		pin.body = dummy; pin.point = anchor + Vector3.forward * 1.3f;
		yield return Begin(b);
		Check("ControlledContext", b.crit == 0 && b.inventory.itemAcquisitionOrder.Count == 0,
			"difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " damage=" + b.damage);
		float[] burnScalars = { 1f, 1.5f };
		for (int burnIndex = 0; burnIndex < burnScalars.Length; burnIndex++) {
			float scalar = burnScalars[burnIndex]; bool[] grounded = { false, true };
			for (int state = 0; state < grounded.Length; state++) {
				// air is false on the first pass and true on the second. When true, the caster is
				// raised 6 units and ungrounded before each swing.
				bool air = grounded[state];
				b.baseAttackSpeed = scalar; b.RecalculateStats();
				for (int step = 0; step < 4; step++) {
					var target = anchor + (air ? Vector3.up * 6 : Vector3.zero);
					b.characterMotor.Motor.SetPosition(target);
					if (air) b.characterMotor.Motor.ForceUnground(.1f);
					b.characterMotor.velocity = Vector3.zero;
					pin.point = target + Vector3.forward * 1.3f;
					yield return new WaitForSeconds(.15f);
					Reset(dummy.healthComponent);
					weapon.SetNextState(new CML2Melee { step = step });
					// The wait shrinks with attack speed, for example 0.95 / 1.5 ≈ 0.63 s. Each
					// step must land exactly one hit worth b.damage × Coefficient(step), within
					// 0.1.
					yield return new WaitForSeconds(.95f / scalar);
					Check("Contact_" + scalar + "_air" + air + "_" + step,
						hits == 1 && Mathf.Abs(loss - b.damage * CML2Melee.Coefficient(step)) < .1f,
						"hits=" + hits + " loss=" + loss);
				}
			}
		}
		b.baseAttackSpeed = 1f; b.RecalculateStats();
		// Attack speed goes back to 1 and the target moves 7 units ahead for the fireball.
		b.characterMotor.Motor.SetPosition(anchor); pin.point = anchor + Vector3.forward * 7;
		yield return new WaitForSeconds(.2f);
		Reset(dummy.healthComponent);
		weapon.SetNextState(new Fireball());
		yield return SasukeStormTest.Record("ControlledFireball", 8.2f, b, "effect");
		Check("ControlledFireBurn", hits == 13 && Mathf.Abs(loss - 630) < .2f,
			"hits=" + hits + " loss=" + loss);
		// Reuses an existing burns component if the body already has one.
		var burns = b.GetComponent<CML2Burns>() ?? b.gameObject.AddComponent<CML2Burns>();
		Reset(dummy.healthComponent);
		// Two identical burns at the same point must give the same 12 hits and 210 loss that a
		// single burn gives in the later reversion check.
		burns.Add(pin.point, 3, 420); burns.Add(pin.point, 3, 420);
		yield return new WaitForSeconds(6.2f);
		Check("BurnOverlap", hits == 12 && Mathf.Abs(loss - 210) < .2f, "hits=" + hits + " loss=" + loss);
		// The transformed state is re-entered only if an earlier step ended it.
		if (!controller.Transformed) { yield return Begin(b); }
		float[] scalars = { 0, .5f, 1 };
		for (int scalarIndex = 0; scalarIndex < scalars.Length; scalarIndex++) {
			float scalar = scalars[scalarIndex];
			b.characterMotor.Motor.SetPosition(anchor);
			pin.point = anchor + Vector3.forward * 1.4f;
			yield return new WaitForSeconds(.15f);
			Reset(dummy.healthComponent);
			weapon.SetNextState(new ChidoriStrike { charge = scalar });
			yield return new WaitForSeconds(1);
			// The single strike must carry twice b.damage × Damage(charge), checked at charge 0,
			// 0.5 and 1.
			float expected = b.damage * ChidoriStrike.Damage(scalar) * 2;
			Check("ChargeCurve_" + scalar, hits == 1 && Mathf.Abs(loss - expected) < .1f,
				"loss=" + loss + " expected=" + expected);
		}
		// Reverting and returning to the main state before Begin starts the wisp test from a fresh
		// activation.
		controller.Revert("fixture-interval", true);
		weapon.SetNextStateToMain();
		yield return new WaitForSeconds(.2f);
		yield return Begin(b);
		// The wisp floats 9 up and 5 ahead. The caster is placed at the same height with probe
		// input pushing forward, so the carry must sweep into it for one hit of over 1000.
		var wisp = Spawn("WispMaster", anchor + Vector3.up * 9 + Vector3.forward * 5);
		yield return new WaitForSeconds(.2f);
		b.characterMotor.Motor.SetPosition(anchor + Vector3.up * 9);
		b.characterMotor.Motor.ForceUnground(.1f); b.characterMotor.velocity = Vector3.zero;
		input.move = Vector3.forward; input.aim = Vector3.forward;
		Reset(wisp.healthComponent);
		weapon.SetNextState(new ChidoriCarry { charge = 1 });
		yield return SasukeStormTest.Record("FlyingWispChidori", 1.5f, b, "action");
		Check("WispSweptContact", hits == 1 && loss > 1000, "hits=" + hits + " loss=" + loss
			+ " state=" + weapon.state.GetType().Name);
		input.move = Vector3.zero;
		weapon.SetNextStateToMain();
		UnityEngine.Object.Destroy(wisp.master.gameObject);
		var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
		wall.layer = LayerIndex.world.intVal;
		wall.transform.position = anchor + Vector3.forward * 8 + Vector3.up * 10;
		// The wall's near face is at z + 7.5. The check passes only if the feet stay short of z +
		// 7.7, meaning flight did not pass through the wall.
		wall.transform.localScale = new Vector3(20, 22, 1);
		b.characterMotor.Motor.SetPosition(anchor + Vector3.up * 5);
		b.characterMotor.Motor.ForceUnground(.1f); input.move = Vector3.forward;
		yield return new WaitForSeconds(2);
		Check("FlightWall", b.footPosition.z < anchor.z + 7.7f,
			"advance=" + (b.footPosition.z - anchor.z));
		input.move = Vector3.zero; UnityEngine.Object.Destroy(wall);
		string[] webs = { "charge", "carry", "cast", "melee" };
		for (int webIndex = 0; webIndex < webs.Length; webIndex++) {
			string web = webs[webIndex];
			weapon.SetNextStateToMain();
			controller.Revert("fixture-edge-reset", true);
			yield return new WaitForSeconds(.1f);
			yield return Begin(b);
			b.characterMotor.Motor.SetPosition(anchor + Vector3.up * 8);
			b.characterMotor.Motor.ForceUnground(.1f); b.characterMotor.velocity = Vector3.zero;
			// Utility input is held only for the charge case, so the charge state is still being
			// held when the timer runs out.
			input.utility = web == "charge";
			if (web == "charge") weapon.SetNextState(new ChidoriCharge());
			if (web == "carry") weapon.SetNextState(new ChidoriCarry { charge = .6f });
			if (web == "cast") weapon.SetNextState(new Fireball());
			if (web == "melee") weapon.SetNextState(new CML2Melee());
			// Setting endAt 0.25 s ahead and then waiting 0.5 s forces expiry during each state.
			// Each case must end with gravity on and both buffs gone.
			controller.endAt = CML2Controller.Now + .25f;
			yield return new WaitForSeconds(.5f);
			Check("Expiry_" + web, !controller.Transformed && b.characterMotor.useGravity &&
				!b.HasBuff(CML2Setup.buff) && !b.HasBuff(RoR2Content.Buffs.HiddenInvincibility),
				"state=" + weapon.state.GetType().Name
				+ " primary=" + skills.primary.skillDef.skillName);
			input.utility = false; weapon.SetNextStateToMain();
		}
		yield return Begin(b);
		b.inventory.GiveItem(DLC1Content.Items.EquipmentMagazineVoid, 1);
		b.inventory.GiveItem(RoR2Content.Items.AlienHead, 1);
		yield return new WaitForSeconds(.3f);
		int stockBefore = skills.special.stock;
		// The items raise maxStock to 2, yet the special must still refuse to fire while active
		// and leave stock unchanged.
		Check("ExtraStockBlocked", skills.special.maxStock == 2 && !skills.special.ExecuteIfReady()
			&& stockBefore == skills.special.stock,
			"max=" + skills.special.maxStock + " rechargeInterval=" + skills.special.finalRechargeInterval);
		skills.special.stock = skills.special.maxStock;
		Check("ResetWhileActiveBlocked", !skills.special.ExecuteIfReady()
			&& skills.special.stock == skills.special.maxStock);
		controller.Revert("fixture-stock", true);
		yield return new WaitForSeconds(.2f);
		// After reverting, the stock refilled above must remain at max.
		Check("LegitimateResetPreserved", skills.special.stock == skills.special.maxStock);
		b.inventory.RemoveItem(DLC1Content.Items.EquipmentMagazineVoid.itemIndex, 1);
		b.inventory.RemoveItem(RoR2Content.Items.AlienHead.itemIndex, 1);
		yield return Begin(b);
		var specialSkill = skills.special.skillFamily.variants[0].skillDef;
		// Overriding with the family's first variant at Upgrade priority must leave the controller
		// in phase 0 with gravity on. The unset call must use the same source, skill and priority.
		skills.special.SetSkillOverride(typeof(CML2LifecycleTest), specialSkill,
			GenericSkill.SkillOverridePriority.Upgrade);
		yield return new WaitForSeconds(.2f);
		Check("ExternalOverride", controller.phase == 0 &&
			skills.special.skillDef == specialSkill && b.characterMotor.useGravity);
		skills.special.UnsetSkillOverride(typeof(CML2LifecycleTest), specialSkill,
			GenericSkill.SkillOverridePriority.Upgrade);
		yield return Begin(b);
		Reset(dummy.healthComponent);
		burns.Add(pin.point, 3, 420);
		// Reverting right after adding the burn must not cut it short: the totals must match a
		// lone burn.
		controller.Revert("fixture-burn-after-revert", true);
		yield return new WaitForSeconds(6.2f);
		Check("BurnSurvivesReversion", hits == 12 && Mathf.Abs(loss - 210) < .2f,
			"hits=" + hits + " loss=" + loss);
		UnityEngine.Object.Destroy(dummy.master.gameObject); input.utility = false;
		yield return Begin(b); var master = b.master;
		// The body is killed while active, and the cleanup check runs 0.15 s later.
		b.healthComponent.Suicide(); yield return new WaitForSeconds(.15f);
		Check("DeathCleanup", controller.phase == 0 &&
			!b.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && b.characterMotor.useGravity);
		yield return new WaitForSeconds(2f); master.Respawn(anchor, Quaternion.identity, false);
		yield return new WaitForSeconds(.5f);
		// Respawning creates a new body, so b is taken again from the master.
		b = master.GetBody();
		Check("RespawnCleanup", b && !CML2Controller.Active(b) && b.characterMotor.useGravity,
			"stock=" + (b ? b.skillLocator.special.stock : -1));
		// caster is updated so the damage hook keeps matching the new body.
		caster = b; yield return Begin(b);
		var previousRun = b;
		SceneDef lifecycleScene = SceneCatalog.FindSceneDef("golemplains");
		RoR2.Run.instance.AdvanceStage(lifecycleScene);
		// Polls once per second for up to 60 s for a body other than previousRun. If none appears,
		// b stays previousRun and the check fails.
		for (int attempt = 0; attempt < 60; attempt++) {
			yield return new WaitForSeconds(1);
			var next = master ? master.GetBody() : null;
			if (next && next != previousRun) { b = next; break; }
		}
		yield return new WaitForSeconds(3);
		Check("StageReversion", b && b != previousRun && !CML2Controller.Active(b) &&
			b.characterMotor.useGravity, "stock=" + (b ? b.skillLocator.special.stock : -1));
		// The end marker is logged before quitting so a log reader can tell the run finished.
		Log.Info("CML2_LIFECYCLE_END"); UnityEngine.Application.Quit();
	}
}
}
