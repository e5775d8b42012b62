/*
 * Downgrades a SQLite database file in place from format 20130320 to 20130101, opening it with the
 * inherited converter password through a non-pooled connection. Convert first runs a bundled SQL
 * script, then moves tag data into the older tables: the IDs of bookmarked people become one
 * Setting row, task tags become TaskCategory rows with TaskCategoryRel links, and media tags
 * become Category rows with FileCategoryRel links. Each tag block builds an in-memory map from old
 * tag ID to new row ID, and that map must be complete before the block's links are copied. Tag and
 * TagLink are dropped only after every read from them, and the user_version stamp comes last.
 */
using FTM.Data.DB.SQLite.Properties;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Conversão da versão 20130320 para a versão 20130101 para compatibilidade com apps antigos
    /// Esta conversão deve ser executada e salva em um arquivo separado para não afetar a versão final atual utilizada pelo app FTM
    /// </summary>
    public class FileConverter20130320To20130101 : SQLiteSourceFileConverter
    {
        /// <summary>
        /// Versão do arquivo inicial
        /// </summary>
        public override FileDescriptor Source
        {
            get { return new FileDescriptor(20130320, 0); }
        }

        /// <summary>
        /// Versão do arquivo final
        /// </summary>
        public override FileDescriptor Target
        {
            get { return new FileDescriptor(20130101, 0); }
        }

        /// <summary>
        /// Senha do arquivo banco de dados
        /// </summary>
        public override String ConverterPassword
        {
            // The opening password is the Password3 value inherited from the base converter.
            get { return Password3; }
        }

        /// <summary>
        /// Converte o arquivo em disco
        /// </summary>
        /// <param name="filename">Nome do arquivo</param>
        public override void Convert(String filename)
        {
            // The connection is built from the file path with the settings in
            // CreateSQLiteConnection, and the using block disposes it even if a later step throws.
            using (SQLiteConnection connection = CreateSQLiteConnection(filename, ConverterPassword))
            {
                connection.Open();

                /* Convertendo constraints de unicidade para índices únicos #131 */
                using (var command = connection.CreateCommand())
                {
                    // The script text comes from the assembly resources and runs as one non-query
                    // call, before any of the tag moves below.
                    command.CommandText = Resources.SQL20130320To20130101;
                    command.ExecuteNonQuery();
                }

                /* Converter os bookmarks nas tabelas Tag e TagLink em Setting */
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Collects the link IDs of TagLink rows that point to the tag named
                    // SYS_BOOKMARK, limited to LinkTableID 5. The tag name is passed as a
                    // parameter rather than as literal SQL text.
                    command.CommandText = "SELECT LinkID FROM TagLink tl JOIN Tag t ON tl.TagID = t.ID WHERE t.Name = @name AND LinkTableID = 5";
                    command.Parameters.Add("@name", DbType.String).Value = "SYS_BOOKMARK";

                    // Builds a list separated by "; ". Link IDs 7, 12 and 40 become "7; 12; 40",
                    // because the separator is added only before the second and later IDs.
                    var bookmarkedPeople = new StringBuilder();

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Int64 linkID = reader.GetInt64(0);

                            if (bookmarkedPeople.Length > 0) bookmarkedPeople.Append("; ");

                            bookmarkedPeople.Append(linkID);
                        }
                    }

                    // Insert on setting if needed
                    if (bookmarkedPeople.Length > 0)
                    {
                        // Clearing is needed because the same command is reused with new text and
                        // a new @name parameter, and adding @name again without clearing would
                        // leave two parameters with that name. When no bookmark exists this block
                        // is skipped, so no empty BookmarkedPeople setting is written.
                        command.Parameters.Clear();

                        command.CommandText = "INSERT INTO Setting (Name, StringValue) VALUES (@name, @value)";
                        command.Parameters.Add("@name", DbType.String).Value = "BookmarkedPeople";
                        command.Parameters.Add("@value", DbType.String).Value = bookmarkedPeople.ToString();

                        command.ExecuteNonQuery();
                    }
                }

                /* Converter as associações de Tag para TaskCategory */
                using (var command = connection.CreateCommand())
                {
                    // Maps each old Tag ID to the TaskCategory row ID created for it, so the
                    // TagLink pass below can point its relations at the new rows. Only tags with
                    // TableID 9 and IsSystem 0 enter this map.
                    var taskCategoryKeysConvertion = new Dictionary<Int64, Int64>();

                    command.CommandText = "SELECT ID, Name, CreateDate, UpdateDate FROM Tag WHERE TableID = 9 AND IsSystem = 0 ORDER BY ID";

                    using (SQLiteDataReader tagReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            // Both statements run in one call. The trailing SELECT returns the row
                            // ID just assigned by the INSERT, and ExecuteScalar hands it back to
                            // be cast to a 64-bit integer.
                            subCommand.CommandText = "INSERT INTO TaskCategory ([Name], [CreateDate], [UpdateDate]) VALUES (@name, @createdate, @updatedate); SELECT last_insert_rowid();";
                            subCommand.Parameters.Add("@name", DbType.String);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (tagReader.Read())
                            {
                                Int64 tagID = tagReader.GetInt64(0);
                                String name = tagReader.GetString(1);
                                DateTime createDate = tagReader.GetDateTime(2);
                                DateTime updateDate = tagReader.GetDateTime(3);

                                subCommand.Parameters["@name"].Value = name;
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                Int64 tcID = (Int64)subCommand.ExecuteScalar();

                                taskCategoryKeysConvertion.Add(tagID, tcID);
                            }
                        }
                    }

                    // Converter as associações entre Conteúdos de tarefas e Contextos
                    command.CommandText = "SELECT TagID, LinkID, CreateDate, UpdateDate FROM TagLink WHERE LinkTableID = 9 ORDER BY ID";

                    using (SQLiteDataReader tagLinkReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            subCommand.CommandText = "INSERT INTO TaskCategoryRel ([TaskID], [TaskCategoryID], [CreateDate], [UpdateDate]) VALUES (@taskid, @categoryid, @createdate, @updatedate)";
                            subCommand.Parameters.Add("@taskid", DbType.Int64);
                            subCommand.Parameters.Add("@categoryid", DbType.Int64);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (tagLinkReader.Read())
                            {
                                Int64 tagID = tagLinkReader.GetInt64(0);
                                Int64 linkID = tagLinkReader.GetInt64(1);
                                DateTime createDate = tagLinkReader.GetDateTime(2);
                                DateTime updateDate = tagLinkReader.GetDateTime(3);

                                subCommand.Parameters["@taskid"].Value = linkID;
                                // The dictionary indexer throws KeyNotFoundException when a link's
                                // TagID was not mapped above, for example a link to a tag with
                                // IsSystem set. That exception ends the conversion at this row.
                                subCommand.Parameters["@categoryid"].Value = taskCategoryKeysConvertion[tagID];
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                subCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // Category names that receive the low IDs. The list holds the English names
                // followed by the matching resource strings, so a category matches whether it was
                // stored under the literal name or the resource text.
                var initialContextNames = new[] { 
                         "Cemetery",
                         "Census",
                         "Documents",
                         "Photos",
                         "Video",
                         "Audio",
                         "Vital Records",
                         "Other",
                         "Stories",
                         Resources.CategoryCemetery,
                         Resources.CategoryCensus,
                         Resources.CategoryDocuments,
                         Resources.CategoryPhotos,
                         Resources.CategoryVideo,
                         Resources.CategoryAudio,
                         Resources.CategoryVitalRecords,
                         Resources.CategoryOther,
                         Resources.CategoryStories,
                     };

                /* Converter as associações de Tag para Category */
                using (var command = connection.CreateCommand())
                {
                    var categoryKeysConvertion = new Dictionary<Int64, Int64>();

                    command.CommandText = "SELECT ID, Name, CreateDate, UpdateDate FROM Tag WHERE TableID = 13 AND IsSystem = 0 ORDER BY ID";

                    using (SQLiteDataReader tagReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            // Unlike the task categories, these rows get their IDs explicitly from
                            // the counters below instead of from last_insert_rowid.
                            subCommand.CommandText = "INSERT INTO Category ([ID], [Name], [CreateDate], [UpdateDate]) VALUES (@id, @name, @createdate, @updatedate)";
                            subCommand.Parameters.Add("@id", DbType.Int64);
                            subCommand.Parameters.Add("@name", DbType.String);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            // Tags whose name is in initialContextNames are numbered 1, 2, 3 and
                            // so on, and all other tags are numbered 101, 102 and so on. Both
                            // counters are pre-incremented and advance in tag ID order. For
                            // example, tags named Photos, Trip and Census, read in that order, get
                            // 1, 101 and 2.
                            var initialContextIndex = 0L;
                            var generatedContextIndex = 100L;

                            while (tagReader.Read())
                            {
                                Int64 tagID = tagReader.GetInt64(0);
                                String name = tagReader.GetString(1);
                                DateTime createDate = tagReader.GetDateTime(2);
                                DateTime updateDate = tagReader.GetDateTime(3);

                                // Contains on a string array uses the default string equality, so
                                // matching is exact and case-sensitive: a tag named "photos" gets
                                // a generated ID from the 100 range.
                                var contextID = (!initialContextNames.Contains(name) ? ++generatedContextIndex : ++initialContextIndex);

                                categoryKeysConvertion.Add(tagID, contextID);

                                subCommand.Parameters["@id"].Value = contextID;
                                subCommand.Parameters["@name"].Value = name;
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                subCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    // Converter as associações entre Conteúdos de midias e Contextos
                    command.CommandText = "SELECT TagID, LinkID, CreateDate, UpdateDate FROM TagLink WHERE LinkTableID = 13 ORDER BY ID";

                    using (SQLiteDataReader tagLinkReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            subCommand.CommandText = "INSERT INTO FileCategoryRel ([MediaFileID], [CategoryID], [CreateDate], [UpdateDate]) VALUES (@mediafileid, @categoryid, @createdate, @updatedate)";
                            subCommand.Parameters.Add("@mediafileid", DbType.Int64);
                            subCommand.Parameters.Add("@categoryid", DbType.Int64);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (tagLinkReader.Read())
                            {
                                Int64 tagID = tagLinkReader.GetInt64(0);
                                Int64 linkID = tagLinkReader.GetInt64(1);
                                DateTime createDate = tagLinkReader.GetDateTime(2);
                                DateTime updateDate = tagLinkReader.GetDateTime(3);

                                subCommand.Parameters["@mediafileid"].Value = linkID;
                                // The same lookup rule as for task links applies here: every
                                // linked TagID must have been mapped in the category pass above,
                                // or the indexer throws.
                                subCommand.Parameters["@categoryid"].Value = categoryKeysConvertion[tagID];
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                subCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                /* Excluir tabelas de TagLink e Tag */
                using (var command = connection.CreateCommand())
                {
                    // Both drops must follow the two conversion blocks, because those blocks read
                    // Tag and TagLink. TagLink is dropped before Tag.
                    command.CommandText = "DROP TABLE TagLink";
                    command.ExecuteNonQuery();
                    command.CommandText = "DROP TABLE Tag";
                    command.ExecuteNonQuery();
                }

                /* Converter versão do arquivo */
                using (var command = connection.CreateCommand())
                {
                    // Stamps the same version number that Target reports, which marks the file as
                    // converted.
                    command.CommandText = "PRAGMA user_version = 20130101";
                    command.ExecuteNonQuery();
                }

                // Closes the connection explicitly, although disposing it at the end of the using
                // block would also close it.
                connection.Close();
            }
        }

        /// <summary>
        /// Cria instância de conexção
        /// </summary>
        /// <param name="filename">Nome de arquivo</param>
        /// <param name="password">Senha de criptografia</param>
        /// <returns>Conexão SQLite</returns>
        private static SQLiteConnection CreateSQLiteConnection(String filename, String password)
        {
            // Pooling is off, so closing the connection releases the file instead of keeping it
            // open in a pool. Delete journal mode and Full synchronization make SQLite remove its
            // rollback journal after each commit and sync fully on writes. ForeignKeys turns on
            // enforcement of any foreign keys the schema declares, and DateTime values such as
            // CreateDate are read as UTC.
            return new SQLiteConnection(new SQLiteConnectionStringBuilder
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                JournalMode = SQLiteJournalModeEnum.Delete,
                SyncMode = SynchronizationModes.Full,
                Pooling = false,
                Password = password,
                ForeignKeys = true,
                DateTimeKind = System.DateTimeKind.Utc
            }.ConnectionString);
        }
    }
}
