// R6 avatar jobs R11-R14 and R19: the specials, death and the stat hook, from the start.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class R6SpecialTests
    {
        readonly GameFixture f;
        public R6SpecialTests(GameFixture f) => this.f = f;

        static CharacterMaster[] Allies(CharacterMaster owner) =>
            CharacterMaster.readOnlyInstancesList.Where(m => m && m.minionOwnership && m.minionOwnership.ownerMaster == owner && m.GetBody()).ToArray();

        [Fact]
        public void R11_ReinforcementsSummonTwoHalvedAlliesInAvatarLooks()
        {
            var p = R6.Spawn(f, "loadout:special=1");
            f.Play("press:special", "wait:0.5");
            var allies = Allies(p.master);
            Assert.Equal(2, allies.Length);
            foreach (var m in allies)
            {
                var b = m.GetBody();
                Assert.StartsWith("R6AvatarSummonMaster", m.name);
                Assert.Equal(TeamIndex.Player, b.teamComponent.teamIndex);
                Assert.StartsWith("DALVANIX_ALLY_", b.baseNameToken);      // one of the bundle's avatars
                var model = b.modelLocator.modelTransform;
                Assert.StartsWith("meshAllyR_", model.GetComponent<ChildLocator>().FindChild("Model").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
                Assert.Equal(0.5f, model.localScale.x, 3);
                Assert.Equal(p.damage * 0.5f, b.damage, 1);               // the stat hook halves a summon
                var slots = b.GetComponents<GenericSkill>();              // armed with the loadout it rolled
                for (int i = 0; i < slots.Length; i++)
                    Assert.Same(slots[i].skillFamily.variants[m.loadout.bodyLoadoutManager.GetSkillVariant(b.bodyIndex, i)].skillDef, slots[i].skillDef);
            }
            for (int i = 0; i < 2; i++)                                   // more casts replace the oldest: four at most
            {
                p.skillLocator.special.stock = 1;
                f.Play("press:special", "wait:0.5");
            }
            Assert.Equal(4, R6.Call(R6.Type(f, "R6SummonedAlly"), "CountFor", p.master));
            allies = Allies(p.master);                                    // each spawned on the network with its own id,
            Assert.Equal(allies.Length, allies.Select(m => m.netId.Value).Where(id => id != 0).Distinct().Count());
            Assert.True(allies.Select(m => m.GetBody().baseNameToken).Distinct().Count() > 1);   // which picks their looks
        }
    
        [Fact]
        public void R12_UltimateFreezesForTheCutInThenSendsTheFistWave()
        {
            var p = R6.Spawn(f, "loadout:special=2");
            var t = f.SpawnTarget(distance: 20f);
            f.Play("press:special");
            Assert.Contains(f.Game.States, s => s.body == R6.Body && s.state == "R6DomainExpansion");
            Assert.Equal(0f, Time.timeScale);                             // single player: the cut-in stops the game
            Assert.True(GameObject.Find("R6DomainCutscene"));
            f.Step(3f);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(30f * p.damage, R6.Dealt(f), 2);                 // bare hands: the wave hits for 30x
            R6.Spawn(f, "loadout:special=2");
            f.Play("down:secondary", "wait:0.3", "press:special", "wait:3", "up:secondary");
            Assert.Contains(f.Game.LogLines, l => l.Contains("영역전개: Gun (GearRifle)"));   // with the gear held: the gun's
        }
    
        [Fact]
        public void R13_UnstoppableRoarsSlamsAndShrugsOffKnockbackUnderItsAura()
        {
            var p = R6.Spawn(f, "loadout:special=3");
            var t = f.SpawnTarget(distance: 3f);
            float damage = p.damage, speed = p.moveSpeed;
            f.Play("press:special");
            Assert.Contains((R6.Body, "R6UnstoppableBuff"), f.Game.Buffs.Select(b => (b.body, b.buff)));
            Assert.Equal("R6UnstoppableLock", EntityStateMachine.FindByCustomName(p.gameObject, "Weapon").state.GetType().Name);
            f.Step(0.2f);
            Assert.Equal(speed * 1.4f, p.moveSpeed, 2);                   // the stat hook: +40% speed, +30% damage
            Assert.Equal(damage * 1.3f, p.damage, 2);
            var push = new DamageInfo { attacker = t.gameObject, damage = 1f, force = Vector3.up * 5000f, damageType = DamageType.Stun1s };
            p.healthComponent.TakeDamage(push);
            Assert.Equal(Vector3.zero, push.force);
            Assert.Equal(0u, (uint)(push.damageType.damageType & DamageType.Stun1s));
            var glow = GameObject.Find("R6UnstoppableAura").GetComponentInChildren<Light>();
            Assert.True(glow.enabled && glow.intensity > 0f);
            f.Step(1.2f);                                                 // the slam at 1.27 s: 5x around the feet
            Assert.Equal(5f * damage, R6.Dealt(f), 0);
            f.Step(7f);                                                   // the buff ends and the aura fades out
            Assert.False(p.HasBuff(BuffCatalog.FindBuffIndex("R6UnstoppableBuff")));
            Assert.False(glow.enabled);
        }
    
        [Fact]
        public void R14_DeathShattersSoundsAndTheRespawnPassiveReassemblesWithTheLoadout()
        {
            var p = R6.Spawn(f, "loadout:primary=3");
            var master = p.master;
            var platform = Application.platform;
            Application.platform = RuntimePlatform.WindowsPlayer;         // the death sound is a Windows (winmm) device
            try { p.healthComponent.Suicide(); f.Step(); } finally { Application.platform = platform; }
            Assert.Contains(f.Game.States, s => s.body == R6.Body && s.state == "R6DeathState");
            Assert.True(GameObject.Find("R6Piece0") && GameObject.Find("R6Piece1"));   // the bundle's head and torso boxes fly apart
            Assert.Contains(f.Game.LogLines, l => l.Contains("[R6] death sound play failed") && l.Contains("winmm"));   // followed to the device call
            f.Step(1f);
            Assert.False(Run.instance.isGameOverServer);                  // the passive holds the run while the player is down
            f.Step(2.8f);                                                 // the passive: back after 3 s at half health
            var again = master.GetBody();
            Assert.True(again && again.healthComponent.alive);
            Assert.Equal(0.5f, again.healthComponent.combinedHealthFraction, 1);
            Assert.Contains(f.Game.Buffs, b => b.of == again && b.buff == "HiddenInvincibility");   // booked per body, from its spawn on
            Assert.Equal("R6ClassicSword", again.skillLocator.primary.skillDef.skillName);   // the chosen loadout comes back
            Assert.False(GameObject.Find("R6Piece0"));                   // the pieces were gathered back in 0.5 s
            again.healthComponent.Suicide();                               // once per stage: the next death is final
            f.Step(3.5f);
            Assert.False(master.GetBody());
            Assert.True(Run.instance.isGameOverServer && !Run.instance.gameOverEnding.isWin);   // and the run is lost
        }
    
        [Fact]
        public void R19_StatHookSlowsTheGuard()
        {
            var p = R6.Spawn(f, "loadout:secondary=1");
            float speed = p.moveSpeed;
            f.Play("down:secondary", "wait:0.08");                         // guarding: 40% slower
            Assert.Equal(speed / 1.4f, p.moveSpeed, 2);
            f.Play("up:secondary", "wait:0.08");
            Assert.Equal(speed, p.moveSpeed, 2);
        }
    }
}
