using System.Reflection;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Build metadata read off the executing assembly's AssemblyMetadataAttributes.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// Cached on first read, including the fallback, so a missing attribute is looked up only
        /// once.
        /// </summary>
        private static string? _pluginVersion;
        private static string? _commit;

        /// <summary>Plugin version, or "0.0.0" when not stamped.</summary>
        public static string PluginVersion => _pluginVersion ??= ReadMeta("SelleLix.PluginVersion", "0.0.0");

        /// <summary>Build identifier the build was cut from, or "dev".</summary>
        public static string Commit => _commit ??= ReadMeta("SelleLix.BuildVersion", "dev");

        /// <summary>
        /// The first non-empty attribute with the key wins. Reflection errors yield the fallback.
        /// </summary>
        private static string ReadMeta(string key, string fallback)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                foreach (var attr in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
                {
                    if (attr.Key == key && !string.IsNullOrEmpty(attr.Value))
                        return attr.Value;
                }
            }
            catch { }
            return fallback;
        }
    }
}
