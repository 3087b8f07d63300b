/*
 * Tests AutoUpdater against a Python stub backend started per test, which prints its base URL and
 * offers a given version and file. The add-in's own built DLL serves as the update payload. A
 * check stages the download under ApplicationData/SelleLix/pending-update, and ApplyPendingUpdate
 * later copies it into a Revit addins folder. The constructor clears the staged DLL, version file
 * and last-error file so each test starts with nothing pending, and Dispose stops the backend.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SelleLix.RevitPlugin.Updater;
using Xunit;

namespace SelleLix.RevitPlugin.Tests
{
    /// <summary>Update check against stubs/backend/plugin_backend.py, and applying a staged DLL.</summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Computed on first use of the class, after TestSetup has pointed HOME at a temporary
        /// folder, so these paths sit inside it.
        /// </summary>
        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string Dir = Path.Combine(AppData, "SelleLix");
        private static readonly string PendingDll = Path.Combine(Dir, "pending-update", "SelleLix.RevitPlugin.dll");
        // A real .NET build of the add-in to serve as the update.
        private static readonly string AddinDll = typeof(AutoUpdater).Assembly.Location;
        private Process? _backend;

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingDll)!);
            // File.Delete does not throw for a missing file, so this also works on a fresh
            // profile.
            foreach (var f in new[] { PendingDll, Path.Combine(Dir, "version.txt"), Path.Combine(Dir, "updater-last-error.txt") })
                File.Delete(f);
        }

        public void Dispose()
        {
            _backend?.Kill();
            _backend?.Dispose();
        }

        private AuthCredentials Backend(string version, string file)
        {
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(StandIns.Folder("backend"), "plugin_backend.py"));
            start.ArgumentList.Add(version);
            start.ArgumentList.Add(file);
            _backend = Process.Start(start)!;
            // The stub's first stdout line is taken as its base URL, so the script has to print it
            // before serving.
            return new AuthCredentials { ApiKey = "slx_test", BaseUrl = _backend.StandardOutput.ReadLine()! };
        }

        [Fact]
        public async Task NewerVersionIsStagedAndTheSameVersionIsNot()
        {
            var auth = Backend("2.0.0", AddinDll);

            // 2.0.0 counts as newer, so the DLL is staged byte for byte and 2.0.0 becomes the
            // local version.
            Assert.True(await AutoUpdater.CheckAndDownloadAsync(auth));
            Assert.Equal(File.ReadAllBytes(AddinDll), File.ReadAllBytes(PendingDll));
            Assert.Equal("2.0.0", AutoUpdater.GetLocalVersion());

            File.Delete(PendingDll);
            // With 2.0.0 now local, the same offer is not staged again.
            Assert.False(await AutoUpdater.CheckAndDownloadAsync(auth));
            Assert.False(AutoUpdater.HasPendingUpdate);
        }

        [Fact]
        public async Task TheApiKeyIsNotSentToADownloadOnAnotherHost()
        {
            // Binding port 0 lets the OS pick a free port, which is released and then handed to a
            // separate HttpListener acting as another host.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            using var other = new HttpListener { Prefixes = { url } };
            other.Start();
            var served = Task.Run(async () =>
            {
                var ctx = await other.GetContextAsync();
                var dll = File.ReadAllBytes(AddinDll);
                await ctx.Response.OutputStream.WriteAsync(dll);
                ctx.Response.Close();
                // Yields the X-API-Key header the download request carried, or null when there was
                // none.
                return ctx.Request.Headers["X-API-Key"];
            });

            Assert.True(await AutoUpdater.CheckAndDownloadAsync(Backend("2.0.0", url + "SelleLix.RevitPlugin.dll")));
            Assert.Null(await served);
        }

        [Fact]
        public async Task PayloadThatIsNotAnAssemblyIsRefusedAndRecorded()
        {
            var junk = Path.Combine(Path.GetTempPath(), "junk-" + Guid.NewGuid().ToString("N") + ".dll");
            // 20000 zero bytes are not a .NET assembly, so the download is refused and the
            // rejected version is recorded.
            File.WriteAllBytes(junk, new byte[20000]);

            Assert.False(await AutoUpdater.CheckAndDownloadAsync(Backend("3.0.0", junk)));
            Assert.False(AutoUpdater.HasPendingUpdate);
            Assert.Contains("Rejected update 3.0.0", AutoUpdater.GetLastError());
        }

        [Fact]
        public void PendingDllIsCopiedIntoARevitAddinsFolderOnly()
        {
            File.Copy(AddinDll, PendingDll);
            var outside = Path.Combine(Path.GetTempPath(), "elsewhere", "SelleLix.RevitPlugin.dll");

            // A path outside every Revit addins root is refused, nothing is written there, and the
            // reason becomes the last error.
            AutoUpdater.ApplyPendingUpdate(outside);
            Assert.False(File.Exists(outside));
            Assert.Contains("not inside a known Revit addins root", AutoUpdater.GetLastError());

            // This path lies under ApplicationData/Autodesk/Revit/Addins, so the copy goes ahead,
            // the pending file is consumed and the last error is cleared to empty.
            var target = Path.Combine(AppData, "Autodesk", "Revit", "Addins", "2025", "SelleLix.RevitPlugin.dll");
            AutoUpdater.ApplyPendingUpdate(target);
            Assert.Equal(File.ReadAllBytes(AddinDll), File.ReadAllBytes(target));
            Assert.False(AutoUpdater.HasPendingUpdate);
            Assert.Equal("", AutoUpdater.GetLastError());
        }
    }
}
