using System;
using System.Text;

namespace BradaTro.Utilits
{
    /// <summary>
    /// Keeps stored credentials out of plain sight: Base64 of the UTF-8 text, and back.
    /// </summary>
    public static class EnrDcr
    {
        public static string EnrResult(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        public static string DcrResult(string str)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(str));
        }
    }
}
