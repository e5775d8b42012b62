/*
 * Encodes bytes as Base64 text. Null input gives null, or empty text when emptyForNull is set.
 */
using System;

namespace FTM.Shared
{
    public static class ImageUtils
    {
        public static string GetBase64FromByteArray(byte[] bytes, bool emptyForNull)
        {
            if (bytes == null)
            {
                return emptyForNull ? string.Empty : null;
            }

            return Convert.ToBase64String(bytes);
        }
    }
}
