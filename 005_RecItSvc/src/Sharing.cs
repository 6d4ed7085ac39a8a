using System;
using System.Management;

namespace RecItSvc
{
    /// <summary>
    /// A Windows share of a folder, found over WMI's Win32_Share. Where WMI cannot be asked (it is
    /// missing under Mono) no folder counts as shared.
    /// </summary>
    public class AllSharing
    {
        public string Name;
        public uint AccessMask;

        /// <summary>
        /// The share whose path is the folder, or null when the folder is not shared.
        /// </summary>
        public static AllSharing GetShareByPath(string folder)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, Path, AccessMask FROM Win32_Share"))
                {
                    foreach (ManagementObject share in searcher.Get())
                    {
                        if (string.Equals((string)share["Path"], folder, StringComparison.OrdinalIgnoreCase))
                            return new AllSharing { Name = (string)share["Name"], AccessMask = share["AccessMask"] == null ? 0 : (uint)share["AccessMask"] };
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }

    /// <summary>
    /// Shares a folder over WMI's Win32_Share.Create and answers its code: 0 done, 22 already shared.
    /// Where WMI cannot be asked the answer is 8 (Win32_Share's unknown failure).
    /// </summary>
    public static class ShareDbFolder
    {
        public static uint Share(string path, string shareName, string description)
        {
            try
            {
                using (ManagementClass shares = new ManagementClass("Win32_Share"))
                {
                    ManagementBaseObject inParams = shares.GetMethodParameters("Create");
                    inParams["Path"] = path;
                    inParams["Name"] = shareName;
                    inParams["Type"] = (uint)0;
                    inParams["Description"] = description;
                    ManagementBaseObject outParams = shares.InvokeMethod("Create", inParams, null);
                    return (uint)outParams["ReturnValue"];
                }
            }
            catch (Exception)
            {
                return 8;
            }
        }
    }
}
