// R6 avatar jobs R1-R5 and R7: punches, melee combos and the guard, each on a Lemurian in reach (still, but for the guard's,
// whose AI spits and bites; R3 also on a tougher Golem).
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class R6CombatTests
    {
        readonly GameFixture f;
        public R6CombatTests(GameFixture f) => this.f = f;

        [Fact]
        public void R1_PunchTapIsAJabAndAHeldPunchChargesUp()
        {
            var p = R6.Spawn(f);
            var t = f.SpawnTarget(distance: 1.5f);
            f.Play("press:primary", "wait:0.6");
            Assert.Equal(2.4f * p.damage, R6.Dealt(f), 2);           // jab: 2.4x
            Assert.Equal(0, R6.Get<int>(R6.Comp(f, p, "R6GearController"), "punchHand"));   // jabs alternate hands
            f.Play("hold:primary:1.3", "wait:0.8");                   // full charge: 8x, which kills
            Assert.Equal((2.4f + 8f) * p.damage, R6.Dealt(f), 2);
            Assert.Contains(("LemurianBody", R6.Body), f.Game.Deaths.Select(d => (d.victim, d.by)));
        }

        [Fact]
        public void R2_RapidPunchHitsAtHalfDamageEachSwing()
        {
            var p = R6.Spawn(f, "loadout:primary=1");
            f.SpawnTarget(distance: 1.5f);
            f.Play("hold:primary:1");
            var hits = f.Game.Damage.Where(d => d.attacker == R6.Body).ToList();
            Assert.True(hits.Count >= 4, hits.Count + " hits");
            Assert.All(hits, h => Assert.Equal(0.5f * p.damage, h.damage, 2));
        }

        [Fact]
        public void R3_FullPowerPunchWindsUpThenStrikesForTwentyTimes()
        {
            var p = R6.Spawn(f, "loadout:primary=2");
            f.SpawnTarget(distance: 1.5f);
            f.Play("hold:primary:2");
            Assert.Equal(0f, R6.Dealt(f));                            // still winding up (2.2 s)
            f.Play("hold:primary:1");
            Assert.Equal(20f * p.damage, R6.Dealt(f), 2);
            Assert.Contains("FullPowerPunchAttack", f.Game.States.Select(s => s.state));
            Assert.Contains(("LemurianBody", R6.Body), f.Game.Deaths.Select(d => (d.victim, d.by)));   // a lethal strike launches the Lemurian alone
            var golem = f.SpawnTarget("GolemMaster", 1.5f);               // 480 HP: the strike leaves it standing, pushed away
            f.Play("wait:4", "hold:primary:3");                           // past the 4.5 s cooldown
            Assert.Equal(20f * p.damage, R6.Dealt(f, "GolemBody"), 2);
            Assert.True(golem.healthComponent.alive);
            Assert.True(golem.transform.position.z > 2f, golem.transform.position.ToString());
        }

        [Fact]
        public void R4_ClassicSwordComboEndsInALungingFinisher()
        {
            var p = R6.Spawn(f, "loadout:primary=3");
            f.SpawnTarget(distance: 1.5f);
            var swings = new System.Collections.Generic.List<int>();
            System.Action<EntityStateMachine, EntityStates.EntityState> onState = (m, s) =>
            {
                if (s.GetType().Name == "ClassicSwordSwing") swings.Add(R6.Get<int>(s, "swingIndex"));
            };
            EntityStateMachine.onStateEnteredGlobal += onState;
            try { f.Play("hold:primary:2"); } finally { EntityStateMachine.onStateEnteredGlobal -= onState; }
            Assert.Equal(new[] { 0, 1, 2, 3 }, swings.Take(4));
            var hits = f.Game.Damage.Where(d => d.attacker == R6.Body).Select(d => d.damage / p.damage).ToArray();
            Assert.Equal(new[] { 1f, 1f, 1f, 2.5f }, hits.Select(h => (float)System.Math.Round(h, 2)));
            Assert.Equal(0, p.skillLocator.primary.stock);           // the finisher empties the stock: the combo waits
        }

        [Fact]
        public void R5_SteelPipeComboPulverizesTheTarget()
        {
            var p = R6.Spawn(f, "loadout:primary=4");
            var t = f.SpawnTarget(distance: 1.5f);
            f.Play("hold:primary:2.2");
            var hits = f.Game.Damage.Where(d => d.attacker == R6.Body).ToList();
            Assert.Equal(2, hits.Count);
            Assert.Equal(2.5f * p.damage, hits[0].damage, 2);
            Assert.True(t.HasBuff(RoR2Content.Buffs.Pulverized));
            Assert.True(hits[1].damage > 4f * p.damage);              // the finisher lands on the pulverized armour
        }

        [Fact]
        public void R7_GuardReflectsTheLemuriansFireballCountersAndThenBlocksItsBiteBySixtyPercent()
        {
            var p = R6.Spawn(f, "loadout:secondary=1");
            f.Play("down:secondary", "wait:0.04");
            float hp = p.healthComponent.health;
            var t = f.SpawnTarget(distance: 1.5f, ai: true);           // its AI spits a fireball at once, then bites
            t.baseMaxHealth = 480f;                                    // tougher: it stands through its own fireball sent back and the counter
            t.RecalculateStats();
            t.healthComponent.health = t.maxHealth;
            f.Step(0.2f);
            Assert.Equal(hp, p.healthComponent.health);               // parried in the window
            Assert.Equal(new[] { "Fireball", "Fireball" }, f.Game.Projectiles);   // and sent back at the thrower
            f.Step(0.4f);                                              // after the hitstop, the counter comes 0.25 s later: 4x and a stun
            Assert.Contains(f.Game.Damage, d => d.attacker == R6.Body && d.damage == 4f * p.damage);
            Assert.Equal(2, f.Game.Damage.Count(d => d.attacker == R6.Body && d.victim == "LemurianBody"));   // its fireball, sent back from 1 m ahead, hit it first
            Assert.Contains(f.Game.States, s => s.body == "LemurianBody" && s.state == "StunState");
            f.Step(3f);                                                // past the window the bite (2x its damage) is 60% blocked
            Assert.Contains(f.Game.Damage, d => d.attacker == "LemurianBody" && d.victim == R6.Body && System.Math.Abs(d.damage - 0.4f * 2f * t.damage) < 0.01f);
            f.Play("press:primary", "wait:0.3");                       // a jab while guarding leaves the guard up
            Assert.True(R6.Get<bool>(R6.Comp(f, p, "R6Guard"), "guarding"));
            f.Play("up:secondary", "wait:0.08");
            Assert.False(R6.Get<bool>(R6.Comp(f, p, "R6Guard"), "guarding"));
        }
    }
}
