namespace FTM.Data.NextDB.Converters
{
    /// <summary>
    /// A tree file format, named by its version (the file's PRAGMA user_version).
    /// </summary>
    public class FileDescriptor
    {
        public FileDescriptor(int fileVersion, int revision = 0)
        {
            FileVersion = fileVersion;
        }

        public int FileVersion { get; }
    }
}
