/*
 * Tells whether a table exists by counting matching rows in sqlite_master, or in
 * sqlite_temp_master for temporary tables. The name is passed as a parameter, and the count is
 * unboxed whatever its integer width.
 */
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    public static class SQLiteHelpers
    {
        public static bool IsTableExist(SQLiteConnection connection, string tableName, bool temporary)
        {
            var master = temporary ? "sqlite_temp_master" : "sqlite_master";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT COUNT(*) FROM {master} WHERE type = 'table' AND name = @name";
                command.Parameters.AddWithValue("@name", tableName);
                return IntegralUnboxing.ToInt64(command.ExecuteScalar()) > 0;
            }
        }
    }
}
