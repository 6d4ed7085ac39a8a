using System.Collections.Generic;

namespace RecIt.LoginForm
{
    /// <summary>
    /// Plain settings holder. The constructor gives every list an empty instance, so a new object
    /// never has a null list, though a setter can still assign null.
    /// </summary>
    public class LoginSettings
    {
        /// <summary>
        /// Список языков 
        /// </summary>
        public List<string> Languages
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to "en" when nothing else is set; kept apart from intLocale, and nothing here
        /// keeps the two in step.
        /// </summary>
        public string Locale
        {
            get;
            set;
        } = "en";
        /// <summary>
        /// Айпи адрес сервера, куда будет подключаться VrecController
        /// </summary>
        public string ServerIP
        {
            get;
            set;
        }
        /// <summary>
        /// Порт сервера
        /// </summary>
        public string Port
        {
            // Held as text, so nothing here checks that it is numeric or within the port range.
            get;
            set;
        }
        /// <summary>
        /// Логин пользователя системы
        /// </summary>
        public string Login
        {
            get;
            set;
        }
        /// <summary>
        /// Пароль, который вводит пользователь для входя в программу
        /// </summary>
        public string Password
        {
            // Stored as plain text in this object; whether it is kept between runs follows
            // UseNextTime.
            get;
            set;
        }
        /// <summary>
        /// Локаль
        /// </summary>
        public int intLocale
        {
            get;
            set;
        } = 0;
        /// <summary>
        /// Список айпи адресов серверов
        /// </summary>
        public List<string> ServerAddresses
        {
            get;
            set;
        }
        /// <summary>
        /// Список портов серверов
        /// </summary>
        public List<string> ServerPorts
        {
            // Kept separate from ServerAddresses; nothing here ties entries of the two lists
            // together by index or count.
            get;
            set;
        }
        /// <summary>
        /// Список логинов пользователей
        /// </summary>
        public List<string> Logins
        {
            get;
            set;
        }
        /// <summary>
        /// Запомнить пароль в файле настроек
        /// </summary>
        public bool UseNextTime
        {
            get;
            set;
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        public LoginSettings()
        {
            Languages = new List<string>();
            ServerAddresses = new List<string>();
            ServerPorts = new List<string>();
            Logins = new List<string>();
        }

    }
}
