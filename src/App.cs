using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SelleLix.RevitPlugin.Bridge;
using SelleLix.RevitPlugin.Models;
using SelleLix.RevitPlugin.Navigation;
using SelleLix.RevitPlugin.Docking;
using SelleLix.RevitPlugin.Updater;
using SelleLix.RevitPlugin.Views.Panes;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Host entry point. OnStartup wires the assembly resolver, the updater, the view handlers, the
    /// docked pane and the ribbon. OnShutdown only sweeps temp folders.
    /// </summary>
    public class App : IExternalApplication
    {
        // True once the process-wide AssemblyResolve handler is registered, so a
        // repeated startup never adds a second handler.
        private static bool _resolverRegistered;

        // True once the first ViewActivated has attached the pane to the
        // UIApplication.
        private static bool _paneUiAppAttached;

        // Registers an AssemblyResolve handler that loads missing dependencies
        // from the add-in's own directory, so sibling DLLs resolve even when the
        // host's default probing does not find them.
        private static void EnsureDependencyResolver()
        {
            if (_resolverRegistered) return;
            // The flag is set before the directory check, so if the directory can't be found,
            // later calls don't try again.
            _resolverRegistered = true;

            string? addinDir = null;
            try
            {
                addinDir = Path.GetDirectoryName(typeof(App).Assembly.Location);
            }
            catch { /* assembly location not on disk — extremely unusual; nothing to probe */ }

            if (string.IsNullOrEmpty(addinDir)) return;

            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                try
                {
                    // Only the simple name is used, so version, culture and public key token are
                    // ignored. Any DLL with that file name in the add-in directory is loaded,
                    // whatever version was requested.
                    var name = new AssemblyName(args.Name).Name ?? "";
                    if (name.Length == 0) return null;
                    // satellite resource assemblies (e.g. "Foo.resources, Culture=...")
                    // are handled by the framework's culture-aware probe, not ours.
                    if (name.EndsWith(".resources", System.StringComparison.OrdinalIgnoreCase)) return null;

                    var candidate = Path.Combine(addinDir, name + ".dll");
                    if (File.Exists(candidate))
                    {
                        PluginLog.Write($"[Resolve] {name} -> {candidate}");
                        return Assembly.LoadFrom(candidate);
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.Write($"[Resolve] failed for {args.Name}: {ex.Message}");
                }
                // Null is returned for unmatched or failed names, so the runtime reports its own
                // load failure instead of an exception escaping the resolve event.
                return null;
            };
            PluginLog.Write($"[Resolve] AssemblyResolve handler registered (probe dir: {addinDir})");
        }

        public Result OnStartup(UIControlledApplication app)
        {
            // Wire AssemblyResolve before the first type load that may need a
            // sibling assembly.
            EnsureDependencyResolver();

            PluginLog.Write("=== App.OnStartup v6 (Wave 2 — checks + results + chat) ===");

            // The same path is used as the apply-on-exit target both for an already pending update
            // and for the background check below.
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            PluginLog.Write($"Assembly: {assemblyLocation}");
            PluginLog.Write($"Version: {AutoUpdater.GetLocalVersion()}");
            PluginLog.Write($"BaseUrl: {AuthStore.DefaultBaseUrl}");

            // Session start marker — single line emitted at the top of every
            // add-in session, carrying the runtime feature flags (streaming,
            // profile pipeline) plus environment metadata.
            //
            // Wrapped in try/catch because session-start must NEVER take down
            // the host — any logging failure inside add-in startup is
            // recoverable noise, not a fatal.
            try
            {
                // Only the exact value "1" turns these on. "true" reads as off here, unlike the
                // dev flag, which also accepts "true".
                var streaming = Environment.GetEnvironmentVariable("SELLELIX_REVIT_STREAMING") == "1" ? "on" : "off";
                var profile = Environment.GetEnvironmentVariable("SELLELIX_PROFILE_PIPELINE") == "1" ? "on" : "off";

                // Starts as "unknown" so the updater still gets a value if VersionNumber throws or
                // returns null.
                string revit = "unknown";
                try { revit = app.ControlledApplication.VersionNumber ?? "unknown"; }
                catch { /* host doesn't expose VersionNumber — leave "unknown" */ }

                // Cache the host Revit version for later use by the updater.
                AutoUpdater.HostRevitVersion = revit;

                var machine = Environment.MachineName;
                var os = Environment.OSVersion.VersionString;

                PluginLog.Write(
                    $"=== Session start {DateTime.Now:yyyy-MM-dd HH:mm:ss} " +
                    $"plugin_version={AutoUpdater.GetLocalVersion()} " +
                    $"session_id={PluginState.SessionId} " +
                    $"revit={revit} os=\"{os}\" " +
                    $"machine={machine} streaming={streaming} profile={profile} ===");
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[App] session-start marker emit failed (non-fatal): {ex.Message}");
            }

            // Dev mode skips both the pending-update scheduling and the background check.
            if (DevEnvironment.IsDevMode)
            {
                PluginLog.Write("[Updater] Dev mode — auto-update disabled (local build is authoritative).");
            }
            else
            {
                // If a newer build is already pending, schedule it to be applied
                // when Revit exits.
                if (AutoUpdater.HasPendingUpdate)
                    AutoUpdater.ScheduleApplyOnExit(assemblyLocation);

                // Auto-check for updates on every session, with a silent apply
                // scheduled on Revit exit; the new build is loaded next launch.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var creds = AuthStore.Load();
                        // With no stored key for the current backend's config file, the check is
                        // skipped without logging.
                        if (creds == null || string.IsNullOrEmpty(creds.ApiKey)) return;
                        var ready = await AutoUpdater.CheckAndDownloadAsync(creds);
                        if (ready)
                        {
                            AutoUpdater.ScheduleApplyOnExit(assemblyLocation);
                            PluginLog.Write("[Updater] Startup auto-check downloaded a newer version; apply-on-exit helper scheduled, reopen Revit once to load it.");
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLog.Write($"[Updater] Startup auto-check failed (non-fatal): {ex.Message}");
                    }
                });
            }

            try
            {
                // The handlers run in subscription order on each ViewActivated. On the first
                // activation the pane is attached before the active-view push runs.
                app.ViewActivated += RevitNavigator.OnViewActivated;
                PluginLog.Write("  Registered RevitNavigator.OnViewActivated bootstrap (UIApplication.Idling fires from there)");

                // Attach the pane to the UIApplication on the first ViewActivated.
                app.ViewActivated += AttachPaneUiAppOnce;
                PluginLog.Write("  Registered pane AttachUiApp bootstrap (covers dockable-pane auto-restore)");

                // Push active view into the Inspector pane on every ViewActivated,
                // so the pane's current-view label follows view switches.
                app.ViewActivated += PushActiveViewToPane;
                PluginLog.Write("  Registered active-view push to Inspector pane");

                // The Inspector pane is constructed before RegisterDockablePane
                // because the panel body is supplied to the provider constructor.
                var inspectorPane = new InspectorPaneControl();

                // Created during OnStartup, inside the host's API context, and kept in PluginState
                // so other code can raise it.
                var bridgeHandler = new BridgeEventHandler();
                var bridgeEvent = ExternalEvent.Create(bridgeHandler);
                PluginState.BridgeHandler = bridgeHandler;
                PluginState.BridgeEvent = bridgeEvent;
                PluginLog.Write("  Created Bridge ExternalEvent + handler");

                app.RegisterDockablePane(
                    PaneIds.Inspector,
                    "SelleLix",
                    new StructuredDockablePaneProvider(inspectorPane, DockPosition.Right));
                // Stored only after registration succeeds. If it throws, InspectorPane stays null
                // and both view handlers return early.
                PluginState.InspectorPane = inspectorPane;
                PluginLog.Write("  Registered dockable pane: Inspector (right)");

                const string tabName = "SelleLix";
                app.CreateRibbonTab(tabName);

                var projectPanel = app.CreateRibbonPanel(tabName, "Project");

                // The class name string must match the command's full type name in this assembly.
                // A mismatch only surfaces when the button is clicked.
                projectPanel.AddItem(
                    new PushButtonData(
                        "OpenStructured",
                        "Open\nStructured AI",
                        assemblyLocation,
                        "SelleLix.RevitPlugin.Inspector.ShowInspectorPaneCommand")
                    {
                        ToolTip = "Open the embedded SelleLix panel.",
                        LongDescription = "Opens the embedded SelleLix panel — chat with the model assistant, run analyses, manage your account.",
                        LargeImage = LoadIcon("structured-32.png"),
                        Image = LoadIcon("structured-16.png")
                    });

                // Dev mode only — environment switcher, gated at runtime by the
                // dev flag so end users never see it. Set SELLELIX_REVIT_DEV=1
                // and restart Revit to get it.
                if (DevEnvironment.IsDevMode)
                {
                    projectPanel.AddSeparator();
                    var envCombo = projectPanel.AddItem(
                        new ComboBoxData("EnvSelector")) as ComboBox;
                    if (envCombo != null)
                    {
                        envCombo.ToolTip =
                            "DEV ONLY — choose which environment the add-in targets. " +
                            "Drives both the panel and all API/auth calls. Your choice is " +
                            "remembered across Revit launches.";

                        var prod = envCombo.AddItem(new ComboBoxMemberData("env_prod", "Production"));
                        var staging = envCombo.AddItem(new ComboBoxMemberData("env_staging", "Staging"));
                        var local = envCombo.AddItem(new ComboBoxMemberData("env_local", "Local"));
                        // Preselects the persisted choice. Anything unrecognised shows as
                        // Production.
                        envCombo.Current = DevEnvironment.Current switch
                        {
                            AppEnvironment.Staging => staging,
                            AppEnvironment.Local => local,
                            _ => prod
                        };
                        // Subscribed after Current is set, so the initial selection does not
                        // trigger a switch.
                        envCombo.CurrentChanged += OnEnvironmentChanged;
                        PluginLog.Write($"  Dev mode ON — added Environment dropdown (current={DevEnvironment.Current})");
                    }
                }

                PluginLog.Write("Registered ribbon: Open SelleLix (single button)");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any failure above fails the whole add-in. The update task started earlier keeps
                // running regardless.
                PluginLog.Write($"OnStartup FAILED: {ex.GetType().Name}: {ex.Message}");
                PluginLog.Write($"Stack: {ex.StackTrace}");
                TaskDialog.Show("SelleLix", $"Failed to load plugin: {ex.Message}");
                return Result.Failed;
            }
        }

        // Dev-only: switching environment = persist the choice + reload the panel.
        private static void OnEnvironmentChanged(object? sender, ComboBoxCurrentChangedEventArgs e)
        {
            try
            {
                // Maps the member names given when the dropdown was built. A null or unknown value
                // becomes Production.
                AppEnvironment env = e.NewValue?.Name switch
                {
                    "env_local" => AppEnvironment.Local,
                    "env_staging" => AppEnvironment.Staging,
                    _ => AppEnvironment.Production
                };
                // Persisted first, so CurrentBackendUrl, AuthStore's file paths and the pane's
                // navigation all read the new value.
                DevEnvironment.Current = env;
                PluginLog.Write($"[Env] switched to {env} ({DevEnvironment.CurrentBackendUrl})");

                // Nothing is reloaded if the pane has not been created.
                if (PluginState.InspectorPane is InspectorPaneControl ins)
                    ins.NavigateToCurrentEnvironment();
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[Env] switch failed (non-fatal): {ex.Message}");
            }
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            // Sweep temp dirs older than a day so they don't accumulate.
            SweepStaleTempDirs();
            return Result.Succeeded;
        }

        // Calls InspectorPaneControl.AttachUiApp(uiApp) once, on the first
        // ViewActivated whose sender is a UIApplication. Failures are logged
        // rather than allowed to reach the host.
        private static void AttachPaneUiAppOnce(object? sender, ViewActivatedEventArgs e)
        {
            // The flag is set only after a successful attach, so a failed attempt is retried on
            // the next activation.
            if (_paneUiAppAttached) return;
            // Senders that are not a UIApplication don't use up the one-shot.
            if (sender is not UIApplication uiApp) return;

            try
            {
                if (PluginState.InspectorPane is InspectorPaneControl ins)
                    ins.AttachUiApp(uiApp);

                _paneUiAppAttached = true;
                PluginLog.Write("[Bootstrap] panes_attached_via_view_activated");
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[Bootstrap] pane_attach_failed " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
            }
        }

        // Posts the active view to the Inspector pane on every ViewActivated.
        // The bridge may not be initialised yet on the very first activation.
        // Wrapped in try/catch so a single failure does not escape the event.
        private static void PushActiveViewToPane(object? sender, ViewActivatedEventArgs e)
        {
            try
            {
                if (PluginState.InspectorPane is not InspectorPaneControl ins) return;
                // With no bridge yet, nothing is posted and nothing is queued. The next activation
                // posts again.
                ins.Bridge?.Post("activeView", WebViewBridge.BuildActiveViewPayload(e.CurrentActiveView));
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[ActiveView] push failed (non-fatal): {ex.Message}");
            }
        }

        private static void SweepStaleTempDirs()
        {
            try
            {
                // Only direct subfolders of %TEMP%\SelleLix are considered. Loose files there are
                // left alone.
                var root = Path.Combine(Path.GetTempPath(), "SelleLix");
                if (!Directory.Exists(root)) return;

                // Example: at a shutdown at 10:00 UTC, a folder last written 09:59 UTC the
                // previous day is deleted, and one written 10:01 that day is kept. The folder's
                // own timestamp is used, not its newest file's.
                var cutoff = DateTime.UtcNow - TimeSpan.FromDays(1);
                foreach (var dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
                            Directory.Delete(dir, recursive: true);
                    }
                    catch { } // in use or permissions issue — skip this dir
                }
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[App] OnShutdown temp sweep failed (non-fatal): {ex.Message}");
            }
        }

        private static BitmapImage? LoadIcon(string fileName)
        {
            try
            {
                // The assembly name in the pack URI must match this assembly, and the icon must be
                // embedded as a resource.
                var uri = new Uri($"pack://application:,,,/SelleLix.RevitPlugin;component/Resources/Icons/{fileName}", UriKind.Absolute);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // OnLoad reads the image fully at EndInit, and Freeze makes it immutable and
                // usable from any thread. On failure the button gets no icon.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[App] Icon load failed: {fileName} — {ex.Message}");
                return null;
            }
        }
    }
}
