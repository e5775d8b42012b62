/*
 * Registers GENERATE_UID, a zero-argument SQL function that returns a new random GUID as text on
 * every call.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(Name = "GENERATE_UID", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GenerateUidFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return Guid.NewGuid().ToString();
        }
    }
}
