/*
 * Tests the converters among the 20160500, 20160921, 20170413 and 20170505 tree formats. Each test
 * builds a tree at a starting version with TreeChain.Make, converts it in place with one
 * converter, and reads it back with TreeChain.Rows at the target version. Rows joins each row's
 * columns with '|', so an empty field shows as nothing between the pipes. Setup the builder cannot
 * express is written through TreeFile.Open with TreeFile.Password(7) before the conversion runs.
 */
using System.IO;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class Converters2016Tests
    {
        /// <summary>
        /// Lists every Sync_ and Deleted_ table by name. '$' is declared as the LIKE escape, so
        /// each '_' matches only an underscore and not any single character.
        /// </summary>
        private const string SyncTables = "SELECT name FROM sqlite_master WHERE name LIKE 'Sync$_%' ESCAPE '$' OR name LIKE 'Deleted$_%' ESCAPE '$' ORDER BY name";

        [Fact]
        public void Upgrade20160500To20160921MovesTheOldSyncFileIntoTheTree()
        {
            // A 20160500 tree, plus an old sync file beside it made with an empty extra script.
            var path = TreeChain.Make(20160500);
            var syncFile = TreeChain.MakeOldSyncFile(path, "");

            // The sync file's name comes with a line break.
            new FileConverter20160500To20160921 { SyncFilename = syncFile + "\r\n" }.Convert(path);

            // The converter removes the sync file once its contents are in the tree.
            Assert.False(File.Exists(syncFile));
            // The converted file no longer opens with TreeFile.Password(6).
            Assert.False(TreeFile.Opens(path, TreeFile.Password(6)));
            // The upgrade creates 21 Sync_ and Deleted_ tables.
            Assert.Equal(21, TreeChain.Rows(path, 20160921, SyncTables).Count);
            // Each person of the sync file arrives with its columns in order; person 2's empty
            // third field is its missing FamilySearch id.
            Assert.Equal(new[] { "1|amt-p1|FS-1|1433152800|1433239200", "2|amt-p2||0|2145830400" },
                TreeChain.Rows(path, 20160921, "SELECT * FROM Sync_Person ORDER BY FtmId"));
            Assert.Equal(new[] { "1_4|cit-1|1433152800" }, TreeChain.Rows(path, 20160921, "SELECT FtmId, CitationId, CreateDate FROM Sync_Citation"));
            Assert.Equal(new[] { "photo.jpg|1433289600|1" }, TreeChain.Rows(path, 20160921, "SELECT Path, LastAttemptDate, FtmMediaId FROM Sync_Media"));
            Assert.Equal(new[] { "4242|1433376300|1433376000|1433376300" },
                TreeChain.Rows(path, 20160921, "SELECT TreeId, TreeModified, SyncStart, LastSync FROM Sync_State"));
            Assert.Equal(new[] { "1|LastUser|anna" }, TreeChain.Rows(path, 20160921, "SELECT ID, Name, StringValue FROM Sync_Setting"));
            // Note gains a Category column, empty after the upgrade; the downgrade test drops it
            // again.
            Assert.Equal(new[] { "1|" }, TreeChain.Rows(path, 20160921, "SELECT ID, Category FROM Note"));
            Assert.Equal("20160921", TreeChain.Rows(path, 20160921, "PRAGMA user_version")[0]);
        }

        [Fact]
        public void OldSyncFileWithoutFamilySearchIdStillConverts()
        {
            // The syncSql script runs on the old sync file before the chain converts it, so here
            // that file's Person table has no FamilySearchId column.
            var path = TreeChain.Make(20160921, syncSql: "ALTER TABLE Person DROP COLUMN FamilySearchId;");

            // The missing column comes through as an empty FamilySearchId instead of stopping the
            // conversion.
            Assert.Equal(new[] { "1|amt-p1|", "2|amt-p2|" }, TreeChain.Rows(path, 20160921, "SELECT FtmId, AmtId, FamilySearchId FROM Sync_Person ORDER BY FtmId"));
        }

        [Fact]
        public void Upgrade20160500To20160921WithoutSyncFileMakesNoSyncTables()
        {
            // Without syncSql there is no old sync file, so the upgrade must create no sync
            // tables, while PersonGroup still exists at this version.
            var path = TreeChain.Make(20160921);

            Assert.Empty(TreeChain.Rows(path, 20160921, SyncTables));
            Assert.Equal(new[] { "PersonGroup" }, TreeChain.Rows(path, 20160921, "SELECT name FROM sqlite_master WHERE name = 'PersonGroup'"));
        }

        [Fact]
        public void Downgrade20160921To20160500DropsSyncTablesGroupsAndNoteCategory()
        {
            // An empty syncSql still makes a sync file, so the tree carries sync tables into the
            // downgrade.
            var path = TreeChain.Make(20160921, syncSql: "");
            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // Adds a group row and its per-group member table PersonGroup1, both of which the
                // downgrade has to remove.
                TreeFile.Execute(connection, "INSERT INTO PersonGroup(ID, Name) VALUES (1, 'Cousins'); CREATE TABLE PersonGroup1(ID INTEGER PRIMARY KEY)");
            }

            // The converter is flagged as the final step of a chain, as a caller would flag it.
            new FileConverter20160921To20160500 { IsLastConverter = true }.Convert(path);

            // After the downgrade the file no longer opens with TreeFile.Password(7).
            Assert.False(TreeFile.Opens(path, TreeFile.Password(7)));
            Assert.Empty(TreeChain.Rows(path, 20160500, SyncTables));
            // UNION ALL joins both checks, so one empty result shows that no PersonGroup table and
            // no Note.Category column remain.
            Assert.Empty(TreeChain.Rows(path, 20160500,
                "SELECT name FROM sqlite_master WHERE name LIKE 'PersonGroup%' UNION ALL SELECT name FROM pragma_table_info('Note') WHERE name = 'Category'"));
            // Dropping the Category column keeps the note's ID and text.
            Assert.Equal(new[] { "1|Moved to Uppsala in 1869." }, TreeChain.Rows(path, 20160500, "SELECT ID, NoteText FROM Note"));
            Assert.Equal("20160500", TreeChain.Rows(path, 20160500, "PRAGMA user_version")[0]);
        }

        [Fact]
        public void Upgrade20160921To20170413FixesNoteCategoriesSyncDatesAndPartnerlessFamilies()
        {
            // Relationship 2 has no partners and carries a fact through LinkTableID 7 and LinkID
            // 2, which the upgrade must delete.
            var path = TreeChain.Make(20160921,
                "INSERT INTO Relationship(ID, Person1ID, Person2ID) VALUES (2, NULL, NULL);" +
                "INSERT INTO Fact(ID, LinkID, LinkTableID, FactTypeID, Date, Preferred) VALUES (6, 2, 7, 3, '1880', 1);",
                syncSql: "");
            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // A negative SyncEnd and a LastSync above Int32.MaxValue (2147483647), both
                // outside the range the upgrade keeps.
                TreeFile.Execute(connection, "UPDATE Sync_State SET SyncEnd = -5, LastSync = 3000000000");
            }

            new FileConverter20160921To20170413().Convert(path);

            Assert.Equal(new[] { "1|2" }, TreeChain.Rows(path, 20170413, "SELECT ID, Category FROM Note"));
            // DISTINCT returning one row shows that every Sync_Person row has both dates reset to
            // 0.
            Assert.Equal(new[] { "0|0" }, TreeChain.Rows(path, 20170413, "SELECT DISTINCT CreateDate, ModifyDate FROM Sync_Person"));
            // SyncEnd -5 is raised to 0 and LastSync 3000000000 is lowered to 2147483646.
            Assert.Equal(new[] { "0|2147483646" }, TreeChain.Rows(path, 20170413, "SELECT SyncEnd, LastSync FROM Sync_State"));
            Assert.Empty(TreeChain.Rows(path, 20170413, "SELECT ID FROM Fact WHERE LinkTableID = 7 AND LinkID = 2"));

            // Converting straight back empties the category again and restores the older
            // user_version.
            new FileConverter20170413To20160921().Convert(path);

            Assert.Equal(new[] { "1|" }, TreeChain.Rows(path, 20160921, "SELECT ID, Category FROM Note"));
            Assert.Equal("20160921", TreeChain.Rows(path, 20160921, "PRAGMA user_version")[0]);
        }

        [Fact]
        public void Upgrade20170413To20170505FixesCitationsSequencesSyncIdsAndFamilies()
        {
            // SourceLink 2 repeats the SourceID, LinkID and LinkTableID of SourceLink 1, and fact
            // 6 joins family 1 as a second preferred fact.
            var path = TreeChain.Make(20170413,
                "INSERT INTO SourceLink(ID, SourceID, LinkID, LinkTableID) VALUES (2, 1, 1, 2), (3, 1, 2, 5);" +
                "INSERT INTO Relationship(ID, Person1ID, Person2ID) VALUES (2, NULL, NULL);" +
                "INSERT INTO Fact(ID, LinkID, LinkTableID, FactTypeID, Date, Preferred) VALUES (6, 1, 7, 3, '1875', 1);",
                syncSql: "");
            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // Person's AUTOINCREMENT counter is set below the highest Person ID, so the
                // upgrade has to raise it.
                TreeFile.Execute(connection, "UPDATE sqlite_sequence SET seq = 1 WHERE name = 'Person'");
            }

            new FileConverter20170413To20170505 { IsLastConverter = true }.Convert(path);

            // The duplicate link 2 is removed and the first copy, ID 1, stays.
            Assert.Equal(new[] { "1|1|1|2", "3|1|2|5" }, TreeChain.Rows(path, 20170505, "SELECT ID, SourceID, LinkID, LinkTableID FROM SourceLink ORDER BY ID"));
            // The counter is raised to 3, the highest Person ID.
            Assert.Equal(new[] { "3" }, TreeChain.Rows(path, 20170505, "SELECT seq FROM sqlite_sequence WHERE name = 'Person'"));
            Assert.Equal(new[] { "3" }, TreeChain.Rows(path, 20170505, "SELECT OwnerId FROM Sync_Fact"));
            Assert.Equal(new[] { "2|1|1" }, TreeChain.Rows(path, 20170505, "SELECT PersonId, OtherId, OwnerId FROM Sync_Relationship"));
            Assert.Equal(new[] { "4" }, TreeChain.Rows(path, 20170505, "SELECT OwnerId FROM Sync_Citation"));
            Assert.Equal(new[] { "cit-1" }, TreeChain.Rows(path, 20170505, "SELECT CitationId FROM Sync_CitationReference"));
            // The partnerless family 2 is deleted.
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20170505, "SELECT ID FROM Relationship"));
            // Fact 3 stays preferred and the added fact 6 is cleared to 0.
            Assert.Equal(new[] { "3|1", "6|0" }, TreeChain.Rows(path, 20170505, "SELECT ID, Preferred FROM Fact WHERE LinkTableID = 7 ORDER BY ID"));

            new FileConverter20170505To20170413().Convert(path);

            // The downgrade drops the unique index that the upgrade put on SourceLink.
            Assert.Empty(TreeChain.Rows(path, 20170413, "SELECT name FROM sqlite_master WHERE name = 'IX_SourceLink_Unique'"));
            Assert.Equal("20170413", TreeChain.Rows(path, 20170413, "PRAGMA user_version")[0]);
        }
    }
}
