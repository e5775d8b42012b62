/*
 * Records the row changes made during one transaction into the Journal table. The constructor
 * checks that Journal and Versions exist and that Versions holds exactly one row. It then binds
 * the custom function, reads the version values, creates a temporary changes table and adds
 * temporary triggers to every listed table that exists. The triggers write insert, delete and
 * update rows into the temporary table, using PROCESS_A_COMPACT_OPERATION_FUNC to build the values
 * text. Dispose copies the collected rows into Journal and then drops the table and triggers, so
 * it must run while the connection and transaction are still open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions;

namespace FTM.Data.DB.SQLite.Journaling
{
    internal class TriggersJournalContext : IDisposable
    {
        /// <summary>
        /// This is the UTC zero point used by ConvertToUnixTime.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Tracking starts here. If the preconditions fail, the object stays inactive and Dispose
        /// only clears its references.
        /// </summary>
        public TriggersJournalContext(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            _transaction = transaction;
            _connection = connection;
            Init();
        }

        private void Init()
        {
            // Any failed check returns silently and leaves _isStarted false. GetRecordsCount
            // returns 0 on error, so an unreadable Versions table also disables tracking.
            if (!this.IsTableExists("Journal") || !IsTableExists("Versions") || GetRecordsCount("Versions") != 1)
                return;

            // The function is registered by type and bound to this connection. This must happen
            // before CreateChangesTable, whose script and triggers call
            // PROCESS_A_COMPACT_OPERATION_FUNC.
            SQLiteFunction.RegisterFunction(typeof(ProcessCompactOperation));
            DbHelper.BindFunction(_connection, new ProcessCompactOperation());

            ReadVersions();

            StartTrackingDbChanges();
            // This is set only after setup succeeds. If StartTrackingDbChanges throws, it has
            // already cleaned up, and Dispose will not try to copy.
            _isStarted = true;
        }

        private void ReadVersions()
        {
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.CommandText = "SELECT InternalVersion, Version FROM Versions";

                using (var reader = command.ExecuteReader())
                {
                    // A null reader and an empty result are treated alike. The loop keeps the last
                    // row's values, but Init has already required exactly one row.
                    if (reader?.HasRows != true)
                        throw new Exception("Journal corrupted");

                    while (reader.Read())
                    {
                        _internalVersion = reader.GetInt64(0);
                        _version = reader.GetString(1);
                    }
                }
            }
        }

        /// <summary>
        /// Counts matching entries in sqlite_master using a bound parameter. Any error yields
        /// false, so the table is treated as missing.
        /// </summary>
        private bool IsTableExists(string tableName)
        {
            try
            {
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.CommandText = @"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' and name = @tableName";
                    command.Parameters.AddWithValue("@tableName", tableName);

                    return (long)command.ExecuteScalar(CommandBehavior.SingleRow) > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The table name is concatenated into the SQL, and any error yields 0.
        /// </summary>
        private long GetRecordsCount(string tableName)
        {
            try
            {
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.CommandText = @"SELECT COUNT(*) FROM " + tableName;

                    return Convert.ToInt64(command.ExecuteScalar(CommandBehavior.SingleRow));
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Convert.ToInt64 rounds to the nearest whole second, so 1970-01-02 00:00:00.4 UTC gives
        /// 86400.
        /// </summary>
        static long ConvertToUnixTime(DateTime dt)
        {
            return Convert.ToInt64(dt.Subtract(UnixEpoch).TotalSeconds);
        }

        /// <summary>
        /// If either step fails, cleanup drops the table and any triggers created so far before the
        /// exception is rethrown. The drops use IF EXISTS, so partial setup is handled.
        /// </summary>
        private void StartTrackingDbChanges()
        {
            try
            {
                CreateChangesTable();

                CreateTrackingTriggers();
            }
            catch (Exception)
            {
                CleanUpTracking();
                throw;
            }
        }

        /// <summary>
        /// The finally block removes the tracking objects even when the copy fails, while the
        /// copy's exception still propagates.
        /// </summary>
        private void StopTrackingDbChanges()
        {
            try
            {
                CopyChangesFromDbTrackedChanges();
            }
            finally
            {
                CleanUpTracking();
            }
        }

        private void CleanUpTracking()
        {
            DropChangesTable();

            DeleteTrackingTriggers();
        }

        public void Dispose()
        {
            if (_isStarted)
            {
                StopTrackingDbChanges();
            }
            _transaction = null;
            _connection = null;
        }

        /// <summary>
        /// Every row collected by the triggers becomes one Journal row. OperationType maps to Type
        /// and NewValues maps to ValuesData, while OldValues and TableID are not copied. ORDER BY
        /// ROWID keeps the rows in the order the triggers fired.
        /// </summary>
        private void CopyChangesFromDbTrackedChanges()
        {
            using (var command = CreateCommand())
            {
                command.Transaction = _transaction;

                command.CommandText = "INSERT INTO Journal (Version, InternalVersion, Time, Type, TableName, OID, ValuesData) "
                    + "SELECT ? as Version, ? as InternalVersion, ? as Time, OperationType as Type, TableName, OID, NewValues "
                    + "FROM Converter_Document_Changes ORDER BY ROWID";

                // The ? placeholders bind by position: version, internal version, then time. All
                // rows from one transaction share a single timestamp.
                command.Parameters.Add(new SQLiteParameter { Value = _version});
                command.Parameters.Add(new SQLiteParameter { Value = _internalVersion });
                command.Parameters.Add(new SQLiteParameter { Value = ConvertToUnixTime(DateTime.UtcNow)});

                command.ExecuteNonQuery();
            }
        }

        private void CreateChangesTable()
        {
            using (var command = CreateCommand())
            {
                // The function is first called with RESET, and then the temporary table is
                // created. A temporary table is visible only to this connection.
                command.CommandText = @"SELECT PROCESS_A_COMPACT_OPERATION_FUNC('RESET', '0000000000');
                    CREATE TEMPORARY TABLE IF NOT EXISTS Converter_Document_Changes(
                        ID INTEGER PRIMARY KEY AUTOINCREMENT,
                        TableName NVARCHAR(25),
                        TableID INT NOT NULL, 
                        OperationType INTEGER, 
                        OID TEXT, 
                        OldValues TEXT NULL, 
                        NewValues TEXT NULL);
                        ";

                command.ExecuteNonQuery();
            }
        }
        private void DropChangesTable()
        {
            using (var command = CreateCommand())
            {
                // The order is the reverse of creation: drop the table, then call RESET.
                command.CommandText = @"DROP TABLE IF EXISTS Converter_Document_Changes;
                    SELECT PROCESS_A_COMPACT_OPERATION_FUNC('RESET', '0000000000');
                    ";

                command.ExecuteNonQuery();
            }
        }

        private void CreateTrackingTriggers()
        {
            // Tables that do not exist in this database are skipped, and every trigger gets table
            // id 0.
            foreach (var tableName in _tables.Concat(_syncTables))
                if (IsTableExists(tableName))
                    CreateTrackingTriggerForTable(tableName, 0);
        }

        /// <summary>
        /// Builds one multi-statement script containing an INSERT trigger, a DELETE trigger, one
        /// BEFORE UPDATE trigger per column and one AFTER UPDATE trigger. For a table with columns
        /// ID and Name, newValuesList is 'ID', new.ID, 'Name', new.Name.
        /// </summary>
        private void CreateTrackingTriggerForTable(string tableName, int tableId)
        {
            using (var command = CreateCommand())
            {
                StringBuilder builderCommand = new StringBuilder();

                // get list of columns in a table
                var columnList = ColumnListForTable(tableName, command);

                // INSERT trigger
                var newValuesList = string.Join(", ", columnList.Select(columnName => "'" + columnName + "', new." + columnName));
                // The doubled braces in the format produce a literal '{}' for the empty side.
                // OperationType is 1 for insert, 2 for delete and 3 for update.
                builderCommand.AppendFormat(insertTriggerQueryFormat, tableName, tableId, newValuesList);

                // DELETE trigger
                var oldValuesList = string.Join(", ", columnList.Select(columnName => "'" + columnName + "', old." + columnName));
                builderCommand.AppendFormat(deleteTriggerQueryFormat, tableName, tableId, oldValuesList);

                // UPDATE columns triggers
                foreach (var columnName in columnList)
                    builderCommand.AppendFormat(updateColumnTriggerQueryFormat, tableName, columnName);

                // after UPDATE trigger
                builderCommand.AppendFormat(afterUpdateColumnTriggerQueryFormat, tableName, tableId);

                command.CommandText = builderCommand.ToString();
                command.ExecuteNonQuery();
            }
        }

        private void DeleteTrackingTriggers()
        {
            // Uses the same table list as creation. Column names are read again at drop time, so
            // they must still match the ones used to name the per-column triggers.
            foreach (var tableName in _tables.Concat(_syncTables))
                if (IsTableExists(tableName))
                    DropTrackingTriggerForTable(tableName);
        }

        private void DropTrackingTriggerForTable(string tableName)
        {
            using (var command = CreateCommand())
            {
                StringBuilder builderCommand = new StringBuilder();

                // These names must match the ones produced by the trigger format constants.
                builderCommand.AppendFormat("DROP TRIGGER IF EXISTS Converter_Changes_{0}_INSERT;", tableName);
                builderCommand.AppendFormat("DROP TRIGGER IF EXISTS Converter_Changes_{0}_DELETE;", tableName);
                builderCommand.AppendFormat("DROP TRIGGER IF EXISTS Converter_Changes_{0}_UPDATE_AFTER;", tableName);
                // get list of columns in a table
                foreach (var columnName in ColumnListForTable(tableName, command))
                    builderCommand.AppendFormat("DROP TRIGGER IF EXISTS Converter_Changes_{0}_{1}_UPDATE;", tableName, columnName);

                command.CommandText = builderCommand.ToString();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Every command is attached to the current transaction. If that assignment throws, the
        /// command is disposed before the exception is rethrown.
        /// </summary>
        private SQLiteCommand CreateCommand()
        {
            var command = _connection.CreateCommand();
            try
            {
                command.Transaction = _transaction;
                return command;
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reuses the caller's command when one is given and disposes only a command it created
        /// itself. Because this overwrites the shared command's CommandText, the trigger methods
        /// set CommandText again afterwards.
        /// </summary>
        private IList<string> ColumnListForTable(string tableName, SQLiteCommand externalCommand = null)
        {
            SQLiteCommand command = externalCommand ?? CreateCommand();
            try
            {
                // The table name is not quoted here, and the values come from the fixed lists.
                // Column 1 of table_info holds the column name.
                command.CommandText = "pragma table_info(" + tableName + ")";
                var columnList = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columnList.Add(reader.GetString(1));
                    }
                }
                return columnList;
            }
            finally
            {
                if (externalCommand == null)
                    command?.Dispose();
            }
        }

        private SQLiteTransaction _transaction;
        private SQLiteConnection _connection;
        /// <summary>
        /// This flag is true only after full setup and decides whether Dispose copies and cleans
        /// up.
        /// </summary>
        private bool _isStarted;
        /// <summary>
        /// Read from Versions and stamped on every Journal row.
        /// </summary>
        private string _version;
        private long _internalVersion;
        /// <summary>
        /// The placeholders are {0} for the table, {1} for the table id and {2} for the
        /// column/value pairs. The trigger fires after the insert, so new.ID holds the stored ID.
        /// </summary>
        private const string insertTriggerQueryFormat = @"CREATE TEMP TRIGGER Converter_Changes_{0}_INSERT AFTER INSERT ON main.{0} 
                BEGIN 
                    INSERT INTO Converter_Document_Changes(TableName, TableID, OperationType, OID, OldValues, NewValues) 
                    SELECT '{0}' as TableName, {1:D} as TableID, 1 as OperationType, new.ID as OID, '{{}}' as OldValues, 
                    PROCESS_A_COMPACT_OPERATION_FUNC('INSERT', {2}) as NewValues; 
                END;
                ";
        /// <summary>
        /// The trigger fires before the delete so the old row can still be read. It also calls the
        /// function with DELETE and the row's ID.
        /// </summary>
        private const string deleteTriggerQueryFormat = @"CREATE TEMP TRIGGER Converter_Changes_{0}_DELETE BEFORE DELETE ON main.{0}
                        BEGIN 
                            INSERT INTO Converter_Document_Changes(TableName, TableID, OperationType, OID, OldValues, NewValues) 
                            SELECT '{0}' as TableName, {1:D} as TableID, 2 as OperationType, old.ID as OID, 
                            PROCESS_A_COMPACT_OPERATION_FUNC('INSERT', {2}) as OldValues, '{{}}' as NewValues; 
                            SELECT PROCESS_A_COMPACT_OPERATION_FUNC('DELETE', 'ID', old.ID); 
                        END;
                        ";
        /// <summary>
        /// The placeholders are {0} for the table and {1} for the column.
        /// </summary>
        private const string updateColumnTriggerQueryFormat = @"CREATE TEMP TRIGGER Converter_Changes_{0}_{1}_UPDATE BEFORE UPDATE OF {1} ON main.{0} 
                        BEGIN 
                            SELECT PROCESS_A_COMPACT_OPERATION_FUNC('CONTINUE', new.ID, '{1}', new.{1}, old.{1}) WHERE old.{1} IS NOT new.{1}; 
                        END;
                        ";
        /// <summary>
        /// The END_OLD and END calls supply the old and new values text for the single update row.
        /// </summary>
        private const string afterUpdateColumnTriggerQueryFormat = @"CREATE TEMP TRIGGER Converter_Changes_{0}_UPDATE_AFTER AFTER UPDATE ON main.{0} 
                        BEGIN 
                            INSERT INTO Converter_Document_Changes(TableName, TableID, OperationType, OID, OldValues, NewValues) 
                            SELECT '{0}' as TableName, {1} as TableID, 3 as OperationType, new.ID as OID, 
                                PROCESS_A_COMPACT_OPERATION_FUNC('END_OLD', new.ID, '{0}', NULL) as OldValues, 
                                PROCESS_A_COMPACT_OPERATION_FUNC('END', new.ID, '{0}', NULL) as NewValues 
                                    WHERE PROCESS_A_COMPACT_OPERATION_FUNC('CHECK_UPDATE_DATA_EXISTS', new.ID); 
                        END;
                        ";

        /// <summary>
        /// The tracked tables; any that are absent are skipped in both setup and cleanup.
        /// </summary>
        private List<string> _tables = new List<string> { "ChildRelationship",
            "MediaFile",
            "Place",
            "SourceLink",
            "Deleted",
            "MediaLink",
            "Publication",
            "Tag",
            "Fact",
            "Note",
            "Relationship",
            "TagLink",
            "FactType",
            "Person",
            "Repository",
            "Task",
            "HistoryList",
            "PersonExternal",
            "Setting",
            "WebLink",
            "MasterSource",
            "Source",
            "ChangeMacroCommand",
            "ChangeCommand",
            "DynamicFilterItem",
            "DynamicFilter",
            "Watermark",
            "DnaMatch",
            "MediaFileOriginal",
            "FamilySearchMatches",
            "DynamicFilterResultSet"};

        /// <summary>
        /// Sync tables are tracked the same way, after the main tables.
        /// </summary>
        private List<string> _syncTables = new List<string> { "Sync_FactDelete",
            "Sync_Weblink",
            "Sync_Note",
            "Sync_Repository",
            "Sync_Source",
            "Sync_Citation",
            "Sync_CitationReference",
            "Sync_Artifact",
            "Sync_ArtifactReference",
            "Sync_State",
            "Sync_Setting",
            "Sync_Media",
            "Sync_Fact",
            "Sync_Relationship",
            "Sync_Person"};

    }
}
