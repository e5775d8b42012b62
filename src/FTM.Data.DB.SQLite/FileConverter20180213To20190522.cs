/*
 * Converts a SQLite source file from version 20180213 to 20190522. ConvertInternal runs the
 * bundled schema script, and runs the sync script only when a Sync_Media table exists. Then,
 * unless the converter is part of a compound conversion, it recomputes media file hashes as MD5
 * through the base class and rewrites each person's crop JSON with the new hashes. Both of these
 * rewrites run inside a TriggersJournalContext scope on the same transaction.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB.SQLite.Journaling;
using FTM.Data.DB.SQLite.Properties;
using Newtonsoft.Json;
using SharedFTMSecure;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20180213To20190522 : FileConverter20180213To20190522Base
    {
        public FileConverter20180213To20190522()
        {
            OldVersion = 20180213;
            NewVersion = 20190522;
        }

        /// <summary>
        /// When this is true, ConvertInternal stops after the SQL scripts and skips the hash and
        /// crop rewriting.
        /// </summary>
        public bool IsPartOfCompound { get; set; }

        // ReSharper disable once UnusedMember.Global - for extension
        protected override int CountOfSyncTables => 15;

        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var converter = connection.CreateCommand())
            {
                converter.Transaction = transaction;
                converter.CommandText = Resources.SQL20180213To20190522;
                converter.ExecuteNonQuery();
            }

            if (IsTableExist(connection, "Sync_Media"))
            {
                using (var converter = connection.CreateCommand())
                {
                    converter.Transaction = transaction;
                    converter.CommandText = Resources.SQL20180213To20190522_Sync;
                    converter.ExecuteNonQuery();
                }
            }

            if (IsPartOfCompound)
            {
                return;
            }

            using (new TriggersJournalContext(transaction, connection))
            {
                // hashMapping maps each old MediaFile or MediaFileOriginal hash to its MD5, or to
                // null when the file is missing on disk.
                var hashMapping = ReCalculateFileHash(transaction, connection, HashUtil.GetFileMd5);

                var folder = StorageProvider.GetMediaDirectory(SourceFilename);
                var pictureProfileDirectory = Path.Combine(folder, "Person Profiles");
                // Profile images are looked up as {personId}.png in the Person Profiles folder
                // under the media directory.
                UpdatePictureProfiles(transaction, connection, pictureProfileInfo => PatchCrop(pictureProfileInfo, hashMapping, pictureProfileDirectory));
            }
        }

        /// <summary>
        /// For example, {"x":"-12","y":"5","fileHash":"h1"} with h1 mapped to m1 becomes
        /// {"x":"0","y":"5","fileHash":"m1"}, plus croppedFileHash when the profile image exists.
        /// Values that are not integer strings stay as they are.
        /// </summary>
        private static void PatchCrop(PictureProfileInfo pictureProfileInfo, IDictionary<string, string> hashMapping, string pictureProfileDirectory)
        {
            var crop = JsonConvert.DeserializeObject<Dictionary<string, string>>(pictureProfileInfo.Crop);

            // 4. Fix Picture Profiles in Person table
            //        1. For each PictureProfile = Person.PreferredMediaFileCrop field
            //        2. X1 and Y1 are Position in thumbnail relative to media file
            if (crop.TryGetValue("x", out var xStr) && int.TryParse(xStr, out var x) && x < 0)
            {
                crop["x"] = "0";
            }
            if (crop.TryGetValue("y", out var yStr) && int.TryParse(yStr, out var y) && y < 0)
            {
                crop["y"] = "0";
            }

            //        3. Update fileHash field in JSON to new format
            if (crop.TryGetValue("fileHash", out var oldFileHash) && hashMapping.TryGetValue(oldFileHash, out var fileHash))
            {
                // An old hash whose file was missing maps to null, so fileHash becomes null here.
                crop["fileHash"] = fileHash;
            }

            //        5. Update croppedFileHash from PictureProfile.
            //     We can find PictureProfile by filename in folder 'Person Profiles'. The filename equals the person ID. If file vanished, we should not write croppedFileHash in JSON
            var pathToCropped = Path.Combine(pictureProfileDirectory, $"{pictureProfileInfo.Id}.png");
            if (File.Exists(pathToCropped))
            {
                // When the file is absent, any croppedFileHash already in the JSON is left
                // unchanged.
                crop["croppedFileHash"] = HashUtil.GetFileMd5(pathToCropped);
            }

            pictureProfileInfo.Crop = JsonConvert.SerializeObject(crop);
        }

        /// <summary>
        /// Matches only tables, not views or indexes, by exact name. The command runs on the
        /// connection without a transaction being set on it.
        /// </summary>
        public static bool IsTableExist(SQLiteConnection mainConnection, string tableName)
        {
            var isExist = false;
            // ReSharper disable once UseUsingOperatorInsteadOfTryFinally
            using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @name", mainConnection))
            {
                cmd.Parameters.AddWithValue("@name", tableName);
                using (var reader = cmd.ExecuteReader())
                {
                    isExist = reader.HasRows;
                }
            }
            return isExist;
        }
    }
}
