/*
 * Checks that, inside a TriggersJournalContext, changes made on the same connection and
 * transaction are written to the Journal table: an insert with all its columns, an update with
 * only the columns whose value changed, and a delete with empty values. An update that changes
 * nothing leaves no row.
 */
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB.SQLite.Journaling;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    /// <summary>
    /// PROCESS_A_COMPACT_OPERATION_FUNC as the journal's temporary triggers call it.
    /// </summary>
    public class JournalFunctionTests
    {
        [Fact]
        public void TriggersJournalInsertUpdateOfOneColumnAndDelete()
        {
            // The Journal and Versions tables are made by hand here, and the expected rows take
            // 'v7' and 7 from the single Versions row.
            var path = TreeFile.Create(Path.Combine(TreeFile.NewFolder(), "journal.ftm"), 20190522, TreeFile.Password(7),
                "CREATE TABLE Person(ID INTEGER PRIMARY KEY, GivenName TEXT, Sex INTEGER);" +
                "CREATE TABLE Journal(ID INTEGER PRIMARY KEY AUTOINCREMENT, Version TEXT, InternalVersion INTEGER, Time INTEGER, Type INTEGER, TableName TEXT, OID TEXT, ValuesData TEXT);" +
                "CREATE TABLE Versions(InternalVersion INTEGER, Version TEXT); INSERT INTO Versions VALUES (7, 'v7');" +
                "INSERT INTO Person VALUES (1, 'Anna', 2)");

            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                using (var transaction = connection.BeginTransaction())
                {
                    using (new TriggersJournalContext(transaction, connection))
                    {
                        // The second UPDATE sets Sex to the value Nils already has, and the
                        // expected list has no row for it; the first UPDATE also writes Sex with
                        // its old value 2, so only GivenName is journaled.
                        TreeFile.Execute(connection, "INSERT INTO Person VALUES (2, 'Nils', 1);" +
                            "UPDATE Person SET GivenName = 'Annika', Sex = 2 WHERE ID = 1;" +
                            "UPDATE Person SET Sex = 1 WHERE ID = 2;" +
                            "DELETE FROM Person WHERE ID = 2");
                    }

                    // The Journal is read back through a new connection, so the rows are seen only
                    // once this commit has run.
                    transaction.Commit();
                }
            }

            Assert.Equal(new[]
                {
                    "v7|7|1|Person|2|{\"ID\":2,\"GivenName\":\"Nils\",\"Sex\":1}",
                    "v7|7|3|Person|1|{\"GivenName\":\"Annika\"}",
                    "v7|7|2|Person|2|{}",
                },
                TreeFile.Rows(path, TreeFile.Password(7), "SELECT Version, InternalVersion, Type, TableName, OID, ValuesData FROM Journal ORDER BY ID"));
        }
    }
}
