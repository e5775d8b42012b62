using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.Utils;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using Resources = FTM.Data.DB.SQLite.Properties.Resources;

namespace FTM.Data.DB.SQLite
{
    public abstract class SqLiteSourceFileConverterBase : SQLiteSourceFileConverter
    {
        /// <summary>
        /// Subclasses set these two versions. Source and Target wrap them in FileDescriptors whose
        /// second value is 0.
        /// </summary>
        protected int OldVersion;
        protected int NewVersion;

        public override FileDescriptor Source
        {
            get { return new FileDescriptor(this.OldVersion, 0); }
        }

        public override FileDescriptor Target
        {
            get { return new FileDescriptor(this.NewVersion, 0); }
        }

        public override string ConverterPassword
        {
            get { return Password7; }
        }

        /// <summary>
        /// Holds the last path passed to Convert, so subclass code can read it during
        /// ConvertInternal.
        /// </summary>
        public string SourceFilename { get; set; }

        /// <summary>
        /// Convert runs DoFinalFixer before the commit only when a subclass overrides this to
        /// return true.
        /// </summary>
        protected virtual bool IsFinalConverter
        {
            get { return false; }
        }

        public override void Convert(string filename)
        {
            this.SourceFilename = filename;

            using (var connection = CreateSqLiteConnection(filename, ConverterPassword))
            {
                connection.Open();
                // One transaction covers ConvertInternal and the final fixer, so a failure in
                // either rolls back all of their changes.
                var transaction = connection.BeginTransaction();

                try
                {
                    this.ConvertInternal(transaction, connection);

                    if (IsFinalConverter)
                    {
                        this.DoFinalFixer(transaction, connection);
                    }
                    transaction.Commit();

                    // VACUUM runs after the commit because SQLite does not allow it inside a
                    // transaction.
                    if (IsLastConverter)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "VACUUM";
                            command.ExecuteNonQuery();
                        }
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA user_version = " + this.NewVersion.ToString("00000000");
                        command.ExecuteNonQuery();
                    }
                }
                catch (System.Exception)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (System.Exception)
                    {
                        // ignored: the transaction was already committed when VACUUM or the version failed
                    }

                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
                finally
                {
                    transaction.Dispose();
                }
            }
        }

        public abstract void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection);

        private static SQLiteConnection CreateSqLiteConnection(string filename, string password)
        {
            // Pooling is off so the file is released when the connection is disposed. Foreign key
            // enforcement is off while the conversion scripts run.
            var connectionString = new SQLiteConnectionStringBuilder()
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Normal,
                Pooling = false,
                Password = password,
                ForeignKeys = false,
                DateTimeKind = System.DateTimeKind.Utc,
                DateTimeFormat = SQLiteDateFormats.ISO8601,
                CollateSettings = NextDbUtil.GetCollateSettingsForConnectionString(),
            }.ConnectionString;

            return new SQLiteConnection(connectionString);
        }

        /// <summary>
        /// Yields table names lazily and keeps the reader open until enumeration ends, so callers
        /// materialize the list before they run other commands.
        /// </summary>
        private IEnumerable<string> GetTableList(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
            }
        }

        /// <summary>
        /// Runs each patch SQL whose key names an existing table. Keys are matched case-sensitively
        /// against sqlite_master names, and patches for missing tables are skipped without error.
        /// </summary>
        protected void PatchTableIfExists(SQLiteTransaction transaction, SQLiteConnection connection,
            Dictionary<string, string> tablePatches)
        {
            var tables = GetTableList(connection).ToList();
            foreach (var tp in tablePatches)
            {
                if (tables.Contains(tp.Key))
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = tp.Value;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the general fixer script, then runs the sync fixer only if the sync tables look
        /// complete and in use. It then drops every table that GetAllUnnecessaryTables lists and
        /// updates the dynamic filter schema, all inside the caller's transaction.
        /// </summary>
        private void DoFinalFixer(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.FinalErrorFixer;
                cmd.ExecuteNonQuery();
            }

            if (DoSyncTablesExistAndValid(connection))
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = Resources.FinalSyncErrorFixer;
                    cmd.ExecuteNonQuery();
                }
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.GetAllUnnecessaryTables;
                // Names are collected first because the reader must be closed before the same
                // command can run the DROP statements.
                var tables = new List<string>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }

                foreach (var table in tables)
                {
                    // Embedded double quotes are doubled so each name stays a single quoted
                    // identifier. For example, a"b becomes "a""b".
                    cmd.CommandText = "DROP TABLE \"" + table.Replace("\"", "\"\"") + "\"";
                    cmd.ExecuteNonQuery();
                }
            }

            UpdateTableSchemaForDatabase(transaction, connection);
        }

        protected static bool IsSyncStateTableEmpty(SQLiteConnection connection)
        {
            // Starts at -1 so that a missing Sync_State table or any query error gives false
            // rather than true.
            long cnt = -1;
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT count() FROM Sync_State WHERE TreeID != 0";
                    cnt = IntegralUnboxing.ToInt64(cmd.ExecuteScalar());
                }
            }
            catch
            {
            }

            return cnt == 0;
        }

        protected static int GetSyncTablesCount(SQLiteConnection connection)
        {
            int cnt;

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    // ESCAPE '$' makes the underscore literal, so only names that begin with
                    // "Sync_" are counted. Any error counts as 0 tables.
                    cmd.CommandText =
                        "SELECT count(*) as cnt FROM sqlite_master WHERE type = 'table' and name LIKE 'Sync$_%' ESCAPE '$'";
                    cnt = IntegralUnboxing.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch
            {
                cnt = 0;
            }

            return cnt;
        }

        // ReSharper disable once InconsistentNaming
        protected bool DoSyncTablesExistAndValid(SQLiteConnection connection)
        {
            var cnt = GetSyncTablesCount(connection);
            var emptyStateTable = false;
            // The sync tables count as valid only when exactly CountOfSyncTables of them exist and
            // the state check does not report them empty. A failed state check counts as not
            // empty.
            if (cnt == this.CountOfSyncTables)
            {
                emptyStateTable = IsSyncStateTableEmpty(connection);
            }

            return cnt == this.CountOfSyncTables && !emptyStateTable;
        }

        /// <summary>
        /// Runs the DropSyncTables resource script inside the given transaction.
        /// </summary>
        protected void DoDropSyncTables(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = Resources.DropSyncTables;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passes the DynamicFilterResultSetFixer resource script to the shared fixer, inside the
        /// same transaction.
        /// </summary>
        protected void UpdateTableSchemaForDatabase(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            Helpers.DynamicFilterResultSetFixer.FixDynamicFilterResultSet(transaction, connection,
                Resources.DynamicFilterResultSetFixer);
        }

        /// <summary>
        /// The number of Sync_ tables that a subclass's schema expects. DoSyncTablesExistAndValid
        /// compares the live count against it.
        /// </summary>
        protected abstract int CountOfSyncTables { get; }
    }
}
