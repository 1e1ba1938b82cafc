// R20 VR hands: started as a VR user (--vr: VRMod and the VRAPI plug-in loaded, VR and motion controls on), the R6
// avatar's set-up registers its two hand prefabs with MotionControls, and the dominant hand's held gear copy follows the
// gear drawn with the secondary. The mod binds its VR state at Awake and the shared fixture boots without VR, so the
// start runs as a child process in a game folder of its own (no target).
using System;
using System.IO;
using Xunit;

namespace EvriNia.Tests
{
    public class R6VRHandTests
    {
        [Fact]
        public void R20_VrUserGetsTheAvatarsHandsHoldingTheDrawnGear()
        {
            var root = Path.Combine(Path.GetTempPath(), "evrinia-vr-" + Guid.NewGuid().ToString("N"));
            var text = StartTests.Start(root, "--vr", "R6AvatarBody", "hold:secondary:1", "wait:0.5");
            var cfg = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "local.henry.YoungSasuke.cfg"));
            Directory.Delete(root, true);
            var vr = cfg.Substring(cfg.IndexOf("[VR]", StringComparison.Ordinal));
            foreach (var key in new[] { "HandSize = 0.12", "GearSize = 0.2", "ArmLength = 2", "SwingPunch = true", "SwingSpeed = 2.5" }) Assert.Contains(key, vr);
            Assert.Contains("[R6][VR] R6 전용 VR 손 등록 완료", text);
            Assert.Contains("--- VR: 2 hand(s) on R6AvatarBody (2 registered) ---", text);
            var drawn = text.IndexOf("VR hands show R6VRHandDominant: Fist+R6VR_GearRifle, R6VRHandNonDominant: Fist ---", StringComparison.Ordinal);
            Assert.True(drawn > text.IndexOf("> hold:secondary:1", StringComparison.Ordinal), text);
            Assert.True(text.IndexOf("VR hands show R6VRHandDominant: Fist, ", drawn, StringComparison.Ordinal) > drawn, text);   // put away again
            Assert.Contains("errors logged: 0", text);
        }
    }
}
