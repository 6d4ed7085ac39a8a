using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using SIP_Recorder;
using VRL;

namespace RecIt
{
    /// <summary>
    /// The recorder settings editor of the Recorder Settings page: grpVoIP with the RecSettings
    /// values, grpBindings with the phone and trunk bindings grids.
    /// </summary>
    public class VoIPsettingsUI : IDisposable
    {
        public MainForm mf;
        public GroupBox grpVoIP = new GroupBox();
        public GroupBox grpBindings = new GroupBox();
        public MgcpToMacControl mgcpControl;
        public TrunksToSipControl trunkControl;
        public RichTextBox rtbxSipExts = new RichTextBox();
        public ComboBox cmbNIC = new ComboBox();

        // Поля настроек рекордера; имя каждого - имя поля RecSettings и ключ его подписи в словаре
        TextBox txbSrvIP = new TextBox(), txbSrvPort = new TextBox(), txbPBX_IP = new TextBox(), txbPBX_Port = new TextBox();
        TextBox[] txbPBX_DSP_IP = new TextBox[4], txbNatIP = new TextBox[4];
        TextBox txbRecords_path = new TextBox(), txbRec_log_path = new TextBox(), txbPausekey = new TextBox();
        CheckBox chbUsePBX = new CheckBox(), chbUseMntAsMirror = new CheckBox(), chbUseNAT = new CheckBox();
        CheckBox chbSip = new CheckBox(), chbMgcp = new CheckBox(), chbH323 = new CheckBox();
        CheckBox chbRec_log = new CheckBox(), chbRecOnlyAfterAnswer = new CheckBox();
        NumericUpDown nudChannels = new NumericUpDown(), nudRec_log_level = new NumericUpDown(), nudMax_days = new NumericUpDown();
        ComboBox cmbAudioformat = new ComboBox(), cmbLocale = new ComboBox();
        /// <summary>
        /// Top of the next row in grpVoIP. AddRow moves it down 27 pixels per row, or 85 after the
        /// sipExts row.
        /// </summary>
        int y = 20;

        public VoIPsettingsUI(MainForm mf)
        {
            this.mf = mf;
        }

        public void SetUpControls(Control panel1, Control panel2)
        {
            grpVoIP.Text = UseDictionary.TextFromDic("grpVoIP", mf.dic.current_dic);
            grpBindings.Text = UseDictionary.TextFromDic("grpBindings", mf.dic.current_dic);
            grpVoIP.Location = grpBindings.Location = new Point(5, 5);
            // Without a panel the group is a fixed 490 wide. AddRow reads grpVoIP.Width, so the
            // width has to be set before the first row is added.
            grpVoIP.Size = new Size(panel1 != null ? panel1.Width - 10 : 490, 590);
            grpVoIP.Anchor = grpBindings.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            // The array boxes must exist before their AddRow calls, which place and add every
            // element.
            for (int i = 0; i < 4; i++)
            {
                txbPBX_DSP_IP[i] = new TextBox();
                txbNatIP[i] = new TextBox();
            }
            AddRow("SrvIP", txbSrvIP);
            AddRow("SrvPort", txbSrvPort);
            AddRow("PBX_IP", txbPBX_IP);
            AddRow("PBX_Port", txbPBX_Port);
            AddRow("PBX_DSP_IP", txbPBX_DSP_IP);
            // Rows without a key hold only check boxes. DicKey gives each one its caption key and
            // its name.
            AddRow(null, chbUsePBX, chbUseMntAsMirror, chbUseNAT);
            AddRow("natSubstituitionIP", txbNatIP);
            AddRow(null, chbSip, chbMgcp, chbH323);
            AddRow("sip_channels_qty", nudChannels);
            AddRow("nicIndex", cmbNIC);
            AddRow("records_path", txbRecords_path);
            AddRow("rec_log_path", txbRec_log_path);
            AddRow(null, chbRec_log, chbRecOnlyAfterAnswer);
            AddRow("rec_log_level", nudRec_log_level);
            AddRow("max_days", nudMax_days);
            AddRow("audioformat", cmbAudioformat);
            AddRow("pausekey", txbPausekey);
            AddRow("locale", cmbLocale);
            AddRow("sipExts", rtbxSipExts);
            // This is set after AddRow has already laid the row out with the default height. The
            // 85-pixel step for this row leaves room for these 80 pixels plus a 5-pixel gap.
            rtbxSipExts.Height = 80;

            // These maximums must be in place before ReflectSettingsToScreen, which clamps stored
            // values to them. A NumericUpDown throws when Value is set above Maximum.
            nudChannels.Maximum = 1000;
            nudRec_log_level.Maximum = 3;
            nudMax_days.Maximum = 36500;
            txbPausekey.MaxLength = 1;
            // With DropDownList, a stored value that is not among the items leaves nothing
            // selected. ReflectSettingsFromScreen then keeps the stored value.
            cmbAudioformat.DropDownStyle = cmbLocale.DropDownStyle = cmbNIC.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAudioformat.Items.AddRange(new object[] { "wav", "mp3", "gsm" });
            cmbLocale.Items.AddRange(new object[] { "en", "ru" });
            // Индекс строки списка равен индексу интерфейса в VRL; выбор делается в NicListForm
            for (short i = 0; i < VoipRecLib.GetNICCount(); i++)
                cmbNIC.Items.Add(i + " : " + VoipRecLib.GetNICName(i) + " " + VoipRecLib.GetNICDescription(i));
            // Clicking the list opens NicListForm and hands it this editor.
            cmbNIC.Click += new EventHandler(cmbNIC_Click);

            // Две группы привязок одна под другой: телефоны (ШПД - MAC) и транки (номер - SIP-транк)
            grpBindings.Size = new Size(panel2 != null ? panel2.Width - 10 : 490, 590);
            GroupBox grpPhones = new GroupBox(), grpTrunks = new GroupBox();
            grpPhones.Text = UseDictionary.TextFromDic("grpPhoneBindings", mf.dic.current_dic);
            grpTrunks.Text = UseDictionary.TextFromDic("grpTrunkBindings", mf.dic.current_dic);
            grpPhones.Size = grpTrunks.Size = new Size(grpBindings.Width - 20, 280);
            grpPhones.Location = new Point(10, 20);
            grpTrunks.Location = new Point(10, 300);
            grpBindings.Controls.AddRange(new Control[] { grpPhones, grpTrunks });
            mgcpControl = new MgcpToMacControl(grpPhones, mf);
            trunkControl = new TrunksToSipControl(grpTrunks, mf);
            // With the 280-pixel group, the grid is 200 pixels high.
            mgcpControl.dgvMgcpBindings.Height = grpPhones.Height - 80;
        }

        // Строка группы: подпись из словаря и поле(я) справа от неё; без подписи - флажки в ряд
        void AddRow(string key, params Control[] controls)
        {
            int x = key == null ? 10 : 180;
            if (key != null)
                grpVoIP.Controls.Add(new Label { Text = UseDictionary.TextFromDic(key, mf.dic.current_dic), Location = new Point(10, y + 3), Size = new Size(165, 20) });
            foreach (Control c in controls)
            {
                // The room right of the label is shared among the row's controls. With grpVoIP 490
                // wide, one box gets 300 - 5 = 295, and four boxes get 300 / 4 - 5 = 70 each.
                int width = (grpVoIP.Width - 190) / controls.Length - 5;
                if (c is CheckBox)
                    c.Text = UseDictionary.TextFromDic(c.Name = DicKey(c), mf.dic.current_dic);
                c.Location = new Point(x, y);
                // Check boxes are a fixed 150 wide, so three of them start at x 10, 165 and 320.
                c.Size = new Size(key == null ? 150 : width, c.Height);
                grpVoIP.Controls.Add(c);
                // The next control starts 5 pixels after this one's actual width.
                x += c.Width + 5;
            }
            y += key == "sipExts" ? 85 : 27;
        }

        // Ключ словаря флажка - имя поля RecSettings
        string DicKey(Control c)
        {
            // Only check boxes come here. Any other control would fall through to
            // "recOnlyAfterAnswer".
            return c == chbUsePBX ? "usePBX" : c == chbUseMntAsMirror ? "useMntAsMirror" : c == chbUseNAT ? "useNAT" : c == chbSip ? "sip"
                : c == chbMgcp ? "mgcp" : c == chbH323 ? "h323" : c == chbRec_log ? "rec_log" : "recOnlyAfterAnswer";
        }

        private void cmbNIC_Click(object sender, EventArgs e)
        {
            using (NicListForm nicListForm = new NicListForm(this))
            {
                nicListForm.ShowDialog();
            }
        }

        public void ReflectSettingsToScreen()
        {
            RecSettings s = mf.settings;
            txbSrvIP.Text = s.SrvIP;
            txbSrvPort.Text = s.SrvPort;
            txbPBX_IP.Text = s.PBX_IP;
            txbPBX_Port.Text = s.PBX_Port;
            txbPBX_DSP_IP[0].Text = s.PBX_DSP_IP;
            txbPBX_DSP_IP[1].Text = s.PBX_DSP_IP1;
            txbPBX_DSP_IP[2].Text = s.PBX_DSP_IP2;
            txbPBX_DSP_IP[3].Text = s.PBX_DSP_IP3;
            chbUsePBX.Checked = s.usePBX;
            chbUseMntAsMirror.Checked = s.useMntAsMirror;
            chbUseNAT.Checked = s.useNAT;
            txbNatIP[0].Text = s.natSubstituitionIP;
            txbNatIP[1].Text = s.natSubstituitionIP1;
            txbNatIP[2].Text = s.natSubstituitionIP2;
            txbNatIP[3].Text = s.natSubstituitionIP3;
            chbSip.Checked = s.sip;
            chbMgcp.Checked = s.mgcp;
            chbH323.Checked = s.h323;
            // Clamped because a value above Maximum would throw. A later save writes the clamped
            // value back.
            nudChannels.Value = Math.Min(s.sip_channels_qty, nudChannels.Maximum);
            // Индекс, которого нет среди интерфейсов этой машины, показывается красным
            cmbNIC.SelectedIndex = s.nicIndex < cmbNIC.Items.Count ? s.nicIndex : -1;
            cmbNIC.ForeColor = s.nicIndex < cmbNIC.Items.Count ? Color.Black : Color.Red;
            txbRecords_path.Text = s.records_path;
            txbRec_log_path.Text = s.rec_log_path;
            chbRec_log.Checked = s.rec_log;
            chbRecOnlyAfterAnswer.Checked = s.recOnlyAfterAnswer;
            nudRec_log_level.Value = Math.Min(s.rec_log_level, nudRec_log_level.Maximum);
            nudMax_days.Value = Math.Min(s.max_days, nudMax_days.Maximum);
            cmbAudioformat.SelectedItem = s.audioformat;
            txbPausekey.Text = s.pausekey;
            cmbLocale.SelectedItem = s.locale;
            rtbxSipExts.Text = s.sipExts;
        }

        public void ReflectSettingsFromScreen()
        {
            ReflectSettingsFromScreen(mf.settings);
        }

        void ReflectSettingsFromScreen(RecSettings s)
        {
            s.SrvIP = Val(txbSrvIP.Text, s.SrvIP);
            s.SrvPort = Val(txbSrvPort.Text, s.SrvPort);
            s.PBX_IP = Val(txbPBX_IP.Text, s.PBX_IP);
            s.PBX_Port = Val(txbPBX_Port.Text, s.PBX_Port);
            s.PBX_DSP_IP = Val(txbPBX_DSP_IP[0].Text, s.PBX_DSP_IP);
            s.PBX_DSP_IP1 = Val(txbPBX_DSP_IP[1].Text, s.PBX_DSP_IP1);
            s.PBX_DSP_IP2 = Val(txbPBX_DSP_IP[2].Text, s.PBX_DSP_IP2);
            s.PBX_DSP_IP3 = Val(txbPBX_DSP_IP[3].Text, s.PBX_DSP_IP3);
            s.usePBX = chbUsePBX.Checked;
            s.useMntAsMirror = chbUseMntAsMirror.Checked;
            s.useNAT = chbUseNAT.Checked;
            s.natSubstituitionIP = Val(txbNatIP[0].Text, s.natSubstituitionIP);
            s.natSubstituitionIP1 = Val(txbNatIP[1].Text, s.natSubstituitionIP1);
            s.natSubstituitionIP2 = Val(txbNatIP[2].Text, s.natSubstituitionIP2);
            s.natSubstituitionIP3 = Val(txbNatIP[3].Text, s.natSubstituitionIP3);
            s.sip = chbSip.Checked;
            s.mgcp = chbMgcp.Checked;
            s.h323 = chbH323.Checked;
            s.sip_channels_qty = (int)nudChannels.Value;
            // When nothing is selected (the red, unknown index), the stored nicIndex is kept.
            if (cmbNIC.SelectedIndex != -1)
                s.nicIndex = cmbNIC.SelectedIndex;
            s.records_path = Val(txbRecords_path.Text, s.records_path);
            s.rec_log_path = Val(txbRec_log_path.Text, s.rec_log_path);
            s.rec_log = chbRec_log.Checked;
            s.recOnlyAfterAnswer = chbRecOnlyAfterAnswer.Checked;
            s.rec_log_level = (int)nudRec_log_level.Value;
            s.max_days = (int)nudMax_days.Value;
            // A stored format that is not in the list is kept as it is.
            if (cmbAudioformat.SelectedItem != null)
                s.audioformat = cmbAudioformat.SelectedItem.ToString();
            s.pausekey = Val(txbPausekey.Text, s.pausekey);
            if (cmbLocale.SelectedItem != null)
                s.locale = cmbLocale.SelectedItem.ToString();
            s.sipExts = Val(rtbxSipExts.Text, s.sipExts);
        }

        // Пустое поле оставляет незаданное (null) значение незаданным
        static string Val(string text, string old)
        {
            // This keeps null apart from "". Old null with text "" returns null, old "x" with text
            // "x" returns old, and anything else returns text. It matters because XmlSerializer
            // leaves out a null string but writes an empty element for "", so CompareSettings
            // would see a change that was never made.
            return text == (old ?? string.Empty) ? old : text;
        }

        /// <summary>
        /// MAC-адреса телефонов и номера транков записаны верно; пустая ячейка - неверно.
        /// </summary>
        public bool ChecKSettingsCorrect()
        {
            bool correct;
            try
            {
                // The trunk grid is checked only when the MAC grid passes.
                correct = mgcpControl.CheckMacs() && trunkControl.CheckExtsOrSip();
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException from either check counts as incorrect.
                correct = false;
            }
            if (!correct)
                MessageBox.Show(UseDictionary.TextFromDic("bindingsIncorrect", mf.dic.current_dic), grpBindings.Text);
            return correct;
        }

        /// <summary>
        /// true - на экране то же, что в файле настроек (и в файлах привязок).
        /// </summary>
        public bool CompareSettings()
        {
            // The first settings file is read again on every call. When saved.settings comes back
            // null, the screen counts as different.
            CfgManager saved = new CfgManager(mf.lastSettingsFiles[0]);
            saved.DeserializeSettings();
            if (saved.settings == null)
                return false;
            RecSettings onScreen = (RecSettings)saved.settings.Clone();
            // Screen values go into the clone, not mf.settings. Fields without a control keep the
            // values the clone holds.
            ReflectSettingsFromScreen(onScreen);
            // The whole XML texts are compared, so every serialized field counts. The binding
            // comparisons run only when the settings match.
            return ToXml(onScreen) == ToXml(saved.settings)
                && SameAsFile(mgcpControl.CompareSettings, MainForm.ipPhponesFileName, mgcpControl.dgvMgcpBindings.RowCount)
                && SameAsFile(trunkControl.CompareSettings, MainForm.trunksFileName, trunkControl.dgvTrunkBindings.RowCount);
        }

        // Файла привязок ещё нет: совпадает только пустая таблица
        static bool SameAsFile(Func<bool> compare, string fileName, int rows)
        {
            if (!File.Exists(fileName))
                return rows == 0;
            try
            {
                return compare();
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException during the comparison counts as different.
                return false;
            }
        }

        static string ToXml(RecSettings s)
        {
            using (StringWriter sw = new StringWriter())
            {
                new XmlSerializer(typeof(RecSettings)).Serialize(sw, s);
                return sw.ToString();
            }
        }

        public void Dispose()
        {
            // The binding controls exist only after SetUpControls has run.
            if (mgcpControl != null)
                mgcpControl.Dispose();
            if (trunkControl != null)
                trunkControl.Dispose();
            grpVoIP.Dispose();
            grpBindings.Dispose();
        }
    }
}
