/*
 * Rebuilds the per-filter result tables for the older format. First it collects every
 * DynamicFilter ID. For each filter without a ResultSet table, it reads the filter's non-empty
 * item SQL in item order and creates the table. It then fills the table with the person IDs each
 * item's query returns, and marks the filter ready only if it had at least one such query.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.Utils;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// The 20190522 format keeps a ResultSet_&lt;FilterID&gt; table for every DynamicFilter; 20190614 dropped them.
    /// Each missing one is made again and filled by running its filter's items; it is marked ready only where one had a FilterSQL.
    /// </summary>
    public class FileConverter20190614To20190522 : SqLiteSourceFileConverterBase
    {
        protected override int CountOfSyncTables => 15;

        public FileConverter20190614To20190522()
        {
            // The versions run backward: the file goes from the 20190614 format to the older
            // 20190522 one.
            OldVersion = 20190614;
            NewVersion = 20190522;
        }

        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            // All IDs are read first, so the reader is closed before the loop creates and fills
            // tables.
            var filterIds = new List<long>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT ID FROM DynamicFilter ORDER BY ID";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        filterIds.Add(reader.GetInt64(0));
                    }
                }
            }

            foreach (var filterId in filterIds)
            {
                // An existing table is left untouched, so a filter that already has its set keeps
                // it.
                if (SQLiteHelpers.IsTableExist(connection, $"ResultSet_{filterId}", false))
                {
                    continue;
                }

                var filterSqls = new List<string>();
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // NULL or empty FilterSQL rows are skipped, and OrderNum then ID sets the
                    // order in which items add rows.
                    command.CommandText = "SELECT FilterSQL FROM DynamicFilterItem WHERE FilterID = @filterId AND IFNULL(FilterSQL, '') != '' ORDER BY OrderNum, ID";
                    command.Parameters.AddWithValue("@filterId", filterId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            filterSqls.Add(reader.GetString(0));
                        }
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // UID is left null for every row the inserts below add.
                    command.CommandText = $"CREATE TABLE ResultSet_{filterId} (ID INTEGER PRIMARY KEY AUTOINCREMENT, PersonID INTEGER, ColorIndex INTEGER NOT NULL DEFAULT 0, UID TEXT);";
                    command.ExecuteNonQuery();

                    foreach (var filterSql in filterSqls)
                    {
                        // Each item's SQL runs as a subquery whose ID column supplies person IDs.
                        // DISTINCT and the NOT IN check keep one row per person across all items.
                        // For example, items yielding {1,2} and {2,3} leave rows for 1, 2 and 3.
                        command.CommandText = $"INSERT INTO ResultSet_{filterId} (PersonID, ColorIndex) SELECT DISTINCT ID, 0 FROM ({filterSql}) " +
                            $"WHERE ID IS NOT NULL AND ID NOT IN (SELECT PersonID FROM ResultSet_{filterId})";
                        command.ExecuteNonQuery();
                    }

                    // Only a FilterSQL fills the set: one left empty without it (an hourglass, no items) stays not ready.
                    if (filterSqls.Count > 0)
                    {
                        // The same command object is reused, and its CREATE and INSERT texts used
                        // no parameters, so this is its only one.
                        command.CommandText = "UPDATE DynamicFilter SET ResultSetIsReady = 1 WHERE ID = @filterId";
                        command.Parameters.AddWithValue("@filterId", filterId);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
