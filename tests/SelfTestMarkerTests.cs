// P6: the mod's in-game self-tests. HenryPlugin.Awake arms them when a marker file lies in the plug-in's Assets/ folder
// and they start on RoR2Application.onLoad. The marker is read once, at Awake, and the shared fixture boots without one,
// so each test runs the start (stubs/Host) as a child process on a copy of the plug-in folder holding the marker; the
// loop runs up to Application.Quit or the given game seconds, and the test reads the self-test's own log lines and
// evidence files.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EvriNia.Tests
{
    /// <summary>
    /// Each test boots its own child process on its own temporary copy of the plug-in, so runs
    /// don't share files or state.
    /// </summary>
    public sealed class SelfTestMarkerTests
    {
        /// <summary>
        /// A SelfTestRun holds the temporary folder, the copy's Assets folder where the marker and
        /// evidence files live, and the child's combined output.
        /// </summary>
        sealed class SelfTestRun : IDisposable
        {
            public string Dir, Assets, Output;
            /// <summary>
            /// A line counts only when the prefix comes right after a "] ", so text elsewhere in a
            /// line doesn't match. Trimming '\r' handles CRLF output.
            /// </summary>
            public string[] Lines(string prefix) => Output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains("] " + prefix)).ToArray();
            /// <summary>
            /// File names are taken relative to Assets and may include a subfolder, such as
            /// "FirePolishEvidence/PREVIEW_READY".
            /// </summary>
            public bool Has(string file) => File.Exists(Path.Combine(Assets, file));
            public void Dispose()
            {
                // Deletion errors are swallowed so cleanup can never fail a test that has already
                // passed or mask its real failure.
                try { Directory.Delete(Dir, true); } catch (Exception) { }
            }
        }

        // The start with a marker (and its keyword text) in a copy of the plug-in folder; extra files are placed empty.
        static SelfTestRun Run(string marker, string text, float seconds, params string[] extraFiles)
        {
            var plugin = Path.GetDirectoryName(Host.Game.FindPluginDll());
            // The GUID in "N" format gives each run a fresh, unique folder, so repeated or
            // concurrent runs never collide.
            var run = new SelfTestRun { Dir = Path.Combine(Path.GetTempPath(), "evrinia-selftest-" + Guid.NewGuid().ToString("N")) };
            var copy = Path.Combine(run.Dir, "plugin");
            // Every subfolder is created before any file is copied, because File.Copy does not
            // create missing target folders.
            foreach (var d in Directory.GetDirectories(plugin, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(plugin, copy));
            // This covers a plug-in folder with no subfolders, where the loop above creates
            // nothing.
            Directory.CreateDirectory(copy);
            foreach (var f in Directory.GetFiles(plugin, "*", SearchOption.AllDirectories)) File.Copy(f, f.Replace(plugin, copy));
            run.Assets = Path.Combine(copy, "Assets");
            // The marker goes into the copy's Assets folder, which must already exist from the
            // copy. Its text carries the keywords.
            File.WriteAllText(Path.Combine(run.Assets, marker), text);
            foreach (var f in extraFiles)
            {
                // Nested extra names such as "FirePolishEvidence/CONTINUE" need their folders
                // created first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(run.Assets, f)));
                File.WriteAllText(Path.Combine(run.Assets, f), "");
            }
            // The host path from DOTNET_HOST_PATH is preferred; otherwise "dotnet" is found on
            // PATH. Redirecting both streams requires UseShellExecute false.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = run.Dir,
            };
            // The game root lies inside the run folder, so it is removed with the run.
            // ArgumentList passes each value as one argument, even when a path holds spaces.
            foreach (var a in new[] { typeof(Host.Game).Assembly.Location, "--root", Path.Combine(run.Dir, "root"), "--plugin", Path.Combine(copy, "EvriNia.dll"), "wait:" + seconds })
                start.ArgumentList.Add(a);
            using var process = Process.Start(start);
            // Both streams are drained asynchronously before waiting. Otherwise a full pipe could
            // block the child, and it would never exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            // 120 000 ms is a real-time limit, separate from the game seconds passed as "wait:".
            // Kill(true) also ends any child processes.
            if (!process.WaitForExit(120_000))
            {
                process.Kill(true);
                throw new TimeoutException(marker + " " + text + ": the start did not end within 120 s");
            }
            run.Output = output.Result + errors.Result;
            Assert.True(process.ExitCode == 0, "exit code " + process.ExitCode + "\n" + run.Output);
            // Any occurrence of "Exception" in stdout or stderr fails the run, even one that was
            // only logged.
            Assert.DoesNotContain("Exception", run.Output);
            return run;
        }

        /// <summary>
        /// Passed needs at least atLeast lines beginning with the prefix and a space, and none
        /// containing " FAIL". For example, Passed(run, "R02_CHECK", 15) needs 15 or more
        /// "R02_CHECK " lines.
        /// </summary>
        static void Passed(SelfTestRun run, string prefix, int atLeast)
        {
            var checks = run.Lines(prefix + " ");
            Assert.True(checks.Length >= atLeast, $"{checks.Length} {prefix} lines, expected at least {atLeast}\n{run.Output}");
            var failed = checks.Where(l => l.Contains(" FAIL")).ToArray();
            Assert.True(failed.Length == 0, string.Join("\n", failed));
        }

        [Fact]
        public void AudioTestMarkerCapturesWwiseOutput()
        {
            using var run = Run("RUN_AUDIO_TEST", "", 60f);
            Assert.Single(run.Lines("P04_AUDIO_CAPTURE AK_Success"));
            foreach (var name in new[] { "fire_prep", "fire_release", "charge_onset", "charge_loop", "chidori_impact" })
            {
                // The id pattern requires a first digit of 1–9, so an id of 0 fails.
                Assert.Matches(new Regex($@"P04_AUDIO_START {name} id=[1-9]"), run.Output);
                Assert.Contains($"P04_AUDIO_POSITION {name} AK_Success", run.Output);
                Assert.Contains($"P04_AUDIO_CALLBACK {name} AK_EndOfEvent", run.Output);
            }
            Assert.Contains("P04_AUDIO_2X AK_Success", run.Output);
            Assert.Contains("P04_AUDIO_CAPTURE_STOP AK_Success", run.Output);
            Assert.Single(run.Lines("P04_AUDIO_END"));
            var wav = File.ReadAllBytes(Path.Combine(run.Assets, "P04_WwiseOutput.wav"));
            // A WAV file begins with "RIFF" in bytes 0–3 and has "WAVE" in bytes 8–11; bytes 4–7
            // hold the chunk size.
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wav, 8, 4));
        }

        [Fact]
        public void SmokeTestMarkerRunsTheWholeRoutine()
        {
            using var run = Run("RUN_SMOKE_TEST", "", 200f);
            Assert.Single(run.Lines("P03_BEGIN"));
            Assert.Contains("P03_CLIENT=True server=True", run.Output);
            Assert.Contains("P03_NAME=Young Sasuke", run.Output);
            Assert.Contains("P03_SKINS=2 unlocked=True,True", run.Output);
            Assert.Equal(2, run.Lines("P03_SKIN=").Length);
            Assert.Single(run.Lines("P03_SPAWN_SKIN="));
            Assert.Equal(2, run.Lines("P03_SPRINT ").Length);
            // both fireball casts hit the three dummies
            foreach (var curse in new[] { "False", "True" })
                Assert.Matches(new Regex($@"P03_FIRE={curse} damage=[1-9][0-9.]*,[1-9][0-9.]*,[1-9][0-9.]*"), run.Output);
            // Four "P03_CHIDORI " lines are expected.
            Assert.Equal(4, run.Lines("P03_CHIDORI ").Length);
            foreach (var line in new[] { "P03_DUST_MOVING=", "P03_DUST_STILL=", "P03_DUST_AIR=", "P03_END" }) Assert.Single(run.Lines(line));
            foreach (var file in new[] { "P03_Selection.png", "P02_Skin0.png", "P02_Curse1.png", "P02_Falling.png", "P02_Punch_14.png", "P02_FireTrue_13.png", "P02_ImpactTrue1.png", "P02_Dust.png" })
                Assert.True(run.Has(file), file);
        }

        [Fact]
        public void DustOnlyMarkerRunsOnlyTheDustCheck()
        {
            // The empty DUST_ONLY file cuts the smoke routine down to the dust check. The missing
            // name line and skin screenshot below show the other steps did not run.
            using var run = Run("RUN_SMOKE_TEST", "", 60f, "DUST_ONLY");
            Assert.Matches(new Regex(@"DUST_GATES state=ChidoriCarry .* carry=True"), run.Output);
            foreach (var line in new[] { "P03_BEGIN", "P03_DUST_MOVING=", "P03_DUST_STILL=", "P03_DUST_AIR=", "P03_END" }) Assert.Single(run.Lines(line));
            Assert.Empty(run.Lines("P03_NAME="));
            Assert.True(run.Has("P02_Dust.png"));
            Assert.False(run.Has("P02_Skin0.png"));
        }

        [Fact]
        public void HeadTestMarkerRebuildsBothPipelines()
        {
            using var run = Run("RUN_HEAD_TEST", "", 300f);
            Assert.Contains("HEAD_REVIEW_DONE After", run.Output);
            // Every listed capture must exist twice, once in the Before set and once in the After
            // set.
            foreach (var pass in new[] { "Before", "After" })
                foreach (var file in new[] { "0_Full", "1_Full", "0_Hair_Rear", "1_Selection_Idle_Front", "1_Fireball_Cast_ThreeQuarter", "Motion_0_Fireball_Cast_054", "Motion_1_Chidori_HoldToRun_009", "MotionSide_1_Chidori_ChargedRun_024_Side" })
                    Assert.True(run.Has($"Head_{pass}_{file}.png"), $"Head_{pass}_{file}.png");
        }

        // Keywords in RUN_POLISH_TEST select the fixture: none = SasukePolishTest's own pass; CML2_TEST = CML2Test's
        // default fixture (CML2Test.cs), with REV02_CAPTURE or REV02_CLOSURE one of the fixtures it dispatches to, with REV02
        // the second revision fixture (CML2Revision02Test), with FOLLOWUP the first revision's follow-up; ANIM02 =
        // SasukeAnimation02Test; FIRE_POLISH = SasukeFirePolishTest (its CONTINUE file placed beforehand);
        // FIRE_POLISH FIRE_CURSE = SasukeFireCurseTest.
        [Theory]
        [InlineData("")]
        [InlineData("CML2_TEST")]
        [InlineData("CML2_TEST REV02_CAPTURE")]
        [InlineData("CML2_TEST REV02")]
        [InlineData("CML2_TEST REV02_CLOSURE")]
        [InlineData("CML2_TEST FOLLOWUP")]
        [InlineData("ANIM02")]
        [InlineData("FIRE_POLISH")]
        [InlineData("FIRE_POLISH FIRE_CURSE")]
        public void PolishTestMarkerKeywordSelectsTheFixture(string keywords)
        {
            // Only the plain FIRE_POLISH run gets the CONTINUE file; the FIRE_CURSE run starts
            // without it.
            using var run = Run("RUN_POLISH_TEST", keywords, 400f, keywords == "FIRE_POLISH" ? new[] { "FirePolishEvidence/CONTINUE" } : new string[0]);
            // These checks apply to every keyword set, before the switch adds the fixture's own
            // checks.
            Assert.Single(run.Lines("P05_BEGIN"));
            Assert.Contains("P04_DISPLAY skin=1 blue=False black=True", run.Output);
            Assert.Equal(4, run.Lines("P05_SKILL=").Length);
            Assert.True(run.Has("P05_Selection.png") && run.Has("P04_MenuSkin3.png"));
            // The switch matches the whole keyword string, so each InlineData value reaches
            // exactly one case.
            switch (keywords)
            {
                case "":
                    Assert.Contains("RC_EXPIRED remaining=0 buff=False", run.Output);
                    Assert.Contains("RC_CLEAR=0", run.Output);
                    Assert.Single(run.Lines("RC_END"));
                    foreach (var file in new[] { "RC_Fire1.csv", "RC_Fire2.wav", "RC_Repeated.wav", "RC_Countdown.csv", "RC_Sprint1.csv", "Gameplay_RC_Sprint1_0000.png" }) Assert.True(run.Has(file), file);
                    break;
                case "CML2_TEST":
                    Passed(run, "CML2_CHECK", 24);
                    Assert.Single(run.Lines("CML2_FIXTURE_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    // Directory.GetFiles throws if CML2Evidence is missing, so this also demands
                    // that the folder exists.
                    Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.Assets, "CML2Evidence")));
                    break;
                case "CML2_TEST REV02_CAPTURE":
                    Passed(run, "R02_CHECK", 15);
                    Assert.Single(run.Lines("R02_CAPTURE_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    Assert.True(run.Has("R02Evidence/Verified-Outfit1-GameOutput.wav"));
                    break;
                case "CML2_TEST REV02_CLOSURE":
                    Passed(run, "R02_CHECK", 36);                      // the awakened models' hold clip included
                    Assert.Single(run.Lines("R02_CLOSURE_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    break;
                case "CML2_TEST FOLLOWUP":
                    // its menu phase, on the select screen that hosting brings up: each loadout saved reads back from XML
                    Assert.Equal(4, run.Lines("REV01_CHECK SavedLoadoutXML_").Count(l => l.Contains(" PASS")));
                    Assert.Single(run.Lines("REV01_FOLLOWUP_PHASES_END"));
                    break;
                case "CML2_TEST REV02":
                    Passed(run, "R02_CHECK", 39);
                    Assert.Single(run.Lines("R02_FIXTURE_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    break;
                case "ANIM02":
                    Assert.Equal(2, run.Lines("U02_JUMP ").Length);
                    Assert.Single(run.Lines("U02_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    // Only .csv files count here; other files in the folder don't satisfy the
                    // check.
                    Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.Assets, "Animation02Evidence"), "*.csv"));
                    break;
                case "FIRE_POLISH":
                    Passed(run, "FIRE_CHECK", 14);
                    Assert.Single(run.Lines("FIRE_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    Assert.True(run.Has("FirePolishEvidence/PREVIEW_READY"));
                    break;
                case "FIRE_POLISH FIRE_CURSE":
                    Passed(run, "FIRE_CURSE", 11);
                    Passed(run, "FIRE_CHECK", 8);
                    Assert.Single(run.Lines("FIRE_CURSE_END"));
                    Assert.Contains("--- Application.Quit requested ---", run.Output);
                    break;
            }
        }
    }
}
