using System.IO;
using System.Linq;

namespace FTM.Shared
{
    /// <summary>
    /// Path helpers for the tree's stored paths, which may use '\' as the separator on any platform.
    /// </summary>
    public static class FileUtils
    {
        public static string GetFileName(string path)
        {
            return path?.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            var fileName = GetFileName(path);
            var dot = fileName?.LastIndexOf('.') ?? -1;
            return dot < 0 ? fileName : fileName.Substring(0, dot);
        }

        public static string GetExtension(string path)
        {
            var fileName = GetFileName(path);
            var dot = fileName?.LastIndexOf('.') ?? -1;
            return dot < 0 ? string.Empty : fileName.Substring(dot);
        }

        /// <summary>
        /// Turns '\' into the platform's separator and drops characters a path cannot hold.
        /// </summary>
        public static string GetValidatedFilePath(string path)
        {
            var invalid = Path.GetInvalidPathChars();
            return new string(path.Replace('\\', Path.DirectorySeparatorChar).Where(c => !invalid.Contains(c)).ToArray());
        }
    }
}
