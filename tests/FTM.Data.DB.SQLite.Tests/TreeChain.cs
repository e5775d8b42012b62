using System.Collections.Generic;
using System.IO;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite.Tests
{
    /// <summary>
    /// Makes a tree of any format from the oldest format's fixture, through the library's own upgrades.
    /// </summary>
    internal static class TreeChain
    {
        private static readonly SQLiteSourceFileConverter[] Upgrades =
        {
            new FileConverter20130101To20130320(),
            new FileConverter20130320To20130328(),
            new FileConverter20130328To20130717(),
            new FileConverter20130717To20140204(),
            new FileConverter20140204To20160222(),
            new FileConverter20160222To20160317(),
            new FileConverter20160317To20160500(),
        };

        private static readonly Dictionary<int, int> Passwords = new Dictionary<int, int>
        {
            { 20160222, 4 }, { 20160317, 5 }, { 20160500, 6 },
        };

        public static string PasswordOf(int version)
        {
            return TreeFile.Password(version < 20160222 ? 3 : Passwords.TryGetValue(version, out var number) ? number : 7);
        }

        /// <summary>
        /// A new tree file of the given version in its own folder; extraSql runs on the oldest format first.
        /// </summary>
        public static string Make(int version, string extraSql = "")
        {
            var path = TreeFile.Create(Path.Combine(TreeFile.NewFolder(), "Tree.ftm"), 20130101, TreeFile.Password(3),
                TreeFile.Data("Tree20130101.sql") + extraSql);
            foreach (var converter in Upgrades)
            {
                if (converter.Source.FileVersion >= version)
                {
                    break;
                }

                converter.Convert(path);
            }

            return path;
        }

        public static List<string> Rows(string path, int version, string sql)
        {
            return TreeFile.Rows(path, PasswordOf(version), sql);
        }
    }
}
