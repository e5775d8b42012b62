using System.Data.SQLite;
using System.Globalization;

namespace FTM.Data.NextDB
{
    public static class NextDbUtil
    {
        /// <summary>
        /// System.Data.SQLite reads a leading \\ of a UNC path as an escape, so it is doubled.
        /// </summary>
        public static string PrepareDataSourceFilePath(string path)
        {
            return path != null && path.StartsWith(@"\\") ? @"\\" + path : path;
        }

        public static string GetCollateSettingsForConnectionString()
        {
            return CultureInfo.CurrentCulture.Name;
        }
    }

    public static class SQLiteConnectionStringBuilderExtensions
    {
        extension(SQLiteConnectionStringBuilder builder)
        {
            /// <summary>
            /// The culture for localized collation. The official provider carries the key and ignores it.
            /// </summary>
            public string CollateSettings
            {
                get { return builder.TryGetValue("CollateSettings", out var value) ? value as string : null; }
                set { builder["CollateSettings"] = value; }
            }
        }
    }
}
