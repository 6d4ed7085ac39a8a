using System;
using System.IO;

namespace BradaTro.Utilits
{
    public static class PathCreator
    {
        /// <summary>
        /// Creates root\yyyy\MM\dd for today (if missing) and returns its path.
        /// </summary>
        public static string SetDatedDirectiories(string root)
        {
            DateTime now = DateTime.Now;
            string dir = Path.Combine(root, now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// "appLog.txt" gives "appLog_HH-mm-ss.txt" with the current time.
        /// </summary>
        public static string GetTimedFileName(string name)
        {
            return Path.GetFileNameWithoutExtension(name) + "_" + DateTime.Now.ToString("HH-mm-ss") + Path.GetExtension(name);
        }
    }
}
