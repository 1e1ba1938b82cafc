// Young Sasuke jobs S8 (costumes, skins and animation from the JSON models, lobby display skin and warm-up) and S9 (death
// state), and P3 (buff-icon countdowns), P4 (audio banks and events) and P5 (lobby selection voice) as Young Sasuke uses them.
using System.IO;
using System.Linq;
using RoR2;
using RoR2.SurvivorMannequins;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class SasukePresentationTests
    {
        readonly GameFixture f;
        public SasukePresentationTests(GameFixture f) => this.f = f;

        /// <summary>
        /// The Assets folder next to the plugin DLL holds the JSON models that are counted below.
        /// </summary>
        string Assets => Path.Combine(Path.GetDirectoryName(f.Game.PluginDll), "Assets");
        /// <summary>
        /// Reads the visual's current member, the clip it is playing, by reflection. A rename in
        /// the mod throws MissingMemberException.
        /// </summary>
        static string Current(Component visual) => R6.Get<string>(visual, "current");

        [Fact]
        public void S8_SkinsPickTheCostumeAndTheStateDrivesTheJsonClips()
        {
            var p = Sk.Spawn(f, "skin:1");
            var visual = Sk.Visual(f, p);
            // skinIndex is unsigned, hence 1u.
            Assert.Equal(1u, p.skinIndex);
            Assert.Equal(new[] { "ChuninCostume" }, Sk.Costumes(visual));
            // every mesh and every clip of the four JSON models is built
            var models = new[] { "Original", "Chunin", "AwakenedBlue", "AwakenedBlack" }
                .Select(n => System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Assets, n + ".json"))).RootElement).ToList();
            int meshes = models.Sum(m => m.GetProperty("meshes").GetArrayLength());
            // The CharacterModel must list exactly as many renderers as the four JSON files have
            // meshes in total. So every costume's meshes are built on the one body, not only the
            // chosen skin's.
            Assert.Equal(meshes, p.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos.Length);
            var player = R6.Get<Animation>(visual, "player");
            // Clips named …_BodyPose are skipped. Every other clip must exist in the Animation and
            // hold keys, and the clip name is passed as the message so a failure names it.
            foreach (var clip in models.SelectMany(m => m.GetProperty("clips").EnumerateArray()).Select(c => c.GetProperty("name").GetString()).Where(n => !n.EndsWith("_BodyPose")))
                Assert.False(player[clip].clip.empty, clip);
            // The clip follows the state: idle at rest, Walk while moving, Takeoff or Airborne
            // just after a jump, and the first punch on primary once landed.
            Assert.Equal("Combat_Idle", Current(visual));
            f.Play("move:0,1", "wait:0.5");
            Assert.Equal("Walk", Current(visual));
            f.Play("move:0,0", "jump", "wait:0.1");
            Assert.Contains(Current(visual), new[] { "Takeoff", "Airborne" });
            f.Play("wait:1.5", "press:primary");
            Assert.Equal("LionsBarrage_01_Punch", Current(visual));
            f.Step(0.1f);
            Assert.InRange(player["LionsBarrage_01_Punch"].time, 0.1f, 0.3f);        // the clip plays on
            // -0.7071 is the x of a quaternion turned -90 degrees about x, since sin(-45°) =
            // -0.7071, compared to three decimals.
            Assert.Equal(-0.7071f, ((Transform)R6.Call(visual, "Bone", "upper_arm.R")).localRotation.x, 3); // and raises the arm

            // A fresh spawn with skin 0 goes back to the original costume.
            visual = Sk.Visual(f, Sk.Spawn(f, "skin:0"));
            Assert.Equal(new[] { "OriginalCostume" }, Sk.Costumes(visual));
        }

        [Fact]
        public void S8_ASecondJumpInTheAirFlips()
        {
            var p = Sk.Spawn(f);
            var visual = Sk.Visual(f, p);
            f.Play("jump", "wait:0.1");
            // Only a jump made in the air flips.
            Assert.NotEqual("DoubleJump_Flip", Current(visual));                      // the first jump, from the ground
            f.Play("jump", "wait:0.1");
            Assert.Equal("DoubleJump_Flip", Current(visual));
            // Lands, casts the special, waits 4 s so the 1.2 s opening is long over, then jumps
            // twice again.
            f.Play("wait:2", "press:special", "wait:4", "jump", "wait:0.1", "jump", "wait:0.1");   // landed in the awakened form
            Assert.Equal("CML2_DoubleJump_Flip", Current(visual));                   // the awakened form's clip
        }

        [Fact]
        public void S8_LobbyDisplayWarmsUpAndShowsTheChosenSkin()
        {
            // The warm-up is checked before any spawn in this test, and its temporary display must
            // already be destroyed.
            f.Step(0.1f);                                                            // the warm-up runs over the first frames
            Assert.Contains(f.Game.LogLines, l => l.Contains("SASUKE_WARM lobby display prepared=True"));
            Assert.Null(GameObject.Find("SasukeLobbyWarmDisplay"));                 // the warm-up copy is gone

            var p = Sk.Spawn(f, "skin:1");
            // A mannequin slot is built by hand, bound to the host's network user and this
            // survivor. The finally destroys it so it does not outlive the test.
            var slot = new GameObject("MannequinSlot").AddComponent<SurvivorMannequinSlotController>();
            try
            {
                slot.networkUser = Host.Game.User.currentNetworkUser;
                slot.currentSurvivorDef = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab(Sk.Body));
                f.Step(0.1f);
                // The display component is found in the mannequin by the mod's type name.
                var display = slot.mannequinInstanceTransform.GetComponentInChildren(R6.Type(f, "SasukeDisplaySkin"));
                Assert.Equal(new[] { "ChuninCostume" }, Sk.Costumes(display));
                // Setting the profile's skin to 0 must recolour the same display component within
                // 0.1 s.
                Host.Game.User.userProfile.loadout.bodyLoadoutManager.SetSkinIndex(p.bodyIndex, 0);
                f.Step(0.1f);
                Assert.Equal(new[] { "OriginalCostume" }, Sk.Costumes(display));
            }
            finally { Object.DestroyImmediate(slot.gameObject); }
        }

        [Fact]
        public void S9_DeathRevertsTheFormFallsAndCollapses()
        {
            var p = Sk.Spawn(f, "skin:1");
            // 1.5 s takes the cast past its opening into the form.
            f.Play("press:special", "wait:1.5");                                    // transformed: the Chunin skin awakens black
            var visual = Sk.Visual(f, p);
            // A monster master of the same prefab, 2 m away, is used at the end to show the death
            // clip stays on the dying body.
            var twin = f.SpawnTarget("YoungSasukeMonsterMaster", 2f);                // its doppelganger fights on, from the same prefab
            f.Step(0.5f);
            // Before death the Chunin skin shows the black awakened costume. After death it
            // returns to Chunin, and the revert is logged.
            Assert.Equal(new[] { "AwakenedBlackCostume" }, Sk.Costumes(visual));
            p.healthComponent.Suicide();
            f.Step(0.1f);
            Assert.Contains("SasukeDeath", Sk.States(f, "Body"));
            Assert.Contains("YoungSasukeBody", f.Game.Deaths.Select(d => d.victim));
            f.Step(0.1f);
            Assert.True(Run.instance.isGameOverServer && !Run.instance.gameOverEnding.isWin);   // the only player is down for good: the run is lost
            Assert.Equal(new[] { "ChuninCostume" }, Sk.Costumes(visual));
            Assert.Contains(f.Game.LogLines, l => l.Contains("CML2_REVERT reason=death-or-replaced"));
            f.Step(2f);
            // A destroyed Unity object converts to false, so this shows the body still exists 2.2
            // s after death.
            Assert.True(p);                                                          // kept so the collapse is seen
            Assert.Equal("Death_Collapse", Current(visual));
            var own = R6.Get<Animation>(visual, "player");                            // each body plays its own clips
            Assert.True(own.IsPlaying("Death_Collapse"));
            Assert.False(R6.Get<Animation>(Sk.Visual(f, twin), "player").IsPlaying("Death_Collapse"));
        }

        /// <summary>
        /// Finds the HUD of this body, then the icon of the named buff, then the text child with
        /// the given label. Single throws on none or on several, so a duplicated icon or label
        /// fails.
        /// </summary>
        static TextMeshProUGUI Label(CharacterBody p, string buff, string label)
        {
            var hud = HUD.readOnlyInstanceList.Single(h => h.targetBodyObject == p.gameObject);
            var icon = hud.buffDisplay.buffIcons.Single(i => i.buffDef == Sk.Buff(buff));
            return icon.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == label);
        }

        [Fact]
        public void P3_BuffIconsCountDownTheCurseAndTheForm()
        {
            // Special variant 0 applies the curse mark. Its label shows whole seconds: 30 at the
            // start and 25 after 5 s.
            var p = Sk.Spawn(f, "loadout:special=0");
            f.Play("press:special", "wait:0.5");
            var curse = Label(p, "SasukeCurseMark1", "Curse remaining seconds");
            Assert.True(curse.enabled);
            Assert.Equal("30", curse.text);
            f.Step(5f);
            Assert.Equal("25", curse.text);

            // A second spawn with the default special checks the form label: 45 at first and 35
            // after 10 s.
            p = Sk.Spawn(f);
            f.Play("press:special", "wait:1.5");
            var form = Label(p, "YoungSasukeCML2", "CML2 remaining");
            Assert.Equal("45", form.text);
            f.Step(10f);
            Assert.Equal("35", form.text);
        }

        [Fact]
        public void P4_BanksAreRegisteredAndTheChidoriChargeTurnsIntoItsLoop()
        {
            // At least three sound banks must be loaded through R2API.
            Assert.True(R2API.SoundAPI.SoundBanks.loaded.Count >= 3);

            var p = Sk.Spawn(f);
            Sk.Target(f, 1.5f);                                                     // in reach: the carry strikes at once
            // The stop count is taken before the hold, so only the stops caused by this cast are
            // counted.
            int stopped = AkSoundEngine.stopped.Count;
            f.Play("hold:utility:5", "wait:1");
            // The order is exact: onset, then loop, then impact.
            Assert.Equal(new[] { "Play_YS04_charge_onset", "Play_YS04_charge_loop", "Play_YS04_chidori_impact_local" },
                f.Game.Sounds.Where(s => s.StartsWith("Play_YS04")));             // the onset becomes the loop after 4.5 s
            Assert.True(AkSoundEngine.stopped.Count - stopped >= 2);                // onset and loop stopped
            // The last three YS04 events must be posted on the player's own GameObject.
            Assert.All(AkSoundEngine.posted.Where(e => e.name.StartsWith("Play_YS04")).TakeLast(3), e => Assert.Same(p.gameObject, e.gameObject));
        }

        [Fact]
        public void P4_WavPlayersReadTheirSixteenBitFilesOnWindowsOnly()
        {
            // R6.Spawn clears earlier characters and held keys first. The guard loadout is used so
            // a parry can happen.
            R6.Spawn(f, "loadout:secondary=1");
            // Log lines before this mark are ignored, so earlier tests' messages do not count.
            int mark = f.Game.LogLines.Count;
            // Runs once with the platform as it is and once set to WindowsPlayer. The finally
            // restores the real value each time.
            foreach (var windows in new[] { false, true })
            {
                var platform = Application.platform;
                if (windows) Application.platform = RuntimePlatform.WindowsPlayer;
                try
                {
                    f.Play("down:secondary", "wait:0.04");
                    var t = f.SpawnTarget(distance: 6f, ai: true);                   // its fireball is parried: the flash plays parry.wav
                    f.Play("wait:0.3", "up:secondary");
                    // The target is removed so the second pass does not face two of them.
                    Object.DestroyImmediate(t.master.gameObject);
                    f.Step(1.2f);
                }
                finally { Application.platform = platform; }
                // winmm only: silent elsewhere; on Windows read and followed to the device call
                Assert.Equal(windows, f.Game.LogLines.Skip(mark).Any(l => l.Contains("[R6] sound play failed (parry.wav)")));
            }
            // On neither pass may the file be reported unavailable or of the wrong bit depth. The
            // only failure allowed is the device call.
            Assert.DoesNotContain(f.Game.LogLines.Skip(mark), l => l.Contains("sound unavailable") || l.Contains("must be 16-bit"));
        }

        [Fact]
        public void P5_ChoosingYoungSasukeInTheLobbyPlaysTheVoiceOnce()
        {
            Sk.Spawn(f);
            // A PreGameController is created by hand for the lobby, and the finally destroys it.
            var lobby = new GameObject("PreGameController").AddComponent<PreGameController>();
            try
            {
                var user = Host.Game.User.currentNetworkUser;
                user.SetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
                f.Step(0.3f);
                // Commando is chosen first and the record is cleared, so the switch to Young
                // Sasuke is the only change recorded.
                f.Game.ClearRecord();
                user.SetBodyPreference(BodyCatalog.FindBodyIndex(Sk.Body));
                f.Step(1f);
                // Within 1 s exactly one sound is recorded: the selection voice.
                Assert.Equal(new[] { "Play_YSR02_voice_local" }, f.Game.Sounds);
                f.Step(2f);
                Assert.Single(f.Game.Sounds);                                        // not again while it stays chosen
                user.SetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
                f.Step(0.1f);
                // Switching away adds nothing.
                Assert.Single(f.Game.Sounds);
            }
            finally { Object.DestroyImmediate(lobby.gameObject); }
        }
    }
}
