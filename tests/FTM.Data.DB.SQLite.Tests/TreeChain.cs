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
        /// <summary>
        /// The chain is ordered so that each source is the previous target. New instances are made
        /// on every call because Make sets SyncFilename on them.
        /// </summary>
        private static SQLiteSourceFileConverter[] Upgrades()
        {
            return new SQLiteSourceFileConverter[]
            {
                new FileConverter20130101To20130320(),
                new FileConverter20130320To20130328(),
                new FileConverter20130328To20130717(),
                new FileConverter20130717To20140204(),
                new FileConverter20140204To20160222(),
                new FileConverter20160222To20160317(),
                new FileConverter20160317To20160500(),
                new FileConverter20160500To20160921(),
                new FileConverter20160921To20170413(),
                new FileConverter20170413To20170505(),
                new FileConverter20170505To20170913(),
                new FileConverter20170913To20180117(),
                new FileConverter20180117To20180213(),
                new FileConverter20180213To20190522(),
                new FileConverter20190522To20190614(),
            };
        }

        /// <summary>
        /// Formats before 20160222 use password 3. These three formats each have their own number,
        /// and every later one uses 7. For example, 20190522 gives 7.
        /// </summary>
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
        /// A synced tree (from 20160921) gets the old sync file, with syncSql run on it, beside it at 20160500.
        /// sql20170913 runs when the tree is at 20170913. The tree is "Tree.ftm" in folder, else in a new folder.
        /// </summary>
        public static string Make(int version, string extraSql = "", string syncSql = null, string sql20170913 = null, string folder = null)
        {
            var path = TreeFile.Create(Path.Combine(folder ?? TreeFile.NewFolder(), "Tree.ftm"), 20130101, TreeFile.Password(3),
                TreeFile.Data("Tree20130101.sql") + extraSql);
            foreach (var converter in Upgrades())
            {
                // This is checked before the stop, so it still runs when 20170913 is the requested
                // version. The format uses password 7.
                if (sql20170913 != null && converter.Source.FileVersion == 20170913)
                {
                    using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
                    {
                        TreeFile.Execute(connection, sql20170913);
                    }
                }

                // Only converters whose source is below the version run. For 20160222, five
                // converters run, ending at 20140204→20160222. A version that is not in the chain
                // stops at the first source above it.
                if (converter.Source.FileVersion >= version)
                {
                    break;
                }

                // The old sync file is only read by the step leaving 20160500.
                if (syncSql != null && converter.Source.FileVersion == 20160500)
                {
                    converter.SyncFilename = MakeOldSyncFile(path, syncSql);
                }

                converter.Convert(path);
            }

            return path;
        }

        public static string MakeOldSyncFile(string treePath, string syncSql)
        {
            // The sync file has user_version 0 and password 3. It sits beside the tree and is
            // named "Tree.sync".
            return TreeFile.Create(Path.Combine(Path.GetDirectoryName(treePath), "Tree.sync"), 0, TreeFile.Password(3),
                TreeFile.Data("OldSync.sql") + syncSql);
        }

        public static List<string> Rows(string path, int version, string sql)
        {
            return TreeFile.Rows(path, PasswordOf(version), sql);
        }
    }
}
