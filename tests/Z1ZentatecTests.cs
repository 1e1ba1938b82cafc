// Z1 Zentatec: registered locked behind the rescue unlock; punch combo (3 jabs + a lunging
// straight, then the combo cooldown), guard key (config Zentatec/GuardKey), equipment-key dashes, no equipment use.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so no two of them drive the shared game
    /// at the same time.
    /// </summary>
    [Collection("game")]
    public class Z1ZentatecTests
    {
        /// <summary>
        /// Both names must match what the survivor registers; RegisteredBehindTheRescueUnlock
        /// compares them to the catalogs.
        /// </summary>
        const string Unlock = "DALVANIX_HENRY_zentatecUnlockable";
        const string Rescue = "DALVANIX_HENRY_zentatecRescueAchievement";
        readonly GameFixture f;
        public Z1ZentatecTests(GameFixture f) => this.f = f;

        /// <summary>
        /// Looks a state machine up by its custom name on the body's object; the tests use "Guard"
        /// and "Body".
        /// </summary>
        static EntityStateMachine Machine(CharacterBody b, string name) => EntityStateMachine.FindByCustomName(b.gameObject, name);

        CharacterBody SpawnZentatec()
        {
            // The unlockable is granted to the local user's profile before the body is spawned.
            Host.Game.User.userProfile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(Unlock));
            var p = f.Spawn("ZentatecBody");
            f.Step(1.5f);                                   // past the spawn state
            Assert.Equal("ZentatecBody(Clone)", p.name);
            p.baseCrit = 0f;                                // no crits, so that each hit is its plain coefficient
            // Recomputes the derived stats so the zero base crit is in effect before any attack
            // lands.
            p.RecalculateStats();
            return p;
        }

        [Fact]
        public void RegisteredBehindTheRescueUnlock()
        {
            // Single throws unless exactly one survivor uses this prefab, so a missing or doubled
            // registration also fails here. The `d.bodyPrefab &&` check skips defs with no prefab.
            var def = SurvivorCatalog.allSurvivorDefs.Single(d => d.bodyPrefab && d.bodyPrefab.name == "ZentatecBody");
            Assert.Equal(Unlock, def.unlockableDef.cachedName);
            Assert.Equal(Rescue, AchievementManager.GetAchievementDefFromUnlockable(Unlock).identifier);
        }

        [Fact]
        public void PunchComboJabsThreeTimesThenLungesAndCoolsDown()
        {
            var p = SpawnZentatec();
            var target = f.SpawnTarget(distance: 2f);
            // Four presses, each followed by 0.34 s, give one press per combo step.
            for (int i = 0; i < 4; i++) f.Play("press:primary", "wait:0.34");
            var hits = f.Game.Damage.Where(d => d.attacker == "ZentatecBody" && d.victim == "LemurianBody").Select(d => d.damage).ToList();
            float dmg = p.damage;
            // The damage sequence is compared in order with exact floats. For example, with
            // p.damage 12 the hits must be 12, 12, 12 and then 30.
            Assert.Equal(new[] { dmg, dmg, dmg, dmg * 2.5f }, hits);
            Assert.Equal(4, f.Game.States.Count(s => s.body == "ZentatecBody" && s.state == "ZentatecPunchCombo"));
            Assert.Equal(0, p.skillLocator.primary.stock);              // the finisher starts the combo cooldown
            f.Play("press:primary", "wait:0.3");
            // A press 0.3 s into the cooldown must not start a fifth combo.
            Assert.Equal(4, f.Game.States.Count(s => s.state == "ZentatecPunchCombo"));
            f.Step(1.6f);
            f.Play("press:primary");
            // After the further 1.6 s, the cooldown has passed and the press enters the combo
            // again.
            Assert.Equal(5, f.Game.States.Count(s => s.state == "ZentatecPunchCombo"));
        }

        [Fact]
        public void GuardKeyRaisesTheGuardWhileHeld()
        {
            var p = SpawnZentatec();
            var plugin = f.Game.Plugin;
            var entry = plugin.Config.Keys.Single(k => k.Section == "Zentatec" && k.Key == "GuardKey");
            // Reads the config entry's current value, which must be F.
            Assert.Equal(KeyCode.F, (KeyCode)plugin.Config[entry].BoxedValue);

            Input.SetKey(KeyCode.F, true);
            f.Step(0.5f);                                               // past the parry window
            Assert.Equal("ZentatecGuardState", Machine(p, "Guard").state.GetType().Name);
            Input.SetKey(KeyCode.F, false);
            f.Step(0.1f);
            // Releasing the key returns the Guard machine to Idle within 0.1 s.
            Assert.Equal("Idle", Machine(p, "Guard").state.GetType().Name);
        }

        [Fact]
        public void EquipmentKeyDashesInsteadOfUsingEquipment()
        {
            var p = SpawnZentatec();
            // Giving the body an equipment means a normal press would have something to activate.
            p.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("Fruit"));
            int used = 0;
            // Counts activations by this body only; activations by other bodies are ignored.
            System.Action<EquipmentSlot, EquipmentIndex> count = (s, i) => { if (s.characterBody == p) used++; };
            // The handler is removed in finally, so a failed assert does not leave it on the
            // static event for later tests.
            EquipmentSlot.onServerEquipmentActivated += count;
            try
            {
                // Forward (no move input): slides into the target and punches it.
                var target = f.SpawnTarget(distance: 5f);
                float start = p.transform.position.z;
                f.Play("press:equipment");
                Assert.Equal("ZentatecFrontDashState", Machine(p, "Body").state.GetType().Name);
                f.Step(0.8f);
                Assert.True(p.transform.position.z - start > 2f, "front dash moved " + (p.transform.position.z - start));
                // The forward dash's hit on the target must be about three times the body's
                // damage.
                Assert.Contains(f.Game.Damage, d => d.attacker == "ZentatecBody" && d.victim == "LemurianBody" && Mathf.Approximately(d.damage, p.damage * 3f));
                // Sideways: a quick step to the right.
                float x = p.transform.position.x;
                // Move input is held only for the press and then released, so the dash reads it as
                // sideways.
                f.Play("move:1,0", "press:equipment", "move:0,0", "wait:0.3");
                Assert.Contains(f.Game.States, s => s.body == "ZentatecBody" && s.state == "ZentatecSideDashState");
                Assert.True(p.transform.position.x - x > 4f, "side dash moved " + (p.transform.position.x - x));
                Assert.Equal(0, used);
                // The equipment is never activated and its stock stays at 1.
                Assert.Equal(1, p.equipmentSlot.stock);
            }
            finally { EquipmentSlot.onServerEquipmentActivated -= count; }
        }
    }
}
