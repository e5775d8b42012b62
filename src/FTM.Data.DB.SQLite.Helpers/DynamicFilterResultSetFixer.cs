using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite.Helpers
{
    class DynamicFilterResultSetFixer
    {
        public static void FixDynamicFilterResultSet(SQLiteTransaction transaction, SQLiteConnection connection, string fixerScript)
        {
            if (CheckTableHasForeignKey(connection, "DynamicFilterResultSet"))
            {
                using (var trCommand = connection.CreateCommand())
                {
                    trCommand.Transaction = transaction;
                    trCommand.CommandText = fixerScript;
                    trCommand.ExecuteNonQuery();
                }
            }
        }

        public static bool CheckTableHasForeignKey(SQLiteConnection connection, string tableName)
        {
            bool result = false;

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Doubling embedded double quotes keeps the whole name a single quoted
                    // identifier, so a name such as a"b becomes "a""b".
                    command.CommandText = "PRAGMA foreign_key_list(\"" + tableName.Replace("\"", "\"\"") + "\")";

                    var scalarValue = command.ExecuteScalar();
                    // ExecuteScalar returns the first column of the first row, or null when the
                    // table has no foreign keys.
                    if (scalarValue != null && DBNull.Value != scalarValue)
                        result = true;
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
