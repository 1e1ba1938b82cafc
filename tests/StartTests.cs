// Jobs reached through the start's game part: P5 (the lobby's selection voice), R15 with the saved profile (a mastery
// earned in one start is there in the next with the same game folder).
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly GameFixture f;
        public StartTests(GameFixture f) => this.f = f;

        [Fact]
        public void P5_PickingSasukeInTheLobbySpeaksHisLineAndNoOtherSurvivorDoes()
        {
            R6.SpawnAs(f, R6.Body, "unlock:all");
            Assert.DoesNotContain("Play_YSR02_voice_local", f.Game.Sounds);
            Sk.Spawn(f);
            Assert.Contains("Play_YSR02_voice_local", f.Game.Sounds);
        }

        // The start as its own process in the game folder root (no target); its printed output.
        internal static string Start(string root, params string[] args)
        {
            var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { typeof(Host.Game).Assembly.Location, "--root", root, "--target", "none" }.Concat(args)) start.ArgumentList.Add(a);
            using var process = Process.Start(start);
            var stderr = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            Assert.True(process.ExitCode == 0, output + stderr.Result);
            return output;
        }

        [Fact]
        public void R15_AMasteryWonInOneStartIsInTheProfileOfTheNext()
        {
            var root = Path.Combine(Path.GetTempPath(), "evrinia-profile-" + System.Environment.ProcessId);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            try
            {
                var first = Start(root, R6.Body, "loadout:special=2", "difficulty:Hard", "win");
                Assert.DoesNotContain("R6Domain", first.Split('\n').Single(l => l.StartsWith("--- spawned")));   // locked: the default special
                Assert.Contains("unlocks: DALVANIX_HENRY_masteryUnlockable", first);
                var second = Start(root, R6.Body, "loadout:special=2");
                Assert.Contains("R6Domain", second.Split('\n').Single(l => l.StartsWith("--- spawned")));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
