/*
 * Converts a SQLite file from format 20190522 to 20190614 by dropping every table whose name
 * matches the LIKE pattern ResultSet_% and setting ResultSetIsReady to 0 on all DynamicFilter
 * rows. The table names are read from sqlite_master before any drop. All the statements are then
 * built into one script and run under the caller's transaction. If reading the names fails, the
 * conversion still runs with no drops.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;

// ReSharper disable once IdentifierTypo

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20190522To20190614 : SqLiteSourceFileConverterBase
    {
        protected override int CountOfSyncTables => 15;

        public FileConverter20190522To20190614()
        {
            OldVersion = 20190522;
            NewVersion = 20190614;
        }
        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {            
            var script = new StringBuilder();

            // ReSharper disable once LoopCanBePartlyConvertedToQuery
            foreach (var tableName in GetResultSetTableNames(connection))
            {
                // Embedded double quotes are doubled so the name stays one quoted identifier, e.g.
                // a"b becomes "a""b".
                script.AppendLine($"DROP TABLE \"{tableName.Replace("\"", "\"\"")}\";");
            }

            script.AppendLine("UPDATE DynamicFilter SET ResultSetIsReady = 0;");

            using (var command = connection.CreateCommand())
            {
                // Binding the caller's transaction makes the drops and the update commit or roll
                // back with the rest of the conversion.
                command.Transaction = transaction;
                command.CommandText = script.ToString();
                command.ExecuteNonQuery();
            }
        }

        private static IEnumerable<string> GetResultSetTableNames(SQLiteConnection connection)
        {
            try
            {
                // ToList forces the lazy iterator to run inside this try; without it, a query
                // error would surface later during enumeration, outside the catch.
                return GetResultSetTableNamesInternal(connection).ToList();
            }
            catch
            {
                // ignored
            }

            // On any failure no tables are dropped, and only the DynamicFilter update runs.
            return Enumerable.Empty<string>();
        }

        private static IEnumerable<string> GetResultSetTableNamesInternal(SQLiteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                // In LIKE the underscore matches any single character, so names like ResultSetX
                // match too.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' and name LIKE 'ResultSet_%'";

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
            }
        }
    }
}
