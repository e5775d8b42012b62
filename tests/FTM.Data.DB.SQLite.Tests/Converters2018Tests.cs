/*
 * Tests converters from 20170913 to 20190614. They cover the crop column and the upgrade that
 * turns person groups into dynamic filters, hashes media with SHA-1 and records Darkroom
 * originals. They also cover the switch to MD5 with journal entries, and result sets dropped and
 * rebuilt. Groups and HomePerson are SQL applied while the tree is at 20170913 and carried up the
 * chain, and MediaFolder supplies the files the converters hash and move. Most tests convert up,
 * assert, then convert down and check that the older shape returns.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class Converters2018Tests
    {
        /// <summary>
        /// Each file has distinct contents, so every hash differs and a mix-up between files would
        /// show.
        /// </summary>
        private static readonly byte[] Photo = Encoding.ASCII.GetBytes("photo bytes");
        private static readonly byte[] Census = Encoding.ASCII.GetBytes("census bytes");
        private static readonly byte[] Original = Encoding.ASCII.GetBytes("darkroom original bytes");
        private static readonly byte[] Profile = Encoding.ASCII.GetBytes("cropped profile bytes");

        // Circles of one and of two people, an hourglass of Erik with four family subgroups, his ancestors, Nils's descendants.
        private const string Groups =
            "INSERT INTO PersonGroup(ID, Name, Type, Color, RootPersonID, SubgroupFFID, SubgroupFMID, SubgroupMFID, SubgroupMMID) VALUES " +
            "(1, 'Solo', 0, -1625036, NULL, NULL, NULL, NULL, NULL), (2, 'Parents', 0, NULL, NULL, NULL, NULL, NULL, NULL), " +
            "(3, 'Hourglass', 4, NULL, 3, 4, 5, 6, 7), (4, '', 5, -26584, 3, NULL, NULL, NULL, NULL), (5, '', 5, -402379, 3, NULL, NULL, NULL, NULL), " +
            "(6, '', 5, -13058500, 3, NULL, NULL, NULL, NULL), (7, '', 5, -10962970, 3, NULL, NULL, NULL, NULL), " +
            "(8, 'Ancestors', 2, NULL, 3, NULL, NULL, NULL, NULL), (9, 'Descendants', 3, NULL, 2, NULL, NULL, NULL, NULL);" +
            "CREATE TABLE PersonGroup1(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup1 VALUES (3);" +
            "CREATE TABLE PersonGroup2(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup2 VALUES (1), (2);" +
            "CREATE TABLE PersonGroup4(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup4 VALUES (2);" +
            "CREATE TABLE PersonGroup5(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup5 VALUES (1);" +
            "CREATE TABLE PersonGroup6(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup6 VALUES (3);" +
            "CREATE TABLE PersonGroup7(ID INTEGER PRIMARY KEY);" +
            "CREATE TABLE PersonGroup8(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup8 VALUES (1), (2), (3);" +
            "CREATE TABLE PersonGroup9(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup9 VALUES (2), (3);";

        /// <summary>
        /// Makes person 1 the home person, with media file 1 as the picture and a known thumbnail.
        /// </summary>
        private const string HomePerson =
            "INSERT INTO Setting(Name, StringValue) VALUES ('HomePerson', '1');" +
            "UPDATE Person SET PreferredMediaFileID = 1 WHERE ID = 1; UPDATE MediaFile SET Thumbnail = X'0A0B' WHERE ID = 1;";

        /// <summary>
        /// Lowercase hex, because the FileHash and crop values are compared as text.
        /// </summary>
        private static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));

        private static string Md5(byte[] bytes) => Convert.ToHexStringLower(MD5.HashData(bytes));

        /// <summary>
        /// A folder holding the tree's media, with a Darkroom original of photo.jpg where the converters look for it.
        /// </summary>
        private static string MediaFolder()
        {
            // A fresh folder; a tree built in it has "Tree Media" as its media folder.
            var folder = TreeFile.NewFolder();
            var media = Path.Combine(folder, "Tree Media");
            Directory.CreateDirectory(Path.Combine(media, "Person Profiles"));
            File.WriteAllBytes(Path.Combine(media, "photo.jpg"), Photo);
            File.WriteAllBytes(Path.Combine(media, "census.jpg"), Census);
            File.WriteAllBytes(Path.Combine(media, "Person Profiles", "1.png"), Profile);
            // The '\' separators stay plain text instead of going through Path.Combine.
            File.WriteAllBytes(media + @"\Darkroom Originals\photo.jpg", Original);
            return folder;
        }

        /// <summary>
        /// The name the upgrade moves the original to and the downgrade moves it back from.
        /// </summary>
        private static string RenamedOriginal(string path) => Path.Combine(Path.GetDirectoryName(path), "Tree Media") + @"\Darkroom Originals\photo(1).jpg";

        [Fact]
        public void CropColumnComesAndGoes()
        {
            var path = TreeChain.Make(20170913);

            // The upgrade adds PreferredMediaFileCrop, empty for existing people.
            new FileConverter20170913To20180117().Convert(path);
            Assert.Equal(new[] { "3|" }, TreeChain.Rows(path, 20180117, "SELECT ID, PreferredMediaFileCrop FROM Person WHERE ID = 3"));

            new FileConverter20180117To20170913().Convert(path);
            Assert.Empty(TreeChain.Rows(path, 20170913, "SELECT name FROM pragma_table_info('Person') WHERE name = 'PreferredMediaFileCrop'"));
            Assert.Equal("20170913", TreeChain.Rows(path, 20170913, "PRAGMA user_version")[0]);
        }

        [Fact]
        public void Upgrade20180117To20180213TurnsGroupsIntoFiltersAndHashesMedia()
        {
            // Sets up the rows the upgrade must repair. The old sync state gets TreeId '0', and
            // fact type 4 repeats type 1's BIRT tag, with fact 2 switched to it. Fact 4 is made
            // not preferred, and person 3 gets Sex 7. An external id points at missing person 99,
            // and note 1 is deleted.
            var path = TreeChain.Make(20180117, syncSql: "UPDATE State SET TreeId = '0';", folder: MediaFolder(),
                sql20170913: Groups + HomePerson +
                    "INSERT INTO FactType(ID, Name, Tag) VALUES (4, 'Born', 'BIRT'); UPDATE Fact SET FactTypeID = 4 WHERE ID = 2;" +
                    "UPDATE Fact SET Preferred = 0 WHERE ID = 4; UPDATE Person SET Sex = 7 WHERE ID = 3;" +
                    "INSERT INTO PersonExternal(PersonID, ExternalID) VALUES (1, 'ext-1'), (99, 'ext-99'); DELETE FROM Note WHERE ID = 1;");

            new FileConverter20180117To20180213().Convert(path);

            // Groups 1, 2, 3, 8 and 9 become filters 1 to 5. The four subgroups fold into the
            // hourglass's Colors list in FF, FM, MF, MM order, and every filter whose Type is not
            // 0 is frozen.
            Assert.Equal(new[]
                {
                    "1|Solo|0|0|[-1625036]|0", "2|Parents|0|0||0", "3|Hourglass|4|3|[-26584,-402379,-13058500,-10962970]|1",
                    "4|Ancestors|2|3||1", "5|Descendants|3|2||1",
                },
                TreeChain.Rows(path, 20180213, "SELECT ID, Name, Type, RootPersonID, Colors, IsFrozen FROM DynamicFilter ORDER BY ID"));
            // A one-member circle becomes a literal SELECT and a larger circle reads its own list
            // table. The hourglass has no SQL, and ancestors and descendants get recursive
            // queries, which CASE cuts to their first words.
            Assert.Equal(new[] { "1|SELECT 3 AS ID|", "2|SELECT ID FROM FilterItemList_2|0", "3||", "4|WITH RECURSIVE|", "5|WITH RECURSIVE|" },
                TreeChain.Rows(path, 20180213, "SELECT FilterID, CASE WHEN FilterSQL LIKE 'WITH%' THEN 'WITH RECURSIVE' ELSE FilterSQL END, ParentItem FROM DynamicFilterItem ORDER BY ID"));
            Assert.Equal(new[] { "1", "2" }, TreeChain.Rows(path, 20180213, "SELECT ID FROM FilterItemList_2 ORDER BY ID"));
            // Subgroup 4, the first colour, held person 2, so 2 gets ColorIndex 1; subgroup 5 held
            // 1, giving 2; subgroup 6 held 3, giving 3. The empty subgroup 7 adds nothing.
            Assert.Equal(new[] { "2|1", "1|2", "3|3" }, TreeChain.Rows(path, 20180213, "SELECT PersonID, ColorIndex FROM ResultSet_3 ORDER BY ID"));
            Assert.Equal(new[] { "1", "2", "3" }, TreeChain.Rows(path, 20180213, "SELECT PersonID FROM ResultSet_4 ORDER BY PersonID"));
            // With TreeId '0' no Sync_ or Deleted_ table is kept and Deleted ends empty, unlike
            // the synced tree of the next test.
            Assert.Empty(TreeChain.Rows(path, 20180213, "SELECT name FROM sqlite_master WHERE name LIKE 'PersonGroup%' OR name LIKE 'Sync$_%' ESCAPE '$' OR name LIKE 'Deleted$_%' ESCAPE '$'"));
            Assert.Empty(TreeChain.Rows(path, 20180213, "SELECT ID FROM Deleted"));

            // FileHash is the SHA-1 of each file's bytes.
            Assert.Equal(new[] { "1|" + Sha1(Photo), "2|" + Sha1(Census) }, TreeChain.Rows(path, 20180213, "SELECT ID, FileHash FROM MediaFile ORDER BY ID"));
            // The Darkroom original is renamed with "(1)", and its SHA-1 is recorded against media
            // file 1.
            Assert.True(File.Exists(RenamedOriginal(path)));
            Assert.Equal(new[] { "1|" + Sha1(Original) }, TreeChain.Rows(path, 20180213, "SELECT MediaFileID, FileHash FROM MediaFileOriginal"));
            // The home person's picture becomes a setting whose UID has 36 characters, the length
            // of a GUID's text form.
            Assert.Equal(new[] { "Cgs=" }, TreeChain.Rows(path, 20180213, "SELECT StringValue FROM Setting WHERE Name = 'HomePersonPicture' AND length(UID) = 36"));

            // The duplicate BIRT type 4 is removed, and fact 2 points to type 1 again.
            Assert.Equal(new[] { "1|BIRT", "2|DEAT", "3|MARR" }, TreeChain.Rows(path, 20180213, "SELECT ID, Tag FROM FactType ORDER BY ID"));
            // Fact 4 is marked preferred again.
            Assert.Equal(new[] { "2|1|1", "4|2|1" }, TreeChain.Rows(path, 20180213, "SELECT ID, FactTypeID, Preferred FROM Fact WHERE LinkID = 2 AND LinkTableID = 5 ORDER BY ID"));
            // The out-of-range Sex 7 becomes 0.
            Assert.Equal(new[] { "3|0" }, TreeChain.Rows(path, 20180213, "SELECT ID, Sex FROM Person WHERE ID = 3"));
            // The external id of missing person 99 is dropped.
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20180213, "SELECT PersonID FROM PersonExternal"));
        }

        [Fact]
        public void Upgrade20180117To20180213OnASyncedTreeKeepsItsSyncState()
        {
            // The last sync was 2017-01-01 00:10: Person 90's deletion went with it, Fact 91's and Note 1's came after it.
            var path = TreeChain.Make(20180117, syncSql: "UPDATE State SET LastSync = '2017-01-01 00:10:00';",
                sql20170913: "INSERT INTO Setting(Name, StringValue) VALUES ('SyncVersion', '12'); INSERT INTO Sync_Source(FtmId, AmtId) VALUES (99, 'gone');" +
                    "DELETE FROM Note WHERE ID = 1; INSERT INTO Deleted(TableName, DeletedID, DeleteDate) VALUES " +
                    "('Person', 90, strftime('%s', '2017-01-01 00:05:00')), ('Fact', 91, strftime('%s', '2017-01-01 00:15:00'));");

            new FileConverter20180117To20180213().Convert(path);

            // TreeId survives, and SyncVersion moves from Setting into Sync_State.
            Assert.Equal(new[] { "4242|12" }, TreeChain.Rows(path, 20180213, "SELECT TreeId, SyncVersion FROM Sync_State"));
            Assert.Empty(TreeChain.Rows(path, 20180213, "SELECT ID FROM Setting WHERE Name = 'SyncVersion'"));
            // The Sync_Source row for missing source 99 is removed.
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20180213, "SELECT FtmId FROM Sync_Source"));
            // Only deletions after LastSync (00:10) stay. Person 90, deleted at 00:05, is dropped.
            // Fact 91 at 00:15 stays, and so does note 1, deleted by the setup script.
            Assert.Equal(new[] { "Note|1", "Fact|91" }, TreeChain.Rows(path, 20180213, "SELECT TableName, DeletedID FROM Deleted ORDER BY ID"));
            // The upgrade keeps six Deleted_ tables.
            Assert.Equal(6, TreeChain.Rows(path, 20180213, "SELECT name FROM sqlite_master WHERE name LIKE 'Deleted$_%' ESCAPE '$'").Count);
        }

        [Fact]
        public void Downgrade20180213To20180117TurnsFiltersBackIntoGroups()
        {
            // A 20180213 tree whose filters came from Groups on the way up.
            var path = TreeChain.Make(20180213, folder: MediaFolder(), sql20170913: Groups);
            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // Filter 6 is a type 7 filter rooted at person 1 with two colours. Its result set
                // holds persons 1 and 3 with the default ColorIndex 0.
                TreeFile.Execute(connection, "INSERT INTO DynamicFilter(ID, Name, Type, RootPersonID, Colors) VALUES (6, 'Matches', 7, 1, '[-1625036,-12419899]');" +
                    "CREATE TABLE ResultSet_6 (ID INTEGER PRIMARY KEY AUTOINCREMENT, PersonID INTEGER, ColorIndex INTEGER NOT NULL DEFAULT 0, UID TEXT);" +
                    "INSERT INTO ResultSet_6(PersonID) VALUES (1), (3)");
            }

            new FileConverter20180213To20180117().Convert(path);

            // Each hourglass colour becomes a subgroup ahead of it (3 to 6). The hourglass moves
            // to 7, with SubgroupFFID 3 and SubgroupMMID 6, and takes its first colour. Filter 6
            // splits into one named group per colour, 10 and 11.
            Assert.Equal(new[]
                {
                    "1|Solo|0|-1625036|0||", "2|Parents|0||0||",
                    "3||5|-26584|3||", "4||5|-402379|3||", "5||5|-13058500|3||", "6||5|-10962970|3||", "7|Hourglass|4|-26584|3|3|6",
                    "8|Ancestors|2||3||", "9|Descendants|3||2||", "10|Anna Maria Berg red|0|-1625036|||", "11|Anna Maria Berg blue|0|-12419899|||",
                },
                TreeChain.Rows(path, 20180117, "SELECT ID, Name, Type, Color, RootPersonID, SubgroupFFID, SubgroupMMID FROM PersonGroup ORDER BY ID"));
            Assert.Equal(new[] { "3" }, TreeChain.Rows(path, 20180117, "SELECT ID FROM PersonGroup1"));
            Assert.Equal(new[] { "1", "2" }, TreeChain.Rows(path, 20180117, "SELECT ID FROM PersonGroup2"));
            // Person 2, with ColorIndex 1, returns to the first subgroup, 3.
            Assert.Equal(new[] { "2" }, TreeChain.Rows(path, 20180117, "SELECT ID FROM PersonGroup3"));
            // The fourth colour had no members, so subgroup 6 is empty.
            Assert.Empty(TreeChain.Rows(path, 20180117, "SELECT ID FROM PersonGroup6"));
            // Both members of filter 6, with ColorIndex 0, land in group 11.
            Assert.Equal(new[] { "1", "3" }, TreeChain.Rows(path, 20180117, "SELECT ID FROM PersonGroup11"));
            Assert.Empty(TreeChain.Rows(path, 20180117,
                "SELECT name FROM sqlite_master WHERE name LIKE 'DynamicFilter%' OR name LIKE 'ResultSet%' OR name LIKE 'FilterItemList%' OR name = 'MediaFileOriginal'"));
            // The original gets its old name back with its bytes unchanged.
            Assert.False(File.Exists(RenamedOriginal(path)));
            Assert.Equal(Original, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), "Tree Media") + @"\Darkroom Originals\photo.jpg"));
        }

        [Fact]
        public void Upgrade20180213To20190522HashesWithMd5PatchesCropsAndJournalsAndBack()
        {
            var path = TreeChain.Make(20180213, syncSql: "", folder: MediaFolder());
            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // A crop with a negative x and a SHA-1 fileHash.
                TreeFile.Execute(connection, "UPDATE Person SET PreferredMediaFileCrop = '{\"x\":\"-5\",\"y\":\"7\",\"fileHash\":\"" + Sha1(Photo) + "\"}' WHERE ID = 1");
            }

            // The journal's times are unix seconds, rounded to the nearest one, on a machine in any time zone.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Taken before the conversion, as the lower bound for the journal times.
            var started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            try
            {
                // A zone far from UTC makes any local-time shift in the journal times show.
                Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                // TimeZoneInfo caches the local zone, so the cache is cleared for TZ to take
                // effect; the finally block restores both.
                TimeZoneInfo.ClearCachedData();
                new FileConverter20180213To20190522().Convert(path);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            // FileHash is now the MD5 of each file's bytes.
            Assert.Equal(new[] { "1|" + Md5(Photo), "2|" + Md5(Census) }, TreeChain.Rows(path, 20190522, "SELECT ID, FileHash FROM MediaFile ORDER BY ID"));
            Assert.Equal(new[] { "1|" + Md5(Original) }, TreeChain.Rows(path, 20190522, "SELECT MediaFileID, FileHash FROM MediaFileOriginal"));
            // x -5 becomes 0 and fileHash switches to MD5. croppedFileHash is the MD5 of "Person
            // Profiles/1.png".
            Assert.Equal(new[] { $"{{\"x\":\"0\",\"y\":\"7\",\"fileHash\":\"{Md5(Photo)}\",\"croppedFileHash\":\"{Md5(Profile)}\"}}" },
                TreeChain.Rows(path, 20190522, "SELECT PreferredMediaFileCrop FROM Person WHERE ID = 1"));
            // Sync_Media's State and Attempts are reset to 0.
            Assert.Equal(new[] { "0|0" }, TreeChain.Rows(path, 20190522, "SELECT State, Attempts FROM Sync_Media"));
            // Each rehashed media row, the original and the patched person get a journal entry of
            // type 3.
            Assert.Equal(new[] { "3|MediaFile|1", "3|MediaFile|2", "3|MediaFileOriginal|1", "3|Person|1" },
                TreeChain.Rows(path, 20190522, "SELECT Type, TableName, OID FROM Journal ORDER BY ID"));
            // The +1 covers a time rounded up past the last whole second.
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20190522, $"SELECT DISTINCT Time BETWEEN {started} AND {DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1} FROM Journal"));
            // The first journal entry holds the changed FileHash as JSON.
            Assert.Equal(new[] { $"{{\"FileHash\":\"{Md5(Photo)}\"}}" }, TreeChain.Rows(path, 20190522, "SELECT ValuesData FROM Journal WHERE ID = 1"));

            new FileConverter20190522To20180213().Convert(path);

            // The downgrade restores SHA-1 hashes and drops croppedFileHash, leaving x at 0.
            Assert.Equal(new[] { "1|" + Sha1(Photo), "2|" + Sha1(Census) }, TreeChain.Rows(path, 20180213, "SELECT ID, FileHash FROM MediaFile ORDER BY ID"));
            Assert.Equal(new[] { $"{{\"x\":\"0\",\"y\":\"7\",\"fileHash\":\"{Sha1(Photo)}\"}}" },
                TreeChain.Rows(path, 20180213, "SELECT PreferredMediaFileCrop FROM Person WHERE ID = 1"));
        }

        [Fact]
        public void ResultSetsAreDroppedAt20190614AndRebuiltFromTheFilters()
        {
            // The groups added at 20170913 reach 20190522 as filters with result sets.
            var path = TreeChain.Make(20190522, sql20170913: Groups);

            // The upgrade drops every ResultSet_ table and marks each filter not ready.
            new FileConverter20190522To20190614().Convert(path);

            Assert.Empty(TreeChain.Rows(path, 20190614, "SELECT name FROM sqlite_master WHERE name LIKE 'ResultSet%'"));
            Assert.Equal(new[] { "0" }, TreeChain.Rows(path, 20190614, "SELECT DISTINCT ResultSetIsReady FROM DynamicFilter"));
            // A filter with no items, to test the rebuild's empty case.
            TreeChain.Rows(path, 20190614, "INSERT INTO DynamicFilter(ID, Name, ResultSetIsReady) VALUES (6, 'No items', 0)");

            new FileConverter20190614To20190522().Convert(path);

            // The hourglass (3) has no FilterSQL and filter 6 no items: their sets are made empty and stay not ready.
            Assert.Equal(new[] { "1|1", "2|1", "3|0", "4|1", "5|1", "6|0" }, TreeChain.Rows(path, 20190522, "SELECT ID, ResultSetIsReady FROM DynamicFilter ORDER BY ID"));
            // Filters 1, 2, 4 and 5 get their members back, while sets 3 and 6 exist but stay
            // empty.
            Assert.Equal(new[] { "1|3", "2|1", "2|2", "4|1", "4|2", "4|3", "5|1", "5|2", "5|3" }, TreeChain.Rows(path, 20190522,
                "SELECT 1, PersonID FROM ResultSet_1 UNION ALL SELECT 2, PersonID FROM ResultSet_2 UNION ALL SELECT 3, PersonID FROM ResultSet_3 " +
                "UNION ALL SELECT 4, PersonID FROM ResultSet_4 UNION ALL SELECT 5, PersonID FROM ResultSet_5 UNION ALL SELECT 6, PersonID FROM ResultSet_6 ORDER BY 1, 2"));
        }

        [Fact]
        public void CompoundRoundTripKeepsGroupsAndTheirMembers()
        {
            // Group 1 is a circle of persons 1 and 2. Group 2 holds the ancestors of person 3,
            // with members 1 to 3.
            var path = TreeChain.Make(20170913, sql20170913:
                "INSERT INTO PersonGroup(ID, Name, Type) VALUES (1, 'Parents', 0), (2, 'Ancestors', 2);" +
                "UPDATE PersonGroup SET RootPersonID = 3 WHERE ID = 2;" +
                "CREATE TABLE PersonGroup1(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup1 VALUES (1), (2);" +
                "CREATE TABLE PersonGroup2(ID INTEGER PRIMARY KEY); INSERT INTO PersonGroup2 VALUES (1), (2), (3);");

            // One converter spans the whole range.
            new FileConverter20170913To20190614().Convert(path);
            Assert.Equal(new[] { "Parents|0", "Ancestors|0" }, TreeChain.Rows(path, 20190614, "SELECT Name, ResultSetIsReady FROM DynamicFilter ORDER BY ID"));

            new FileConverter20190614To20170913().Convert(path);

            // The groups come back with their IDs, names, types, roots and members.
            Assert.Equal(new[] { "1|Parents|0|0", "2|Ancestors|2|3" }, TreeChain.Rows(path, 20170913, "SELECT ID, Name, Type, RootPersonID FROM PersonGroup ORDER BY ID"));
            Assert.Equal(new[] { "1", "2" }, TreeChain.Rows(path, 20170913, "SELECT ID FROM PersonGroup1"));
            Assert.Equal(new[] { "1", "2", "3" }, TreeChain.Rows(path, 20170913, "SELECT ID FROM PersonGroup2"));
            Assert.Equal("20170913", TreeChain.Rows(path, 20170913, "PRAGMA user_version")[0]);
        }
    }
}
