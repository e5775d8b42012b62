/*
 * Converts a SQLite source file from version 20180213 to 20180117 on the connection and
 * transaction the caller passes in. ConvertInternal first turns DynamicFilter rows and their
 * ResultSet_ tables into PersonGroup rows, each with a member table of its own. It then runs the
 * bundled schema script. Next it either runs the sync script or drops the sync tables, depending
 * on how complete the sync schema is. Finally it renames darkroom original files on disk. All
 * database steps share the given connection and transaction, but the file renames are plain file
 * system moves outside that transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB.SQLite.Properties;
using FTM.Shared;
using FTM.Shared.Helpers;
using Newtonsoft.Json;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20180213To20180117 : SqLiteSourceFileConverterBase
    {
        public FileConverter20180213To20180117()
        {
            // OldVersion holds the larger number here, so this converter goes from 20180213 down
            // to 20180117.
            OldVersion = 20180213;
            NewVersion = 20180117;
        }

        // ReSharper disable once UnusedMember.Global - for extension
        protected override int CountOfSyncTables => 15;

        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            // The migration runs before the resource script, so it reads the filter and result set
            // tables as they stand before that script.
            MigratePersonGroups(transaction, connection);

            using (var converter = connection.CreateCommand())
            {
                converter.Transaction = transaction;
                converter.CommandText = Resources.SQL20180213To20180117;
                converter.ExecuteNonQuery();
            }

            var countOfSyncTables = GetSyncTablesCount(connection);

            // Sync handling has three outcomes. With all 15 sync tables and a non-empty state
            // table, the sync script runs. A partial set (for example 10 tables), or a full set
            // with an empty state table, is dropped. With zero sync tables nothing happens.
            var isEmptySyncStateTable = false;
            if (countOfSyncTables == CountOfSyncTables)
            {
                // The state table is inspected only when the full set of sync tables is present.
                isEmptySyncStateTable = IsSyncStateTableEmpty(connection);
            }

            if (countOfSyncTables == CountOfSyncTables && !isEmptySyncStateTable)
            {
                using (var converter = connection.CreateCommand())
                {
                    converter.Transaction = transaction;
                    converter.CommandText = Resources.SQL20180213To20180117_Sync;
                    converter.ExecuteNonQuery();
                }
            }
            else if (countOfSyncTables > 0)
            {
                DoDropSyncTables(transaction, connection);
            }

            // This runs after all SQL steps, and its file moves are not part of the transaction.
            FixDarkroomOriginal(connection, transaction);
        }

        /// <summary>
        /// Builds PersonGroup rows from DynamicFilter rows and copies each filter's ResultSet_{id}
        /// members into tables named PersonGroup{groupId}. Failures set hasError instead of
        /// throwing at once, so the old filter tables are still dropped before the final exception.
        /// </summary>
        private void MigratePersonGroups(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            var hasError = false;
            // Records each filter read so far, and only these ResultSet_ tables are dropped at the
            // end; filters after a break that leaves the loop are not recorded.
            var filterIdList = new List<int>();

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // create this table for migration
                command.CommandText = @"CREATE TABLE IF NOT EXISTS PersonGroup(ID INTEGER PRIMARY KEY AUTOINCREMENT,Name TEXT,Type INTEGER DEFAULT 0,Color INTEGER NULL,RootPersonID INTEGER NULL,SubgroupFFID INTEGER NULL,SubgroupFMID INTEGER NULL,SubgroupMFID INTEGER NULL,SubgroupMMID INTEGER NULL)";
                command.ExecuteNonQuery();

                command.Transaction = transaction;
                command.CommandText = "SELECT ID, Name, Type, RootPersonID, Colors FROM DynamicFilter";
                // The reader stays open while the inner commands insert rows and create tables on
                // the same connection and transaction.
                using (var reader = command.ExecuteReader())
                {
                    if (reader != null && reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetInt32(0);
                            var name = !reader.IsDBNull(1) ? reader.GetString(1) : string.Empty;
                            var filterType = reader.GetInt32(2);
                            var personId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                            var colorJson = !reader.IsDBNull(4) ? reader.GetString(4) : string.Empty;
                            // Colors is stored as a JSON integer array; a null or empty column, or
                            // a JSON null, gives an empty array.
                            var colors = string.IsNullOrEmpty(colorJson) ? Array.Empty<int>() : JsonConvert.DeserializeObject<int[]>(colorJson) ?? Array.Empty<int>();
                            filterIdList.Add(id);

                            var createdGroupIds = new List<long>();

                            // The legacy codes 5 and 6 are remapped before any type test below, so
                            // a filter stored as 6 follows the Union path.
                            if (filterType == 5)
                            {
                                filterType = (int)PersonGroupType.XDNAMatch;
                            }

                            if (filterType == 6)
                            {
                                filterType = (int)PersonGroupType.Union;
                            }

                            // A match group with more than one color becomes one Color-type group
                            // per color and gets no parent group. With zero or one color it falls
                            // to the else branch and becomes a single group.
                            if (filterType == (int)PersonGroupType.MatchGroup && (colors.Length > 1))
                            {
                                string parentPersonName;
                                using (var command2 = connection.CreateCommand())
                                {
                                    command2.Transaction = transaction;
                                    command2.CommandText = "SELECT FullName FROM Person WHERE ID = @rootPersonId";
                                    command2.Parameters.Add("@rootPersonId", DbType.Int32).Value = personId;
                                    // A missing person or a null FullName gives an empty prefix,
                                    // so the group names then start with a space.
                                    parentPersonName = command2.ExecuteScalar() as string ?? string.Empty;
                                }
                                using (var command2 = connection.CreateCommand())
                                {
                                    command2.Transaction = transaction;
                                    // The trailing select returns the new row ID from the same
                                    // command, and ExecuteScalar yields it as a long.
                                    command2.CommandText = "INSERT INTO PersonGroup ([Name], [Type], [Color]) VALUES (@name,@type, @color);select last_insert_rowid();";
                                    command2.Parameters.Add("@name", DbType.String);
                                    command2.Parameters.Add("@type", DbType.Int32).Value = (int)PersonGroupType.Color;
                                    command2.Parameters.Add("@color", DbType.Int32);

                                    foreach (var color in colors)
                                    {
                                        // The name is the root person's name plus a color word;
                                        // for example, color 255, which is not in the table, gives
                                        // the suffix "FF".
                                        var groupName = $"{parentPersonName} {GetColorName(color)}";
                                        command2.Parameters["@name"].Value = groupName;
                                        command2.Parameters["@color"].Value = color;
                                        var scalar = command2.ExecuteScalar();
                                        if (scalar == null)
                                        {
                                            hasError = true;
                                            // This break leaves only the color loop. Groups
                                            // created so far still get their tables below, and the
                                            // filter loop goes on.
                                            break;
                                        }
                                        createdGroupIds.Add((long)scalar);
                                    }
                                }

                                using (var command2 = connection.CreateCommand())
                                {
                                    command2.Transaction = transaction;
                                    foreach (var groupId in createdGroupIds)
                                    {
                                        command2.CommandText = $"CREATE TABLE IF NOT EXISTS PersonGroup{groupId}(ID INTEGER PRIMARY KEY)";
                                        command2.ExecuteNonQuery();

                                        // Every per-color table receives the filter's whole result
                                        // set, because this branch applies no ColorIndex filter.
                                        command2.CommandText = $"INSERT INTO PersonGroup{groupId} SELECT PersonID FROM ResultSet_{id}";
                                        command2.ExecuteNonQuery();
                                    }
                                }
                            }
                            else
                            {
                                if ((int)PersonGroupType.Union == filterType)
                                {
                                    // A union must carry exactly four colors, one per subgroup.
                                    // Otherwise this break ends the whole filter loop and skips
                                    // the remaining filters.
                                    if (colors.Length != 4)
                                    {
                                        hasError = true;
                                        break;
                                    }

                                    using (var command2 = connection.CreateCommand())
                                    {
                                        command2.Transaction = transaction;
                                        // Subgroups get an empty name and the filter's root
                                        // person, and their IDs are collected in color order.
                                        command2.CommandText = "INSERT INTO PersonGroup ([Name], [Type], [Color], [RootPersonID]) VALUES ('',@type, @color, @rootpersonid);select last_insert_rowid();";
                                        command2.Parameters.Add("@type", DbType.Int32).Value = (int)PersonGroupType.UnionSubgroup;
                                        command2.Parameters.Add("@color", DbType.Int32);
                                        command2.Parameters.Add("@rootpersonid", DbType.Int32).Value = personId;

                                        foreach (var color in colors)
                                        {
                                            command2.Parameters["@color"].Value = color;
                                            var scalar = command2.ExecuteScalar();
                                            if (scalar == null)
                                            {
                                                hasError = true;
                                                break;
                                            }
                                            createdGroupIds.Add((long)scalar);
                                        }
                                        // If any subgroup insert returned nothing, fewer than four
                                        // IDs exist and the filter loop ends here.
                                        if (createdGroupIds.Count != 4)
                                        {
                                            hasError = true;
                                            break;
                                        }
                                    }
                                }

                                // Every filter that is not a multi-color match group gets one main
                                // group row with the filter's own name and remapped type.
                                using (var command2 = connection.CreateCommand())
                                {
                                    command2.Transaction = transaction;
                                    command2.CommandText = "INSERT INTO PersonGroup ([Name], [Type], [Color], [RootPersonID], [SubgroupFFID], [SubgroupFMID], [SubgroupMFID], [SubgroupMMID]) VALUES (@name, @type, @color, @rootPersonID, @subgroupFF, @subgroupFM, @subgroupMF, @subgroupMM);select last_insert_rowid();";
                                    command2.Parameters.Add("@type", DbType.Int32).Value = filterType;
                                    command2.Parameters.Add("@name", DbType.String).Value = name;
                                    command2.Parameters.Add("@rootPersonID", DbType.Int32).Value = personId;
                                    // The first color, if there is one, becomes the main group's
                                    // color; only unions use the further colors.
                                    if (colors.Length > 0)
                                    {
                                        command2.Parameters.Add("@color", DbType.Int32).Value = colors[0];
                                    }
                                    else
                                    {
                                        command2.Parameters.Add("@color", DbType.Int32).Value = null;
                                    }
                                    command2.Parameters.Add("@subgroupFF", DbType.Int32).Value = null;
                                    command2.Parameters.Add("@subgroupFM", DbType.Int32).Value = null;
                                    command2.Parameters.Add("@subgroupMF", DbType.Int32).Value = null;
                                    command2.Parameters.Add("@subgroupMM", DbType.Int32).Value = null;
                                    // Only a union has four subgroup IDs, stored in FF, FM, MF, MM
                                    // order to match the color order. Other types leave all four
                                    // subgroup columns empty.
                                    if (createdGroupIds.Count == 4)
                                    {
                                        command2.Parameters["@subgroupFF"].Value = createdGroupIds[0];
                                        command2.Parameters["@subgroupFM"].Value = createdGroupIds[1];
                                        command2.Parameters["@subgroupMF"].Value = createdGroupIds[2];
                                        command2.Parameters["@subgroupMM"].Value = createdGroupIds[3];
                                    }
                                    var result = command2.ExecuteScalar();
                                    if (result == null)
                                    {
                                        hasError = true;
                                        break;
                                    }
                                    var groupId = (long)result;
                                    using (var command3 = connection.CreateCommand())
                                    {
                                        command3.Transaction = transaction;
                                        if ((int)PersonGroupType.Union == filterType)
                                        {
                                            // Subgroup k (1 to 4) takes the ResultSet rows whose
                                            // ColorIndex is k; for example, the third subgroup
                                            // created (MF) receives the rows with ColorIndex 3.
                                            var subgroupIndex = 1;
                                            foreach (var groupId2 in createdGroupIds)
                                            {
                                                command3.CommandText = $"CREATE TABLE IF NOT EXISTS PersonGroup{groupId2}(ID INTEGER PRIMARY KEY)";
                                                command3.ExecuteNonQuery();

                                                command3.CommandText = $"INSERT INTO PersonGroup{groupId2} SELECT PersonID FROM ResultSet_{id} WHERE ColorIndex={subgroupIndex}";
                                                subgroupIndex++;

                                                command3.ExecuteNonQuery();
                                            }
                                        }

                                        command3.CommandText = $"CREATE TABLE IF NOT EXISTS PersonGroup{groupId}(ID INTEGER PRIMARY KEY)";
                                        command3.ExecuteNonQuery();

                                        // The main group receives only rows without a color index,
                                        // meaning ColorIndex is null or 0.
                                        command3.CommandText = $"INSERT INTO PersonGroup{groupId} SELECT PersonID FROM ResultSet_{id} WHERE ColorIndex IS NULL OR ColorIndex=0";
                                        command3.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                }
                // This runs after the filter reader is disposed. Table names are collected first
                // and dropped afterwards, so no drop runs while sqlite_master is still being read.
                using (var command2 = connection.CreateCommand())
                {
                    var tables = new List<string>();
                    command2.Transaction = transaction;
                    command2.CommandText = "SELECT name FROM sqlite_master WHERE name LIKE 'FilterItemList_%'";
                    using (var reader = command2.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                tables.Add(reader.GetString(0));
                            }
                        }
                    }
                    foreach (var table in tables)
                    {
                        // Any embedded double quote is doubled, so the name stays a single quoted
                        // identifier.
                        command2.CommandText = $"DROP TABLE IF EXISTS \"{table.Replace("\"", "\"\"")}\"";
                        command2.ExecuteNonQuery();
                    }
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                foreach (var filterId in filterIdList)
                {
                    command.CommandText = $"DROP TABLE IF EXISTS ResultSet_{filterId}";
                    command.ExecuteNonQuery();
                }
                command.CommandText = "DROP TABLE IF EXISTS DynamicFilterItem;";
                command.ExecuteNonQuery();
                // DynamicFilter is dropped even when hasError is set; the exception comes only
                // after all drops.
                command.CommandText = "DROP TABLE IF EXISTS DynamicFilter;";
                command.ExecuteNonQuery();
            }

            if (hasError)
            {
                // Throwing only here means the exception comes after every old filter table has
                // been dropped within the transaction.
                throw new Exception("Migrate of the person groups failed");
            }
        }

        /// <summary>
        /// Walks every MediaFile row, shortest FileName first, and renames each darkroom original
        /// from the "name(id).ext" form back to "name.ext".
        /// </summary>
        private void FixDarkroomOriginal(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // A rename happens only when the plain name is free. So when two records map to
                // the same plain name, the one with the shorter FileName is renamed, and the other
                // keeps its suffixed file.
                command.CommandText = "SELECT ID, FileName FROM MediaFile order by LENGTH(FileName) asc";
                var folder = StorageProvider.GetMediaDirectory(SourceFilename);
                using (var reader = command.ExecuteReader())
                {
                    if (reader != null && reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            PatchDarkroomOriginal(reader.GetInt64(0), reader.GetString(1),
                                folder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles one file at a time and swallows every exception, so one bad path does not stop
        /// the loop over the remaining media.
        /// </summary>
        private static void PatchDarkroomOriginal(long id, string pathOfMedia, string mediaDirectory)
        {
            try
            {
                var oldOriginalPath = $"{mediaDirectory}\\Darkroom Originals\\{FileUtils.GetFileName(MediaFileHelper.GetPathOfMedia(pathOfMedia, mediaDirectory))}";

                // For example, with ID 12 and an old name of photo.jpg, the file looked for is
                // photo(12).jpg in the same Darkroom Originals folder.
                var newOriginalPath =
                    $"{mediaDirectory}\\Darkroom Originals\\{FileUtils.GetFileNameWithoutExtension(oldOriginalPath)}({id}){FileUtils.GetExtension(oldOriginalPath)}";

                // The move happens only when the suffixed file exists and the plain name is free.
                // Running this again changes nothing, and no existing file is overwritten.
                if (File.Exists(newOriginalPath) && !File.Exists(oldOriginalPath))
                {
                    File.Move(newOriginalPath, oldOriginalPath);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Keys are color integers as stored in DynamicFilter.Colors, and the values become the
        /// suffixes of group names.
        /// </summary>
        private static readonly Dictionary<int, string> _colorNames = new Dictionary<int, string>
        {
            {-1625036 , "red"},
            {-26584   , "orange"},
            {-402379  , "yellow"},
            {-13058500, "green"},
            {-10962970, "lightblue"},
            {-12419899, "blue"},
            {-6273829 , "violet"},
            {-45898   , "pink"}
        };

        private string GetColorName(int color)
        {
            // An unknown color falls back to uppercase hex; a negative value gives its two's
            // complement form, for example -1 gives FFFFFFFF.
            return _colorNames.TryGetValue(color, out var colorName) ? colorName : color.ToString("X");
        }
    }
}
