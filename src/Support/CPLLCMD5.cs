/*
 * The MD5 digest of bytes as 32 hex digits.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCMD5
    {
        public static string computeHex(byte[] bytes, bool upperCase)
        {
            string hex = Convert.ToHexString(MD5.HashData(bytes));
            return upperCase ? hex : hex.ToLowerInvariant();
        }
    }
}
