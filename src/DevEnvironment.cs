using System;
using System.IO;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Which Structured environment the installed add-in targets. Only meaningful in dev mode.
    /// End users are always locked to Production regardless of anything stored on disk.
    /// </summary>
    public enum AppEnvironment
    {
        /// <summary>
        /// Persisted by name in the state file. Renaming a member makes stored choices read back as
        /// Production.
        /// </summary>
        Production,
        Staging,
        Local
    }

    /// <summary>
    /// Dev-time environment switching for the installed Revit add-in.
    ///
    /// GATING: nothing here takes effect unless the SELLELIX_REVIT_DEV
    /// environment variable is set. Otherwise IsDevMode stays false, the
    /// switcher UI is hidden, and CurrentBackendUrl always returns production.
    ///
    /// The choice is persisted so it survives Revit restarts.
    /// </summary>
    public static class DevEnvironment
    {
        // Set this env var (e.g. in PowerShell: $env:SELLELIX_REVIT_DEV = "1") before
        // launching Revit to get the environment switcher. Clear it to return to prod-only.
        private const string DevFlag = "SELLELIX_REVIT_DEV";

        // Shared with AuthStore.ProdBackend. Kept here too so this class is self-contained.
        public const string ProdBackend = "https://api.service.example";
        public const string StagingBackend = "https://api-staging.service.example";
        /// <summary>
        /// Plain http. FrontendUrlFor maps any localhost backend to port 5173.
        /// </summary>
        public const string LocalBackend = "http://localhost:8000";

        private static readonly string StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelleLix", "dev-environment.txt");

        /// <summary>True only when the developer has opted in via the env var.</summary>
        public static bool IsDevMode
        {
            get
            {
                var v = Environment.GetEnvironmentVariable(DevFlag);
                // Read on every access. Only "1" or "true" (any case) enables dev mode; values
                // like "yes" leave it off.
                return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Persisted dev selection. Ignored (always Production) for end users.</summary>
        public static AppEnvironment Current
        {
            get
            {
                // Outside dev mode the state file is ignored entirely, even if it names Staging.
                if (!IsDevMode) return AppEnvironment.Production;
                try
                {
                    // Enum.TryParse also accepts numbers. "1" reads as Staging, and an undefined
                    // "7" parses too, then falls to Production in BackendUrlFor.
                    if (File.Exists(StateFile) &&
                        Enum.TryParse(File.ReadAllText(StateFile).Trim(), ignoreCase: true, out AppEnvironment env))
                        return env;
                }
                catch { }
                return AppEnvironment.Production;
            }
            set
            {
                // The setter writes even outside dev mode, where the getter ignores it. If the
                // write fails, the previous selection stays in effect.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
                    File.WriteAllText(StateFile, value.ToString());
                }
                catch { }
            }
        }

        /// <summary>The backend base URL for a given environment.</summary>
        public static string BackendUrlFor(AppEnvironment env) => env switch
        {
            AppEnvironment.Staging => StagingBackend,
            AppEnvironment.Local => LocalBackend,
            _ => ProdBackend
        };

        /// <summary>The backend URL currently in effect (dev choice, or prod for end users).</summary>
        public static string CurrentBackendUrl => BackendUrlFor(Current);

        public static string LabelFor(AppEnvironment env) => env switch
        {
            AppEnvironment.Staging => "Staging",
            AppEnvironment.Local => "Local",
            _ => "Production"
        };
    }
}
