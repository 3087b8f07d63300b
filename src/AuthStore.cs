using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Credentials are kept one file per backend under %APPDATA%\SelleLix. Every IO failure is
    /// swallowed.
    /// </summary>
    public static class AuthStore
    {
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelleLix");

        // Production backend base URL.
        private const string ProdBackend = "https://api.service.example";

        /// <summary>Path to the config file for the currently-resolved environment.</summary>
        public static string ConfigFilePath
        {
            // This follows DefaultBaseUrl, so switching environment in dev mode changes which file
            // Load and Clear use.
            get { return ConfigFilePathFor(DefaultBaseUrl); }
        }

        /// <summary>
        /// Resolves the backend URL in priority order: dev-mode selector (only
        /// when the dev flag is set) → installer-stamped AssemblyMetadata
        /// attribute → production default.
        /// </summary>
        public static string DefaultBaseUrl
        {
            get
            {
                // Dev mode overrides everything so the dev switcher is authoritative.
                if (DevEnvironment.IsDevMode)
                    return DevEnvironment.CurrentBackendUrl.TrimEnd('/');

                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    foreach (var attr in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
                    {
                        // The stamped value is returned untrimmed. ConfigFilePathFor trims it
                        // anyway.
                        if (attr.Key == "SelleLix.BaseUrl" && !string.IsNullOrEmpty(attr.Value))
                            return attr.Value;
                    }
                }
                catch { }
                return ProdBackend;
            }
        }

        /// <summary>
        /// Build the panel's initial navigation URL from a backend base URL.
        /// </summary>
        public static string FrontendUrlFor(string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return "https://app.service.example";

            // Local: localhost:8000 -> http://localhost:5173
            if (baseUrl.Contains("://localhost") || baseUrl.Contains("://127.0.0.1"))
                return "http://localhost:5173";

            // Cloud staging API -> cloud staging frontend.
            if (baseUrl.Contains("sellelix-backend-staging"))
                return "https://staging.service.example";
            if (baseUrl.Contains("api-staging.service.example"))
                return "https://staging.service.example";

            // Dev API -> the dev frontend. Checked before the production host
            // rule so it is not routed at production.
            if (baseUrl.Contains("api-dev.service.example"))
                return "https://dev.service.example";

            // Conference API -> conference frontend.
            if (baseUrl.Contains("api-conference.service.example"))
                return "https://conference.service.example";

            // Production API -> production apex.
            if (baseUrl.Contains("api.service.example"))
                return "https://app.service.example";

            // Generic fallback for the -backend- -> -frontend- URL pattern.
            if (baseUrl.Contains("-backend-"))
                return baseUrl.Replace("-backend-", "-frontend-");

            // Generic fallback for api.example.com -> app.example.com.
            if (baseUrl.Contains("://api."))
                return baseUrl.Replace("://api.", "://app.");

            return "https://app.service.example";
        }

        // Config file is keyed per backend so production and staging don't share state.
        public static string ConfigFilePathFor(string? baseUrl)
        {
            var key = (baseUrl ?? "").TrimEnd('/').ToLowerInvariant();
            if (key == ProdBackend.ToLowerInvariant() || string.IsNullOrEmpty(key))
                return Path.Combine(ConfigDir, "config.json");

            // Stable short hash of the URL for the suffix — keeps filenames FS-safe.
            return Path.Combine(ConfigDir, "config-" + ShortHash(key) + ".json");
        }

        private static string ShortHash(string s)
        {
            using var sha = System.Security.Cryptography.MD5.Create();
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
            // The first 4 digest bytes become 8 lowercase hex characters. For example, 0A-1B-2C-3D
            // gives "config-0a1b2c3d.json".
            return BitConverter.ToString(bytes, 0, 4).Replace("-", "").ToLowerInvariant();
        }

        public static AuthCredentials? Load()
        {
            return Load(ConfigFilePath);
        }

        public static AuthCredentials? Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var json = File.ReadAllText(path);
                var creds = JsonConvert.DeserializeObject<AuthCredentials>(json);
                // A missing base_url is filled with the currently resolved URL, not the backend
                // the file was keyed by.
                if (creds != null && string.IsNullOrEmpty(creds.BaseUrl))
                    creds.BaseUrl = DefaultBaseUrl;
                return creds;
            }
            catch
            {
                // A missing, unreadable or malformed file reads as signed out.
                return null;
            }
        }

        public static void Save(AuthCredentials credentials)
        {
            // The file is chosen from the credentials' own BaseUrl, so saving another backend's
            // credentials leaves the current one untouched. Failures are silent to the caller.
            var path = ConfigFilePathFor(credentials.BaseUrl ?? DefaultBaseUrl);
            try
            {
                Directory.CreateDirectory(ConfigDir);
                var json = JsonConvert.SerializeObject(credentials, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch { }
        }

        public static bool IsSignedIn()
        {
            var creds = Load();
            return creds != null && !string.IsNullOrEmpty(creds.ApiKey);
        }

        public static void Clear()
        {
            try
            {
                // Only the current backend's file is deleted. Other backends keep their sign-in.
                var path = ConfigFilePath;
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
