using FTM.Data.DB.SQLite.Properties;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Versão 20130101 - convertida diretamente do padrão TaldaTor
    /// Versão 20130320 - Erros de modelo de dados corrigidos pelas alterações 130, 131, 132 e 133
    /// </summary>
    public class FileConverter20130101To20130320 : SQLiteSourceFileConverter
    {
        /// <summary>
        /// Versão do arquivo inicial
        /// </summary>
        public override FileDescriptor Source
        {
            // This must match the version stored in the file for this converter to be picked as
            // the first step.
            get { return new FileDescriptor(20130101, 0); }
        }

        /// <summary>
        /// Versão do arquivo final
        /// </summary>
        public override FileDescriptor Target
        {
            // This has to agree with the user_version written at the end of Convert.
            get { return new FileDescriptor(20130320, 0); }
        }

        /// <summary>
        /// Senha do arquivo banco de dados
        /// </summary>
        public override String ConverterPassword
        {
            get { return Password3; }
        }

        /// <summary>
        /// Converte o arquivo em disco
        /// </summary>
        /// <param name="filename">Nome do arquivo</param>
        public override void Convert(String filename)
        {
            using (SQLiteConnection connection = CreateSQLiteConnection(filename, ConverterPassword))
            {
                connection.Open();

                /* Excluir tabelas não utilizadas nas versões anteriores se existirem - problema #134 */
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        // The SELECT only probes whether the table exists. If Tag is missing it
                        // throws, the catch swallows it, and the DROP is skipped.
                        command.CommandText = "SELECT COUNT() FROM Tag";
                        command.ExecuteNonQuery();

                        // Dropping the table already removes its indexes, so IF EXISTS keeps the
                        // index drops from failing.
                        command.CommandText = "DROP TABLE Tag; DROP INDEX IF EXISTS IX_Tag_Name; DROP INDEX IF EXISTS IX_Tag_TableID; DROP INDEX IF EXISTS IX_Tag_UpdateDate;";
                        command.ExecuteNonQuery();
                    }
                }
                catch {}

                // This is a separate try block, so a missing Tag table does not stop TagLink from
                // being dropped.
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT() FROM TagLink";
                        command.ExecuteNonQuery();

                        command.CommandText = "DROP TABLE TagLink; DROP INDEX IF EXISTS IX_TagLink_UpdateDate;";
                        command.ExecuteNonQuery();
                    }
                }
                catch {}

                /* Executar a conversão dos índices */
                using (var command = connection.CreateCommand())
                {
                    // The Tag and TagLink inserts below depend on the schema this script leaves
                    // behind.
                    command.CommandText = Resources.SQL20130101To20130320;
                    command.ExecuteNonQuery();
                }

                /* Registrar nas tabelas Tag e TagLink os conteúdos bookmarkeados no banco */
                using (var command = connection.CreateCommand())
                {
                    // The INSERT returns no rows, so ExecuteScalar yields the new Tag ID from
                    // last_insert_rowid. SQLite integers arrive as Int64, which makes the cast
                    // valid.
                    command.CommandText = "INSERT INTO TAG ([Name], [IsSystem], [TableID]) VALUES ('SYS_BOOKMARK', 1, 5); SELECT last_insert_rowid();";
                    Int64 bookmarkedTagKey = (Int64)command.ExecuteScalar();

                    command.CommandText = "SELECT StringValue, CreateDate, UpdateDate FROM Setting WHERE [Name]='BookmarkedPeople'";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first BookmarkedPeople row is read. A NULL value adds no links.
                        if (reader.Read() && (!reader.IsDBNull(0)))
                        {
                            using (SQLiteCommand command2 = connection.CreateCommand())
                            {
                                String bookmarkedPeople = reader.GetString(0);
                                DateTime createDate = reader.GetDateTime(1);
                                DateTime updateDate = reader.GetDateTime(2);

                                // LinkTableID 5 matches the TableID 5 given to the SYS_BOOKMARK
                                // tag.
                                command2.CommandText = "INSERT INTO TagLink ([TagID], [LinkID], [LinkTableID], [CreateDate], [UpdateDate]) VALUES (@tagid, @personId, 5, @createdate, @updatedate)";
                                command2.Parameters.Add("@tagid", DbType.Int64).Value = bookmarkedTagKey;
                                command2.Parameters.Add("@personId", DbType.Int64);
                                command2.Parameters.Add("@createdate", DbType.DateTime).Value = createDate;
                                command2.Parameters.Add("@updatedate", DbType.DateTime).Value = updateDate;

                                // Entries are split on the exact separator "; " and duplicates are
                                // removed. Example: "12; 7; 12" inserts links for 12 and 7.
                                // Entries that are not integers are skipped.
                                foreach (String personId in new List<String>(bookmarkedPeople.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries)).Distinct())
                                {
                                    Int64 id;
                                    if (Int64.TryParse(personId, out id))
                                    {
                                        command2.Parameters["@personId"].Value = id;
                                        command2.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }

                    // The setting is deleted whether or not any links were inserted.
                    command.CommandText = "DELETE FROM Setting WHERE Name = 'BookmarkedPeople'";
                    command.ExecuteNonQuery();
                }

                /* Converter Category para Tags */
                using (var command = connection.CreateCommand())
                {
                    // This maps each old Category ID to the new Tag ID, and the FileCategoryRel
                    // copy below depends on it.
                    var tagKeysConvertion = new Dictionary<Int64, Int64>();

                    command.CommandText = "SELECT ID, Name, CreateDate, UpdateDate FROM Category";

                    using (SQLiteDataReader categoryReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            // TableID 13 pairs with LinkTableID 13 in the TagLink insert below.
                            subCommand.CommandText = "INSERT INTO Tag ([Name], [IsSystem], [TableID], [CreateDate], [UpdateDate]) VALUES (@name, 0, 13, @createdate, @updatedate); SELECT last_insert_rowid();";
                            subCommand.Parameters.Add("@name", DbType.String);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (categoryReader.Read())
                            {
                                Int64 categoryID = categoryReader.GetInt64(0);
                                String name = categoryReader.GetString(1);
                                DateTime createDate = categoryReader.GetDateTime(2);
                                DateTime updateDate = categoryReader.GetDateTime(3);

                                subCommand.Parameters["@name"].Value = name;
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                Int64 tagID = (Int64)subCommand.ExecuteScalar();

                                // Add throws if the same category ID is read twice.
                                tagKeysConvertion.Add(categoryID, tagID);
                            }
                        }
                    }

                    // Transferir as associações de conteúdos de multimídia
                    // com os contextos para a nova tabela de TagLink
                    command.CommandText = "SELECT MediaFileID, CategoryID, CreateDate, UpdateDate FROM FileCategoryRel";
                    // Clearing the parameters makes sure the reused command carries none into the
                    // next SELECT.
                    command.Parameters.Clear();

                    using (SQLiteDataReader fileCategoryReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            subCommand.CommandText = "INSERT INTO TagLink ([TagID], [LinkID], [LinkTableID], [CreateDate], [UpdateDate]) VALUES (@tagid, @linkid, 13, @createdate, @updatedate)";
                            subCommand.Parameters.Add("@tagid", DbType.Int64);
                            subCommand.Parameters.Add("@linkid", DbType.Int64);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (fileCategoryReader.Read())
                            {
                                Int64 fileID = fileCategoryReader.GetInt64(0);
                                Int64 categoryID = fileCategoryReader.GetInt64(1);
                                DateTime createDate = fileCategoryReader.GetDateTime(2);
                                DateTime updateDate = fileCategoryReader.GetDateTime(3);

                                // The indexer throws if a relation points at a category that was
                                // not read above, and the conversion stops there.
                                subCommand.Parameters["@tagid"].Value = tagKeysConvertion[categoryID];
                                subCommand.Parameters["@linkid"].Value = fileID;
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                subCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                /* Convertendo TaskCategory para Tag */
                using (var command = connection.CreateCommand())
                {
                    // This mapping is separate from the Category one, because task categories get
                    // their own tags under TableID 9.
                    var tagKeysConvertion = new Dictionary<Int64, Int64>();

                    command.CommandText = "SELECT ID, Name, CreateDate, UpdateDate FROM TaskCategory";

                    using (SQLiteDataReader taskCategoryReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            // TableID 9 pairs with LinkTableID 9 in the TaskCategoryRel copy
                            // below.
                            subCommand.CommandText = "INSERT INTO Tag ([Name], [IsSystem], [TableID], [CreateDate], [UpdateDate]) VALUES (@name, 0, 9, @createdate, @updatedate); SELECT last_insert_rowid();";
                            subCommand.Parameters.Add("@name", DbType.String);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (taskCategoryReader.Read())
                            {
                                Int64 taskCategoryID = taskCategoryReader.GetInt64(0);
                                String name = taskCategoryReader.GetString(1);
                                DateTime createDate = taskCategoryReader.GetDateTime(2);
                                DateTime updateDate = taskCategoryReader.GetDateTime(3);

                                subCommand.Parameters["@name"].Value = name;
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                Int64 tagID = (Int64)subCommand.ExecuteScalar();

                                tagKeysConvertion.Add(taskCategoryID, tagID);
                            }
                        }
                    }

                    // Transferir associações entre tarefas e compromssos sociais com os contextos
                    // associados para a nova tabela TagLink
                    command.CommandText = "SELECT TaskID, TaskCategoryID, CreateDate, UpdateDate FROM TaskCategoryRel";
                    command.Parameters.Clear();

                    using (SQLiteDataReader taskCategoryRelReader = command.ExecuteReader())
                    {
                        using (SQLiteCommand subCommand = connection.CreateCommand())
                        {
                            subCommand.CommandText = "INSERT INTO TagLink ([TagID], [LinkID], [LinkTableID], [CreateDate], [UpdateDate]) VALUES (@tagid, @linkid, 9, @createdate, @updatedate)";
                            subCommand.Parameters.Add("@tagid", DbType.Int64);
                            subCommand.Parameters.Add("@linkid", DbType.UInt64);
                            subCommand.Parameters.Add("@createdate", DbType.DateTime);
                            subCommand.Parameters.Add("@updatedate", DbType.DateTime);

                            while (taskCategoryRelReader.Read())
                            {
                                Int64 taskId = taskCategoryRelReader.GetInt64(0);
                                Int64 taskCategoryId = taskCategoryRelReader.GetInt64(1);
                                DateTime createDate = taskCategoryRelReader.GetDateTime(2);
                                DateTime updateDate = taskCategoryRelReader.GetDateTime(3);

                                // The indexer throws for a TaskCategoryID that has no converted
                                // tag.
                                subCommand.Parameters["@tagid"].Value = tagKeysConvertion[taskCategoryId];
                                subCommand.Parameters["@linkid"].Value = taskId;
                                subCommand.Parameters["@createdate"].Value = createDate;
                                subCommand.Parameters["@updatedate"].Value = updateDate;

                                subCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                /* Excluir tabelas de Category, TaskCategory, FileCategoryRel e TaskCategoryRel */
                using (var command = connection.CreateCommand())
                {
                    // The old tables are dropped only after all their rows have been copied into
                    // Tag and TagLink.
                    command.CommandText = "DROP TABLE Category";
                    command.ExecuteNonQuery();
                    command.CommandText = "DROP TABLE TaskCategory";
                    command.ExecuteNonQuery();
                    command.CommandText = "DROP TABLE FileCategoryRel";
                    command.ExecuteNonQuery();
                    command.CommandText = "DROP TABLE TaskCategoryRel";
                    command.ExecuteNonQuery();
                }

                /* Converter versão do arquivo */
                using (var command = connection.CreateCommand())
                {
                    // The version is written last, so it changes only after every earlier step has
                    // completed without throwing.
                    command.CommandText = "PRAGMA user_version = 20130320";
                    command.ExecuteNonQuery();
                }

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
            // With pooling off, closing the connection releases the file. Full sync and the delete
            // journal make writes reach disk before returning, and UTC DateTimeKind marks the
            // dates read here as UTC.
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
