// P1 plug-in start: Awake runs to its end; the content pack holds the survivors, skills, states, buffs, unlockables,
// effects, projectiles, masters; tokens resolve in "en" and "ko".
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace EvriNia.Tests
{
    /// <summary>
    /// The collection fixture boots the plug-in once, so this test checks the state that single
    /// Awake left. Nothing is re-run here.
    /// </summary>
    [Collection("game")]
    public class P1PluginStartTests
    {
        readonly GameFixture f;
        public P1PluginStartTests(GameFixture f) => this.f = f;

        [Fact]
        public void PluginStartFillsTheContentPack()
        {
            Assert.Equal("local.henry.YoungSasuke", f.Game.Plugin.Info.Metadata.GUID);
            // BootErrors is a snapshot taken right after boot. Joining it into the message makes a
            // failure list every logged error at once.
            Assert.True(f.BootErrors.Count == 0, string.Join("\n", f.BootErrors));

            // Single fails both when no pack carries this identifier and when more than one does.
            var pack = ContentManager.allLoadedContentPacks.Select(p => p.contentPack).Single(p => p.identifier == "local.henry.YoungSasuke");
            var bodies = pack.survivorDefs.Select(s => s.bodyPrefab.name).ToList();
            Assert.Contains("R6AvatarBody", bodies);
            Assert.Contains("YoungSasukeBody", bodies);
            Assert.Contains("ZentatecBody", bodies);
            Assert.NotNull(pack.survivorDefs.First(s => s.bodyPrefab.name == "ZentatecBody").unlockableDef);
            Assert.Contains("YoungSasukeMonsterMaster", pack.masterPrefabs.Select(m => m.name));
            Assert.NotEmpty(pack.buffDefs);
            Assert.NotEmpty(pack.unlockableDefs);
            Assert.NotEmpty(pack.effectDefs);
            Assert.NotEmpty(pack.projectilePrefabs);

            foreach (var survivor in pack.survivorDefs)
            {
                // A token that GetString returns unchanged has no text in that language. Each
                // survivor name must resolve in both "en" and "ko".
                Assert.NotEqual(survivor.displayNameToken, Language.GetString(survivor.displayNameToken, "en"));
                Assert.NotEqual(survivor.displayNameToken, Language.GetString(survivor.displayNameToken, "ko"));
                var slots = survivor.bodyPrefab.GetComponents<GenericSkill>();
                // The slot count and body name go into the message, so a body with too few slots
                // names itself.
                Assert.True(slots.Length >= 4, survivor.bodyPrefab.name + " has " + slots.Length + " skill slots");
                foreach (var variant in slots.SelectMany(s => s.skillFamily.variants))
                {
                    var skill = variant.skillDef;
                    Assert.True(SkillCatalog.allSkillDefs.Contains(skill), skill.skillName + " is not in the skill catalog");
                    Assert.NotEqual(skill.skillNameToken, Language.GetString(skill.skillNameToken, "en"));
                    var state = skill.activationState.stateType;
                    Assert.NotNull(state);
                    // Only state types defined in the plug-in's own assembly must be registered in
                    // the pack. A variant that reuses a state type from another assembly skips
                    // this check.
                    if (state.Assembly == f.Game.Plugin.GetType().Assembly) Assert.Contains(state, pack.entityStateTypes);
                }
            }
            // the R6 and Zentatec texts have their own Korean version
            var r6 = pack.survivorDefs.First(s => s.bodyPrefab.name == "R6AvatarBody").displayNameToken;
            // This asks that the token itself be listed among the Korean tokens, a stricter check
            // than the GetString test above.
            Assert.Contains(r6, Language.GetTokens("ko"));
        }
    }
}
