#region UsedNamespaces
using System.Collections.Generic;
using System.Windows.Forms;
#endregion

namespace RecIt
{
    /// <summary>
    /// Класс-обертка для работы со словарями перевода
    /// </summary>
	public class UseDictionary
	{
        #region TextFromDic
        /// <summary>
        /// Метод возвращает перевод
        /// </summary>
        /// <param name="name">Ключ к переводу</param>
        /// <param name="dic">Словарь</param>
        /// <returns></returns>
        public static string TextFromDic(string name, Dictionary<string, string> dic)
        {
            // A missing key gives null, not the key. Assigning null to a control's Text shows an
            // empty string.
            if (dic.ContainsKey(name))
            {
                return dic[name];
            }
            return null;
        }
        #endregion
    }
}
