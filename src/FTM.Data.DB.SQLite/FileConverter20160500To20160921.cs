/*
 * Upgrades an SQLite tree file from format 20160500 to 20160921 and, when a sync database is
 * named, merges it into Sync_ tables of the main file. Convert opens the file with
 * ConverterPassword and re-keys it to Password7. It then runs the resource upgrade script in a
 * transaction, optionally vacuums, and stamps user_version. CheckAndUpdateSyncBase attaches the
 * sync file as OLD_SYNC, uses the Fix helpers to clamp its dates to years 1970 through 2037, and
 * copies each table across with dates turned into Unix seconds. The sync file is deleted only
 * after the connection is closed and the merge has finished without error.
 */
using System;
using System.Data.Common;
using System.IO;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using System.Data.SQLite;
using System.Data;
using FTM.Data.DB.SQLite.Properties;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Source and Target give the format pair this converter bridges;
    /// FileConverter20160921To20160500 performs the reverse step with the two keys swapped.
    /// </summary>
    public class FileConverter20160500To20160921 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get
            {
                return new FileDescriptor(20160500, 0);
            }
        }

        public override FileDescriptor Target
        {
            get
            {
                return new FileDescriptor(20160921, 0);
            }
        }

        /// <summary>
        /// The file must still carry this key on entry; Convert re-keys it to Password7, the key
        /// the reverse converter opens it with.
        /// </summary>
        public override string ConverterPassword => Password6;

        public override void Convert(string filename)
        {
            // Set only once every step, including the sync merge, has run without throwing; it
            // gates deletion of the sync file after the connection is closed.
            bool isSyncBaseConverted = false;
            using (SQLiteConnection newConnection = CreateSQLiteConnection(filename, ConverterPassword))
            {
                newConnection.Open();

                using (SQLiteCommand cmd = newConnection.CreateCommand())
                {
                    // Re-encrypts the file with the new key before any schema change, so
                    // everything written later in Convert is under Password7.
                    cmd.CommandText = String.Format("PRAGMA rekey = '{0:S}'", Password7);
                    cmd.ExecuteNonQuery();
                }

                var tr = newConnection.BeginTransaction();
                try
                {
                    using (var cmd = newConnection.CreateCommand())
                    {
                        cmd.Transaction = tr;
                        cmd.CommandText = Resources.SQL20160317To20160425;
                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();

                    // SQLite cannot VACUUM inside an open transaction, so this follows the commit;
                    // it runs only when IsLastConverter is set.
                    if (IsLastConverter)
                    {
                        using (SQLiteCommand cmd = newConnection.CreateCommand())
                        {
                            cmd.CommandText = "VACUUM";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    using (var cmd = newConnection.CreateCommand())
                    {
                        // Stamps the target format number so code that reads user_version sees
                        // 20160921.
                        cmd.CommandText = "PRAGMA user_version = 20160921";
                        cmd.ExecuteNonQuery();
                    }

                    // Runs after the main commit, so a failure here leaves the upgraded schema and
                    // new key in place; the exception still reaches the caller and
                    // isSyncBaseConverted stays false.
                    CheckAndUpdateSyncBase(newConnection);

                    isSyncBaseConverted = true;
                }
                catch (Exception)
                {
                    try
                    {
                        // Rollback throws when the failure came after tr.Commit, since the
                        // transaction is already finished; that error is discarded so the original
                        // exception is the one rethrown.
                        tr.Rollback();
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                finally
                {
                    tr.Dispose();
                }
            }

            // Runs after the using block has closed the connection and with it the OLD_SYNC
            // attachment, so the file is no longer held open. SyncFilename has had \r and \n
            // removed by CheckAndUpdateSyncBase whenever the cleaned name existed.
            if (isSyncBaseConverted && !string.IsNullOrEmpty(SyncFilename) && File.Exists(SyncFilename))
            {
                File.Delete(SyncFilename);
            }
        }

        /// <summary>
        /// Pooling is off, so disposing the connection really closes the file rather than parking
        /// it in a pool. Foreign keys are not enforced while the scripts run, and DateTime values
        /// are read as UTC.
        /// </summary>
        private static SQLiteConnection CreateSQLiteConnection(string filename, string password)
        {
            var sb = new SQLiteConnectionStringBuilder
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                JournalMode = SQLiteJournalModeEnum.Memory,
                SyncMode = SynchronizationModes.Off,
                Pooling = false,
                Password = password,
                ForeignKeys = false,
                DateTimeKind = DateTimeKind.Utc,
                CollateSettings = NextDbUtil.GetCollateSettingsForConnectionString()
            };
            var connection = new SQLiteConnection(sb.ConnectionString);
            return connection;
        }

        /// <summary>
        /// Does nothing unless SyncFilename names an existing file. Otherwise it attaches that file
        /// as OLD_SYNC, runs the sync schema script and copies each old table in one transaction.
        /// Every date column is converted with strftime('%s') to whole seconds since 1970-01-01
        /// UTC.
        /// </summary>
        private void CheckAndUpdateSyncBase(SQLiteConnection mainConnection)
        {
            // The existence test strips \r and \n itself, because SyncFilename is only cleaned
            // just below.
            if (!string.IsNullOrEmpty(SyncFilename) && File.Exists(SyncFilename.Replace("\r", "").Replace("\n", "")))
            {
                try
                {
                    //SyncFilename passed to the converter can contain \r or \n
                    SyncFilename = SyncFilename.Replace("\r", "");
                    SyncFilename = SyncFilename.Replace("\n", "");

                    // ATTACH comes before BeginTransaction because SQLite rejects ATTACH inside a
                    // transaction; the file path is bound as the @syncFile parameter.
                    using (var attachCommand = new SQLiteCommand($"ATTACH DATABASE @syncFile AS [OLD_SYNC] KEY \"{Password3}\"", mainConnection))
                    {
                        attachCommand.Parameters.AddWithValue("@syncFile", SyncFilename);
                        attachCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                var tr = mainConnection.BeginTransaction();
                try
                {
                    int tableCount = 0;
                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // Counts user tables in the attached file, leaving out SQLite's internal
                        // sqlite_sequence table.
                        cmd.CommandText = "SELECT count(*) as cnt FROM OLD_SYNC.sqlite_master WHERE type = 'table' and name != 'sqlite_sequence'";
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader != null && reader.HasRows)
                            {
                                if (reader.Read())
                                {
                                    tableCount = reader.GetInt32(0);
                                }
                            }
                        }
                    }

                    // A sync file with no tables yields nothing to copy. The method returns and
                    // finally disposes the uncommitted transaction, but Convert still marks the
                    // sync base as converted, so the empty file is deleted.
                    if (tableCount == 0)
                    {
                        return;
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // Runs the sync schema script from resources ahead of the copies, which
                        // all target Sync_ tables in the main file.
                        cmd.CommandText = Resources.SyncSQL20160317To20160425;
                        cmd.ExecuteNonQuery();
                    }

                    // Clamps CreateDate and ModifyDate before copying, so strftime('%s') below
                    // yields values from 0 to 2145830400. Example: a ModifyDate of 1899-12-30
                    // becomes 1970-01-01 and copies as 0; a date in 2100 becomes 2037-12-31 and
                    // copies as 2145830400.
                    FixOldSyncTableCreateAndModifyDate("Person", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Artifact", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("ArtifactReference", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Citation", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("CitationReference", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Fact", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("FactDelete", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Media", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Note", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Relationship", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Repository", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Setting", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Source", mainConnection);
                    FixOldSyncTableCreateAndModifyDate("Weblink", mainConnection);

                    // Applies the same clamping to the extra date columns that Media and State
                    // carry.
                    FixOldSyncTableField("Media", "LastAttemptDate", mainConnection);
                    FixOldSyncTableField("State", "LastSync", mainConnection);
                    FixOldSyncTableField("State", "SyncStart", mainConnection);
                    FixOldSyncTableField("State", "SyncEnd", mainConnection);
                    FixOldSyncTableField("State", "TreeModified", mainConnection);

                    // A failure of the first insert for any reason, not only a missing column,
                    // falls through to the NULL variant. If that variant also fails, the exception
                    // reaches the outer catch and the transaction is rolled back.
                    try
                    {
                        using (var cmd = mainConnection.CreateCommand())
                        {
                            //Added column FamilySearchId
                            cmd.CommandText = "INSERT INTO Sync_Person SELECT FtmId, AmtId, FamilySearchId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Person";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {
                        //Column FamilySearchId does not exist. We'll provide the old behavior

                        using (var cmd = mainConnection.CreateCommand())
                        {
                            // Neither Sync_Person insert lists its columns, so both rely on
                            // Sync_Person's column order matching the SELECT, with NULL in the
                            // FamilySearchId position here.
                            cmd.CommandText = "INSERT INTO Sync_Person SELECT FtmId, AmtId, NULL, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Person";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Relationship(FtmId, AmtId, PersonId, OtherId, OwnerId, Type , CreateDate, ModifyDate) SELECT FtmId, AmtId, PersonId, OtherId, OwnerId, Type, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Relationship";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Fact(FtmId, AmtId, OwnerId, CreateDate, ModifyDate) SELECT FtmId, AmtId, OwnerId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Fact";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_FactDelete(FtmId, AmtId, OwnerId, CreateDate, ModifyDate) SELECT FtmId, AmtId, OwnerId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.FactDelete";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Weblink(FtmId, AmtId, OwnerId, CreateDate, ModifyDate) SELECT FtmId, AmtId, OwnerId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Weblink";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Note(FtmId, AmtId, OwnerId, OwnerType, IsResearchNote, IsPrivate, CreateDate, ModifyDate) SELECT FtmId, AmtId, OwnerId, OwnerType, IsResearchNote, IsPrivate, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Note";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Repository(FtmId, AmtId, CreateDate, ModifyDate) SELECT FtmId, AmtId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Repository";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Source(FtmId, AmtId, CreateDate, ModifyDate) SELECT FtmId, AmtId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Source";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // GROUP BY FtmId keeps one row per FtmId, with SQLite taking the other
                        // columns from one row of each group, so duplicate FtmIds in the old table
                        // collapse to a single citation.
                        cmd.CommandText = "INSERT INTO Sync_Citation(FtmId, AmtId, OwnerId, CitationId, CreateDate, ModifyDate) SELECT DISTINCT FtmId, AmtId, OwnerId, CitationId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Citation GROUP BY FtmId";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // Same one-row-per-FtmId collapse as for citations.
                        cmd.CommandText = "INSERT INTO Sync_CitationReference(FtmId, AmtId, PersonId, FactId, CitationId, CreateDate, ModifyDate) SELECT FtmId, AmtId, PersonId, FactId, CitationId, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.CitationReference GROUP BY FtmId";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_Artifact(FtmId, AmtId, Size, CreateDate, ModifyDate) SELECT FtmId, AmtId, Size, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Artifact";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Sync_ArtifactReference(FtmId, AmtId, PersonId, OwnerId, Type, CreateDate, ModifyDate) SELECT FtmId, AmtId, PersonId, OwnerId, Type, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.ArtifactReference";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // LastAttemptDate is converted to seconds alongside CreateDate and
                        // ModifyDate; it was clamped earlier by FixOldSyncTableField.
                        cmd.CommandText = "INSERT INTO Sync_Media(Path, State, Attempts, AMTId, LastAttemptDate, DownloadUrl, UserDocStoreFileId, FtmMediaId, EndpointType, CreateDate, ModifyDate) SELECT Path, State, Attempts, AMTId, strftime('%s',LastAttemptDate), DownloadUrl, UserDocStoreFileId, FtmMediaId, EndpointType, strftime('%s',CreateDate), strftime('%s',ModifyDate) FROM OLD_SYNC.Media";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // Like the Sync_Person insert, this has no column list, so Sync_Setting's
                        // columns must follow ID, Name, StringValue, CreateDate, ModifyDate in
                        // that order.
                        cmd.CommandText = "INSERT INTO Sync_Setting SELECT ID, Name, StringValue, strftime('%s', CreateDate), strftime('%s', ModifyDate) FROM OLD_SYNC.Setting";
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = mainConnection.CreateCommand())
                    {
                        // Resets any State date whose year is unreadable or not after 1970 to
                        // 1970-01-01, so the min() and strftime calls below see a valid date
                        // string.
                        cmd.CommandText = "UPDATE OLD_SYNC.State SET TreeModified = datetime('1970-01-01')  WHERE(strftime('%Y', TreeModified) IS NULL) OR CAST(strftime('%Y', TreeModified) as INTEGER) <= 1970;";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "UPDATE OLD_SYNC.State SET SyncStart = datetime('1970-01-01')  WHERE(strftime('%Y', SyncStart) IS NULL) OR CAST(strftime('%Y', SyncStart) as INTEGER) <= 1970;";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "UPDATE OLD_SYNC.State SET SyncEnd = datetime('1970-01-01')  WHERE(strftime('%Y', SyncEnd) IS NULL) OR CAST(strftime('%Y', SyncEnd) as INTEGER) <= 1970;";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "UPDATE OLD_SYNC.State SET LastSync = datetime('1970-01-01')  WHERE(strftime('%Y', LastSync) IS NULL) OR CAST(strftime('%Y', LastSync) as INTEGER) <= 1970;";
                        cmd.ExecuteNonQuery();

                        // TreeModified receives the earlier of LastSync and TreeModified. min()
                        // compares them as text, which gives chronological order when both use the
                        // same YYYY-MM-DD form. Example: LastSync 2016-05-01 and TreeModified
                        // 2016-06-10 store the seconds of 2016-05-01.
                        cmd.CommandText = "INSERT INTO Sync_State(FileId, FtmId, TreeId, TreeName,  TreeRights, LocaleId, TreeModified, SyncStatus, SyncType, SyncStart, SyncEnd, LastSync, ErrorCode, ErrorMessage, IsSyncing, HintsSyncState) SELECT FileId, FtmId, TreeId, TreeName,  TreeRights, LocaleId, strftime('%s',min(LastSync, TreeModified)), SyncStatus, SyncType, strftime('%s',SyncStart), strftime('%s',SyncEnd), strftime('%s',LastSync), ErrorCode, ErrorMessage, IsSyncing, HintsSyncState FROM OLD_SYNC.State";
                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();
                }
                catch (Exception)
                {
                    // Undoes this transaction's work and rethrows, which keeps isSyncBaseConverted
                    // false in Convert, so the sync file is not deleted.
                    tr.Rollback();
                    throw;
                }
                finally
                {
                    tr.Dispose();
                }
            }
        }

        /// <summary>
        /// Applies the year clamp of FixOldSyncTableField to both standard date columns of one
        /// OLD_SYNC table.
        /// </summary>
        private void FixOldSyncTableCreateAndModifyDate(string tableName, SQLiteConnection mainConnection)
        {
            FixOldSyncTableField(tableName, "CreateDate", mainConnection);
            FixOldSyncTableField(tableName, "ModifyDate", mainConnection);
        }

        /// <summary>
        /// Runs two UPDATEs on OLD_SYNC.{tableName}. Years that are unreadable or at most 1970
        /// become 1970-01-01, years above 2037 become 2037-12-31, and others are untouched. Table
        /// and column names are spliced into the SQL text, so only plain identifiers like the fixed
        /// names passed above fit.
        /// </summary>
        private void FixOldSyncTableField(string tableName, string field, SQLiteConnection mainConnection)
        {
            RunFixCommand(tableName, mainConnection, $"UPDATE OLD_SYNC.{tableName} SET {field} = datetime('1970-01-01')  WHERE(strftime('%Y', {field}) IS NULL) OR CAST(strftime('%Y', {field}) as INTEGER) <= 1970");
            RunFixCommand(tableName, mainConnection, $"UPDATE OLD_SYNC.{tableName} SET {field} = datetime('2037-12-31')  WHERE(strftime('%Y', {field}) NOT NULL) AND CAST(strftime('%Y', {field}) as INTEGER) > 2037");
        }

        private void RunFixCommand(string tableName, SQLiteConnection mainConnection, string command)
        {
            using (var cmd = mainConnection.CreateCommand())
            {
                cmd.CommandText = command;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
