using System.IO;

namespace FTM.Data.DB.SQLite
{
    public static class StorageProvider
    {
        /// <summary>
        /// The media folder that sits beside a tree file: "&lt;folder&gt;/&lt;name&gt; Media".
        /// </summary>
        public static string GetMediaDirectory(string treeFile)
        {
            return Path.Combine(Path.GetDirectoryName(treeFile) ?? string.Empty,
                Path.GetFileNameWithoutExtension(treeFile) + " Media");
        }
    }
}
