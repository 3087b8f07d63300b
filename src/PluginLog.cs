using System;
using System.IO;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Appends timestamped lines to %APPDATA%\SelleLix\debug.log. Callable from any thread; a
    /// failure to write is dropped so logging never throws into the host.
    /// </summary>
    public static class PluginLog
    {
        private static readonly object Gate = new object();

        /// <summary>Resolved on every call, so the file follows the current profile folder.</summary>
        public static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelleLix", "debug.log");

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    var path = LogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
                }
            }
            catch { }
        }

        public static void Info(string category, string message) => Write($"[{category}] {message}");

        public static void Error(string category, string message, Exception ex) =>
            Write($"[{category}] ERROR {message}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

        /// <summary>Empties the file so it holds only what is written after.</summary>
        public static void Clear()
        {
            try
            {
                lock (Gate)
                {
                    if (File.Exists(LogPath)) File.WriteAllText(LogPath, "");
                }
            }
            catch { }
        }
    }
}
