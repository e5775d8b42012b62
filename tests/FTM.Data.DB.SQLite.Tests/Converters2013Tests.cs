using System.Data.SQLite;
using FTM.Data.NextDB.Converters;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class Converters2013Tests
    {
        [Fact]
        public void Upgrade20130101To20130320TurnsCategoriesAndBookmarksIntoTags()
        {
            // The Tag and TagLink tables made here, with their Leftover column, must be replaced
            // by the converter. The two 'Farms' categories and the repeated (1, 4) file link are
            // there on purpose.
            var path = TreeChain.Make(20130101,
                "CREATE TABLE Tag(ID INTEGER PRIMARY KEY, Leftover TEXT); CREATE TABLE TagLink(ID INTEGER PRIMARY KEY, Leftover TEXT);" +
                "INSERT INTO Category(ID, Name) VALUES (4, 'Farms'), (5, 'Farms'); INSERT INTO FileCategoryRel(MediaFileID, CategoryID) VALUES (1, 4), (1, 4), (2, 5);");

            new FileConverter20130101To20130320().Convert(path);

            // The bookmark tag comes first (IsSystem 1, TableID 5), then file categories (TableID
            // 13), then task categories (TableID 9). Category 4 becomes tag 5 and category 5
            // becomes tag 6, and equal names stay as separate tags.
            Assert.Equal(new[] { "1|SYS_BOOKMARK|1|5", "2|Photos|0|13", "3|Census|0|13", "4|Letters|0|13", "5|Farms|0|13", "6|Farms|0|13", "7|Church records|0|9" },
                TreeChain.Rows(path, 20130320, "SELECT ID, Name, IsSystem, TableID FROM Tag ORDER BY ID"));
            // The repeated file link (1, 4) gives two "5|1|13" rows. Duplicates are carried over,
            // not merged.
            Assert.Equal(new[] { "1|1|5", "1|3|5", "2|1|13", "3|2|13", "4|2|13", "5|1|13", "5|1|13", "6|2|13", "7|1|9" },
                TreeChain.Rows(path, 20130320, "SELECT TagID, LinkID, LinkTableID FROM TagLink ORDER BY ID"));
            Assert.Empty(TreeChain.Rows(path, 20130320,
                "SELECT name FROM sqlite_master WHERE name IN ('Category', 'TaskCategory', 'FileCategoryRel', 'TaskCategoryRel', 'IX_ChildRelationship_PersonRelationship') " +
                "UNION ALL SELECT Name FROM Setting WHERE Name = 'BookmarkedPeople'"));
            Assert.Equal("20130320", TreeChain.Rows(path, 20130320, "PRAGMA user_version")[0]);
            // The UNIQUE error shows that a second link of person 3 to relationship 1 is now
            // rejected.
            var duplicate = Assert.Throws<SQLiteException>(() => TreeChain.Rows(path, 20130320,
                "INSERT INTO ChildRelationship(PersonID, RelationshipID) VALUES (3, 1)"));
            Assert.Contains("UNIQUE", duplicate.Message);
        }

        [Fact]
        public void BookmarksThatAreNoNumberOrRepeatedAreSkipped()
        {
            // "x7" is not a number and the second "2" is a repeat, so only 2 and then 1 become
            // bookmark links, in first-seen order.
            var path = TreeChain.Make(20130101, "UPDATE Setting SET StringValue = '2; x7; 2; 1' WHERE Name = 'BookmarkedPeople';");

            new FileConverter20130101To20130320().Convert(path);

            Assert.Equal(new[] { "2", "1" }, TreeChain.Rows(path, 20130320,
                "SELECT LinkID FROM TagLink WHERE TagID = (SELECT ID FROM Tag WHERE Name = 'SYS_BOOKMARK') ORDER BY ID"));
        }

        [Fact]
        public void Downgrade20130320To20130101BringsCategoriesBack()
        {
            var path = TreeChain.Make(20130320);

            new FileConverter20130320To20130101().Convert(path);

            Assert.Equal(new[] { "1|Photos", "2|Census", "101|Letters" }, TreeChain.Rows(path, 20130101, "SELECT ID, Name FROM Category ORDER BY ID"));
            // Media file 2 carried two tags, so it gets two category rows.
            Assert.Equal(new[] { "1|1", "2|2", "2|101" }, TreeChain.Rows(path, 20130101, "SELECT MediaFileID, CategoryID FROM FileCategoryRel ORDER BY rowid"));
            Assert.Equal(new[] { "1|Church records" }, TreeChain.Rows(path, 20130101,
                "SELECT r.TaskID, c.Name FROM TaskCategoryRel r JOIN TaskCategory c ON c.ID = r.TaskCategoryID"));
            // Bookmarks are written back as a "; "-separated list: persons 1 and 3 give "1; 3".
            Assert.Equal(new[] { "1; 3" }, TreeChain.Rows(path, 20130101, "SELECT StringValue FROM Setting WHERE Name = 'BookmarkedPeople'"));
            // The downgrade recreates the index while dropping both tag tables.
            Assert.Equal(new[] { "IX_ChildRelationship_PersonRelationship" }, TreeChain.Rows(path, 20130101,
                "SELECT name FROM sqlite_master WHERE name IN ('Tag', 'TagLink', 'IX_ChildRelationship_PersonRelationship')"));
        }

        [Fact]
        public void PreferredChildRelationshipMovesToChildRelationshipAndBack()
        {
            var path = TreeChain.Make(20130320);

            new FileConverter20130320To20130328().Convert(path);

            Assert.Equal(new[] { "1|3|1" }, TreeChain.Rows(path, 20130328, "SELECT ID, PersonID, Preferred FROM ChildRelationship"));
            Assert.Empty(TreeChain.Rows(path, 20130328, "SELECT name FROM pragma_table_info('Person') WHERE name = 'PreferredChildRelID'"));

            new FileConverter20130328To20130320().Convert(path);

            Assert.Equal(new[] { "1|", "2|", "3|1" }, TreeChain.Rows(path, 20130320, "SELECT ID, PreferredChildRelID FROM Person ORDER BY ID"));
            Assert.Equal("20130320", TreeChain.Rows(path, 20130320, "PRAGMA user_version")[0]);
        }

        [Theory]
        [InlineData(typeof(FileConverter20130328To20130717))]
        [InlineData(typeof(FileConverter20130429To20130717))]
        public void NamesSplitIntoPartsAndFullNames(System.Type converterType)
        {
            var converter = (SQLiteSourceFileConverter)System.Activator.CreateInstance(converterType);
            var path = TreeChain.Make(20130328);
            // The tree is restamped to the converter's own source version, so the converter
            // accepts a file that was built at 20130328.
            TreeFile.Rows(path, TreeFile.Password(3), $"PRAGMA user_version = {converter.Source.FileVersion}");

            converter.Convert(path);

            // Names lose their slashes. With no suffix, FullNameReversed keeps a trailing space
            // ("Berg, Anna Maria ").
            Assert.Equal(new[]
                {
                    "Anna Maria|Berg||Anna Maria Berg|Berg, Anna Maria ",
                    "Nils|Berg|Sr|Nils Berg Sr|Berg, Nils Sr",
                    "Erik|Berg||Erik Berg|Berg, Erik ",
                },
                TreeChain.Rows(path, 20130717, "SELECT GivenName, FamilyName, NameSuffix, FullName, FullNameReversed FROM Person ORDER BY ID"));
            Assert.Empty(TreeChain.Rows(path, 20130717, "SELECT name FROM pragma_table_info('Person') WHERE name IN ('Name', 'LastNameFirst')"));
        }

        [Fact]
        public void Downgrade20130717To20130328RebuildsNameAndLastNameFirst()
        {
            var path = TreeChain.Make(20130717);

            new FileConverter20130717To20130328().Convert(path);

            // The downgrade puts the surname back between slashes, first in LastNameFirst.
            Assert.Equal(new[] { "Anna Maria /Berg/|/Berg/ Anna Maria", "Nils /Berg/ Sr|/Berg/ Nils Sr", "Erik /Berg/|/Berg/ Erik" },
                TreeChain.Rows(path, 20130328, "SELECT Name, LastNameFirst FROM Person ORDER BY ID"));
            Assert.Equal("20130328", TreeChain.Rows(path, 20130328, "PRAGMA user_version")[0]);
        }

        [Fact]
        public void FactSortKeysAndDateSortComeAndGo()
        {
            var path = TreeChain.Make(20130717, "INSERT INTO Fact(ID, LinkID, LinkTableID, FactTypeID, Date) VALUES (6, 3, 5, 2, 'unknown');");

            new FileConverter20130717To20140204().Convert(path);

            // Sort keys are yyyymmdd. "12 Mar 1850" gives 18500312, a year alone gives yyyy0000,
            // and the unparseable "unknown" gives 99990000.
            Assert.Equal(new[] { "1|18500312||0|", "2|18480000||1|", "3|18700000|18720000|0|1", "4|19010000|19020000|0|2", "5|99991231||0|", "6|99990000||0|" },
                TreeChain.Rows(path, 20140204, "SELECT ID, Sort1, Sort2, Modifier1, Modifier2 FROM Fact ORDER BY ID"));
            Assert.Equal(new[] { "1850", "1848", "9999" }, TreeChain.Rows(path, 20140204, "SELECT DateSort FROM Person ORDER BY ID"));

            new FileConverter20140204To20130717().Convert(path);

            Assert.Empty(TreeChain.Rows(path, 20130717,
                "SELECT name FROM pragma_table_info('Fact') WHERE name IN ('Sort1', 'Sort2', 'Modifier1', 'Modifier2') " +
                "UNION ALL SELECT name FROM pragma_table_info('Person') WHERE name = 'DateSort'"));
            // The original date text survives the round trip.
            Assert.Equal(new[] { "1|12 Mar 1850" }, TreeChain.Rows(path, 20130717, "SELECT ID, Date FROM Fact WHERE ID = 1"));
        }
    }
}
