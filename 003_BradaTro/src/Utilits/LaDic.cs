using System.Collections.Generic;

namespace BradaTro.Utilits
{
    /// <summary>
    /// The caption dictionaries of Dictionary.txt (see ControlsDic), with the current language
    /// switchable after loading.
    /// </summary>
    public class LaDic : ControlsDic.ControlsDic
    {
        public LaDic(string locale, string dic_path) : base(locale, dic_path)
        {
        }

        public Dictionary<string, string> c_dic { get { return current_dic; } }

        /// <summary>
        /// Switches to "en", "ru" or "ro"; another locale keeps the current dictionary.
        /// </summary>
        public void SetCurrentDic(string locale)
        {
            if (locale == "en") current_dic = enControlText;
            else if (locale == "ru") current_dic = ruControlText;
            else if (locale == "ro") current_dic = roControlText;
        }
    }
}
