// R6 avatar jobs R15 (progress counters, achievements and unlocks, mastery), R16 (Classic Sword item) and
// R18 (rescue NPC, companion, Zentatec unlock), from the start.
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    /// <summary>
    /// Profile unlocks and config counters outlive a single test in this shared fixture. That is
    /// why tests begin with Revoke or SetCounter rather than relying on a fresh state.
    /// </summary>
    [Collection("game")]
    public class R6ProgressTests
    {
        readonly GameFixture f;
        public R6ProgressTests(GameFixture f) => this.f = f;

        /// <summary>
        /// The first local user is looked up again on every access rather than cached.
        /// </summary>
        static UserProfile Profile => LocalUserManager.GetFirstLocalUser().userProfile;

        // Takes an unlock (and its achievement) back, so that the test sees it granted again.
        static UnlockableDef Revoke(string unlockable, string achievement)
        {
            var def = UnlockableCatalog.GetUnlockableDef(unlockable);
            Profile.RevokeUnlockable(def);
            Profile.RevokeAchievement(achievement);                       // and track the achievement again
            var manager = AchievementManager.GetUserAchievementManager(LocalUserManager.GetFirstLocalUser());
            // Refresh is reached by name through R6.Call, after both revokes, so the manager sees
            // the achievement as not yet earned.
            R6.Call(manager, "Refresh");
            return def;
        }

        /// <summary>
        /// The file is read again on each access, so an assert sees what was written since the last
        /// read.
        /// </summary>
        string Cfg => File.ReadAllText(Path.Combine(f.Root, "BepInEx", "config", "local.henry.YoungSasuke.cfg"));

        [Fact]
        public void R15_APunchKillIsCountedInTheConfigAndTheHundredthUnlocksRapidPunch()
        {
            // With the counter at 98, exactly two counted punch kills reach 100, the threshold
            // this test checks.
            var rapid = Revoke("DALVANIX_HENRY_rapidPunchUnlockable", "DALVANIX_HENRY_rapidPunchAchievement");
            R6.SetCounter(f, "punchKills", 98);
            var p = R6.SpawnAs(f, R6.Body);
            var t = f.SpawnTarget(distance: 10f);
            f.Step(1f);                                                    // a kill outside the punch's window does not count
            // The damage comes straight from TakeDamage with the player as attacker, so the death
            // is credited to the avatar without any punch.
            t.healthComponent.TakeDamage(new DamageInfo { attacker = p.gameObject, damage = 1000f, position = t.corePosition });
            Assert.Contains(f.Game.Deaths, d => d.victim == "LemurianBody" && d.by == R6.Body);
            Assert.Equal(98, (int)R6.Counter(f, "punchKills"));
            // Each target starts at 1 HP within reach, so one jab kills it. Two passes take the
            // counter from 98 to 100.
            for (int i = 0; i < 2; i++)
            {
                t = f.SpawnTarget(distance: 1.5f);
                t.healthComponent.health = 1f;
                f.Play("press:primary", "wait:0.5");
            }
            Assert.Equal(100, (int)R6.Counter(f, "punchKills"));
            Assert.Contains("PunchKills = 100", Cfg);                      // written to the [Progress] section
            Assert.Contains("[Progress]", Cfg);
            // The achievement, the unlock in the profile and the game's record of the grant are
            // each checked.
            Assert.True(Profile.HasAchievement("DALVANIX_HENRY_rapidPunchAchievement"));
            Assert.True(Profile.HasUnlockable(rapid));
            Assert.Contains("DALVANIX_HENRY_rapidPunchUnlockable", f.Game.Unlocks);
        }

        [Fact]
        public void R15_FistDamageCountsJabsButNotChargedPunches()
        {
            var p = R6.SpawnAs(f, R6.Body);
            f.SpawnTarget(distance: 1.5f);
            f.Play("wait:5.1", "press:primary", "wait:0.5");              // a jab past the 5 s interval writes what is pending
            float before = (float)R6.Counter(f, "fistDamage");
            f.Play("wait:5.1", "hold:primary:1.3", "wait:0.8");           // a charged punch is counted apart
            // A fresh target is needed because the full charge may have killed the first one, as
            // it does in the charge test.
            f.SpawnTarget(distance: 1.5f);
            f.Play("press:primary", "wait:0.5");
            // Only the second jab's 2.4x should separate the two reads. For example, at damage 12
            // the counter must rise by 28.8. If the charged punch were counted, the gap would be
            // larger.
            Assert.Equal(before + 2.4f * p.damage, (float)R6.Counter(f, "fistDamage"), 2);
        }

        /// <summary>
        /// Each call starts a new spawn with the difficulty passed as a set-up option. A win goes
        /// through the "win" action. A loss calls BeginGameOver directly and steps once so the
        /// ending is processed.
        /// </summary>
        static void EndRun(bool win, DifficultyIndex difficulty, GameFixture f)
        {
            R6.SpawnAs(f, R6.Body, "difficulty:" + difficulty);
            if (win)
            {
                f.Play("win");
                return;
            }
            var loss = ScriptableObject.CreateInstance<GameEndingDef>();
            // Both cachedName and name are set, so a lookup by either gives "StandardLoss".
            loss.cachedName = loss.name = "StandardLoss";
            Run.instance.BeginGameOver(loss);
            f.Step();
        }

        [Fact]
        public void R15_MasteryIsAWinOnMonsoonAndUnlocksTheUltimate()
        {
            var mastery = Revoke("DALVANIX_HENRY_masteryUnlockable", "DALVANIX_HENRY_masteryAchievement");
            try
            {
                EndRun(true, DifficultyIndex.Normal, f);                   // a win on a lower difficulty is not enough
                EndRun(false, DifficultyIndex.Hard, f);                    // nor a loss on Monsoon
                // This is checked after both endings that must not qualify and before the one that
                // should.
                Assert.False(Profile.HasUnlockable(mastery));
                EndRun(true, DifficultyIndex.Hard, f);
                Assert.True(Profile.HasUnlockable(mastery));
                // The unlock must gate the R6Domain variant in the special skill family of the
                // body prefab, not only appear in the profile.
                var special = BodyCatalog.FindBodyPrefab(R6.Body).GetComponent<SkillLocator>().special.skillFamily;
                Assert.Contains(special.variants, v => v.unlockableDef == mastery && v.skillDef.skillName == "R6Domain");
            }
            finally { Run.End(); }
        }

        [Fact]
        public void R15_GooboJrIsCountedOnlyWhenItClonesTheEnemyUnderTheAim()
        {
            var p = R6.SpawnAs(f, R6.Body, "equipment:GummyClone");      // as picked up
            int uses = (int)R6.Counter(f, "gooboUses");
            var t = f.SpawnTarget(distance: 5f);
            // The target stands ahead along +z, so aiming backward leaves nothing under the aim.
            p.inputBank.aimDirection = Vector3.back;
            f.Play("press:equipment", "wait:0.2");                         // no enemy under the aim: nothing to copy
            Assert.Equal(uses, (int)R6.Counter(f, "gooboUses"));
            // The aim is pointed from aimOrigin at the hurt box, so the enemy is under the aim.
            p.inputBank.aimDirection = (t.mainHurtBox.transform.position - p.inputBank.aimOrigin).normalized;
            f.Play("press:equipment", "wait:0.2");
            Assert.Equal(uses + 1, (int)R6.Counter(f, "gooboUses"));
            // The copy is a LemurianMaster on the player team with a live body.
            Assert.Contains(CharacterMaster.readOnlyInstancesList, m => m.name.StartsWith("LemurianMaster") && m.teamIndex == TeamIndex.Player && m.GetBody());
        }

        [Fact]
        public void R16_ClassicSwordItemUnlocksTheSwordForTheAvatarAndBringsAlliesToOthers()
        {
            var item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("R6ClassicSword"));
            Assert.Equal(ItemTier.Tier3, item.tier);
            Assert.NotEqual(item.nameToken, Language.GetString(item.nameToken));
            // Passing true to GetComponentInChildren also searches inactive children for the
            // renderer.
            Assert.True(item.pickupModelPrefab && item.pickupModelPrefab.GetComponentInChildren<MeshRenderer>(true));
            var sword = Revoke("DALVANIX_HENRY_classicSwordUnlockable", "DALVANIX_HENRY_classicSwordAchievement");
            // Resetting the counter to 0 makes the single give below show as exactly 1.
            R6.SetCounter(f, "swordFound", 0);
            var p = R6.SpawnAs(f, R6.Body);
            p.inventory.GiveItem(item);
            f.Step();
            Assert.Equal(1, (int)R6.Counter(f, "swordFound"));
            Assert.True(Profile.HasUnlockable(sword));
            // On the avatar itself the item brings no allies: no master is owned by the player's
            // master.
            Assert.Empty(CharacterMaster.readOnlyInstancesList.Where(m => m.minionOwnership && m.minionOwnership.ownerMaster == p.master));

            var other = R6.SpawnAs(f, "YoungSasukeBody", "item:R6ClassicSword");  // on any other survivor: two avatar allies
            f.Step(0.5f);
            var allies = CharacterMaster.readOnlyInstancesList.Where(m => m.minionOwnership && m.minionOwnership.ownerMaster == other.master).ToList();
            Assert.Equal(2, allies.Count);
            // Expected damage is the prefab's baseDamage, compared to one decimal place.
            float full = BodyCatalog.FindBodyPrefab(R6.Body).GetComponent<CharacterBody>().baseDamage;
            Assert.All(allies, m => Assert.Equal(full, m.GetBody().damage, 1));   // the item's allies are not halved
            other.inventory.RemoveItem(item);                              // dropped: they leave
            f.Step(0.5f);
            // CountItemAlliesFor is called by name as a static method. A result of 0 means every
            // ally the item brought has gone.
            Assert.Equal(0, R6.Call(R6.Type(f, "R6SummonedAlly"), "CountItemAlliesFor", other.master));
        }

        [Fact]
        public void R18_OnlyTheAvatarWakesZentatecWhoFollowsAndUnlocksTheSurvivor()
        {
            var unlock = Revoke("DALVANIX_HENRY_zentatecUnlockable", "DALVANIX_HENRY_zentatecRescueAchievement");
            R6.SetCounter(f, "zentatecRescued", 0);
            // The rescue prefab comes from a field read by name and is instantiated by hand, with
            // no stage needed, to test the refusal.
            var point = Object.Instantiate((GameObject)R6.Get(R6.Type(f, "R6RescueNpc"), "rescuePrefab"));
            var other = R6.SpawnAs(f, "YoungSasukeBody");                 // another survivor cannot wake it
            point.GetComponent<PurchaseInteraction>().OnInteractionBegin(other.gameObject.AddComponent<Interactor>());
            Assert.Equal(Language.GetString("DALVANIX_RESCUE_ZENTATEC_ONLYBLUE"), Chat.readOnlyLog.Last());
            // The refused interaction leaves the point in place.
            Assert.True(point);
            // It is destroyed at once, so the later FindObjectOfType can only find the point laid
            // by the stage.
            Object.DestroyImmediate(point);

            try
            {
                var master = R6.Spawn(f).master;
                f.Play("next-stage", "next-stage");                        // this seed lays zentatec109 on stage 3
                var rescue = (Component)Object.FindObjectOfType(R6.Type(f, "R6ZentatecRescuePoint"));
                Assert.True(rescue);
                Assert.Equal(Language.GetString("DALVANIX_RESCUE_ZENTATEC_HINT"), Chat.readOnlyLog.Last());
                var to = rescue.transform.position - master.GetBody().transform.position;
                // The aim is flattened to y = 0. Invariant formatting keeps '.' as the decimal
                // sign, so the action parses the same in any culture.
                f.Play(System.FormattableString.Invariant($"aim:{to.x},0,{to.z}"), "move:0,1");    // walk up to it and interact
                // Steps until the body is within 2.5 m of the point, with a 10 s cap.
                EngineLoop.RunUntil(() => Vector3.Distance(master.GetBody().corePosition, rescue.transform.position) < 2.5f, 10f);
                f.Play("move:0,0", "press:interact", "wait:0.5");
                // The point is gone after the interaction. Unity's bool check on a destroyed
                // object gives false.
                Assert.False(rescue);
                // SingleOrDefault fails the test if two such companions with bodies exist.
                CharacterMaster Companion() => CharacterMaster.readOnlyInstancesList.SingleOrDefault(m => m.name.StartsWith("R6AvatarSummonMasterZentatec") && m.GetBody());
                Assert.Equal(master, Companion().minionOwnership.ownerMaster);
                Assert.Equal("DALVANIX_ALLY_ZENTATEC109_NAME", Companion().GetBody().baseNameToken);
                Assert.Equal(1, (int)R6.Counter(f, "zentatecRescued"));
                Assert.True(Profile.HasUnlockable(unlock));                // the Zentatec survivor's unlock, saved in the game folder
                // The unlock granted here must be the same def that gates the Zentatec survivor.
                Assert.Equal(unlock, SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab.name == "ZentatecBody").unlockableDef);
                f.Play("next-stage", "wait:3.5");                          // the companion follows to the next stage
                Assert.Equal(master, Companion().minionOwnership.ownerMaster);
            }
            finally { Run.End(); }
        }
    }
}
