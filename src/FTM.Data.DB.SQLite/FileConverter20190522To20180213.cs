/*
 * Converts a SQLite source file from version 20190522 back to 20180213 without running a schema
 * script. Unless it is part of a compound conversion, it recomputes stored media hashes with SHA-1
 * through the base class and rewrites person crop JSON to match. PatchCrop swaps each fileHash
 * through the old-to-new map and removes croppedFileHash.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;
using SharedFTMSecure;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20190522To20180213 : FileConverter20180213To20190522Base
    {
        public FileConverter20190522To20180213()
        {
            OldVersion = 20190522;
            NewVersion = 20180213;
        }

        /// <summary>
        /// When this is true, ConvertInternal does nothing.
        /// </summary>
        public bool IsPartOfCompound { get; set; }

        // ReSharper disable once UnusedMember.Global - for extension
        protected override int CountOfSyncTables => 15;

        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            if (IsPartOfCompound)
            {
                return;
            }
            var hashMapping = ReCalculateFileHash(transaction, connection, HashUtil.GetFileSHA1);

            UpdatePictureProfiles(transaction, connection, pictureProfileInfo => PatchCrop(pictureProfileInfo, hashMapping));
        }

        private static void PatchCrop(PictureProfileInfo pictureProfileInfo, IDictionary<string, string> hashMapping)
        {
            var crop = JsonConvert.DeserializeObject<Dictionary<string, string>>(pictureProfileInfo.Crop);

            //        3. Update fileHash field in JSON
            if (crop.TryGetValue("fileHash", out var fileHash) && fileHash != null && hashMapping.TryGetValue(fileHash, out var hashNewFormat))
            {
                crop["fileHash"] = hashNewFormat;
            }

            // For example, {"fileHash":"a","croppedFileHash":"b"} becomes {"fileHash":<new hash of
            // a>}.
            if (crop.ContainsKey("croppedFileHash"))
            {
                crop.Remove("croppedFileHash");
            }

            pictureProfileInfo.Crop = JsonConvert.SerializeObject(crop);
        }
    }
}
