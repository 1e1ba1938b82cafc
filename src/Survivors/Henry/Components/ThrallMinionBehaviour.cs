/*
 * Each FixedUpdate checks that the minion's master still has a body, styles that body once, and
 * every 0.2 seconds redirects the BaseAI's current enemy to the nearest living marked body outside
 * the minion's team. Loss is reported from FixedUpdate when the body is gone or from OnDestroy,
 * whichever comes first, and is routed to the colossus or thrall callback on the owner.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using EvriNia.Survivors.Henry;

namespace EvriNia.Survivors.Henry.Components;

/// <summary>
/// Attached to a spawned Invoker minion. Overrides its AI target selection so it
/// attacks units bearing the Eldritch Mark, then notifies the owning
/// InvokerConjurerController exactly once when the minion is lost.
/// </summary>
public class ThrallMinionBehaviour : MonoBehaviour {
	public InvokerConjurerController owner;
	/// <summary>If false, losing this minion does not refund the Summon Thrall stock.</summary>
	public bool refundSpecialOnLost = true;
	/// <summary>
	/// Takes precedence over refundSpecialOnLost when reporting loss.
	/// </summary>
	public bool isColossus;

	private CharacterMaster master;
	private BaseAI baseAI;
	private float retargetTimer;
	/// <summary>
	/// Set on the first NotifyLost call, even with no owner, so OnDestroy after a FixedUpdate loss
	/// reports nothing.
	/// </summary>
	private bool lostNotified;
	/// <summary>
	/// Ensures the undead styling is applied to the body only once.
	/// </summary>
	private bool styled;

	private void Awake() {
		master = GetComponent<CharacterMaster>();
		baseAI = GetComponent<BaseAI>();
	}

	private void OnDestroy() {
		NotifyLost();
	}

	private void FixedUpdate() {
		if (master == null || !master.hasBody) {
			NotifyLost();
			// Stops further FixedUpdate calls; OnDestroy can still call NotifyLost but the flag
			// blocks a repeat.
			enabled = false;
			return;
		}

		var body = master.GetBody();
		if (body == null) {
			NotifyLost();
			enabled = false;
			return;
		}

		if (!styled) {
			styled = true;
			if (!body.GetComponent<UndeadMinionVisual>())
				body.gameObject.AddComponent<UndeadMinionVisual>();
			ThrallVisuals.ApplyUndeadLook(body.gameObject);
		}

		retargetTimer -= Time.fixedDeltaTime;
		if (retargetTimer > 0f) return;
		// The timer starts at zero, so the first body-bearing update hunts immediately.
		retargetTimer = 0.2f;

		TryHuntMarkedTarget();
	}

	private void TryHuntMarkedTarget() {
		if (baseAI == null || HenryBuffs.eldritchMark == null) return;
		var body = master.GetBody();
		if (body == null) return;

		// A body without a team component uses TeamIndex.None, so only candidates also on None are
		// skipped as allies.
		var allyTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
		var target = FindNearestMarked(body.corePosition, allyTeam);
		// With no marked target the AI keeps its own choice.
		if (target == null || target.gameObject == null) return;

		baseAI.currentEnemy.gameObject = target.gameObject;
		// Reasserted every 0.2 seconds while a mark exists, so target switches made by the AI
		// itself are overwritten on the next pass.
		baseAI.enemyAttention = 4f;
	}

	private static CharacterBody FindNearestMarked(Vector3 from, TeamIndex allyTeam) {
		CharacterBody best = null;
		float bestSqr = float.PositiveInfinity;
		foreach (var candidate in CharacterBody.instancesList) {
			if (candidate == null || candidate.healthComponent == null || !candidate.healthComponent.alive) continue;
			// Candidates without a team component are treated as hostile.
			if (candidate.teamComponent && candidate.teamComponent.teamIndex == allyTeam) continue;
			if (!candidate.HasBuff(HenryBuffs.eldritchMark)) continue;
			float sqr = (candidate.corePosition - from).sqrMagnitude;
			if (sqr < bestSqr) {
				bestSqr = sqr;
				best = candidate;
			}
		}
		return best;
	}

	private void NotifyLost() {
		if (lostNotified) return;
		lostNotified = true;
		if (owner == null) return;

		if (isColossus)
			owner.NotifyColossusLost(master);
		else if (refundSpecialOnLost)
			owner.NotifyThrallLost(master);
	}
}
