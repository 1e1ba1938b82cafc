// Young Sasuke jobs S1-S5: Lion's Barrage, Fireball (and the cursed one), Demon Wind Shuriken, Chidori, Curse Mark.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    /// <summary>
    /// Sharing the "game" collection makes xUnit run these tests one after another rather than
    /// alongside others in it. Each test drives the game behind GameFixture and reads the sounds,
    /// effects, projectiles, states and damage it has recorded.
    /// </summary>
    [Collection("game")]
    public class SasukeSkillTests
    {
        readonly GameFixture f;
        public SasukeSkillTests(GameFixture f) => this.f = f;

        [Fact]
        public void S1_LionsBarrageChainsPunchKickHeel()
        {
            var p = Sk.Spawn(f);
            Sk.Target(f, 1.5f);
            var steps = new System.Collections.Generic.List<int>();
            // The handler is global, so it sees every state entered by any body. It keeps only
            // LionCombo states and reads each one's "step" member by name at the moment the state
            // is entered.
            System.Action<EntityStateMachine, EntityStates.EntityState> onState = (m, s) => { if (s.GetType().Name == "LionCombo") steps.Add(R6.Get<int>(s, "step")); };
            EntityStateMachine.onStateEnteredGlobal += onState;
            // Unsubscribing in finally takes the handler off the static event even when Play
            // throws, so later tests don't keep filling this list.
            try { f.Play("hold:primary:1.3"); } finally { EntityStateMachine.onStateEnteredGlobal -= onState; }
            // Take(3) lets the 1.3 s hold start the chain again without failing the test; only the
            // first three entries must be the steps 0, 1 and 2.
            Assert.Equal(new[] { 0, 1, 2 }, steps.Take(3));
            // The expected hits come from the Punch, Kick and Heel config values times the body's
            // damage. They match exactly only because Sk.Spawn zeroes the crit chance.
            var coefficients = new[] { "Punch", "Kick", "Heel" }.Select(n => Sk.Tune<float>(f, "SasukeTuning", n) * p.damage);
            Assert.Equal(coefficients, Sk.Hits(f).Take(3));                          // 2.5x, 3x, 4.5x
            Assert.Contains("Play_YSR02_swing_normal", f.Game.Sounds);
            Assert.Contains("Play_YSR02_contact_punch", f.Game.Sounds);
            Assert.Contains("Play_YSR02_contact_kick", f.Game.Sounds);
        }

        [Fact]
        public void S2_FireballFlies_AndTheCursedOneIsBiggerAndStronger()
        {
            // Special slot 0 is the curse mark, which the second half of this test casts before
            // the cursed fireball.
            var p = Sk.Spawn(f, "loadout:special=0");
            Sk.Target(f, 10f);
            f.Play("press:secondary", "wait:1.1");
            // 20/15 s is about 1.33 s, so after 1.1 s nothing has left the hand yet. The next 1.4
            // s wait takes the total to 2.5 s, past the release.
            Assert.Empty(f.Game.Projectiles);                                        // released at 20/15 s
            f.Play("wait:1.4");
            Assert.Equal(new[] { "SasukeFireball" }, f.Game.Projectiles);
            Assert.Equal(new[] { 14f * p.damage }, Sk.Hits(f));
            Assert.Contains("SasukeStormFireImpactPrefab", f.Game.Effects);
            Assert.Contains("Play_YS04_fire_release_local", f.Game.Sounds);

            // Clearing the record makes the cursed cast's projectile and hit the only entries
            // checked below.
            f.Game.ClearRecord();
            // Setting the stock back to 1 lets the second cast happen at once instead of waiting
            // for the recharge.
            p.skillLocator.secondary.stock = 1;
            // The 0.3 s wait gives the curse buff time to land before the fireball is cast; the S5
            // test checks the buff after the same wait.
            f.Play("press:special", "wait:0.3", "press:secondary", "wait:2.5");
            Assert.Equal(new[] { "SasukeCurseFireball" }, f.Game.Projectiles);
            // Worked: base damage 12 × 1.35 = 16.2, × 14 = 226.8, × 1.3 = 294.84, compared to two
            // decimal places.
            Assert.Equal(12f * 1.35f * 14f * 1.3f, Sk.Hits(f).Single(), 2);         // curse damage bonus and fire multiplier
            var cursed = ProjectileCatalogFind("SasukeCurseFireball");
            var plain = ProjectileCatalogFind("SasukeFireball");
            Assert.Equal(plain.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>().blastRadius * 1.4f,
                cursed.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>().blastRadius, 3);
        }

        /// <summary>
        /// Looks up a projectile prefab by its catalog name so the two prefabs' explosion settings
        /// can be compared directly.
        /// </summary>
        static GameObject ProjectileCatalogFind(string name) =>
            RoR2.ProjectileCatalog.GetProjectilePrefab(RoR2.ProjectileCatalog.FindProjectileIndex(name));

        [Fact]
        public void S3_DemonWindShurikenStopsAtTheFirstEnemy()
        {
            // Secondary slot 1 replaces the fireball with the Demon Wind Shuriken.
            var p = Sk.Spawn(f, "loadout:secondary=1");
            var first = Sk.Target(f, 6f);
            var second = Sk.Target(f, 9f);
            second.name = "Second";
            f.Play("press:secondary", "wait:1");
            Assert.Contains("DemonWindThrow", Sk.States(f, "Weapon"));
            Assert.Equal(new[] { "SasukeDemonWindProjectile" }, f.Game.Projectiles);
            Assert.Equal(new[] { 7f * p.damage }, Sk.Hits(f));                        // one hit, on the nearer target
            // The farther target keeping full health shows the shuriken stopped at the 6 m target
            // and didn't pass through.
            Assert.Equal(second.maxHealth, second.healthComponent.health);
            Assert.Equal(0, p.skillLocator.secondary.stock);
            Assert.DoesNotContain("DemonWindGroundRemnantPrefab", f.Game.Effects);
            Object.DestroyImmediate(first.gameObject);
            // With the first target gone, the throw is aimed down and forward into the ground. The
            // 4 s wait gives the spent stock time to return before the next press.
            f.Play("aim:0,-1,1", "wait:4", "press:secondary", "wait:1");          // thrown at the ground: it leaves its mark there
            Assert.Contains("DemonWindGroundRemnantPrefab", f.Game.Effects);
        }

        [Fact]
        public void S4_ChidoriChargesCarriesStrikesAndRecovers()
        {
            var p = Sk.Spawn(f);
            Sk.Target(f, 6f);
            var carry = Sk.Buff("SasukeChidoriCarry");
            // Holding 3.1 s passes the 3 s full charge. The extra 0.1 s lets the carry state begin
            // after release.
            f.Play("hold:utility:3.1", "wait:0.1");                                  // full charge (3 s)
            Assert.Equal(new[] { "ChidoriCharge", "ChidoriCarry" }, Sk.States(f, "Weapon").Where(s => s != "Idle"));
            Assert.True(p.HasBuff(carry));
            // Worked: base move speed 7 × (1 + 1.2) = 15.4.
            Assert.Equal(7f * (1f + 1.2f), p.moveSpeed, 2);                          // carry speed bonus
            f.Play("move:0,1", "wait:1", "move:0,0", "wait:1");
            Assert.Equal(new[] { "ChidoriCharge", "ChidoriCarry", "ChidoriStrike", "ChidoriRecovery" }, Sk.States(f, "Weapon").Where(s => s != "Idle"));
            Assert.Equal(new[] { 45f * p.damage }, Sk.Hits(f));                      // full charge: the maximum
            Assert.Contains("SasukeElectricImpact02", f.Game.Effects);
            Assert.Contains("Play_YS04_chidori_impact_local", f.Game.Sounds);
            Assert.False(p.HasBuff(carry));
            // By now about 5.2 s have passed since the hold began (3.1 + 0.1 + 1 + 1). A cooldown
            // started at the charge would show at most about 4.8 s left, so 9.5–10 s shows it
            // began at the chain's end.
            Assert.InRange(p.skillLocator.utility.cooldownRemaining, 9.5f, 10f);    // the 10 s cooldown starts when the chain ends
        }

        [Fact]
        public void S4_UtilityAgainCancelsTheCarry()
        {
            Sk.Spawn(f);
            Sk.Target(f, 6f);
            // Pressing utility again 0.3 s into the carry cancels it. The chain goes straight to
            // recovery, with no strike and no hits.
            f.Play("hold:utility:1", "wait:0.3", "press:utility", "wait:1");
            Assert.Equal(new[] { "ChidoriCharge", "ChidoriCarry", "ChidoriRecovery" }, Sk.States(f, "Weapon").Where(s => s != "Idle"));
            Assert.Empty(Sk.Hits(f));
        }

        [Fact]
        public void S5_CurseMarkEmpowersAndMarksTheSkinAndEyes()
        {
            var p = Sk.Spawn(f, "loadout:special=0");
            var visual = Sk.Visual(f, p);
            Assert.Equal("SasukeSpecial", p.skillLocator.special.skillDef.skillName);
            f.Play("press:special", "wait:0.3");
            var curse = Sk.Buff("SasukeCurseMark1");
            Assert.True(p.HasBuff(curse));
            // Worked: 12 × 1.35 = 16.2 damage and, on the next line, 7 × 1.3 = 9.1 move speed.
            Assert.Equal(12f * 1.35f, p.damage, 3);
            Assert.Equal(7f * 1.3f, p.moveSpeed, 3);
            Assert.True(R6.Get<bool>(visual, "EyesActive"));
            var eyes = R6.Get<System.Collections.IList>(visual, "eyeMaterials").Cast<Material>().ToList();
            Assert.NotEmpty(eyes);
            Assert.All(eyes, m => Assert.Same(R6.Get(visual, "sharingan"), m.mainTexture));
            var skin = visual.GetComponent(R6.Type(f, "SasukeCurseSkin"));
            Assert.True(R6.Get<bool>(skin, "Active"));
            // "maps" is read off the SasukeCurseSkin type itself rather than an instance, and
            // holds the textures keyed by file name.
            var maps = R6.Get<System.Collections.IDictionary>(R6.Type(f, "SasukeCurseSkin"), "maps");
            // Single requires exactly one renderer whose name starts with "CurseSkin_"; the test
            // fails if there are none or several.
            var neck = visual.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name.StartsWith("CurseSkin_"));
            Assert.Same(maps["CurseSkin-Original.png"], neck.sharedMaterial.mainTexture);
            Assert.Contains("Play_YS04_sharingan_local", f.Game.Sounds);

            f.Play("press:special", "wait:0.3");                                     // no refresh while it runs
            Assert.Equal(1, p.GetBuffCount(curse));
            // Only 0.6 s have passed since the first press (0.3 + 0.3), so an untouched 30 s timer
            // sits near 29.4. A refresh would have put it back above 29.5.
            Assert.True(p.timedBuffs.Single(b => b.buffIndex == curse.buffIndex).timer < 29.5f);

            // Stepping 30 s covers the roughly 29.4 s still left on the buff.
            f.Step(30f);                                                             // 30 s later it wears off
            Assert.False(p.HasBuff(curse));
            Assert.Equal(12f, p.damage, 3);
            Assert.False(R6.Get<bool>(visual, "EyesActive"));
            Assert.Same(maps["CurseSkin-Plain.png"], neck.sharedMaterial.mainTexture);
        }
    }
}
