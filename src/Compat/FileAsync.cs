using System.IO;
using System.Threading.Tasks;

namespace SelleLix.RevitPlugin.Compat
{
    /// <summary>
    /// Async file writes, in one place for every target framework of the add-in.
    /// </summary>
    public static class FileAsync
    {
        public static Task WriteAllBytesAsync(string path, byte[] bytes) => File.WriteAllBytesAsync(path, bytes);

        public static Task WriteAllTextAsync(string path, string? contents) => File.WriteAllTextAsync(path, contents);
    }
}
