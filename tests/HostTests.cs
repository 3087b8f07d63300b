/*
 * Starts and stops the add-in as the host does. One test runs the RevitHost program as a separate
 * process on the sample model and checks its console output. The other calls App.OnShutdown
 * directly and checks that it removes old temporary folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.UI;
using Xunit;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Starting and stopping the add-in as Revit does.</summary>
    public class HostTests
    {
        [Fact]
        public void HostExampleRunsARegisteredCommandOnTheSampleModel()
        {
            var bin = AppContext.BaseDirectory;
            // Four levels up from the test binaries folder is taken as the repository root.
            var root = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", ".."));
            // The host build is found by mirroring the tests' output path under the host project,
            // so both must use the same configuration and framework folders.
            var host = Path.Combine(root, "stubs", "RevitHost", Path.GetRelativePath(Path.Combine(root, "tests"), bin), "RevitHost.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Environment.GetEnvironmentVariable("HOME") };
            foreach (var arg in new[] { host, Path.Combine(root, "examples", "sample-model.json"), "SelleLix.RevitPlugin.Sizing.VolumeDamperRunoutCheckCommand" })
                start.ArgumentList.Add(arg);

            using var process = Process.Start(start)!;
            // Output is read to the end before WaitForExit, so a full output pipe cannot block the
            // child process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            Assert.Contains("[TaskDialog] Volume Damper Runout Check", output);
            Assert.Contains("Missing VD on runout:  1\nCovered by a VD:       1", output);
            Assert.Contains("SelleLix.RevitPlugin.App.OnShutdown: Succeeded", output);
        }

        [Fact]
        public void OnShutdownDeletesTempFoldersLastWrittenOverADayAgo()
        {
            var root = Path.Combine(Path.GetTempPath(), "SelleLix");
            var old = Directory.CreateDirectory(Path.Combine(root, "old")).FullName;
            var recent = Directory.CreateDirectory(Path.Combine(root, "recent")).FullName;
            File.WriteAllText(Path.Combine(old, "page.html"), "");
            // One folder is set five minutes more than a day old and the other five minutes less,
            // placing the cutoff between them.
            Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1).AddMinutes(-5));
            Directory.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-1).AddMinutes(5));

            Assert.Equal(Result.Succeeded, new App().OnShutdown(null!));

            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }
    }
}
