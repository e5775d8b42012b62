using System;
using System.Runtime.InteropServices;
using System.Data.SQLite;

namespace FTM.SQLiteCustomFunctions
{
    class CollateLocalizedCaseinsensitiveFunction : SQLiteFunction
    {
        // Used for LCMapString to specify using user's default locale.
        static readonly string LOCALE_NAME_USER_DEFAULT = null;
        static readonly string LOCALE_NAME_INVARIANT = string.Empty;
        static readonly string LOCALE_NAME_SYSTEM_DEFAULT = "!sys-default-locale";

        // used with the CompareString & LCMapString functions
        static readonly int NORM_IGNORECASE = 0x00000001;  // ignore case
        static readonly int NORM_IGNORENONSPACE = 0x00000002;  // ignore nonspacing chars
        static readonly int NORM_IGNORESYMBOLS = 0x00000004;  // ignore symbols
        static readonly int LINGUISTIC_IGNORECASE = 0x00000010;  // linguistically appropriate 'ignore case'
        static readonly int LINGUISTIC_IGNOREDIACRITIC = 0x00000020;  // linguistically appropriate 'ignore nonspace'
        static readonly int NORM_IGNOREKANATYPE = 0x00010000;  // ignore kanatype
        static readonly int NORM_IGNOREWIDTH = 0x00020000;  // ignore width
        static readonly int NORM_LINGUISTIC_CASING = 0x08000000;  // use linguistic rules for casing

        static readonly int SORT_STRINGSORT = 0x00001000;  // use string sort method
        static readonly int SORT_DIGITSASNUMBERS = 0x00000008;  // sort digits as numbers

        static readonly int CP_UTF8 = 65001;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int CompareStringW(string localeName, int cmpFlags, char[] str1, int len1, char[] str2, int len2);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int MultiByteToWideChar(int codePage, int dwFlags, IntPtr str1, int len1, char[] lpWideCharStr, int cchWideChar);

        public int LowLevelCompare(int len1, IntPtr ptr1, int len2, IntPtr ptr2)
        {
            // UTF-8 never decodes to more UTF-16 units than it has bytes, so a buffer of len chars
            // is always large enough.
            char[] lpWideCharStr1 = new char[len1];
            char[] lpWideCharStr2 = new char[len2];

            // The returned counts, not len1 and len2, are the string lengths. For example, the
            // 2-byte UTF-8 "é" decodes to 1 char.
            int charCount1 = MultiByteToWideChar(CP_UTF8, 0, ptr1, len1, lpWideCharStr1, len1);
            int charCount2 = MultiByteToWideChar(CP_UTF8, 0, ptr2, len2, lpWideCharStr2, len2);

            // CompareStringW returns 1, 2 or 3 for less, equal or greater, so subtracting 2 gives
            // the -1, 0 or 1 that SQLite expects. A failed call returns 0, which comes out as -2.
            return (CompareStringW(LOCALE_NAME_USER_DEFAULT, NORM_IGNORECASE, lpWideCharStr1, charCount1, lpWideCharStr2, charCount2) - 2);
        }

    }
}
