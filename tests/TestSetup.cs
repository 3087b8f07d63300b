using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The add-in keeps process-wide state (profile paths, the navigator's queue, the bridge event),
// so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelleLix.RevitPlugin.Tests
{
    internal static class TestSetup
    {
        /// <summary>A fresh HOME and TMPDIR before any add-in type reads them, so no test touches
        /// a real profile.</summary>
        [ModuleInitializer]
        internal static void IsolateProfile()
        {
            var home = Path.Combine(Path.GetTempPath(), "sellelix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            // ApplicationData is HOME/.config here, and GetFolderPath gives "" while it is missing.
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(home, "tmp"));
        }
    }
}
