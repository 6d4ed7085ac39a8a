using BradaTro.Log;


namespace SIP_Recorder
{
    /// <summary>
    /// Класс MNTasMirror предполагается для возможной работы как зеркало MNT (RTP-TAP)
    /// </summary>
    public class MNTasMirror : System.IDisposable
    {
        private RecSettings settings;
        private TelnetConnection tc;
        private string psw;
        private int mirror_port = 33321;
        /// <summary>
        /// Устанавливается в true, если установка сеанса RTP-TAP была успещной
        /// </summary>
        public bool mirrored = false;
        /// <summary>
        ///  конструктор по параметрам "settings" пароля psw
        /// </summary>
        /// <param name="settings">объект параметров</param>
        /// <param name="psw">пароль доступа к RTP-TAP</param>
        public MNTasMirror(RecSettings settings, string psw)
        {
            this.psw = psw;
            this.settings = settings;
            // The default port is always replaced by PBX_Port, and a value that cannot be
            // converted to int throws here.
            mirror_port = System.Convert.ToInt32(settings.PBX_Port);
            mirrored = false;
        }
        /// <summary>
        /// Выполняет вход в режим RTP-TAP 2 и выход из него (logout), инициализируя состояние mirrored
        /// </summary>
        public void RunTelnet()
        {
            // The connection is closed when this block ends, whether or not the session succeeded.
            using (tc = new TelnetConnection(settings.PBX_IP, mirror_port, 2000))
            {
                bool connRes = false;

                try
                {
                    connRes = tc.TelnetConnect();
                }
                catch (System.Exception ex)
                {
                    On_EvtLogMess("PBX does not answer" + "\r\n" + ex.Message);
                    return;
                }
                // TelnetConnect can fail either by throwing or by returning false, and both cases
                // end the attempt with mirrored still false.
                if (!connRes)
                {
                    On_EvtLogMess("PBX does not answer");
                    return;
                }

                On_EvtLogMess("Telnet connection opened");

                RunLanMonSession();

                On_EvtLogMess("Telnet connection closed. MNT mirrored = " + mirrored.ToString());

            }
        }
        /// <summary>
        /// Обмен командами с АТС в открытом telnet-соединении
        /// </summary>
        private void RunLanMonSession()
        {
            // Two replies are read before any command is sent, and a reply starting with Rejected
            // at any step stops the session and leaves mirrored false.
            string s = tc.Read();
            On_EvtLogMess(s);
            if (s.StartsWith("Rejected")) return;

            s = tc.Read();
            On_EvtLogMess(s);
            if (s.StartsWith("Rejected")) return;

            string cmd = "login";
            tc.WriteLine(cmd);
            // The pause gives the exchange time to answer before Read, and the same 300 ms wait
            // follows every command except logout.
            System.Threading.Thread.Sleep(300);
            s = tc.Read();

            // Each reply is logged before it is checked, so a failed step still appears in the
            // log.
            On_EvtLogMess(s);
            if (s.StartsWith("Rejected") || s.Contains("Login failed")) return;

            cmd = psw;
            tc.WriteLine(cmd);
            System.Threading.Thread.Sleep(300);
            s = tc.Read();

            On_EvtLogMess(s);
            if (s.StartsWith("Rejected") || s.Contains("Login failed")) return;

            cmd = "LANMON";
            tc.WriteLine(cmd);
            System.Threading.Thread.Sleep(300);
            s = tc.Read();

            On_EvtLogMess(s);
            if (s.StartsWith("Rejected") || s.Contains("Login failed")) return;

            // After LANMON the exchange is sent mode 2, which the class summary calls RTP-TAP 2.
            cmd = "2";
            tc.WriteLine(cmd);
            System.Threading.Thread.Sleep(300);
            s = tc.Read();

            
            On_EvtLogMess(s);
            if (s.StartsWith("Rejected") || s.Contains("Login failed")) return;

            cmd = "logout";
            tc.WriteLine(cmd);
            // The logout reply is read without a pause and is not checked.
            s = tc.Read();

            // mirrored becomes true only after every checked step has passed.
            mirrored = true;

            On_EvtLogMess(s);
        }
        /// <summary>
        /// Событие, связанное с записью протокола
        /// </summary>
        public static event LogMessage EvtLogMess;
        /// <summary>
        /// Обработчик события логирования
        /// </summary>
        /// <param name="mess">Записываемое сообщение</param>
        public static void On_EvtLogMess(string mess)
        {
            // The event is static, so every instance reports to the same subscribers, and with
            // none attached the messages are dropped.
            if (EvtLogMess != null)
                EvtLogMess(mess);
        }
        /// <summary>
        /// Закрывает объект 
        /// </summary>
        public void Dispose()
        {
            if(tc != null) tc.Dispose();
        }
        ~MNTasMirror()
        {
            Dispose();
        }

    }
}
