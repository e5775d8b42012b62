using System.Data.SQLite;
using System.Reflection;

namespace FTM.Data.NextDB.Converters
{
    /// <summary>
    /// Converts one tree file in place from the <see cref="Source"/> format to the <see cref="Target"/> format.
    /// </summary>
    public abstract class SQLiteSourceFileConverter
    {
        protected const string Password3 = "FTM-tree-2013-pw3";
        protected const string Password4 = "FTM-tree-2016-pw4";
        protected const string Password5 = "FTM-tree-2016-pw5";
        protected const string Password6 = "FTM-tree-2016-pw6";
        protected const string Password7 = "FTM-tree-2016-pw7";

        static SQLiteSourceFileConverter()
        {
            // System.Data.SQLite only binds [SQLiteFunction] classes of assemblies loaded when it starts.
            foreach (var type in typeof(SQLiteSourceFileConverter).Assembly.GetTypes())
            {
                if (!type.IsAbstract && type.GetCustomAttribute<SQLiteFunctionAttribute>() != null)
                {
                    SQLiteFunction.RegisterFunction(type);
                }
            }
        }

        public abstract FileDescriptor Source { get; }

        public abstract FileDescriptor Target { get; }

        public abstract string ConverterPassword { get; }

        /// <summary>
        /// Set by the caller on the last converter of a chain.
        /// </summary>
        public bool IsLastConverter { get; set; }

        /// <summary>
        /// The old sync file beside the tree, where there is one.
        /// </summary>
        public string SyncFilename { get; set; }

        public abstract void Convert(string filename);
    }
}
