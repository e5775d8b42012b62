using FTM.Data.DB.SQLite.Properties;
using System;
using System.Data;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Converte as descrições dos ChangeMacroCommand
    /// </summary>
    internal static class ChangeMacroCommandConverter
    {
        /// <summary>
        /// Converte as descrições dos ChangeMacroCommand
        /// </summary>
        /// <param name="transaction">Transaction</param>
        /// <param name="connection">Com conexão</param>
        /// <param name="titleConversionFunc">Função para conversão dos títulos</param>
        /// <param name="descriptionConversionFunc">Função para conversão das descrições</param>
        public static void Convert(SQLiteTransaction transaction, SQLiteConnection connection, Func<string, string> titleConversionFunc, Func<string, string> descriptionConversionFunc)
        {
            // Buscar todos os ChangeMacroCommand do banco
            using (var command = connection.CreateCommand())
            {
                // Binding the command to the caller's transaction makes the reads part of the same
                // unit of work as the updates below.
                command.Transaction = transaction;

                command.CommandText = "SELECT ID, Title, Description FROM ChangeMacroCommand";

                // The reader stays open while updateCommand writes to the same table on the same
                // connection, so both commands share the transaction.
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // Preparar comando para atualizar os valores no banco
                    using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.Transaction = transaction;

                        // The statement is prepared once with three typed parameters, and only
                        // their values change on each row.
                        updateCommand.CommandText = "UPDATE ChangeMacroCommand SET Title = @title, Description = @description WHERE ID = @id";

                        updateCommand.Parameters.Add("@title", DbType.String);
                        updateCommand.Parameters.Add("@description", DbType.String);
                        updateCommand.Parameters.Add("@id", DbType.Int64);

                        // Buscar todos os registros a serem atualizados no banco
                        while (reader.Read())
                        {
                            // Ordinals 0, 1 and 2 follow the column order of the SELECT above.
                            Int64 id = reader.GetInt64(0);
                            String title = reader.GetString(1);
                            String description = reader.GetString(2);

                            // OTIMIZAÇÃO: Atualiza apenas os registros com título ou descrição válidos para conversão
                            if (!String.IsNullOrEmpty(title) || !String.IsNullOrEmpty(description))
                            {
                                // Converter
                                updateCommand.Parameters["@title"].Value = titleConversionFunc(title);
                                // The conversion results are written back even when they equal the
                                // input, so every qualifying row is rewritten.
                                updateCommand.Parameters["@description"].Value = descriptionConversionFunc(description);

                                updateCommand.Parameters["@id"].Value = id;

                                updateCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }
    }
}
