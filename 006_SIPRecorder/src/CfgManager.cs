using System.IO;
using System.Xml.Serialization;
using BradaTro.Log;
using System;

namespace SIP_Recorder
{
    /// <summary>
    /// Класс CfgManager предносится к ручной работе с настроечными параметрами в/из файл/а settings.xml 
    /// </summary>
    public class CfgManager : System.IDisposable
    {
        public RecSettings settings;
        public string settings_file = "settings.xml";

        /// <summary>
        /// Формируется файл settings.xml настроечных параметров.
        /// </summary>
        /// <param name="_settings_file">имя файла с параметрами</param>
        public CfgManager(string _settings_file)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_settings_file))
                {
                    settings_file = _settings_file;
                }

                // A fresh RecSettings is always created here, and an existing file is not read, so
                // DeserializeSettings must be called to load saved values.
                settings = new RecSettings();

                // Only on first start, when the file is absent, are a creation time, a new server
                // GUID and a default Admin user with all three rights written to disk.
                if (!System.IO.File.Exists(settings_file))
                {
                    this.settings.settingscreationtimestamp = System.DateTime.Now;
                    this.settings.serverGuid = System.Guid.NewGuid().ToString();

                    SIP_Recorder.User x = new SIP_Recorder.User
                        {
                            Name = "Admin",
                            Login = "Admin",
                            Password = "Admin",
                            _AddUser = true,
                            _EditConfig = true,
                            _StopRunService = true,
                            _startTime = DateTime.Now,
                            _endTime = DateTime.Now,
                            _dayOff1 = 6,
                            _dayOff2 = 0,
                            Email1 = "some@some.mail"
                        };

                    this.settings.usersMailList.Add(x);

                    this.SerializeSettings(this.settings);
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including a failed first write, leaves settings null, so
                // callers must check it before use; the cause goes to mfsererror.txt.
                settings = null;
                BradaTro.Log.LogUtils.WriteErrLog(ex, "Config Manager first start error. \r\n" + ex.StackTrace, true, @"mfsererror.txt");
            }
        }

        /// <summary>
        /// Для сохранения в файл _settings_file любого другого объекта (SerializeObjSettings).
        /// </summary>
        public CfgManager(string _settings_file, object obj)
        {
            settings_file = _settings_file;
        }

        /// <summary>
        /// Сохраняет любой объект в файл settings_file (XmlSerializer его типа).
        /// </summary>
        public bool SerializeObjSettings(object obj)
        {
            return BradaTro.Serialization.ObjectToXmlSerialization.SerializeObjSettings(settings_file, obj);
        }

        /// <summary>
        /// Читает настроечные параметры из файла конфигурации.
        /// </summary>
        public void DeserializeSettings()
        {
            try
            {
                using (FileStream fs = new FileStream(settings_file, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(RecSettings));
                    settings = (RecSettings)ser.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure sets settings to null and writes the error to
                // mfsererror.txt instead of throwing.
                settings = null;
                BradaTro.Log.LogUtils.WriteErrLog(ex, "Config Manager Deserialization error. \r\n" + ex.StackTrace, true, @"mfsererror.txt");
            }
        }

        /// <summary>
        /// Сохраняет настроечные параметры в файл settings.xml.
        /// </summary>
        /// <param name="_settings">объект настроек</param>
        public void SerializeSettings(RecSettings _settings)
        {
            // FileMode.Create replaces any existing file, and exceptions from this method reach
            // the caller or the constructor's catch.
            using (FileStream fs = new FileStream(settings_file, FileMode.Create))
            {
                XmlSerializer ser = new XmlSerializer(typeof(RecSettings));
                ser.Serialize(fs, _settings);
            }
        }

        /// <summary>
        /// Сохраняет настроечные параметры в заданный файл.
        /// </summary>
        /// <param name="_settings">объект настроек</param>
        /// <param name="new_settings_file">файл для записи параметров</param>
        public void SerializeSettings(RecSettings _settings, string new_settings_file)
        {
            using (FileStream fs = new FileStream(new_settings_file, FileMode.Create))
            {
                XmlSerializer ser = new XmlSerializer(typeof(RecSettings));
                ser.Serialize(fs, _settings);
            }
        }

        /// <summary>
        /// закрывает объект
        /// </summary>
        public void Dispose()
        {
            // This only drops the reference, because both file streams are already closed by their
            // using blocks, and the finalizer calls it as well.
            if (settings != null) settings = null;
        }
        ~CfgManager()
        {
            Dispose();
        }
    }
}
