// Young Sasuke jobs S6 (Curse Mark Level 2: transformation, barrage, awakened fireball and burning ground, flight, stock kept
// across stages) and S7 (wall run, and CML2 flight's priority on the jump path).
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class SasukeCML2Tests
    {
        readonly GameFixture f;
        public SasukeCML2Tests(GameFixture f) => this.f = f;

        // The default special: an invulnerable 1.2 s opening, then the form.
        Component Transform(CharacterBody p)
        {
            // R6.Comp finds the component type by name in the mod's assembly. Taking the reference
            // before the press means one controller instance is checked through the opening and
            // the form.
            var c = R6.Comp(f, p, "CML2Controller");
            f.Play("press:special", "wait:0.3");
            // At 0.3 s the cast is still in its opening. R6.Get reads Opening by reflection,
            // through the type and its base types, and throws MissingMemberException if the member
            // is renamed.
            Assert.True(R6.Get<bool>(c, "Opening"));
            Assert.True(p.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            // 0.3 + 1.2 = 1.5 s after the press, which is past the opening. The controller is
            // returned so callers can read Remaining and ActiveFlight later.
            f.Play("wait:1.2");
            Assert.True(R6.Get<bool>(c, "Transformed"));
            return c;
        }

        /// <summary>
        /// Follows one whole form: the skill swap, costume, sounds and effect on entry, then the
        /// four-hit chain, then reversion once the duration has run out.
        /// </summary>
        [Fact]
        public void S6_TransformationGivesTheBarrageUntilItReverts()
        {
            var p = Sk.Spawn(f);
            var visual = Sk.Visual(f, p);
            Assert.Equal("SasukeCurseMarkLevel2", p.skillLocator.special.skillDef.skillName);
            var c = Transform(p);
            // The invincibility of the opening must be gone once the form is on.
            Assert.False(p.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.True(p.HasBuff(Sk.Buff("YoungSasukeCML2")));
            Assert.Equal("SasukeCML2Barrage", p.skillLocator.primary.skillDef.skillName);
            Assert.Equal(new[] { "AwakenedBlueCostume" }, Sk.Costumes(visual));
            Assert.Contains("Play_YSR02_voice_local", f.Game.Sounds);
            Assert.Contains("Play_YSCML2_awaken", f.Game.Sounds);
            Assert.Contains("CML2AwakeningPrefab", f.Game.Effects);
            Assert.False(p.skillLocator.special.IsReady());                          // cannot refresh while active

            Sk.Target(f, 1.5f);
            // 2.1 s held plus 0.3 s waited covers the 2.2 s chain. Filtering on the CML2 prefix
            // keeps other Weapon states out, and four CML2Melee entries mean each hit entered its
            // own state.
            f.Play("hold:primary:2.1", "wait:0.3");                                  // a held chain takes 2.2 s
            Assert.Equal(new[] { "CML2Melee", "CML2Melee", "CML2Melee", "CML2Melee" }, Sk.States(f, "Weapon").Where(s => s.StartsWith("CML2")));
            // The expected damage of hit i is the mod's static Coefficient(i) times the body's
            // damage, so the test follows the mod's own tuning.
            var coefficient = R6.Type(f, "CML2Melee").GetMethod("Coefficient");
            var expected = Enumerable.Range(0, 4).Select(i => (float)coefficient.Invoke(null, new object[] { i }) * p.damage);
            // Both sides are rounded to two decimals because float products can differ in the last
            // bits. The sequence comparison is ordered, so the hits must land in chain order.
            Assert.Equal(expected.Select(x => System.Math.Round(x, 2)), Sk.Hits(f).Select(x => System.Math.Round(x, 2)));
            Assert.Contains("Play_YSR02_swing_cml2", f.Game.Sounds);
            Assert.Contains("Play_YSR02_contact_finisher", f.Game.Sounds);

            // Remaining is read at this moment instead of assuming 45 s, and the extra half second
            // makes sure reversion has run.
            f.Step(R6.Get<float>(c, "Remaining") + 0.5f);                          // the 45 s run out
            Assert.False(R6.Get<bool>(c, "Transformed"));
            Assert.False(p.HasBuff(Sk.Buff("YoungSasukeCML2")));
            Assert.Equal("SasukeLionsBarrage", p.skillLocator.primary.skillDef.skillName);
            Assert.Equal(new[] { "OriginalCostume" }, Sk.Costumes(visual));
            // A stopwatch of 0.3 to 0.6 s means the recharge began near the reversion, not at the
            // cast 45 s before.
            Assert.InRange(p.skillLocator.special.rechargeStopwatch, 0.3f, 0.6f);   // the recharge starts on reversion
        }

        [Fact]
        public void S6_AwakenedFireballReplacesTheShurikenAndLeavesBurningGround()
        {
            var p = Sk.Spawn(f, "loadout:secondary=1");
            Transform(p);
            // This checks the SkillDef's object name, not its skillName.
            Assert.Equal("SasukeDemonWindAwakenedFire", p.skillLocator.secondary.skillDef.name);
            Sk.Target(f, 10f);
            f.Play("press:secondary", "wait:2.5");
            Assert.Equal(new[] { "SasukeCML2Fireball" }, f.Game.Projectiles);
            // The first hit is the fireball itself: 14 × 2.5 = 35 times the body's damage.
            Assert.Equal(14f * 2.5f * p.damage, Sk.Hits(f).First(), 2);
            Assert.Contains("CML2BurningGroundPrefab", f.Game.Effects);
            // The 6.5 s step leaves half a second of margin after the last tick.
            f.Step(6.5f);                                                            // 6 s of burning, every 0.5 s
            var burns = Sk.Hits(f).Skip(1).ToList();
            Assert.Equal(12, burns.Count);
            // Each tick carries a twelfth of half the impact. At damage 12 that is 35 × 12 × 0.5 /
            // 12 = 17.5 per tick, so the twelve ticks together deal half the impact.
            Assert.All(burns, b => Assert.Equal(14f * 2.5f * p.damage * 0.5f / 12f, b, 2));
        }

        [Fact]
        public void S6_FlightStartsAfterTheJumpsAscendsAndHovers()
        {
            var p = Sk.Spawn(f);
            var c = Transform(p);
            // These presses use up the body's jumps without starting flight.
            f.Play("jump", "wait:0.3", "jump", "wait:0.2");
            Assert.False(R6.Get<bool>(c, "ActiveFlight"));                           // the two jumps are ordinary
            f.Play("jump");
            Assert.True(R6.Get<bool>(c, "ActiveFlight"));                            // a press after all jumps flies
            float y = p.transform.position.y;
            // A range is checked rather than an exact height for the 1 s climb.
            Sk.Hold(f, 1f, KeyCode.Space);
            Assert.InRange(p.transform.position.y - y, 4f, 10f);                     // Jump ascends
            // One second with nothing held passes before the height is sampled.
            f.Step(1f);
            y = p.transform.position.y;
            f.Step(1f);
            // With precision 0 both heights are rounded to whole metres, so drift under about half
            // a metre still passes.
            Assert.Equal(y, p.transform.position.y, 0);                              // no input: hover, no fall
            Assert.True(R6.Get<bool>(c, "ActiveFlight"));
            // aim:0,-1,1 looks down at 45 degrees. Moving forward for 0.5 s must then lose more
            // than a metre.
            f.Play("aim:0,-1,1", "move:0,1", "wait:0.5", "move:0,0");                // looking down, forward dives
            Assert.True(p.transform.position.y < y - 1f);
        }

        [Fact]
        public void S6_SpecialStockIsKeptOnTheNextStage()
        {
            var p = Sk.Spawn(f);
            Transform(p);
            // The transform spent the only charge.
            Assert.Equal(0, p.skillLocator.special.stock);
            f.Play("next-stage");                                                   // up to the player's control
            try
            {
                // After the stage change the player is a new body, as NotSame checks, yet its
                // special keeps the spent stock.
                var next = f.Game.Player;
                Assert.NotSame(p, next);
                Assert.Equal(0, next.skillLocator.special.stock);                    // not a fresh stock
                Assert.InRange(next.skillLocator.special.rechargeStopwatch, 0.3f, 0.6f); // the recharge starts afresh
                Assert.False(R6.Get<bool>(R6.Comp(f, next, "CML2Controller"), "Transformed"));
                Assert.Equal("SasukeLionsBarrage", next.skillLocator.primary.skillDef.skillName);
            }
            finally { Run.End(); }                                                   // the other tests start on the first stage
        }

        // The stage's right-hand wall: walked to on the ground (its face stands 6 m to the right), where the motor stops.
        static void WalkToTheWall(GameFixture f, CharacterBody p)
        {
            // Moves right for 1 s and then stops. The wall face is at x = 6, so 5.5 to one decimal
            // means the body's centre stopped half a metre short of it.
            f.Play("move:1,0", "wait:1", "move:0,0");
            Assert.Equal(5.5f, p.transform.position.x, 1);
        }

        [Fact]
        public void S7_WallRunRunsAlongTheWallWhileJumpIsHeld_AndBackJumpKicksOff()
        {
            var p = Sk.Spawn(f);
            WalkToTheWall(f, p);
            try
            {
                var run = R6.Comp(f, p, "WallRun");
                // The keys are held across several steps. The finally below releases all three
                // even when an assertion throws; otherwise they would stay down into whatever runs
                // next.
                Input.SetKey(KeyCode.Space, true);
                Input.SetKey(KeyCode.D, true);
                f.Step(0.3f);
                Assert.True(R6.Get<bool>(run, "Running"));
                // The logged normal (-1, 0, 0) points left, away from a wall on the right.
                Assert.Contains(f.Game.LogLines, l => l.Contains("WALLRUN attach normal=(-1.00, 0.00, 0.00)"));
                // The aim runs along +z, parallel to the wall, so at speed 10 the velocity is
                // exactly (0, 0, 10) with nothing into the wall.
                Assert.Equal(Vector3.forward * 10f, p.characterMotor.velocity);     // the aim (ahead) along the wall at WallSpeed
                float z = p.transform.position.z;
                f.Step(0.5f);
                // 0.5 s at 10 m/s advances 5 m along z, while x stays at the wall.
                Assert.Equal(z + 5f, p.transform.position.z, 1);
                Assert.Equal(5.5f, p.transform.position.x, 1);
                Input.SetKey(KeyCode.D, false);
                Input.SetKey(KeyCode.A, true);                                       // back + Jump
                f.Step(0.04f);
                Assert.False(R6.Get<bool>(run, "Running"));
                // The kick detaches the body and pushes it left at more than 5 m/s.
                Assert.True(p.characterMotor.velocity.x < -5f);
                Assert.Contains(f.Game.LogLines, l => l.Contains("WALLRUN detach reason=kick"));
            }
            finally
            {
                Input.SetKey(KeyCode.Space, false);
                Input.SetKey(KeyCode.A, false);
                Input.SetKey(KeyCode.D, false);
            }
            // Gives the kicked body two more seconds after the keys are released.
            f.Step(2f);
        }

        [Fact]
        public void S7_CML2FlightTakesTheJumpBeforeTheWall()
        {
            var p = Sk.Spawn(f);
            var c = Transform(p);
            WalkToTheWall(f, p);
            // Holding Jump with D against the wall would also fit a wall run. So Running false
            // alongside ActiveFlight true shows that flight takes the jump first.
            f.Play("jump");
            Sk.Hold(f, 0.6f, KeyCode.Space, KeyCode.D);                              // held 0.3 s in the air: flight
            Assert.True(R6.Get<bool>(c, "ActiveFlight"));
            Assert.False(R6.Get<bool>(R6.Comp(f, p, "WallRun"), "Running"));
        }
    }
}
