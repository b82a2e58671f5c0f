using System;
using System.Collections.Generic;
using System.Security.Cryptography;

internal static class CryptoProvider
{
    /// <summary>
    /// The license runtime's strings by offset, its build flags, its cipher and its hash.
    /// </summary>
    internal static class StringTable
    {
        private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 658, "Culture" },
            { 754, "en-US" },
            { 25900, "-" },
            { 26174, "PD-Luna.license" },
            { 27554, "X2" },
            { 27562, "0000-" },
            { 27592, "PD-Luna" },
            { 27676, "{" },
            { 27682, "}" },
            { 27688, "PD-Luna-6.0" },
            { 30034, "\r\n" },
            { 32576, "PD-Luna.LicenseKey.bin" },
            { 35022, "\\n" },
            { 35708, "System.Reflection.ObfuscationAttribute" },
            { 35788, "LicenseVerified" },
            { 35830, "PD-Luna has no valid license." },
            { 35962, "The PD-Luna license could not be confirmed." }
        };

        // 116: license files may be written. Clear: 112 (attributes are verified), 108 (license text may be written).
        private static readonly int[] setFlags = { 116 };

        internal static string GetString(int offset)
        {
            return strings[offset];
        }

        internal static bool IsFlagSet(int flag)
        {
            return Array.IndexOf(setFlags, flag) >= 0;
        }

        internal static SymmetricAlgorithm CreateCipher()
        {
            return Aes.Create();
        }

        internal static byte[] ComputeHash(object data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash((byte[])data);
            }
        }
    }
}
