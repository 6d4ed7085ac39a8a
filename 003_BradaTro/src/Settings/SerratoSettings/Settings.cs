/*
 * Client-side preferences and session values, kept as public fields and properties with inline
 * defaults: login history, server endpoint, window position, call filters, external-application
 * launch options, popup timing and transparency, sounds, heartbeat timing and column widths.
 * Members without an initializer start as null, false or zero. The class has no methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;

using BradaTro.Utilits;


namespace BradaTro.Settings.SerratoSettings
{
    /// <summary>
    /// Class used to store settings about BradaTro Pbx Server.
    /// </summary>
    public class Settings
    {
        public List<String> loginsList { get;set; }
        public String lastLogin { get; set; }
        public String lastIp { get; set; }

        public List<String> validIPs { get; set; }

        public Boolean useLastLogin { get; set; }
        public String lastPsw { get; set; }

        public DataTable Rigths; // Права текущего пользователя.

        public String work_log;
        /// <summary>
        /// Evaluated once for each new Settings instance, as part of field initialization.
        /// </summary>
        public String psw = EnrDcr.EnrResult("password");
        public String psw_name = String.Empty;
        public String locale = "en";
        public Boolean log_errors_only = true;
        public String login = String.Empty;

        public String db_path;

        

        public String dbNetPath;

        public int loc_x = 920;
        public int loc_y = 720;

        public String my_ext = "201";
        public String exts = "";
        public String groups = "";
        public String co_lines = "";
        public String co_groups = "";

        public String svrIP = "192.168.0.1";
        /// <summary>
        /// The port is kept as a string rather than an int, so it must be parsed before use.
        /// </summary>
        public String svrPort = "12001";

        public Boolean click;

        public Boolean dbl_click = true;

        public Boolean sh_int_calls;
        public Boolean sh_inc_calls;
        public Boolean sh_oug_calls;

        public Boolean use_log;

        public String log_path = null;

        public Boolean ext_app;
        public String ext_app_path;
        public String ext_app_prms = "";

        public int ext_app_on_evt = 0;
        public decimal ext_app_delay;

        public decimal showTime = 10;
        public decimal trnsy = 80;

        public Boolean autorun = false;
        public Boolean othersClose = false;

        public int max_rows = 5;

        public Boolean use_sound = false;
        public String sound_path = null;

        // Массив с 5-ю элементами, каждый из которых является типом bool.
        public bool[] ext_app_parms = new bool[5];

        // Если это поле принимает значение = true, скрывать крыло в менеджере звонков не нужно.

        public Boolean keepHidden = false;

        public Boolean async = false;
        public Boolean debug = false;

        public int HeartBeatingTime = 30;
        public int criticalTime = 10;

        public int current_calls_rows = 500;

        public String appVersion = "SERRATO CC";

        /// <summary>
        /// Each instance starts with its own empty width table.
        /// </summary>
        public DictionaryX<String, int> columns_width = new DictionaryX<string, int>();

        public Boolean netQuery = false;
    }
}
