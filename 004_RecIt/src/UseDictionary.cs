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
            return BradaTro.Utilits.UseDic.GetText(name, dic);
        }
        #endregion
    }
}
