using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Conversão do nome do indivíduo codificado com o caractere de delimitação do sobrenome
    /// para texto do sobrenome
    /// </summary>
    [SQLiteFunction(Name = "PERSON_FAMILY_NAME_CONVERT", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class FamilyNameConverter : SQLiteFunction
    {
        /// <summary>
        /// Conversão do nome do indivíduo codificado com o caractere de delimitação do sobrenome para texto do ssobrenome
        /// </summary>
        /// <param name="args">Parâmetros com nome do indivíduo codificado</param>
        /// <returns>Texto do sobrenome</returns>
        public override Object Invoke(Object[] args)
        {
            // Anything other than exactly one string argument gives an empty string, not NULL.
            if ((args == null) || (args.Length != 1) || (!(args[0] is String)))
                return String.Empty;

            // Example: "João /Silva/ Jr" splits into "João ", "Silva" and " Jr", so the result is
            // "Silva". Text with no '/' gives NULL.
            var parts = args[0].ToString().Split(new Char[] { '/' });

            return (parts.Length > 1 ? parts[1].Trim() : null);
        }
    }
}
