// The start (stubs/Host) as its own process, for the tests that need a fresh boot (the VR user, the config file).
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace EvriNia.Tests
{
    static class StartTests
    {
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
    }
}
