using System.Collections.Generic;

namespace BradaTro.Utilits
{
    /// <summary>
    /// Looks captions up in a caption dictionary.
    /// </summary>
    public static class UseDic
    {
        public static string GetText(string name, Dictionary<string, string> dic)
        {
            // A missing key gives null, not the key. Assigning null to a control's Text shows an
            // empty string.
            if (dic.ContainsKey(name))
            {
                return dic[name];
            }
            return null;
        }
    }
}
