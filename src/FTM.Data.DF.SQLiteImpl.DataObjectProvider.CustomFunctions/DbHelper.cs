using System.Data.SQLite;
using System.Reflection;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    public static class DbHelper
    {
        /// <summary>
        /// Binds this instance of a [SQLiteFunction] class to the open connection.
        /// </summary>
        public static void BindFunction(SQLiteConnection connection, SQLiteFunction function)
        {
            connection.BindFunction(function.GetType().GetCustomAttribute<SQLiteFunctionAttribute>(), function);
        }
    }
}
