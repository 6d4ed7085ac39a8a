/*
 * Hashes a string into a lowercase hexadecimal MD5 digest.
 */
using System.Text;

namespace BradaTro.Utilits
{
    public static class EnrMD5
    {
        public static string Result(string str)
        {
            return EnrMD5.Result(str, 0);
        }
        public static string Result(string str, int mode)
        {
            string result = "";
            // ASCII encoding turns any non-ASCII character into '?', so differing non-ASCII inputs
            // can hash the same.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(str);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(buffer);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
            // Each of the 16 hash bytes becomes two hex digits, giving a 32-character string.
            foreach (byte b in hash) sb.AppendFormat("{0:x2}", b);
            result = sb.ToString();
            return result;
        }
    }
}
