/*
 * Provides the steps shared by conversions between versions 20180213 and 20190522 in either
 * direction: recomputing stored file hashes from the files on disk and rewriting person crop JSON.
 * ReCalculateFileHash reads MediaFile rows, then the MediaFileOriginal rows joined to their
 * MediaFile, hashes each file with the given function and writes the result back. It then deletes
 * the originals whose hash ended up null and returns a map from each old hash to its new one.
 * UpdatePictureProfiles then lets a derived converter patch each Person crop using that map. Every
 * query goes through the lazy reader ReadItems.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTM.Shared;
using FTM.Shared.Helpers;
using Newtonsoft.Json;

namespace FTM.Data.DB.SQLite
{
    public abstract class FileConverter20180213To20190522Base : SqLiteSourceFileConverterBase
    {
        /// <summary>
        /// This is a lazy iterator, so the command and reader stay open until enumeration ends. A
        /// caller that writes while iterating keeps the reader open during those writes, which
        /// calling ToList avoids.
        /// </summary>
        protected static IEnumerable<T> ReadItems<T>(
            SQLiteTransaction transaction,
            SQLiteConnection connection,
            string query,
            Func<IDataRecord, T> itemFactory)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader != null && reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            yield return itemFactory(reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the columns ID, FileName and FileHash. A null hash becomes an empty string,
        /// which UpdateFileHashes then keeps out of the mapping.
        /// </summary>
        private static MediaInfo CreateMediaInfo(IDataRecord reader)
        {
            return new MediaInfo
            {
                Id = reader.GetInt64(0),
                FileName = reader.GetString(1),
                FileHash = !reader.IsDBNull(2) ? reader.GetString(2) : string.Empty,
            };
        }

        /// <summary>
        /// Column 0 is the MediaFileOriginal ID used for the update, and column 1 is the MediaFile
        /// ID used in the on-disk name. It returns a MediaInfo so that both lists can share
        /// UpdateFileHashes.
        /// </summary>
        private static MediaInfo CreateMediaInfoOriginal(IDataRecord reader)
        {
            return new MediaInfoOriginal
            {
                Id = reader.GetInt64(0),
                MediaId = reader.GetInt64(1),
                FileName = reader.GetString(2),
                FileHash = !reader.IsDBNull(3) ? reader.GetString(3) : string.Empty,
            };
        }

        private class MediaInfo
        {
            public long Id;
            public string FileName;
            public string FileHash;
        }

        private class MediaInfoOriginal : MediaInfo
        {
            public long MediaId;
        }

        private string GetFullPathToMediaFile(MediaInfo media, string mediaDirectory)
        {
            // Resolves the stored FileName against the source file's media directory.
            return MediaFileHelper.GetPathOfMedia(media.FileName, StorageProvider.GetMediaDirectory(SourceFilename));
        }

        private string GetFullPathToMediaFileOriginal(MediaInfo media, string mediaDirectory)
        {
            if (media is MediaInfoOriginal originalMedia)
            {
                var pathOfMedia = MediaFileHelper.GetPathOfMedia(media.FileName, mediaDirectory);
                // Originals are named from the name part, then the MediaFile ID in parentheses,
                // then the extension; for example, MediaId 7 gives a name ending in "(7)" before
                // the extension.
                return $"{mediaDirectory}\\Darkroom Originals\\{FileUtils.GetFileNameWithoutExtension(pathOfMedia)}({originalMedia.MediaId}){FileUtils.GetExtension(pathOfMedia)}";
            }
            // A plain MediaInfo gets an empty path. File.Exists is false for it, so its hash
            // becomes null.
            return string.Empty;
        }

        private void UpdateFileHashes(SQLiteTransaction transaction, SQLiteConnection connection,
            Func<string, string> hashFunc, Func<MediaInfo, string, string> fullPathFunc, string query,
            IEnumerable<MediaInfo> itemsOfMedias, IDictionary<string, string> hashMapping)
        {
            using (var updateMediaFileHash = connection.CreateCommand())
            {
                updateMediaFileHash.Transaction = transaction;
                updateMediaFileHash.CommandText = query;

                var folder = StorageProvider.GetMediaDirectory(SourceFilename);
                foreach (var media in itemsOfMedias)
                {
                    var fullpath = fullPathFunc(media, folder);
                    // A missing file gets a null hash, and that null is also written to the row.
                    var hashNewFormat = File.Exists(fullpath) ? hashFunc(fullpath) : null;
                    // The same command is reused for every row, so its parameters are cleared each
                    // time.
                    updateMediaFileHash.Parameters.Clear();
                    updateMediaFileHash.Parameters.AddWithValue("@id", media.Id);
                    updateMediaFileHash.Parameters.AddWithValue("@filehash", hashNewFormat);
                    updateMediaFileHash.ExecuteNonQuery();
                    if (!string.IsNullOrEmpty(media.FileHash))
                    {
                        // A later row overwrites an earlier one with the same old hash, and
                        // originals run after MediaFile rows, so originals win on a clash. An
                        // empty old hash never becomes a key.
                        hashMapping[media.FileHash] = hashNewFormat;
                    }
                }
            }
        }

        private void CleanUpMediaFileOriginal(
            SQLiteTransaction transaction, 
            SQLiteConnection connection)
        {
            using (var updateMfo = connection.CreateCommand())
            {
                updateMfo.Transaction = transaction;
                // After the hash update, originals whose file was missing hold a null hash and are
                // removed here. So is any row whose hash was already null and that the join did
                // not reach.
                updateMfo.CommandText = "DELETE FROM MediaFileOriginal WHERE FileHash IS null";
                updateMfo.ExecuteNonQuery();
            }
        }
        protected IDictionary<string, string> ReCalculateFileHash(SQLiteTransaction transaction, SQLiteConnection connection, 
            Func<string, string> hashFunc)
        {
            // 3. MediaFile.FileHash and MediaFileOriginal.FileHash fields should be rewritten using MediaFile and MediaFileOriginal tables
            //      via finding by ID path to file in files structure and calculate fileHash.

            //  0. Here we create the dictionary for mapping old hash to new
            var hashMapping = new Dictionary<string, string>();

            // MediaFile
            var selectSqlMediaFile = @"SELECT ID, FileName, FileHash FROM MediaFile";
            var updateSqlMediaFile = @"UPDATE MediaFile SET FileHash = @filehash WHERE ID = @id";
            // ToList finishes the read before the update loop writes to the same table.
            var mediaFiles = ReadItems(transaction, connection, selectSqlMediaFile, CreateMediaInfo).ToList();
            UpdateFileHashes(transaction, connection, hashFunc, GetFullPathToMediaFile,
                updateSqlMediaFile, mediaFiles, hashMapping);

            // MediaFileOriginal
            var selectSqlMediaFileOriginal =
                @"SELECT mfo.id, mf.id, mf.FileName,  mfo.FileHash FROM MediaFileOriginal mfo INNER JOIN MediaFile mf ON mfo.MediaFileID = mf.ID";
            var updateSqlMediaFileOriginal = @"UPDATE MediaFileOriginal SET FileHash = @filehash WHERE ID = @id";

            var mediaFilesOriginal = ReadItems(transaction, connection, selectSqlMediaFileOriginal, CreateMediaInfoOriginal).ToList();
            UpdateFileHashes(transaction, connection, hashFunc, GetFullPathToMediaFileOriginal,
                updateSqlMediaFileOriginal, mediaFilesOriginal, hashMapping);
            // This has to come after the originals' update; running it earlier would delete rows
            // whose hash simply had not been computed yet.
            CleanUpMediaFileOriginal(transaction, connection);
            return hashMapping;
        }

        protected class PictureProfileInfo
        {
            public long Id;
            public string Crop;
        }
        /// <summary>
        /// Each profile is patched by the callback and written back by ID. The Person reader stays
        /// open during these updates, because the sequence is not materialized.
        /// </summary>
        protected void UpdatePictureProfiles(
            SQLiteTransaction transaction, SQLiteConnection connection, Action<PictureProfileInfo> patchCrop)
        {
            var selectPictureProfilesSql =
                @"select id, PreferredMediaFileCrop from Person  where PreferredMediaFileCrop is not null";
            var pictureProfiles = ReadItems(transaction, connection, selectPictureProfilesSql, CreatePictureProfileInfo);

            using (var updateCrop = connection.CreateCommand())
            {
                updateCrop.Transaction = transaction;
                updateCrop.CommandText = @"UPDATE Person SET PreferredMediaFileCrop = @crop WHERE ID = @id";
                foreach (var pictureProfile in pictureProfiles)
                {
                    patchCrop(pictureProfile);
                    updateCrop.Parameters.Clear();
                    updateCrop.Parameters.AddWithValue("@id", pictureProfile.Id);
                    updateCrop.Parameters.AddWithValue("@crop", pictureProfile.Crop);
                    updateCrop.ExecuteNonQuery();
                }
            }
        }

        private PictureProfileInfo CreatePictureProfileInfo(IDataRecord reader)
        {
            return new PictureProfileInfo
            {
                Id = reader.GetInt64(0),
                Crop = !reader.IsDBNull(1) ? reader.GetString(1) : string.Empty,
            };
        }
    }
}
