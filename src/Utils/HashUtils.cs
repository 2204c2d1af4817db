/*
 * Computes MD5 digests of a file, of a string's ASCII bytes or of a byte array and returns each as
 * 32 lowercase hex characters. The dump writer uses these as fallback message IDs, and the message
 * utilities use them as normalized Message-ID keys.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace MailMigrator.Utils
{
    class HashUtils
    {
        public static string CalculateHashForFile(string filename)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (Stream stream = File.OpenRead(filename))
                {
                    return GetHashString(md5.ComputeHash(stream));
                }
            }
        }

        public static string CalculateHash(string data)
        {
            // ASCII encoding maps each non-ASCII character to '?', so strings that differ only in
            // such characters hash the same.
            return CalculateHash(Encoding.ASCII.GetBytes(data));
        }

        public static string CalculateHash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return GetHashString(md5.ComputeHash(data));
            }
        }

        static string GetHashString(byte[] hash)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in hash) builder.Append(b.ToString("X2"));
            return builder.ToString().ToLower();
        }
    }
}
