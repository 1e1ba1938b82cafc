// R6 avatar jobs R6 (gear guns), R8 (dash), R9 (bomb jump), R10 (grapple) and R17 (first person, item orbit), from the start.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class R6MoveTests
    {
        readonly GameFixture f;
        public R6MoveTests(GameFixture f) => this.f = f;

        [Fact]
        public void R8_DashRollsForwardAndLeavesTheArmourBuff()
        {
            var p = R6.Spawn(f);
            int dashes = (int)R6.Counter(f, "dashUses");
            f.Play("press:utility");
            Assert.Contains(f.Game.States, s => s.body == R6.Body && s.state == "R6Dash");
            f.Step(0.3f);
            Assert.True(p.transform.position.z > 5f, "rolled to " + p.transform.position);
            Assert.Contains((R6.Body, "R6ArmorBuff"), f.Game.Buffs.Select(b => (b.body, b.buff)));
            Assert.Equal(300f, p.armor);                              // the stat hook: +300 armour while the buff lasts
            Assert.Equal(dashes + 1, (int)R6.Counter(f, "dashUses"));
            f.Step(1f);
            Assert.Equal(0f, p.armor);
        }

        [Fact]
        public void R9_BombJumpBlastsLaunchesFlipsAndGuardsTheFall()
        {
            var p = R6.Spawn(f, "loadout:utility=1");
            f.SpawnTarget(distance: 3f);
            int jumps = (int)R6.Counter(f, "bombJumps");
            float hp = p.healthComponent.health;
            f.Play("press:utility", "wait:0.3");
            Assert.Equal(4f * p.damage, R6.Dealt(f), 2);              // the blast at the feet
            Assert.Equal(hp - p.damage, p.healthComponent.health, 0);   // a quarter of it back to the user (regen aside)
            Assert.True(p.characterMotor.velocity.y > 10f && p.transform.position.y > 0.5f);
            Assert.True(R6.Get<bool>(R6.Comp(f, p, "R6BombFlip"), "Spinning"));
            Assert.True((p.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0);
            Assert.Equal(jumps + 1, (int)R6.Counter(f, "bombJumps"));
            f.Step(6f);                                               // landed: the fall guard is dropped again
            Assert.True(p.characterMotor.isGrounded);
            Assert.True((p.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0);
            Assert.False(R6.Get<bool>(R6.Comp(f, p, "R6BombFlip"), "Spinning"));
        }

        [Fact]
        public void R6_GearGunsFireFromTheMagazineReloadAndSwap()
        {
            var p = R6.Spawn(f, "loadout:R6Gear1=3");                  // gear slots (rows as listed): shotgun and (default) pistol
            var gear = R6.Comp(f, p, "R6GearController");
            Assert.Equal(new[] { 3, 1 }, R6.Get<int[]>(gear, "pair"));
            Assert.Equal(3, R6.Get<int>(gear, "gearIndex"));
            var t = f.SpawnTarget(distance: 6f);
            var ammo = R6.Get<int[]>(gear, "ammo");
            Assert.Equal(6, p.skillLocator.secondary.stock);            // the secondary's stock mirrors the magazine
            f.Play("down:secondary", "wait:0.28", "press:primary");     // hold the gear up, pull the trigger once
            Assert.Equal(5, ammo[3]);
            Assert.Equal(5, p.skillLocator.secondary.stock);
            Assert.True(R6.Dealt(f) > 0f);
            Assert.True(p.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChildGameObject("GearShotgun").activeSelf);
            f.Play("up:secondary", "wait:0.28", "press:special", "wait:0.3");   // Swap Gear: the pistol, with its own magazine
            Assert.Equal(1, R6.Get<int>(gear, "gearIndex"));
            Assert.Equal(7, p.skillLocator.secondary.stock);
            f.Play("down:secondary", "wait:0.28");
            for (int i = 0; i < 7; i++) f.Play("press:primary", "wait:0.12");
            Assert.Equal(0, ammo[1]);                                   // dry: the reload starts by itself (1.2 s)
            f.Step(1.3f);
            Assert.Equal(7, ammo[1]);
            f.Play("up:secondary", "wait:0.28");
            Assert.Equal(5, ammo[3]);                                   // the other gear kept its rounds

            p = R6.Spawn(f, "loadout:R6Gear1=2", "loadout:R6Gear2=1");  // slingshot and rifle
            ammo = R6.Get<int[]>(R6.Comp(f, p, "R6GearController"), "ammo");
            f.Play("down:secondary", "wait:0.28", "hold:primary:0.7", "wait:0.04");                     // a charged stone, arcing under gravity; never reloads
            var stone = Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Single(c => c.name.StartsWith("R6StoneProjectile"));
            Assert.True(stone.GetComponent<Rigidbody>().useGravity);
            Assert.Equal(1, ammo[2]);
            f.Play("press:special", "wait:0.3", "hold:primary:0.5");     // swapped while held: the full-auto rifle
            Assert.InRange(ammo[0], 14, 17);
            f.Play("up:secondary");
        }

        [Fact]
        public void R10_GrapplePullsToTheEnemyPunchesAndGrantsAChainUse()
        {
            var p = R6.Spawn(f, "loadout:utility=2");
            var utility = p.skillLocator.utility;
            f.Play("press:utility", "wait:0.5");                        // nothing ahead: a miss keeps the full 9 s cooldown
            Assert.Equal(0, utility.stock);
            Assert.True(utility.cooldownRemaining > 8f);
            f.SpawnTarget(distance: 15f);
            utility.stock = 1;
            f.Play("press:utility", "wait:0.8");
            Assert.True(p.transform.position.z > 10f, "pulled to " + p.transform.position);
            Assert.Equal(3f * p.damage, R6.Dealt(f), 2);               // the punch on arrival
            Assert.Equal(1, utility.stock);                              // a hit grants a chained use for 1.5 s
            f.Step(1.6f);
            Assert.Equal(0, utility.stock);                              // unused: the window takes it back
            utility = R6.Spawn(f, "loadout:utility=2").skillLocator.utility;
            f.SpawnTarget(distance: 15f);
            f.Play("press:utility", "wait:0.1");
            utility.stock = utility.maxStock;                            // recharged in flight: the hit finds the slot full
            f.Play("wait:2.3");
            Assert.Equal(utility.maxStock, utility.stock);               // and the window takes back none it did not grant
        }

        [Fact]
        public void R17_FirstPersonToggleKeyAndTheItemOrbit()
        {
            var p = R6.Spawn(f, "item:R6ClassicSword");                  // carried from the start, as picked up
            var head = p.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("Head");
            f.Play("key:V");                                             // the [Controls] FirstPersonToggleKey default
            Assert.True(R6.Get<bool>(R6.Comp(f, p, "R6FirstPerson"), "active"));
            Assert.Equal(Vector3.zero, head.localScale);                 // the head is hidden from the eye
            f.Play("key:V");
            Assert.False(R6.Get<bool>(R6.Comp(f, p, "R6FirstPerson"), "active"));
            Assert.Equal(Vector3.one, head.localScale);

            var orbit = R6.Get<Transform>(R6.Comp(f, p, "R6ItemOrbit"), "root");
            Assert.Equal(1, orbit.childCount);                            // one pickup model circling the body
            var slot = orbit.GetChild(0).position - p.corePosition;
            Assert.Equal(3f, new Vector2(slot.x, slot.z).magnitude, 1);

            // The sword taken away and picked up again while cloaked (the orbit hidden) is sized and centred as before.
            var model = orbit.GetChild(0).GetChild(0).GetChild(0);
            var (scale, offset) = (model.localScale, model.localPosition);
            var sword = ItemCatalog.FindItemIndex("R6ClassicSword");
            p.inventory.RemoveItem(sword);
            p.AddBuff(RoR2Content.Buffs.Cloak);
            f.Step();
            p.inventory.GiveItem(sword);
            f.Step();
            p.RemoveBuff(RoR2Content.Buffs.Cloak);
            f.Step();
            model = orbit.GetChild(orbit.childCount - 1).GetChild(0).GetChild(0);
            Assert.Equal(scale, model.localScale);
            Assert.Equal(offset, model.localPosition);
        }
    }
}
