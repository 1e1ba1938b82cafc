// P2 config file: local.henry.YoungSasuke.cfg holds every bound section with its defaults, and a value edited in it
// is used on the next start (a second start of the Host in a copy of the game folder).
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EvriNia.Tests
{
    [Collection("game")]
    public class P2ConfigTests
    {
        readonly GameFixture f;
        public P2ConfigTests(GameFixture f) => this.f = f;

        static string SetValue(string text, string section, string key, string value)
        {
            int s = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            Assert.True(s >= 0, "no section " + section);
            int next = text.IndexOf("\n[", s, StringComparison.Ordinal);
            int k = text.IndexOf("\n" + key + " = ", s, StringComparison.Ordinal) + 1;
            Assert.True(k > s && (next < 0 || k < next), $"no {section}.{key}");
            int end = text.IndexOf('\n', k);
            return text.Substring(0, k) + key + " = " + value + text.Substring(end);
        }

        [Fact]
        public void ConfigIsWrittenAndAnEditIsUsedOnTheNextStart()
        {
            var config = f.Game.Plugin.Config;
            var path = Path.Combine(f.Root, "BepInEx", "config", "local.henry.YoungSasuke.cfg");
            Assert.Equal(path, config.ConfigFilePath);
            var text = File.ReadAllText(path);
            Assert.Contains("[Prototype Chidori]", text);

            // second start: the Chidori cooldown edited from 10 to 7 shows in the skill list
            var root2 = f.Root + "-second";
            Directory.CreateDirectory(Path.Combine(root2, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root2, "BepInEx", "config", "local.henry.YoungSasuke.cfg"), SetValue(text, "Prototype Chidori", "Cooldown", "7"));
            var lines = StartTests.Start(root2).Split('\n');
            Directory.Delete(root2, true);
            Assert.Contains(lines, l => l.Contains("Chidori") && l.Contains("cooldown 7s"));
        }
    }
}
