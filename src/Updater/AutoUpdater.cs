using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using SelleLix.RevitPlugin;
using SelleLix.RevitPlugin.Compat;

namespace SelleLix.RevitPlugin.Updater
{
    /// <summary>
    /// Simple auto-updater: checks /api/revit/plugin-version and downloads the DLL update.
    /// Uses async/await so it never blocks the Revit UI thread.
    /// </summary>
    public static class AutoUpdater
    {
        // AppData\SelleLix\version.txt  — tracks installed version
        // AppData\SelleLix\pending-update\<dll>  — staged DLL swapped at addin load
        private static readonly string AppDataDir  = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelleLix");
        private static readonly string PendingDir  = Path.Combine(AppDataDir, "pending-update");
        private static readonly string VersionFile = Path.Combine(AppDataDir, "version.txt");

        // Sticky last-error file so the command-path can surface WHY an update
        // didn't land, even after the background thread finished.
        private static readonly string LastErrorFile = Path.Combine(AppDataDir, "updater-last-error.txt");

        // Shared client for the version probe and the DLL download. Everything below is
        // async/await — returns to the caller immediately so Revit stays responsive.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Host Revit version — contains "2023"/"2024"/"2025"/... or "" if unknown.
        /// Sent as ?revit= on the plugin-version probe so the backend
        /// can return a channel-specific DLL.
        /// </summary>
        public static string HostRevitVersion = "";

        // Revit addin roots. The updater refuses to touch anything outside them.
        private static readonly string AppDataAddinsRoot =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Autodesk", "Revit", "Addins");
        private static readonly string ProgramDataAddinsRoot =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Autodesk", "Revit", "Addins");

        // Per-machine %ProgramData% Autodesk application plugins root.
        private static readonly string ApplicationPluginsRoot =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Autodesk", "ApplicationPlugins");

        /// <summary>True when this install is the IT-managed per-machine MSI (HKLM ManagedInstall = "1").</summary>
        public static bool IsManagedInstall
        {
            get
            {
                try
                {
                    // The 64-bit registry view is opened explicitly, so the HKLM flag is read from
                    // the same hive whatever the bitness of the host process. Any registry failure
                    // counts as "not managed".
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var k = baseKey.OpenSubKey(@"SOFTWARE\SelleLix"))
                        return k?.GetValue("ManagedInstall")?.ToString() == "1";
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Is this DLL loadable by the host Revit's .NET/CLR generation?
        ///
        /// A .NET Framework build installed into a host running on .NET (Core), or
        /// the other way round, leaves the plugin unable to load. The updater is the
        /// last line of defence against staging such a wrong-runtime DLL.
        ///
        /// The discriminator is the PE's referenced assemblies:
        /// .NET Framework assemblies reference mscorlib; .NET (Core/5+) assemblies
        /// do not. The candidate must match the host's runtime generation.
        ///
        /// FAIL-CLOSED: callers refuse to stage/apply when this returns false or
        /// cannot read the candidate. A wasted reinstall always beats a dead plugin.
        /// </summary>
        public static bool IsRuntimeCompatible(string dllPath, out string detail)
        {
            try
            {
                // The stream is opened read-only and closed by this using. A missing or locked
                // file lands in the catch and fails closed.
                using (var fs = File.OpenRead(dllPath))
                    return IsRuntimeCompatibleStream(fs, out detail);
            }
            catch (Exception ex)
            {
                // The detail carries the path, so the recorded error says which candidate could
                // not be read.
                detail = ex.GetType().Name + " reading " + dllPath + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>Same check for a downloaded-but-not-yet-written payload (reject before staging).</summary>
        public static bool IsRuntimeCompatible(byte[] dll, out string detail)
        {
            try
            {
                // The byte array is wrapped read-only, so the PE check cannot change the payload
                // that is later written to disk.
                using (var ms = new MemoryStream(dll, writable: false))
                    return IsRuntimeCompatibleStream(ms, out detail);
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + " reading candidate bytes: " + ex.Message;
                return false;
            }
        }

        private static bool IsRuntimeCompatibleStream(Stream dll, out string detail)
        {
            // The host side is judged from the running CLR's description string. For example,
            // ".NET Framework 4.8.x" counts as Framework, and ".NET 8.0.x" does not.
            bool hostIsFramework = RuntimeInformation.FrameworkDescription
                .StartsWith(".NET Framework", StringComparison.OrdinalIgnoreCase);
            bool? candidateIsFramework = ReadIsFrameworkAssembly(dll);
            // An unreadable or unmanaged candidate never gets a verdict. It is rejected, and the
            // host comparison is skipped.
            if (candidateIsFramework == null)
            {
                detail = "could not read CLR target from candidate DLL";
                return false;
            }
            // Only a match passes: Framework host with Framework candidate, or .NET host with .NET
            // candidate. Either cross pairing returns false.
            bool ok = hostIsFramework == candidateIsFramework.Value;
            detail = "host=" + (hostIsFramework ? ".NET Framework" : ".NET")
                   + ", candidate=" + (candidateIsFramework.Value ? ".NET Framework" : ".NET");
            return ok;
        }

        /// <summary>
        /// true  = .NET Framework build (references mscorlib)
        /// false = .NET build (does not);   null = unreadable/not managed
        /// </summary>
        private static bool? ReadIsFrameworkAssembly(Stream dll)
        {
            try
            {
                // LeaveOpen stops PEReader from disposing the caller's stream. The caller's own
                // using still owns and closes it.
                using (var pe = new PEReader(dll, PEStreamOptions.LeaveOpen))
                {
                    // A native (non-managed) PE has no metadata, so it reads as null and the
                    // caller rejects it.
                    if (!pe.HasMetadata) return null;
                    MetadataReader md = pe.GetMetadataReader();
                    foreach (AssemblyReferenceHandle h in md.AssemblyReferences)
                    {
                        AssemblyReference r = md.GetAssemblyReference(h);
                        // Assembly names are compared case-insensitively. A single mscorlib
                        // reference is enough to classify the build as Framework.
                        if (string.Equals(md.GetString(r.Name), "mscorlib", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    // Any managed assembly with no mscorlib reference is classified as a .NET
                    // build, whatever else it references.
                    return false;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// If a pending update DLL exists in pending-update\, overwrite the plugin
        /// DLL at <paramref name="currentDllPath"/> with it so the next Revit start
        /// uses the new version.
        ///
        /// Safe to run every startup: if pending/ is empty, does a single File.Exists
        /// check and returns.
        /// </summary>
        public static void ApplyPendingUpdate(string currentDllPath)
        {
            string pendingDll = Path.Combine(PendingDir, "SelleLix.RevitPlugin.dll");
            if (!File.Exists(pendingDll))
            {
                // Only reached when nothing is pending. A clean startup then drops the sticky
                // error left by a previous session.
                ClearLastError(); // fresh startup + nothing pending → reset sticky error
                return;
            }

            // The target path is checked before the pending DLL is read. A path outside the addin
            // roots leaves the pending file in place for a later call.
            if (!IsInKnownAddinDirectory(currentDllPath))
            {
                RecordError("currentDllPath is not inside a known Revit addins root: "
                    + currentDllPath
                    + ". Updater will not write outside a Revit addins directory.");
                return;
            }

            // FAIL-CLOSED runtime gate: a wrong-runtime pending payload must NEVER
            // be promoted, or the plugin would fail to load on next start.
            if (!IsRuntimeCompatible(pendingDll, out string runtimeDetail))
            {
                RecordError("ApplyPendingUpdate: pending DLL runtime mismatch ("
                    + runtimeDetail + "); deleting pending update so it can't brick the add-in");
                // A wrong-runtime payload is deleted rather than kept. Otherwise every later
                // startup would hit the same rejection.
                SafeDelete(pendingDll);
                return;
            }

            // The pending file is removed only after a verified copy, so a failed copy can be
            // retried later from the same staged DLL.
            if (TryCopyPendingTo(pendingDll, currentDllPath, out string error))
            {
                SafeDelete(pendingDll);
                ClearLastError();
                PluginLog.Write($"[Updater] Applied pending update to {currentDllPath} — effective on next Revit start");
                return;
            }

            // IT-managed install (HKLM flag): the install location could not be written,
            // so leave the update to IT or an elevated Revit run.
            if (IsManagedInstall)
            {
                RecordError($"Update downloaded but the managed install location is unwritable ({error}). "
                    + "Ask IT to push the new MSI, or run Revit elevated once to apply.");
                return;
            }

            // If target was in a per-machine ProgramData location and write was denied,
            // fall back to %APPDATA%\Autodesk\Revit\Addins\<version>\. Revit scans
            // both locations, so the update still lands — just under the user's
            // profile instead of ProgramData.
            if (currentDllPath.StartsWith(ProgramDataAddinsRoot, StringComparison.OrdinalIgnoreCase)
                || currentDllPath.StartsWith(ApplicationPluginsRoot, StringComparison.OrdinalIgnoreCase))
            {
                // A null fallback path leaves fallbackError null, and the combined message then
                // reads "no fallback path".
                string fallbackPath = TryBuildPerUserFallbackPath(currentDllPath);
                string fallbackError = null;
                if (fallbackPath != null && TryCopyPendingTo(pendingDll, fallbackPath, out fallbackError))
                {
                    // Mirror the .addin manifest next to the per-user DLL so Revit
                    // actually discovers the new location. If a manifest is already
                    // there, this is a no-op.
                    WritePerUserAddinManifest(fallbackPath);
                    SafeDelete(pendingDll);
                    ClearLastError();
                    PluginLog.Write($"[Updater] Primary target {currentDllPath} was unwritable ({error}); "
                        + $"wrote update to per-user path {fallbackPath} instead — effective on next Revit start");
                    return;
                }
                // The primary and fallback failures are joined with " | ", so the sticky error
                // shows both reasons.
                error = $"{error} | fallback: {fallbackError ?? "no fallback path"}";
            }

            // The pending DLL is deliberately not deleted here.
            RecordError(error ?? "unknown error copying pending update");
            // Keep the pending file around so a future admin launch or a
            // later fallback attempt can still use it. The error bubbles up
            // via GetLastError() for the command path and PluginLog for
            // telemetry.
        }

        /// <summary>
        /// Async check + download. Non-blocking — Revit stays responsive.
        /// Returns true if a new version was downloaded.
        /// </summary>
        public static async Task<bool> CheckAndDownloadAsync(AuthCredentials auth)
        {
            try
            {
                // No early return for managed installs: the update is still attempted
                // and only applies if the install location turns out to be writable.
                if (IsManagedInstall)
                {
                    PluginLog.Write("[Updater] IT-managed (per-machine) install — will attempt update; applies only if the install location is writable.");
                }

                string baseUrl = auth.BaseUrl ?? "";
                if (baseUrl.Contains("localhost") || baseUrl.Contains("127.0.0.1"))
                {
                    PluginLog.Write("[Updater] Skipping auto-update (local backend)");
                    return false;
                }

                // The commit baked into the DLL is the primary identity; the version
                // file is only used for dev builds or when no commit is stamped.
                string baked = BuildInfo.Commit;
                // The identity sent for comparison is the baked commit when one is stamped.
                // Otherwise it is the contents of version.txt, or "unknown" when that file is
                // missing.
                string localVersion = !string.IsNullOrEmpty(baked) && baked != "dev"
                    ? baked : GetLocalVersion();

                // Send the host Revit major so the backend can return the
                // channel-specific DLL. ?revit=2026, etc.
                // Empty value just omits the param.
                string versionUrl = baseUrl.TrimEnd('/') + "/api/revit/plugin-version";
                // "unknown" is treated like an empty value, so the revit parameter is left off.
                if (!string.IsNullOrEmpty(HostRevitVersion) && HostRevitVersion != "unknown")
                    versionUrl += "?revit=" + Uri.EscapeDataString(HostRevitVersion);
                // The key goes on each request, not on the shared client, so a download on
                // another host never receives it.
                var probe = new HttpRequestMessage(HttpMethod.Get, versionUrl);
                probe.Headers.Add("X-API-Key", auth.ApiKey);

                // A non-2xx response throws from EnsureSuccessStatusCode. The outer catch then
                // logs it and records it as the sticky error.
                string json = await (await Http.SendAsync(probe)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                var remote = JsonConvert.DeserializeObject<VersionInfo>(json);
                if (remote == null || string.IsNullOrEmpty(remote.Version))
                {
                    PluginLog.Write("[Updater] No version info from server");
                    return false;
                }

                // This is a plain string equality test, not an ordering. Any difference, including
                // an older server version, is treated as an update.
                if (remote.Version == localVersion)
                {
                    PluginLog.Write("[Updater] Up to date (version: " + localVersion + ")");
                    return false;
                }
                PluginLog.Write("[Updater] Update available: " + localVersion + " -> " + remote.Version);

                if (string.IsNullOrEmpty(remote.DownloadUrl))
                {
                    PluginLog.Write("[Updater] No download URL provided");
                    return false;
                }

                var download = new HttpRequestMessage(HttpMethod.Get, remote.DownloadUrl);
                if (download.RequestUri!.GetLeftPart(UriPartial.Authority) == probe.RequestUri!.GetLeftPart(UriPartial.Authority))
                    download.Headers.Add("X-API-Key", auth.ApiKey);
                byte[] dllBytes = await (await Http.SendAsync(download)).EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                // Payloads under 10,000 bytes are dropped here, before the PE runtime check runs.
                if (dllBytes.Length < 10000)
                {
                    PluginLog.Write($"[Updater] Downloaded DLL too small ({dllBytes.Length} bytes), skipping");
                    return false;
                }

                // Fail closed BEFORE staging: the channel must never be able to
                // persuade this host to stage a DLL whose runtime it can't load.
                if (!IsRuntimeCompatible(dllBytes, out string runtimeDetail))
                {
                    PluginLog.Write("[Updater] REJECTED update " + remote.Version
                        + ": runtime mismatch (" + runtimeDetail + "). "
                        + "Channel served a DLL for a different .NET runtime / Revit version — not staging it.");
                    RecordError("Rejected update " + remote.Version + ": runtime mismatch (" + runtimeDetail + ")");
                    return false;
                }

                // Stage + deferred apply instead of overwriting the loaded DLL right here:
                // the new version is picked up on the next Revit start.
                Directory.CreateDirectory(PendingDir);
                await FileAsync.WriteAllBytesAsync(Path.Combine(PendingDir, "SelleLix.RevitPlugin.dll"), dllBytes);
                Directory.CreateDirectory(AppDataDir);
                // version.txt records the staged version before the DLL has been applied. This
                // value is only read back when no commit is baked in.
                await FileAsync.WriteAllTextAsync(VersionFile, remote.Version);
                PluginLog.Write(
                    $"[Updater] Downloaded {dllBytes.Length:N0} bytes to pending-update. " +
                    "An apply-on-exit helper will swap the DLL as soon as Revit closes; " +
                    "reopen Revit to load the new version (one restart).");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.Write("[Updater] Check failed: " + ex.Message);
                RecordError("Check failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public static string GetLocalVersion()
        {
            try
            {
                // A missing or unreadable version file yields "unknown". That never equals a real
                // server version, so a check will download.
                return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : "unknown";
            }
            catch { return "unknown"; }
        }

        // ------------------------------------------------------------------
        // deferred = apply at Revit session end
        // ------------------------------------------------------------------
        // When Revit closes and the DLL is no longer loaded, a helper copies the
        // pending file over the real DLL. No relaunch: the new version loads on
        // the next Revit start.
        // ------------------------------------------------------------------

        public static bool HasPendingUpdate
        {
            get
            {
                try { return File.Exists(Path.Combine(PendingDir, "SelleLix.RevitPlugin.dll")); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Spawn a detached PowerShell helper that waits for Revit to release the DLL,
        /// copies pending\ -> dll and removes the pending file. A failed spawn is
        /// recorded, not thrown. The helper gives up after 30 minutes.
        /// </summary>
        public static void ScheduleApplyOnExit(string currentDllPath)
        {
            string pendingDll = Path.Combine(PendingDir, "SelleLix.RevitPlugin.dll");
            // When nothing is pending, this returns silently and leaves any sticky error
            // untouched.
            if (!File.Exists(pendingDll))
            {
                return;
            }
            if (!IsInKnownAddinDirectory(currentDllPath))
            {
                RecordError("ScheduleApplyOnExit: currentDllPath is not inside a known Revit addins root: " + currentDllPath);
                return;
            }

            // Runtime gate: a pending payload staged before this check existed
            // could still be the wrong runtime. Delete + refuse.
            if (!IsRuntimeCompatible(pendingDll, out string runtimeDetail))
            {
                RecordError("ScheduleApplyOnExit: pending DLL runtime mismatch ("
                    + runtimeDetail + "); deleting pending update instead of scheduling a self-brick");
                SafeDelete(pendingDll);
                return;
            }

            // Uses Base64 -EncodedCommand so no arg-string construction can corrupt
            // it. Both path args are escaped for PowerShell single-quoted literals.
            // Retries for 30 min then gives up; the pending DLL stays for the next
            // ApplyPendingUpdate.
            string script = string.Join("\n", new[]
            {
                "$ErrorActionPreference = 'Continue'",
                "$dll     = '" + EscapeForPsSingleQuoted(currentDllPath) + "'",
                "$pending = '" + EscapeForPsSingleQuoted(pendingDll) + "'",
                "$deadline = (Get-Date).AddMinutes(30)",
                "while ((Get-Date) -lt $deadline) {",
                "  if (-not (Test-Path -LiteralPath $pending)) { exit 0 }",
                "  try {",
                "    Copy-Item -LiteralPath $pending -Destination $dll -Force -ErrorAction Stop",
                "    Remove-Item -LiteralPath $pending -Force -ErrorAction SilentlyContinue",
                "    exit 0",
                "  } catch {",
                "    Start-Sleep -Milliseconds 500",
                "  }",
                "}",
                "exit 1",
            });

            // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used and not UTF-8.
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            Process p;
            try
            {
                // With UseShellExecute, Process.Start can return null, which is why the id and
                // Dispose below use p?.
                p = Process.Start(new ProcessStartInfo
                {
                    FileName  = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded,
                    // UseShellExecute=true lets the child process outlive Revit.exe.
                    UseShellExecute = true,
                    CreateNoWindow  = true,
                    WindowStyle     = ProcessWindowStyle.Hidden
                });
                PluginLog.Write($"[Updater] Scheduled apply-on-exit helper (pid {p?.Id}): "
                    + $"will copy {pendingDll} → {currentDllPath} once Revit exits");
                // Dispose only releases this process's handle. The helper keeps running on its
                // own.
                p?.Dispose();
            }
            catch (Exception ex)
            {
                RecordError("Failed to spawn apply-on-exit helper: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Escape a string so it can sit inside a PowerShell single-quoted literal (every quote char doubled).</summary>
        private static string EscapeForPsSingleQuoted(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // PowerShell also treats the typographic single quotes as quote characters.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Command path reads this when an update didn't land, to show "check failed: &lt;reason&gt;" not just "no check trace".</summary>
        public static string GetLastError()
        {
            // Returns an empty string when there is no error or the file cannot be read, never
            // null.
            try { return File.Exists(LastErrorFile) ? File.ReadAllText(LastErrorFile).Trim() : ""; }
            catch { return ""; }
        }

        private static bool TryCopyPendingTo(string pendingDll, string targetPath, out string error)
        {
            error = null;
            try
            {
                string targetDir = Path.GetDirectoryName(targetPath);
                // The target folder is created on demand. This matters for the per-user fallback,
                // whose version folder may not exist yet.
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                File.Copy(pendingDll, targetPath, overwrite: true);
                // The copy is re-verified by existence and by byte length. A size difference
                // counts as a failed copy even without an exception.
                if (!File.Exists(targetPath))
                {
                    error = "File.Copy reported success but " + targetPath + " does not exist post-copy";
                    return false;
                }

                long pendingSize = new FileInfo(pendingDll).Length;
                long copiedSize = new FileInfo(targetPath).Length;
                if (copiedSize != pendingSize)
                {
                    error = $"Size mismatch post-copy: expected {pendingSize}, got {copiedSize} at {targetPath}";
                    return false;
                }
                return true;
            }
            catch (UnauthorizedAccessException uaEx)
            {
                error = $"Permission denied writing to {targetPath}: {uaEx.Message}. "
                    + "User may not have admin rights for this addin location.";
                return false;
            }
            catch (IOException ioEx)
            {
                error = $"IO error writing to {targetPath}: {ioEx.Message}. "
                    + "File may be locked (antivirus, another Revit process).";
                return false;
            }
            catch (Exception ex)
            {
                error = $"{ex.GetType().Name} writing to {targetPath}: {ex.Message}";
                return false;
            }
        }

        private static bool IsInKnownAddinDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // This is a case-insensitive prefix match on the raw path string against the three
            // roots.
            return path.StartsWith(AppDataAddinsRoot, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(ProgramDataAddinsRoot, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(ApplicationPluginsRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Mirror the current location under %APPDATA%\Autodesk\Revit\Addins\
        /// so a per-user install with admin-locked originals still updates.
        /// Path shape: CommonAppData\Autodesk\Revit\Addins\2024\SelleLix.RevitPlugin.dll
        ///       →   AppData\Autodesk\Revit\Addins\2024\SelleLix.RevitPlugin.dll
        /// </summary>
        private static string TryBuildPerUserFallbackPath(string originalPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(originalPath);
                if (string.IsNullOrEmpty(dir)) return null;
                // dir is ".../Addins/2024" — extract the version sub-folder name
                string versionDir = new DirectoryInfo(dir).Name;
                if (string.IsNullOrEmpty(versionDir)) return null;
                return Path.Combine(AppDataAddinsRoot, versionDir, "SelleLix.RevitPlugin.dll");
            }
            catch
            {
                return null;
            }
        }

        private static void WritePerUserAddinManifest(string dllPath)
        {
            try
            {
                string manifestPath = Path.ChangeExtension(dllPath, ".addin");
                // An existing manifest is left as it is and never overwritten.
                if (File.Exists(manifestPath)) return;

                const string xml =
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                    "<RevitAddIns>\r\n" +
                    "  <AddIn Type=\"Application\">\r\n" +
                    "    <Name>SelleLix</Name>\r\n" +
                    "    <Assembly>.\\SelleLix.RevitPlugin.dll</Assembly>\r\n" +
                    "    <AddInId>A1B2C3D4-E5F6-7890-ABCD-EF1234567890</AddInId>\r\n" +
                    "    <FullClassName>SelleLix.RevitPlugin.App</FullClassName>\r\n" +
                    "    <VendorId>SelleLix</VendorId>\r\n" +
                    "    <VendorDescription>SelleLix, https://addin-vendor.example</VendorDescription>\r\n" +
                    "  </AddIn>\r\n" +
                    "</RevitAddIns>\r\n";
                File.WriteAllText(manifestPath, xml);
            }
            catch (Exception ex)
            {
                PluginLog.Write("[Updater] Could not write per-user .addin manifest: " + ex.Message);
            }
        }

        private static void RecordError(string message)
        {
            PluginLog.Write("[Updater] " + message);
            try
            {
                Directory.CreateDirectory(AppDataDir);
                // The file is overwritten each time, so only the most recent error, with its local
                // timestamp, is kept.
                File.WriteAllText(LastErrorFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}");
            }
            catch { /* sticky error write is best-effort */ }
        }

        private static void ClearLastError()
        {
            try { if (File.Exists(LastErrorFile)) File.Delete(LastErrorFile); }
            catch { }
        }

        private static void SafeDelete(string path)
        {
            // File.Delete does not throw for a missing file. Only locks or permissions reach the
            // catch.
            try { File.Delete(path); }
            catch (Exception ex) { PluginLog.Write("[Updater] Non-fatal: could not delete " + path + ": " + ex.Message); }
        }
    }
}
