/*
 * Upgrades an SQLite tree file from schema 20180117 to 20180213, with commands run on the caller's
 * connection and transaction. ConvertInternal first snapshots the sync state into a temporary
 * table and runs the main schema script. It then repairs or removes the sync tables, depending on
 * how many exist and whether Sync_State has rows, and runs a series of data-fix scripts. Next it
 * stores the home person's thumbnail as a setting and turns legacy PersonGroup tables into dynamic
 * filters. Last, it records darkroom originals and media file hashes. IsPartOfCompound changes
 * hashing from SHA1 to MD5, narrows rehashing to preferred person photos and skips hashing
 * darkroom originals.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTM.Data.DB.SQLite.Properties;
using FTM.Data.DF.Utils;
using FTM.Shared;
using FTM.Shared.Helpers;
using Newtonsoft.Json;
using SharedFTMSecure;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20180117To20180213 : SqLiteSourceFileConverterBase
    {
        /// <summary>
        /// Number of sync tables that marks a complete sync schema; ConvertInternal compares
        /// GetSyncTablesCount against it to pick between repairing the sync data and dropping it.
        /// </summary>
        protected override int CountOfSyncTables => 15;

        /// <summary>
        /// Fixes the schema pair this converter bridges, as stored in the base class properties.
        /// </summary>
        public FileConverter20180117To20180213()
        {
            OldVersion = 20180117;
            NewVersion = 20180213;
        }

        /// <summary>
        /// Must be set before ConvertInternal runs. When true, hashes use MD5 instead of SHA1. Only
        /// media files that some person prefers keep or get a hash, and darkroom originals are
        /// renamed but not hashed.
        /// </summary>
        public bool IsPartOfCompound { get; set; }

        /// <summary>
        /// The temp table is filled before the main script runs, so LastSync is read from
        /// Sync_State as it stood before any schema change. The remaining steps run in a fixed
        /// order ending with the media hash pass.
        /// </summary>
        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            CreateSyncVersionTempTable(connection, transaction);
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.SQL20180117To20180213;
                cmd.ExecuteNonQuery();
            }

            // syncCount picks one of three paths. With all 15 tables and a non-empty Sync_State,
            // the sync data is repaired. With 1 to 15 tables where the state is empty or the set
            // is incomplete, the sync tables are dropped and deleted-record cleanup runs. With 0
            // tables, only that cleanup runs. For example, 15 tables with an empty Sync_State take
            // the drop path, since 15 > 0.
            var syncCount = GetSyncTablesCount(connection);
            var syncStateTableIsEmpty = false;
            // Sync_State is inspected only when the full table set is present; otherwise the flag
            // stays false and only syncCount decides.
            if (syncCount == CountOfSyncTables)
            {
                syncStateTableIsEmpty = IsSyncStateTableEmpty(connection);
            }

            if (syncCount == CountOfSyncTables && !syncStateTableIsEmpty)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT StringValue FROM Setting WHERE Name = 'SyncVersion'";
                    // The current SyncVersion setting is read first and handed to the
                    // FixSyncVersion script as @SettingsSyncVersion. The same command object is
                    // reused, so the parameter is added only after the SELECT has run.
                    var syncVersion = command.ExecuteScalar();

                    command.CommandText = Resources.FixSyncVersion;
                    var paramSyncVersion = new SQLiteParameter("@SettingsSyncVersion") { Value = syncVersion };
                    command.Parameters.Add(paramSyncVersion);
                    command.ExecuteNonQuery();
                }

                // The sync migration script runs only after the sync version has been fixed,
                // followed by the source-mapping cleanup.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = Resources.SQL20180117To20180213_Sync;
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = Resources.FixSourceMappingLeftovers;
                    cmd.ExecuteNonQuery();
                }
            }
            else if (syncCount > 0)
            {
                // Incomplete or empty sync data is removed entirely rather than migrated; the same
                // command is reused for the deleted-record cleanup that follows the drop.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = Resources.DropSyncTables;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = Resources.DeleteDeletedTrigersAndRecords;
                    cmd.ExecuteNonQuery();
                }
                
            }

            // Files that never had sync tables still need the deleted-record cleanup, so between
            // this branch and the one above it runs for every file that does not take the repair
            // path.
            if (syncCount == 0)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = Resources.DeleteDeletedTrigersAndRecords;
                    cmd.ExecuteNonQuery();
                }
            }

            // From here on, every step runs whatever the sync state was.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.FixNotPreferredFacts;
                cmd.ExecuteNonQuery();
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.FixPersonSex;
                cmd.ExecuteNonQuery();
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.FixPersonExternal;
                cmd.ExecuteNonQuery();
            }

            // Runs after FixPersonExternal and before FixFactTypes, so the thumbnail lookup sees
            // person data as fixed by the earlier scripts.
            UpdateHomePersonThumbnail(transaction, connection);

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.FixFactTypes;
                cmd.ExecuteNonQuery();
            }

            // Files without a PersonGroup table have no groups to convert; the final argument is
            // passed as false to the existence check.
            if (SQLiteHelpers.IsTableExist(connection, "PersonGroup", false))
            {
                ConvertPersonGroups(transaction, connection);
            }

            // Media work comes last because it also renames files on disk; the earlier steps only
            // touch the database.
            UpdateMediaFilesHashes(transaction, connection);
        }

        /// <summary>
        /// Builds the MediaFileOriginal rows first, then writes FileHash values. ToList drains the
        /// lazy reader, so the reader is disposed before FillMediaFileOriginal issues inserts on
        /// the same connection.
        /// </summary>
        private void UpdateMediaFilesHashes(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            var itemsOfMedias = GetAllMediaInfos(transaction, connection).ToList();
            FillMediaFileOriginal(transaction, connection, itemsOfMedias);

            // In compound mode the list is replaced by only the files some Person prefers, and
            // every other file's FileHash is set to null. Hashing then touches only preferred
            // photos.
            if (IsPartOfCompound)
            {
                itemsOfMedias = GetMediaInfosRequiredHash(transaction, connection).ToList();
                CleanNotUsedFileHash(transaction, connection);
            }

            // hashList is lazy. Each file is resolved under the media folder and hashed only when
            // the foreach below reaches it, so a failing hash surfaces in the middle of the
            // updates.
            var mediaFolder = StorageProvider.GetMediaDirectory(SourceFilename);
            var hashList = itemsOfMedias.Select(item => Tuple.Create(item.Item1, GetFileHash(MediaFileHelper.GetPathOfMedia(item.Item2, mediaFolder))));
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE MediaFile SET FileHash = @filehash WHERE ID = @id";
                foreach (var hash in hashList)
                {
                    // Parameters are cleared and re-added for each row because the one command is
                    // reused for every update.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@id", hash.Item1);
                    cmd.Parameters.AddWithValue("@filehash", hash.Item2);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Nulls the stored hash of every media file that is not referenced as a person's preferred
        /// media file.
        /// </summary>
        private static void CleanNotUsedFileHash(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var cleanFileHash = connection.CreateCommand())
            {
                cleanFileHash.Transaction = transaction;
                cleanFileHash.CommandText = "UPDATE MediaFile SET FileHash=null WHERE ID NOT IN (SELECT PreferredMediaFileId FROM Person)";
                cleanFileHash.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lazy iterator. The command and reader stay open until enumeration finishes or is
        /// abandoned, and no rows yields an empty sequence. It returns ID and FileName of every
        /// media file referenced from Person.PreferredMediaFileId.
        /// </summary>
        private static IEnumerable<Tuple<long, string>> GetMediaInfosRequiredHash(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var getAllFilesOfPreferred = connection.CreateCommand())
            {
                getAllFilesOfPreferred.Transaction = transaction;
                getAllFilesOfPreferred.CommandText = "SELECT ID, FileName FROM MediaFile WHERE ID IN (SELECT PreferredMediaFileId FROM Person)";
                using (var reader = getAllFilesOfPreferred.ExecuteReader())
                {
                    if (reader == null || !reader.HasRows)
                    {
                        yield break;
                    }

                    while (reader.Read())
                    {
                        yield return Tuple.Create(reader.GetInt64(0), reader.GetString(1));
                    }
                }
            }
        }

        /// <summary>
        /// Processes the media files longest FileName first. For each, PatchDarkroomOriginal
        /// renames a matching darkroom original, and a MediaFileOriginal row with the original's
        /// hash is inserted only when that original existed. In compound mode the stored hash is
        /// the empty string.
        /// </summary>
        private void FillMediaFileOriginal(SQLiteTransaction transaction, SQLiteConnection connection,
            List<Tuple<long, string>> itemsOfMedias)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "INSERT INTO MediaFileOriginal(MediaFileID, FileHash) VALUES(@id, @filehash)";
                foreach (var filePath in itemsOfMedias.OrderByDescending(x => x.Item2.Length))
                {
                    var patchResult = PatchDarkroomOriginal(filePath.Item1, filePath.Item2, StorageProvider.GetMediaDirectory(SourceFilename));
                    if (patchResult.Item1)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@id", filePath.Item1);
                        cmd.Parameters.AddWithValue("@filehash", patchResult.Item2);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Lazy iterator over ID and FileName of every MediaFile row. It yields nothing when the
        /// table is empty, and the reader stays open until enumeration ends.
        /// </summary>
        private static IEnumerable<Tuple<long, string>> GetAllMediaInfos(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var getAllMediaFiles = connection.CreateCommand())
            {
                getAllMediaFiles.Transaction = transaction;
                getAllMediaFiles.CommandText = "SELECT ID, FileName FROM MediaFile";
                using (var reader = getAllMediaFiles.ExecuteReader())
                {
                    if (reader == null || !reader.HasRows)
                    {
                        yield break;
                    }

                    while (reader.Read())
                    {
                        yield return Tuple.Create(reader.GetInt64(0), reader.GetString(1));
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a darkroom original whose file name matches the media file and renames it to
        /// include the media ID. For example, with id 42 and a resolved name Ann.jpg, it looks for
        /// Darkroom Originals\Ann.jpg under the media directory and moves it to Darkroom
        /// Originals\Ann(42).jpg. If Ann(42).jpg already exists, no move happens but that path is
        /// still reported and hashed.
        /// </summary>
        private Tuple<bool, string> PatchDarkroomOriginal(long id, string pathOfMedia, string mediaDirectory)
        {
            bool success = false;
            string originalFile = string.Empty;
            try
            {
                var fileName = MediaFileHelper.GetPathOfMedia(pathOfMedia, mediaDirectory);
                var originalPath = $"{mediaDirectory}\\Darkroom Originals\\{FileUtils.GetFileName(fileName)}";
                success = File.Exists(originalPath);
                if (success)
                {
                    var newPath = $"{mediaDirectory}\\Darkroom Originals\\{FileUtils.GetFileNameWithoutExtension(originalPath)}({id}){FileUtils.GetExtension(originalPath)}";
                    if (!File.Exists(newPath))
                    {
                        File.Move(originalPath, newPath);
                    }

                    originalFile = newPath;
                }
            }
            catch
            {
                // Any I/O or path error marks the item as having no original. originalFile stays
                // empty, since it is set only after a successful check and move.
                success = false;
            }

            // Compound conversions record the original without a hash; otherwise the renamed
            // original is hashed with SHA1 via GetFileHash.
            if (IsPartOfCompound)
            {
                return Tuple.Create(success, string.Empty);
            }

            return Tuple.Create(success, success ? GetFileHash(originalFile) : string.Empty);
        }

        /// <summary>
        /// True only when exactly CountOfSyncTables sync tables are present.
        /// </summary>
        private bool VerifySyncDatabase(SQLiteConnection connection)
        {
            var syncTablesCount = GetSyncTablesCount(connection);

            return syncTablesCount == CountOfSyncTables;
        }

        /// <summary>
        /// The algorithm depends on IsPartOfCompound, so the same file yields an SHA1 hex string in
        /// a standalone conversion and an MD5 one in a compound conversion.
        /// </summary>
        private string GetFileHash(string filename)
        {
            return !IsPartOfCompound ?
                HashUtil.GetFileSHA1(filename) :
                HashUtil.GetFileMd5(filename);
        }

        public static void CreateSyncVersionTempTable(SQLiteConnection connection, SQLiteTransaction trans)
        {
            var tableName = string.Empty;
            DateTime lastSync = DateTime.MinValue;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'" +
                                      " and name = 'Sync_State'";
                using (var reader = command.ExecuteReader())
                {
                    if (reader != null && reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            tableName = reader.GetString(0);
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(tableName))
            {
                try
                {
                    using (var queryCommand = connection.CreateCommand())
                    {
                        queryCommand.CommandText = "SELECT LastSync FROM Sync_State";
                        // A missing row or a non-integer value fails the cast and is swallowed.
                        // lastSync then stays DateTime.MinValue, and that value, not DBNull, is
                        // passed below.
                        lastSync = DateTimeOffset.FromUnixTimeSeconds((long)queryCommand.ExecuteScalar()).UtcDateTime;
                    }
                }
                catch
                {
                }
            }

            using (var createCommand = connection.CreateCommand())
            {
                createCommand.Transaction = trans;
                createCommand.CommandText = Resources.CreateSyncVersionTempTable;
                if (string.IsNullOrEmpty(tableName))
                {
                    // DBNull is used only when Sync_State does not exist at all.
                    createCommand.Parameters.Add("@lastSync", System.Data.DbType.DateTime).Value = DBNull.Value;
                }
                else
                {
                    createCommand.Parameters.Add("@lastSync", System.Data.DbType.DateTime).Value = lastSync;
                }

                createCommand.ExecuteNonQuery();
            }
            
        }

        /// <summary>
        /// Follows the HomePerson setting to that person's preferred media file and reads its
        /// thumbnail blob. The cast yields null when any link in that chain is missing or the value
        /// is not a blob, and imgBlob is still passed on. A HomePersonPicture setting row is
        /// inserted in every case.
        /// </summary>
        private void UpdateHomePersonThumbnail(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            byte[] imgBlob;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT Thumbnail FROM MediaFile WHERE id = " +
                                  "(SELECT PreferredMediaFileID FROM Person " +
                                  "WHERE id = (SELECT StringValue FROM Setting WHERE name is 'HomePerson'))";
                imgBlob = cmd.ExecuteScalar() as byte[];
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "INSERT INTO Setting(Name, StringValue, CreateDate, UpdateDate, UID) " +
                                  "VALUES('HomePersonPicture', @1, strftime('%s', CURRENT_TIMESTAMP), strftime('%s', CURRENT_TIMESTAMP), GENERATE_UID())";
                cmd.Parameters.AddWithValue("@1", ImageUtils.GetBase64FromByteArray(imgBlob, true));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each PersonGroup row becomes a DynamicFilter with its own ResultSet_{filterId} member
        /// table, plus DynamicFilterItem rules chosen by group type. The PersonGroup{id} member
        /// tables of all visited groups and their subgroups, and PersonGroup itself, are dropped at
        /// the end. Only after that is an error raised if any step failed.
        /// </summary>
        private void ConvertPersonGroups(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            var hasError = false;
            var groupIdsToDrop = new List<int>();

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT ID, Name, Type, Color, RootPersonID, SubgroupFFID, SubgroupFMID, SubgroupMFID, SubgroupMMID FROM PersonGroup";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader == null || !reader.HasRows)
                    {
                        // An empty PersonGroup table returns here, before the drop step, so the
                        // table itself is left in place.
                        return;
                    }

                    while (reader.Read())
                    {
                        var groupId = reader.GetInt32(0);
                        var groupName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        var type = reader.GetInt32(2);
                        int? colorValue = null;
                        if (!reader.IsDBNull(3))
                        {
                            colorValue = reader.GetInt32(3);
                        }
                        var rootPersonId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                        long filterId = 0;
                        var subGroupsId = new List<int>();
                        var colors = new List<int>();

                        // Recorded before any skip, so member tables of groups that are skipped
                        // below are still dropped.
                        groupIdsToDrop.Add(groupId);

                        int checkSize = 0;
                        // 5 = FamilyGroup
                        if ((int)PersonGroupType.UnionSubgroup == type)
                        {
                            // Subgroup rows get no filter of their own; their data is folded into
                            // the owning Union group through its four Subgroup columns.
                            continue;
                        }

                        // 4 = HourglassGroup
                        if ((int)PersonGroupType.Union == type)
                        {
                            // A Union group needs all four subgroup IDs; if any is NULL it is
                            // skipped and gets no filter.
                            if(reader.IsDBNull(5) || reader.IsDBNull(6) || reader.IsDBNull(7) || reader.IsDBNull(8))
                            {
                                continue;
                            }

                            // Subgroup order follows the FF, FM, MF, MM columns, and later fixes
                            // each subgroup's ColorIndex from 1 to 4.
                            subGroupsId.Add(reader.GetInt32(5));
                            subGroupsId.Add(reader.GetInt32(6));
                            subGroupsId.Add(reader.GetInt32(7));
                            subGroupsId.Add(reader.GetInt32(8));

                            using (var cmdColor = connection.CreateCommand())
                            {
                                cmdColor.CommandText = "SELECT Color FROM PersonGroup WHERE ID=@subGroupId";
                                cmdColor.Transaction = transaction;

                                var paramId = new SQLiteParameter("@subGroupId", System.Data.DbType.Int32);
                                cmdColor.Parameters.Add(paramId);

                                foreach (var id in subGroupsId)
                                {
                                    cmdColor.Parameters["@subGroupId"].Value = id;
                                    var result = cmdColor.ExecuteScalar();
                                    // A subgroup ID with no PersonGroup row makes ExecuteScalar
                                    // return null. That flags an error and stops collecting
                                    // colors; only found subgroups are queued for dropping.
                                    if(result != null)
                                    {
                                        colors.Add(IntegralUnboxing.ToInt32(result));
                                    }
                                    else
                                    {
                                        hasError = true;
                                        break;
                                    }

                                    groupIdsToDrop.Add(id);
                                }
                            }

                            // Exactly four colors, one per subgroup, must have been found;
                            // otherwise the whole group-reading loop ends and the error is thrown
                            // after the drops.
                            hasError = !(4 == colors.Count);
                            if(hasError)
                            {
                                break;
                            }
                        }
                        // 0 = CircleGroup
                        else if (type == (int)PersonGroupType.Color)
                        {
                            using (var cmdCheck = connection.CreateCommand())
                            {
                                cmdCheck.Transaction = transaction;
                                // Counts the group's member table; an empty group gets no filter,
                                // and the count later picks between the single-person and list
                                // rules.
                                cmdCheck.CommandText = $"SELECT COUNT(*) FROM PersonGroup{groupId}";
                                checkSize = IntegralUnboxing.ToInt32(cmdCheck.ExecuteScalar());
                            }

                            if (checkSize == 0)
                            {
                                continue;
                            }
                        }

                        using (var insertFilterCommand = connection.CreateCommand())
                        {
                            insertFilterCommand.Transaction = transaction;

                            insertFilterCommand.Parameters.Add("@name", System.Data.DbType.String).Value = groupName;
                            insertFilterCommand.Parameters.Add("@type", System.Data.DbType.Int32).Value = type;
                            insertFilterCommand.Parameters.Add("@rootPersonID", System.Data.DbType.Int32).Value = rootPersonId;

                            insertFilterCommand.Transaction = transaction;

                            // Union groups with four colors store a JSON array such as [3,5,7,9]
                            // and are always frozen. Other groups store a one-item array such as
                            // [12], or NULL when they have no color, and are frozen unless they
                            // are Color groups.
                            if (colors.Count > 0)
                            {
                                insertFilterCommand.CommandText = "INSERT INTO DynamicFilter " +
                                        "([Name], [Type], [RootPersonID], [Colors], [IsFrozen], [UID]) " +
                                        "VALUES (@name, @type, @rootPersonID, @colors, 1, GENERATE_UID());select last_insert_rowid();";

                                insertFilterCommand.Parameters.Add("@colors", System.Data.DbType.String).Value = JsonConvert.SerializeObject(colors);
                            }
                            else
                            {
                                insertFilterCommand.CommandText = "INSERT INTO DynamicFilter " +
                                        "([Name], [Type], [RootPersonID], [Colors], [IsFrozen], [UID]) " +
                                        "VALUES (@name, @type, @rootPersonID, @colors, @isFrozen, GENERATE_UID());select last_insert_rowid();";

                                if (colorValue.HasValue)
                                {
                                    insertFilterCommand.Parameters.Add("@colors", System.Data.DbType.String).Value = JsonConvert.SerializeObject(new int[] { colorValue.Value });
                                }
                                else
                                {
                                    insertFilterCommand.Parameters.Add("@colors", System.Data.DbType.String).Value = DBNull.Value;
                                }

                                insertFilterCommand.Parameters.Add("@isFrozen", System.Data.DbType.Boolean).Value = type != (int)PersonGroupType.Color;
                            }

                            // The trailing last_insert_rowid() makes ExecuteScalar return the new
                            // filter's ID. Null is treated as a failed insert and ends the loop.
                            var result = insertFilterCommand.ExecuteScalar();
                            if (result == null)
                            {
                                hasError = true;
                                break;
                            }

                            filterId = (long)result;
                            using (var cmdCreateTable = connection.CreateCommand())
                            {
                                cmdCreateTable.Transaction = transaction;
                                // Each filter gets its own result table named after its ID,
                                // holding the member person IDs with a ColorIndex.
                                cmdCreateTable.CommandText = $"CREATE TABLE ResultSet_{filterId} (ID INTEGER PRIMARY KEY AUTOINCREMENT, PersonID INTEGER, ColorIndex INTEGER NOT NULL DEFAULT 0, UID TEXT);";
                                cmdCreateTable.ExecuteNonQuery();
                            }

                            using (var cmdCopyIds = connection.CreateCommand())
                            {
                                cmdCopyIds.Transaction = transaction;

                                // 4 = HourglassGroup
                                if ((int)PersonGroupType.Union == type) 
                                {
                                    // Success check
                                    if (4 == subGroupsId.Count)
                                    {
                                        // Members of the FF, FM, MF and MM subgroups get
                                        // ColorIndex 1, 2, 3 and 4 respectively; all other group
                                        // types copy their members with ColorIndex 0.
                                        int colorIndex = 1;
                                        // LOOP
                                        foreach (var id in subGroupsId)
                                        {
                                            cmdCopyIds.CommandText = $"INSERT INTO ResultSet_{filterId} (PersonID, ColorIndex) SELECT ID, {colorIndex} FROM PersonGroup{id}";
                                            colorIndex++;

                                            cmdCopyIds.ExecuteNonQuery();
                                        }
                                    }
                                }
                                else
                                {
                                    cmdCopyIds.CommandText = $"INSERT INTO ResultSet_{filterId} (PersonID, ColorIndex) SELECT ID, 0 FROM PersonGroup{groupId}";
                                    cmdCopyIds.ExecuteNonQuery();
                                }
                            }

                            // FIRST FAMILY RULE
                            if (type == (int)PersonGroupType.Color) 
                            {
                                // OTHER THAN SPECIAL FAMILY GROUPS HAS SIZE = 1
                                if (1 == checkSize) 
                                {
                                    // A one-member Color group becomes a plain person rule per
                                    // member row. For person 17 this gives FilterJson
                                    // {"Type":1,"SchemaVersion":1,"PersonID":17}, FilterSQL SELECT
                                    // 17 AS ID and OrderNum 0.
                                    using (var getIdCommand = connection.CreateCommand())
                                    {
                                        getIdCommand.Transaction = transaction;
                                        getIdCommand.CommandText = $"SELECT ID FROM PersonGroup{groupId};";
                                        using (var reader2 = getIdCommand.ExecuteReader())
                                        {
                                            if (reader2 != null && reader2.HasRows)
                                            {
                                                using (var addFilterRuleCommand = connection.CreateCommand())
                                                {
                                                    addFilterRuleCommand.Transaction = transaction;

                                                    addFilterRuleCommand.CommandText = "INSERT INTO DynamicFilterItem " +
                                                        "([FilterID], [FilterJson], [FilterSQL], [OperationID], [IncludeID], [IncludeFilter], [OrderNum], [ParentItem], [UID]) " +
                                                        "VALUES (@filterId, @filterJson, @filterSql, 1, NULL, 1, @orderNum, NULL, GENERATE_UID())";

                                                    addFilterRuleCommand.Parameters.Add("@filterId", System.Data.DbType.Int32).Value = filterId;
                                                    addFilterRuleCommand.Parameters.Add("@filterJson", System.Data.DbType.String);
                                                    addFilterRuleCommand.Parameters.Add("@filterSql", System.Data.DbType.String);
                                                    addFilterRuleCommand.Parameters.Add("@orderNum", System.Data.DbType.Int32);

                                                    var orderNum = 0;

                                                    // LOOP
                                                    while (reader2.Read()) 
                                                    {
                                                        var pId = reader2.GetInt32(0);
                                                        addFilterRuleCommand.Parameters["@filterJson"].Value = $@"{{""Type"":1,""SchemaVersion"":1,""PersonID"":{pId}}}";
                                                        addFilterRuleCommand.Parameters["@filterSql"].Value = $"SELECT {pId} AS ID";
                                                        addFilterRuleCommand.Parameters["@orderNum"].Value = orderNum;
                                                        orderNum++;

                                                        addFilterRuleCommand.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Color groups never reach the type-based rule block below.
                                    continue;
                                }
                                // SECOND FAMILY RULE
                                else
                                {
                                    // A larger Color group becomes a header rule named after the
                                    // group that draws its members from a dedicated list table.
                                    // The header is inserted first with empty SQL because the
                                    // table name needs the new item ID.
                                    object headerOpId = null;
                                    long headerItemId;

                                    // AND DYNAMIC BASED ON NAME
                                    using (var addFilterRuleCommand = connection.CreateCommand())
                                    {
                                        addFilterRuleCommand.Transaction = transaction;

                                        addFilterRuleCommand.CommandText = "INSERT INTO DynamicFilterItem " +
                                            "([FilterID], [FilterJson], [FilterSQL], [OperationID], [IncludeID], [IncludeFilter], [OrderNum], [ParentItem], [UID]) " +
                                            "VALUES (@filterId, @filterJson, @filterSql, 1, 1, 1, @orderNum, 0, GENERATE_UID()); select last_insert_rowid();";

                                        addFilterRuleCommand.Parameters.Add("@filterId", System.Data.DbType.Int32).Value = filterId;
                                        addFilterRuleCommand.Parameters.Add("@filterJson", System.Data.DbType.String);
                                        addFilterRuleCommand.Parameters.Add("@filterSql", System.Data.DbType.String);
                                        addFilterRuleCommand.Parameters.Add("@orderNum", System.Data.DbType.Int32);

                                        // JsonConvert.ToString quotes and escapes the name, so a
                                        // group named Smith "Jr" is stored as "Smith \"Jr\""
                                        // inside the JSON.
                                        addFilterRuleCommand.Parameters["@filterJson"].Value = "{\"Type\":24,\"SchemaVersion\":1,\"Name\":" + JsonConvert.ToString(groupName) + "}";
                                        addFilterRuleCommand.Parameters["@filterSql"].Value = "";
                                        addFilterRuleCommand.Parameters["@orderNum"].Value = 0;

                                        headerOpId = addFilterRuleCommand.ExecuteScalar();
                                    }

                                    if (headerOpId == null)
                                    {
                                        hasError = true;
                                        break;
                                    }
                                    else
                                    {
                                        // FILL FILTER ID!
                                        headerItemId = (long)headerOpId;
                                        using (var cmdCreateTable = connection.CreateCommand())
                                        {
                                            cmdCreateTable.Transaction = transaction;

                                            // The list table is named after the header item and
                                            // filled with the group's current member IDs, freezing
                                            // membership as it was at conversion time.
                                            cmdCreateTable.CommandText = $"CREATE TABLE FilterItemList_{headerItemId} (ID INTEGER PRIMARY KEY NOT NULL);";
                                            cmdCreateTable.ExecuteNonQuery();

                                            cmdCreateTable.CommandText = $"INSERT INTO FilterItemList_{headerItemId} SELECT ID FROM PersonGroup{groupId}";
                                            cmdCreateTable.ExecuteNonQuery();
                                        }

                                        // UPDATE FILTER SQL
                                        using (var addFilterRuleCommand = connection.CreateCommand())
                                        {
                                            addFilterRuleCommand.Transaction = transaction;

                                            // With the list table in place, the header's FilterSQL
                                            // is set to select from it.
                                            addFilterRuleCommand.CommandText = "UPDATE DynamicFilterItem " +
                                                "SET FilterSQL=@filterSql " +
                                                "WHERE ID=@filterItemId";

                                            addFilterRuleCommand.Parameters.Add("@filterItemId", System.Data.DbType.Int32).Value = headerItemId;
                                            addFilterRuleCommand.Parameters.Add("@filterSql", System.Data.DbType.String).Value = $"SELECT ID FROM FilterItemList_{headerItemId}";

                                            addFilterRuleCommand.ExecuteNonQuery();
                                        }
                                        continue;
                                    }
                                }                                
                            }

                            // Types 1, 2, 3 and Union each get a single rule anchored at
                            // RootPersonID, which is 0 when the column was NULL. Other types keep
                            // only the filter and its result table.
                            if (1 == type || 2 == type || 3 == type || (int)PersonGroupType.Union == type)
                            {
                                using (var addFilterRuleCommand = connection.CreateCommand())
                                {
                                    addFilterRuleCommand.Transaction = transaction;

                                    addFilterRuleCommand.CommandText = "INSERT INTO DynamicFilterItem " +
                                        "([FilterID], [FilterJson], [FilterSQL], [OperationID], [IncludeID], [IncludeFilter], [OrderNum], [ParentItem], [UID]) " +
                                        "VALUES (@filterId, @filterJson, @filterSql, 1, NULL, 1, 0, NULL, GENERATE_UID())";

                                    addFilterRuleCommand.Parameters.Add("@filterId", System.Data.DbType.Int32).Value = filterId;
                                    addFilterRuleCommand.Parameters.Add("@filterJson", System.Data.DbType.String);
                                    addFilterRuleCommand.Parameters.Add("@filterSql", System.Data.DbType.String);

                                    if (1 == type)
                                    {
                                        // Type 1 selects only the root person.
                                        addFilterRuleCommand.Parameters["@filterJson"].Value = $@"{{""Type"":1,""SchemaVersion"":1,""PersonID"":{rootPersonId}}}";
                                        addFilterRuleCommand.Parameters["@filterSql"].Value = $"SELECT {rootPersonId} AS ID";
                                    }
                                    else if (2 == type)
                                    {
                                        addFilterRuleCommand.Parameters["@filterJson"].Value = $@"{{""Generations"":999,""IncludeAllParents"":false,""IncludeAllSpouses"":false,""DescendantsGenerations"":0,""Type"":3,""PersonID"":{rootPersonId},""SchemaVersion"":1}}";
                                        // Type 2 climbs preferred child links from the root for up
                                        // to 999 levels. It treats either partner of a
                                        // relationship as a parent. It then adds each ancestor's
                                        // partners from their preferred relationship, and the
                                        // final UNION removes duplicates.
                                        addFilterRuleCommand.Parameters["@filterSql"].Value = $"WITH RECURSIVE Relatinships_Simple AS(" +
                                            $"SELECT ID AS ID, rl1.Person1ID AS PersonID FROM Relationship rl1 " +
                                            $"UNION ALL " +
                                            $"SELECT ID AS ID, rl2.Person2ID AS PersonID FROM Relationship rl2), " +
                                            $"Ancestors(personId, Level) AS(SELECT {rootPersonId} AS personId, 0 AS Level UNION ALL " +
                                            $"SELECT Relatinships_Simple.PersonID AS personId, Level + 1 FROM Relatinships_Simple " +
                                            $"JOIN ChildRelationship cr1 ON cr1.RelationshipID = Relatinships_Simple.ID AND cr1.Preferred= 1 " +
                                            $"AND Level < 999 + 1 INNER JOIN Ancestors ON cr1.PersonID = Ancestors.personId), AllAncestors AS " +
                                            $"( SELECT personId AS ResultID FROM Ancestors WHERE Level < 999 + 1), AllDirections AS ( " +
                                            $"SELECT ResultID AS cpid, coalesce(lr1.Person2ID, lr2.Person2ID) AS P2, coalesce(lr1.Person1ID, lr2.Person1ID) AS p1 " +
                                            $"FROM AllAncestors JOIN Person on ResultID = Person.ID LEFT JOIN Relationship lr1 ON ResultID = lr1.Person1ID " +
                                            $"AND lr1.ID = Person.PreferredRelID LEFT JOIN Relationship lr2 ON ResultID =lr2.Person2ID AND lr2.ID = Person.PreferredRelID ) " +
                                            $"SELECT P1 AS ID FROM AllDirections WHERE P1 IS NOT NULL UNION SELECT P2 FROM AllDirections WHERE P2 IS NOT NULL " +
                                            $"UNION SELECT cpid FROM AllDirections";
                                    }
                                    else if (3 == type)
                                    {
                                        addFilterRuleCommand.Parameters["@filterJson"].Value = $@"{{""PersonID"":{rootPersonId},""SchemaVersion"":1,""Type"":4}}";
                                        // Type 3 walks down from the root through relationships
                                        // where the current person is either partner. It then adds
                                        // each descendant's partners, and UNION ALL can list a
                                        // person more than once.
                                        addFilterRuleCommand.Parameters["@filterSql"].Value = $"WITH RECURSIVE Children(ChildPersonID, Level) AS " +
                                            $"(SELECT {rootPersonId} as ChildPersonID, 0 as Level UNION ALL SELECT ChildRelationship.PersonID as ChildPersonID, Level + 1 FROM ChildRelationship " +
                                            $"JOIN Relationship ON ChildRelationship.RelationshipID = Relationship.ID " +
                                            $"INNER JOIN Children ON (Relationship.Person1ID=Children.ChildPersonID OR Relationship.Person2ID = Children.ChildPersonID) ) " +
                                            $"SELECT ChildPersonID AS ID from Children " +
                                            $"UNION ALL SELECT Relationship.Person2ID FROM Relationship INNER JOIN Children ON Relationship.Person1ID = Children.ChildPersonID " +
                                            $"UNION ALL SELECT Relationship.Person1ID FROM Relationship INNER JOIN Children ON Relationship.Person2ID = Children.ChildPersonID";
                                    }
                                    else if ((int)PersonGroupType.Union == type)
                                    {
                                        // Union rules store only their JSON description; FilterSQL
                                        // is left null.
                                        addFilterRuleCommand.Parameters["@filterJson"].Value = $@"{{""Generations"":999,""IncludeAllParents"":false,""IncludeAllSpouses"":false,""DescendantsGenerations"":0,""Type"":22,""PersonID"":{rootPersonId},""SchemaVersion"":1}}";
                                        addFilterRuleCommand.Parameters["@filterSql"].Value = null;
                                    }

                                    addFilterRuleCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }

            using (var dropCommand = connection.CreateCommand())
            {
                dropCommand.Transaction = transaction;

                // DROP TABLE IF EXISTS tolerates IDs recorded twice, such as a subgroup listed
                // both on its own and under its Union group, and member tables that do not exist.
                foreach (var groupId in groupIdsToDrop)
                {
                    dropCommand.CommandText = $"DROP TABLE IF EXISTS PersonGroup{groupId}";
                    dropCommand.ExecuteNonQuery();
                }

                dropCommand.CommandText = "DROP TABLE IF EXISTS PersonGroup";
                dropCommand.ExecuteNonQuery();
            }

            // The failure is raised only after all drops have run within the same transaction.
            if (hasError)
            {
                throw new Exception("Migrate of the person groups failed");
            }
        }
    }
}
