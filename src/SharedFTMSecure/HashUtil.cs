using System;
using System.IO;
using System.Security.Cryptography;

namespace SharedFTMSecure
{
    /// <summary>
    /// Hex digests of a media file's bytes; null for a file that is not there, as a missing media file has no hash.
    /// </summary>
    public static class HashUtil
    {
        public static string GetFileMd5(string path)
        {
            return File.Exists(path) ? Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path))) : null;
        }

        public static string GetFileSHA1(string path)
        {
            return File.Exists(path) ? Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(path))) : null;
        }
    }
}
