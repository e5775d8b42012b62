/*
 * Tests the converter from 20170505 to 20170913 and the one back. The upgrade test seeds the tree
 * with broken rows and with real JPEG media in the media folder. The broken rows are a negative
 * person ID, links to missing rows, a fact with ID 0 and a blank note. It then checks each repair,
 * and checks that thumbnails come out turned upright by their EXIF orientation. Jpeg builds those
 * images, splicing an EXIF segment into a plain JPEG when an orientation is given.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class Converters2017Tests
    {
        /// <summary>
        /// A 40x20 JPEG, white on its left half and black on its right, with an EXIF orientation tag when one is
        /// given, written little-endian ("II") or big-endian ("MM").
        /// </summary>
        private static byte[] Jpeg(ushort? orientation, bool bigEndian = false)
        {
            // 40x20 stays within MediaFileHelper's ThumbnailSize of 160. CreateThumbnail would
            // therefore scale by Min(1.0, 160/40) = 1, which matches the unscaled sizes expected
            // below.
            using (var bitmap = new Bitmap(40, 20))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Black everywhere first, then white over x 0 to 19, so the two halves can
                    // still be told apart after a turn or a mirror.
                    graphics.Clear(Color.Black);
                    graphics.FillRectangle(Brushes.White, 0, 0, 20, 20);
                }

                bitmap.Save(stream, ImageFormat.Jpeg);
                var jpeg = stream.ToArray();
                // Without an orientation the encoder's own JPEG is returned unchanged.
                if (orientation == null)
                {
                    return jpeg;
                }

                // APP1 "Exif": a TIFF header and one IFD entry, 0x0112 SHORT = orientation.
                var app1 = bigEndian
                    ? new byte[]
                    {
                        0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                        (byte)'M', (byte)'M', 0x00, 0x2A, 0x00, 0x00, 0x00, 0x08,
                        0x00, 0x01, 0x01, 0x12, 0x00, 0x03, 0x00, 0x00, 0x00, 0x01, 0x00, (byte)orientation, 0x00, 0x00,
                        0x00, 0x00, 0x00, 0x00,
                    }
                    : new byte[]
                    {
                        0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                        (byte)'I', (byte)'I', 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00,
                        0x01, 0x00, 0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, (byte)orientation, 0x00, 0x00, 0x00,
                        0x00, 0x00, 0x00, 0x00,
                    };
                // Room for the JPEG plus the APP1 segment.
                var result = new byte[jpeg.Length + app1.Length];
                // The first two bytes, the JPEG start-of-image marker, must stay first.
                jpeg.AsSpan(0, 2).CopyTo(result);
                // The APP1 segment goes right after the marker, ahead of the encoder's own
                // segments.
                app1.CopyTo(result, 2);
                // The rest of the encoded JPEG follows unchanged.
                jpeg.AsSpan(2).CopyTo(result.AsSpan(2 + app1.Length));
                return result;
            }
        }

        [Fact]
        public void Upgrade20170505To20170913FixesTheTreeAndTurnsThumbnails()
        {
            // Seeds the broken rows. Person -4 is added, with child links to -4 and to a missing
            // person 77. Fact 7 has a missing place 99, and a fact gets ID 0. Note 2 is blank, and
            // source 2 has a missing master source 99. Source links point to fact 0, source 2 and
            // missing source 42, and a media link points to missing file 99. Media files 3 and 4
            // are added, and syncSql gives note 2 a sync row.
            var path = TreeChain.Make(20170505,
                "INSERT INTO Person(ID, Name, LastNameFirst, Sex) VALUES (-4, 'Olof /Berg/', '/Berg/ Olof', 1);" +
                "INSERT INTO ChildRelationship(ID, PersonID, RelationshipID) VALUES (2, -4, 1), (3, 77, 1);" +
                "INSERT INTO Fact(ID, LinkID, LinkTableID, FactTypeID, Date, PlaceID, Preferred) VALUES (7, -4, 5, 1, '1875', 99, 1), (0, 2, 5, 2, '1910', NULL, 0);" +
                "UPDATE Person SET PreferredRelID = 1 WHERE ID = 3;" +
                "INSERT INTO Note(ID, LinkID, LinkTableID, NoteText) VALUES (2, 1, 5, '  ');" +
                "INSERT INTO Source(ID, MasterSourceID, PageNumber) VALUES (2, 99, 'p. 1');" +
                "INSERT INTO SourceLink(ID, SourceID, LinkID, LinkTableID) VALUES (4, 1, 0, 2), (5, 2, 1, 5), (6, 42, 1, 5);" +
                "INSERT INTO MediaLink(ID, MediaFileID, LinkID, LinkTableID) VALUES (3, 99, 1, 5);" +
                "INSERT INTO PersonExternal(ID, PersonID, ExternalID) VALUES (1, -4, 'ext-olof');" +
                "INSERT INTO MediaFile(ID, FileName) VALUES (3, '~\\phone.jpg'), (4, '~\\mirror.jpg');",
                syncSql: "INSERT INTO Note VALUES (2, 'amt-n2', 1, 5, 0, 0, '2015-06-01', '2015-06-01');");
            // "Tree Media" beside the tree file, the folder under which this tree's "~\" media
            // names resolve.
            var mediaFolder = Path.Combine(Path.GetDirectoryName(path), "Tree Media");
            Directory.CreateDirectory(mediaFolder);
            // Media 1 (photo) and 3 (phone) carry orientation 6, once little-endian and once
            // big-endian; 4 (mirror) carries 2, and census has no tag.
            File.WriteAllBytes(Path.Combine(mediaFolder, "photo.jpg"), Jpeg(6));
            File.WriteAllBytes(Path.Combine(mediaFolder, "census.jpg"), Jpeg(null));
            File.WriteAllBytes(Path.Combine(mediaFolder, "phone.jpg"), Jpeg(6, bigEndian: true));
            File.WriteAllBytes(Path.Combine(mediaFolder, "mirror.jpg"), Jpeg(2));
            // Every thumbnail is set to X'0102' so that a regenerated one differs from it. Person
            // 2's DateSort and fact 5's Sort1 and Modifier1 get values the upgrade rewrites.
            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // Facts 12 and 13 were deleted: Fact's sequence stands past its highest ID.
                TreeFile.Execute(connection, "UPDATE MediaFile SET Thumbnail = X'0102'; UPDATE sqlite_sequence SET seq = 13 WHERE name = 'Fact';" +
                    "UPDATE Person SET DateSort = -1 WHERE ID = 2; UPDATE Fact SET Sort1 = 5, Modifier1 = 3 WHERE ID = 5;");
            }

            new FileConverter20170505To20170913 { IsLastConverter = true }.Convert(path);

            // Names lose their slashes and the reversed form puts the surname first with a comma.
            // Person -4 becomes 4, and person 3's PreferredRelID is cleared.
            Assert.Equal(new[] { "1|Anna Maria Berg|Berg, Anna Maria|1", "2|Nils Berg Sr|Berg, Nils Sr|1", "3|Erik Berg|Berg, Erik|", "4|Olof Berg|Berg, Olof|" },
                TreeChain.Rows(path, 20170913, "SELECT ID, FullName, FullNameReversed, PreferredRelID FROM Person ORDER BY ID"));
            // Child link 3 to missing person 77 is gone, and link 2 follows the renumbered person
            // to 4.
            Assert.Equal(new[] { "1|3|1", "2|4|1" }, TreeChain.Rows(path, 20170913, "SELECT ID, PersonID, RelationshipID FROM ChildRelationship ORDER BY ID"));
            Assert.Equal(new[] { "4|ext-olof" }, TreeChain.Rows(path, 20170913, "SELECT PersonID, ExternalID FROM PersonExternal"));
            // Fact 7 moves to person 4 and loses the missing place. Fact 0 becomes 14, one past
            // the sequence's 13, so the deleted IDs 12 and 13 are not reused, which the IN list
            // checks.
            Assert.Equal(new[] { "7|4|", "14|2|" }, TreeChain.Rows(path, 20170913, "SELECT ID, LinkID, PlaceID FROM Fact WHERE ID IN (0, 7, 12, 13, 14) ORDER BY ID"));
            // The sequence advances to the new ID.
            Assert.Equal(new[] { "14" }, TreeChain.Rows(path, 20170913, "SELECT seq FROM sqlite_sequence WHERE name = 'Fact'"));
            // Link 4 follows fact 0 to 14. Links 5 and 6, to the removed source 2 and the missing
            // source 42, are gone.
            Assert.Equal(new[] { "1|1|2", "4|14|2" }, TreeChain.Rows(path, 20170913, "SELECT ID, LinkID, LinkTableID FROM SourceLink ORDER BY ID"));
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20170913, "SELECT ID FROM Source"));
            // The blank note and its Sync_Note row are removed together.
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20170913, "SELECT ID FROM Note"));
            Assert.Equal(new[] { "1" }, TreeChain.Rows(path, 20170913, "SELECT FtmId FROM Sync_Note"));
            // Media link 3, to missing file 99, is removed.
            Assert.Equal(new[] { "1", "2" }, TreeChain.Rows(path, 20170913, "SELECT ID FROM MediaLink ORDER BY ID"));
            // Persons 2 and 3 come out as 9999, and person 4 takes 1875, the date of its fact 7.
            Assert.Equal(new[] { "1850", "9999", "9999", "1875" }, TreeChain.Rows(path, 20170913, "SELECT DateSort FROM Person ORDER BY ID"));
            // Fact 5's sort value becomes 99991231 and its modifier 0.
            Assert.Equal(new[] { "99991231||0|" }, TreeChain.Rows(path, 20170913, "SELECT Sort1, Sort2, Modifier1, Modifier2 FROM Fact WHERE ID = 5"));

            using (var connection = TreeFile.Open(path, TreeFile.Password(7)))
            {
                // Orientation 6 (little- and big-endian) turns the white half to the top; 2 mirrors it to the right.
                var expected = new[]
                {
                    (1, new Size(20, 40), new Point(10, 5), new Point(10, 35)),
                    (3, new Size(20, 40), new Point(10, 5), new Point(10, 35)),
                    (4, new Size(40, 20), new Point(35, 10), new Point(5, 10)),
                };
                foreach (var (id, size, white, black) in expected)
                {
                    var turned = (byte[])TreeFile.Scalar(connection, $"SELECT Thumbnail FROM MediaFile WHERE ID = {id}");
                    using (var thumbnail = new Bitmap(new MemoryStream(turned)))
                    {
                        Assert.Equal(size, thumbnail.Size);
                        // Brightness thresholds rather than exact colours allow for JPEG's lossy
                        // encoding.
                        Assert.True(thumbnail.GetPixel(white.X, white.Y).GetBrightness() > 0.8f, $"media file {id}: white half");
                        Assert.True(thumbnail.GetPixel(black.X, black.Y).GetBrightness() < 0.2f, $"media file {id}: black half");
                    }
                }

                // Census has no orientation tag, so its thumbnail keeps the placeholder bytes.
                Assert.Equal(new byte[] { 1, 2 }, (byte[])TreeFile.Scalar(connection, "SELECT Thumbnail FROM MediaFile WHERE ID = 2"));
            }
        }

        [Fact]
        public void Downgrade20170913To20170505KeepsTheRows()
        {
            var path = TreeChain.Make(20170913);

            // The downgrade changes the version and leaves the person rows as they were.
            new FileConverter20170913To20170505().Convert(path);

            Assert.Equal("20170505", TreeChain.Rows(path, 20170505, "PRAGMA user_version")[0]);
            Assert.Equal(new[] { "1|Anna Maria", "2|Nils", "3|Erik" }, TreeChain.Rows(path, 20170505, "SELECT ID, GivenName FROM Person ORDER BY ID"));
        }
    }
}
