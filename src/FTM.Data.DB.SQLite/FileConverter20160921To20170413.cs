using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Upgrades a 20160921 file in place to 20170413. The file keeps Password7.
    /// </summary>
    public class FileConverter20160921To20170413 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get
            {
                return new FileDescriptor(20160921, 0);
            }
        }

        public override FileDescriptor Target
        {
            get
            {
                return new FileDescriptor(20170413, 0);
            }
        }

        public override string ConverterPassword => Password7;

        public override void Convert(string filename)
        {
            using (SQLiteConnection newConnection = CreateSQLiteConnection(filename, ConverterPassword))
            {
                newConnection.Open();

                var tr = newConnection.BeginTransaction();
                try
                {
                    // Only these two fixes are inside the transaction. The fact delete, VACUUM and
                    // user_version update run after the commit, so a failure there does not roll
                    // them back.
                    FixSyncTables(newConnection);

                    FixNotes(newConnection);

                    tr.Commit();

                    using (var cmd = newConnection.CreateCommand())
                    {
                        // delete unprocessed families
                        cmd.CommandText = "DELETE FROM Fact WHERE ID IN (SELECT ID FROM Fact WHERE LinkTableID = 7 AND LinkID IN (SELECT ID FROM Relationship WHERE Person1ID IS NULL AND Person2ID IS NULL));";
                        // A fact is deleted only when it links to a relationship whose Person1ID
                        // and Person2ID are both null.
                        cmd.ExecuteNonQuery();
                    }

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
                        cmd.CommandText = "PRAGMA user_version = 20170413";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    try
                    {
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
        }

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
        /// In every Sync_ table that exists, CreateDate and ModifyDate are zeroed in all rows.
        /// Tables that are absent are skipped. Sync_State is only clamped, and Sync_Media is zeroed
        /// and also has LastAttemptDate clamped.
        /// </summary>
        private static void FixSyncTables(SQLiteConnection connection)
        {
            string[] columns = new string[] { "CreateDate", "ModifyDate" };

            string tableName = "Sync_Artifact";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_ArtifactReference";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Citation";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_CitationReference";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Fact";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_FactDelete";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Media";
            if (IsTableExist(connection, tableName))
            {
                SetColumnValuesToZero(connection, tableName, columns);
                CorrectDateTimeValue(connection, tableName, "LastAttemptDate");
            }

            tableName = "Sync_Note";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Person";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Relationship";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Repository";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Setting";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_Source";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);

            tableName = "Sync_State";
            if (IsTableExist(connection, tableName))
                CorrectDateTimeValue(connection, tableName, "TreeModified", "SyncStart", "SyncEnd", "LastSync");

            tableName = "Sync_Weblink";
            if (IsTableExist(connection, tableName))
                SetColumnValuesToZero(connection, tableName, columns);
        }

        public static bool IsTableExist(SQLiteConnection mainConnection, string tableName)
        {
            bool result = false;

            // The name is bound as a parameter. '=' compares with binary collation, so the name
            // must match exactly, including case.
            using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @tableName", mainConnection))
            {
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = cmd.ExecuteReader())
                    result = reader.HasRows;
            }

            return result;
        }

        /// <summary>
        /// On an empty table, ExecuteScalar returns null, which maps to false. The table name is
        /// placed into the SQL as written, so it must be a plain identifier.
        /// </summary>
        public static bool DoesTableContainRecords(SQLiteConnection mainConnection, string tableName)
        {
            bool doesContainRecords = false;

            using (SQLiteCommand cmd = new SQLiteCommand($"select 1 from {tableName} limit 1;", mainConnection))
            {
                object res = cmd.ExecuteScalar();
                doesContainRecords = res != null && !DBNull.Value.Equals(res);
            }

            return doesContainRecords;
        }

        private static void SetColumnValuesToZero(SQLiteConnection mainConnection, string tableName, string[] columns)
        {
            // For example, { "CreateDate", "ModifyDate" } gives "CreateDate=0,ModifyDate=0". There
            // is no WHERE clause, so every row is updated.
            string setCode = String.Join(",", columns.Select(column => column + "=0"));

            using (var cmd = new SQLiteCommand($"UPDATE {tableName} SET {setCode}", mainConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each column is clamped separately. Negative values become 0, and values above 2147483647
        /// become 2147483646, so 3000000000 becomes 2147483646. A value of exactly 2147483647 is
        /// left as it is.
        /// </summary>
        private static void CorrectDateTimeValue(SQLiteConnection mainConnection, string tableName, params string[] columns)
        {
            foreach (string column in columns)
            {
                using (var cmd = new SQLiteCommand(mainConnection))
                {
                    string updateCommand = $"UPDATE {tableName} SET {column} = 0 WHERE {column} < 0";
                    cmd.CommandText = updateCommand;
                    cmd.ExecuteNonQuery();

                    updateCommand = $"UPDATE {tableName} SET {column} = {int.MaxValue - 1} WHERE {column} > {int.MaxValue}";
                    cmd.CommandText = updateCommand;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void FixNotes(SQLiteConnection connection)
        {
            // NULL and the empty string are both treated as missing and get the same category.
            string updateCommand = "UPDATE Note SET Category = '2' WHERE Category IS NULL OR Category = ''";
            using (var cmd = new SQLiteCommand(updateCommand, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
