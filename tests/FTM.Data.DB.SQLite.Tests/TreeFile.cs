using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite.Tests
{
    /// <summary>
    /// Makes encrypted tree files from SQL text and reads them back.
    /// </summary>
    internal static class TreeFile
    {
        static TreeFile()
        {
            // The library's SQL functions are registered as soon as a converter is first used.
            RuntimeHelpers.RunClassConstructor(typeof(SQLiteSourceFileConverter).TypeHandle);
        }

        public static string Password(int number)
        {
            // Reads the private static string field named Password plus the number, for example
            // Password7; for a number with no such field GetField returns null and the call throws
            // NullReferenceException.
            return (string)typeof(SQLiteSourceFileConverter)
                .GetField("Password" + number, BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null);
        }

        public static string NewFolder()
        {
            // A fresh GUID folder for each call keeps one test's tree and sync file apart from
            // another's.
            var folder = Path.Combine(Path.GetTempPath(), "ftm-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Data(string name)
        {
            // Fixture SQL is read from the Data folder beside the test assembly.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name));
        }

        public static string Create(string path, int version, string password, string sql)
        {
            using (var connection = Open(path, password))
            {
                // user_version is set after the setup SQL, in the same batch; the rekey test
                // compares it with the converter's target version.
                Execute(connection, sql + $";PRAGMA user_version = {version};");
            }

            return path;
        }

        public static SQLiteConnection Open(string path, string password)
        {
            // Pooling is off so that disposing a connection releases the file, letting a converter
            // or a later Open use it straight away.
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                Password = password,
                Pooling = false,
            }.ConnectionString);
            connection.Open();
            return connection;
        }

        public static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public static object Scalar(SQLiteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                var value = command.ExecuteScalar();
                // DBNull becomes null so callers can test for a missing value directly.
                return value is DBNull ? null : value;
            }
        }

        public static object Scalar(string path, string password, string sql)
        {
            using (var connection = Open(path, password))
            {
                return Scalar(connection, sql);
            }
        }

        /// <summary>
        /// Each row as text, its values joined with '|' (NULL as an empty field).
        /// </summary>
        public static List<string> Rows(string path, string password, string sql)
        {
            var rows = new List<string>();
            using (var connection = Open(path, password))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new string[reader.FieldCount];
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            // Invariant culture keeps numbers the same on every machine, so
                            // expected strings such as "18500312||0||1850" match, and a NULL value
                            // becomes an empty field between the bars.
                            values[i] = reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                        }

                        rows.Add(string.Join("|", values));
                    }
                }
            }

            return rows;
        }

        public static bool Opens(string path, string password)
        {
            try
            {
                // A wrong password only shows up when a page is read, so a query on sqlite_master
                // is needed to tell whether the key works.
                Scalar(path, password, "SELECT COUNT(*) FROM sqlite_master");
                return true;
            }
            catch (SQLiteException)
            {
                return false;
            }
        }
    }
}
