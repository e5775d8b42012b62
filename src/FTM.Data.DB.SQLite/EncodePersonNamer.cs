using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Geração do nome do indivíduo codificado com o caractere de delimitação do sobrenome
    /// </summary>
    [SQLiteFunction(Name = "ENCODE_PERSON_NAME", Arguments = 3, FuncType = FunctionType.Scalar)]
    public class EncodePersonNamer : SQLiteFunction
    {
        /// <summary>
        /// Geração do nome do indivíduo codificado com o caractere de delimitação do sobrenome
        /// </summary>
        /// <param name="args">Partes do nome do indivíduo: [0] Nome, [1] Sobrenome e [2] Sufixo</param>
        /// <returns>Nome do indivíduo codificado</returns>
        public override Object Invoke(Object[] args)
        {
            // A null or empty argument array gives SQL NULL, not an empty string.
            if ((args == null) || (args.Length == 0))
                return null;

            Object name = args[0];
            Object familyName = (args.Length > 0 ? args[1] : null);
            Object suffix = (args.Length > 1 ? args[2] : null);

            // Example: ("João", "Silva", "Jr") gives "João /Silva/ Jr", and ("João", "Silva",
            // NULL) gives "João /Silva/" once Trim removes the trailing space.
            return String.Format("{0} /{1}/ {2}", name, familyName, suffix).Trim();
        }
    }
}
