namespace CommonDataAndTypes
{
    /// <summary>
    /// Where the records folder is shared: the share name and the machine that shares it (empty
    /// when not shared).
    /// </summary>
    public static class Data
    {
        public static string ShareName;
        public static string ThisPC_Name;
    }
}
