// The tests' shared start: boots the plug-in ONCE per test process through the same Host.Game calls as stubs/Host
// (the mod keeps static state), in a fresh game folder under the temp directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriNia.Tests
{
    public sealed class GameFixture : IDisposable
    {
        public Game Game { get; } = new Game();
        public string Root { get; }
        public IReadOnlyList<string> BootErrors { get; }   // errors and exceptions logged while the plug-in and content loaded

        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "evrinia-tests-" + Environment.ProcessId);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Game.Boot(Root, echo: false);
            BootErrors = Game.Errors.ToList();
        }

        // (Re)spawns the survivor as the local player at the origin facing +z, with set-up options
        // ("loadout:secondary=1", "skin:1", "unlock:all"); clears the record first.
        public CharacterBody Spawn(string survivor, params string[] setUp)
        {
            Game.ClearRecord();
            return Game.Spawn(survivor, setUp);
        }

        // A monster `distance` m in front of the player (no AI by default, so it stands still).
        public CharacterBody SpawnTarget(string name = "LemurianMaster", float distance = 3f, bool ai = false) => Game.SpawnTarget(name, distance, ai);

        // Input actions as on the command line: press:primary, hold:utility:2, move:0,1, jump, key:F, wait:1.
        public void Play(params string[] actions)
        {
            foreach (var a in actions) Game.Do(a);
        }

        public void Step(float seconds = 0.02f) => Game.Step(seconds);

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
