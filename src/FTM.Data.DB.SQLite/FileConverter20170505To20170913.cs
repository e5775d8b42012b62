/*
 * Upgrades a database file from 20170505 to 20170913 in place. The negative-ID repair runs first
 * in its own nested transaction, and if it fails it is rolled back without stopping the
 * conversion. The remaining repair scripts then run in order inside the outer transaction and
 * commit together; the empty-sync-note fix runs only when the Sync_Note table exists. After the
 * commit, the thumbnail of each media file whose source image has a non-default orientation tag is
 * rebuilt with that rotation. The file is then optionally vacuumed and finally stamped with the
 * target version.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using FTM.Shared;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20170505To20170913 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get { return new FileDescriptor(20170505, 0); }
        }

        public override FileDescriptor Target
        {
            get { return new FileDescriptor(20170913, 0); }
        }

        public override string ConverterPassword
        {
            get { return Password7; }
        }

        public override void Convert(string filename)
        {
            using (var connSource = CreateSQLiteConnection(filename, ConverterPassword))
            {
                // A second BeginTransaction is opened below while the outer one is still active;
                // this flag makes that inner transaction nest so it can be rolled back on its own.
                connSource.Flags |= SQLiteConnectionFlags.AllowNestedTransactions;
                connSource.Open();
                var transaction = connSource.BeginTransaction();

                try
                {
                    // Any exception from the negative-ID script is caught here and only rolled
                    // back, so conversion continues without that repair and no error reaches the
                    // caller.
                    using (var commandTransaction = connSource.BeginTransaction())
                    {
                        try
                        {
                            using (var commandFixNegativeIDs = connSource.CreateCommand())
                            {
                                commandFixNegativeIDs.Transaction = commandTransaction;
                                commandFixNegativeIDs.CommandText = Properties.Resources.FixNegativeIDs;
                                commandFixNegativeIDs.ExecuteNonQuery();
                            }

                            commandTransaction.Commit();
                        }
                        catch
                        {
                            commandTransaction.Rollback();
                        }
                    }

                    // From here on every script joins the outer transaction, so a failure in any
                    // of them sends all of them to the rollback in the outer catch.
                    using (var commandFixPeopleWrongPreferredRelID = connSource.CreateCommand())
                    {
                        commandFixPeopleWrongPreferredRelID.Transaction = transaction;
                        commandFixPeopleWrongPreferredRelID.CommandText = Properties.Resources.FixPeopleWrongPreferredRelID;
                        commandFixPeopleWrongPreferredRelID.ExecuteNonQuery();
                    }

                    using (var commandFixNotes = connSource.CreateCommand())
                    {
                        commandFixNotes.Transaction = transaction;
                        commandFixNotes.CommandText = Properties.Resources.FixNotes;
                        commandFixNotes.ExecuteNonQuery();
                    }

                    using (var commandFixFactZeroID = connSource.CreateCommand())
                    {
                        commandFixFactZeroID.Transaction = transaction;
                        commandFixFactZeroID.CommandText = Properties.Resources.FixFactZeroID;
                        commandFixFactZeroID.ExecuteNonQuery();
                    }

                    using (var commandFixFullName = connSource.CreateCommand())
                    {
                        commandFixFullName.Transaction = transaction;
                        commandFixFullName.CommandText = Properties.Resources.FixFullNameAndFullNameReversed;
                        commandFixFullName.ExecuteNonQuery();
                    }

                    using (var commandFixPlaceID = connSource.CreateCommand())
                    {
                        commandFixPlaceID.Transaction = transaction;
                        commandFixPlaceID.CommandText = Properties.Resources.FixPersonPlaceID;
                        commandFixPlaceID.ExecuteNonQuery();
                    }

                    using (var commandFixSources = connSource.CreateCommand())
                    {
                        commandFixSources.Transaction = transaction;
                        commandFixSources.CommandText = Properties.Resources.FixSourcesPid_20170913;
                        commandFixSources.ExecuteNonQuery();
                    }

                    using (var commandFixNegativeOrZero = connSource.CreateCommand())
                    {
                        commandFixNegativeOrZero.Transaction = transaction;
                        commandFixNegativeOrZero.CommandText = Properties.Resources.FixNegativeOrZeroValuesInPeopleDateSort;
                        commandFixNegativeOrZero.ExecuteNonQuery();
                    }

                    using (var commandFixDateSortForNoDate = connSource.CreateCommand())
                    {
                        commandFixDateSortForNoDate.Transaction = transaction;
                        commandFixDateSortForNoDate.CommandText = Properties.Resources.FixDateSortForNoDate;
                        commandFixDateSortForNoDate.ExecuteNonQuery();
                    }

                    // Only files that have the Sync_Note table get this fix; others go straight to
                    // the constraints script.
                    if (FileConverter20160921To20170413.IsTableExist(connSource, "Sync_Note"))
                    {
                        using (var commandFixEmptySyncNotes = connSource.CreateCommand())
                        {
                            commandFixEmptySyncNotes.Transaction = transaction;
                            commandFixEmptySyncNotes.CommandText = Properties.Resources.FixEmptySyncNotes;
                            commandFixEmptySyncNotes.ExecuteNonQuery();
                        }
                    }

                    using (var commandFixConstraints = connSource.CreateCommand())
                    {
                        commandFixConstraints.Transaction = transaction;
                        commandFixConstraints.CommandText = Properties.Resources.FixConstraints;
                        commandFixConstraints.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    // Runs after Commit with no transaction, so each thumbnail update commits as
                    // it goes. An exception that escapes here reaches the outer catch after the
                    // scripts are already committed.
                    FixMediaThumbnailsOrientation(connSource, filename);

                    // VACUUM cannot run inside a transaction, so it follows the commit and the
                    // thumbnail pass, and runs only for the last converter in the chain.
                    if (IsLastConverter)
                    {
                        using (var commandVacuum = connSource.CreateCommand())
                        {
                            commandVacuum.CommandText = "VACUUM";
                            commandVacuum.ExecuteNonQuery();
                        }
                    }

                    // Update user version number
                    using (var commandUserVersion = connSource.CreateCommand())
                    {
                        // The version comes from Target. Because it is written last, any earlier
                        // failure leaves the file reporting its old version.
                        commandUserVersion.CommandText = @"PRAGMA user_version = " + Target.FileVersion;
                        commandUserVersion.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // If the failure happened after Commit, this Rollback has nothing left to
                        // undo, and any error it raises is dropped in favour of the original
                        // exception.
                        transaction.Rollback();
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    throw;
                }
                finally
                {
                    transaction.Dispose();
                }
            }
        }

        private static SQLiteConnection CreateSQLiteConnection(string filename, string password)
        {
            var stringBuilder = new SQLiteConnectionStringBuilder
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename), 
                JournalMode = SQLiteJournalModeEnum.Memory, 
                SyncMode = SynchronizationModes.Off, 
                Pooling = false, 
                Password = password,
                ForeignKeys = false,
                DateTimeKind = DateTimeKind.Utc,
                CollateSettings = NextDbUtil.GetCollateSettingsForConnectionString()
            };

            var connection = new SQLiteConnection(stringBuilder.ConnectionString);

            return connection;
        }

        /// <summary>
        /// Rebuilds stored thumbnails so they match the orientation tag of their source image. A
        /// row is skipped, not failed, when its file name is empty, the file is missing, the image
        /// has no tag or an unrotated one, no bitmap thumbnail can be made, encoding returns
        /// nothing, or loading or rendering throws. Only the remaining rows get their Thumbnail
        /// replaced.
        /// </summary>
        private void FixMediaThumbnailsOrientation(SQLiteConnection connection, string fileName)
        {
            // The media folder sits beside the database file: for example, C:\Trees\Family.db
            // gives C:\Trees\Family Media. A name with no dot makes LastIndexOf return -1, and
            // Substring then throws.
            var mediaPath = fileName.Substring(0, fileName.LastIndexOf(".")) + " Media";

            // Loop through all MediaFiles that have a thumbnail
            using (var commandSelect = connection.CreateCommand())
            {
                commandSelect.CommandText = "SELECT ID, FileName FROM MediaFile WHERE Thumbnail IS NOT NULL";

                using (var reader = commandSelect.ExecuteReader())
                {
                    using (var command = connection.CreateCommand())
                    {
                        // One parameterised command is prepared once and reused for every row;
                        // only the parameter values change per iteration.
                        command.CommandText = "UPDATE MediaFile SET Thumbnail = @tn WHERE ID = @id";
                        command.Parameters.Add("@tn", DbType.Binary);
                        command.Parameters.Add("@id", DbType.Int32);

                        while (reader.Read())
                        {
                            var id = reader.GetInt64(0);
                            var filename = reader.GetString(1);

                            if (string.IsNullOrEmpty(filename))
                                continue;

                            // In case the filename is a windows special path add the media root
                            var filePath = filename;
                            // Only names starting with ~\ are resolved against the media folder.
                            // For example, ~\photos\a.jpg has its prefix stripped, the rest
                            // validated, and becomes <mediaPath>\photos\a.jpg. Any other name is
                            // passed to File.Exists unchanged.
                            if (filename.IndexOf(@"~\") == 0)
                            {
                                filePath = Path.Combine(mediaPath, FileUtils.GetValidatedFilePath(filename.Substring(@"~\".Length)));
                            }
                        
                            if (!File.Exists(filePath))
                                continue;

                            byte[] bytes;
                            try
                            {
                                using (var image = Image.FromFile(filePath))
                                {
                                    var imageOrientation = RotateFlipType.RotateNoneFlipNone;

                                    // A missing tag and RotateNoneFlipNone both mean the stored
                                    // thumbnail is already upright, so the row is left alone;
                                    // continue still disposes the image through the using block.
                                    if (!MediaFileHelper.TryGetOrientationTag(image, out imageOrientation) ||
                                        imageOrientation == RotateFlipType.RotateNoneFlipNone)
                                    {
                                        continue;
                                    }

                                    // The as cast yields null when CreateThumbnail returns null or
                                    // a non-Bitmap image, and such rows are skipped.
                                    using (var thumbnail = MediaFileHelper.CreateThumbnail(image) as Bitmap)
                                    {
                                        if (thumbnail == null)
                                            continue;

                                        // The rotation is applied to the newly built thumbnail
                                        // only; the source image file is never written.
                                        thumbnail.RotateFlip(imageOrientation);
                                        bytes = MediaFileHelper.SaveThumbnail(thumbnail);
                                    }
                                }
                            }
                            catch
                            {
                                // A corrupt or unsupported image, or any exception from the
                                // helpers, skips only this row.
                                continue;
                            }

                            // Null or empty output would wipe the stored thumbnail, so in that
                            // case the old one is kept.
                            if (bytes == null || bytes.Length == 0)
                                continue;

                            // Parameters are set by position: index 0 is @tn and index 1 is @id,
                            // in the order they were added.
                            command.Parameters[0].Value = bytes;
                            command.Parameters[1].Value = id;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }
}
