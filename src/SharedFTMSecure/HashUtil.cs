using System;
using System.IO;
using System.Security.Cryptography;

namespace SharedFTMSecure
{
    public static class HashUtil
    {
        public static string GetFileMd5(string path)
        {
            return Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path)));
        }

        public static string GetFileSHA1(string path)
        {
            return Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(path)));
        }
    }
}
