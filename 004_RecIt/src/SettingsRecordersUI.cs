/*
 * Builds the recorder settings tab page and its toolbar, and moves settings between the screen,
 * XML files on disk and the recorder server. The list mf.lastSettingsFiles holds recent file paths
 * with the current one at index 0. Open and recent-file picks load a file through a new
 * CfgManager, put the result in mf.settings and refresh the VoIP, MGCP and trunk controls. Save
 * and Save As go the other way and rewrite recent.txt. Apply to server serializes the settings and
 * sends a run of XML messages through SendMess over mf.recRun.tcpClient. The constructor runs
 * first, then SetUpControls, which creates fakeTextBox, the toolbar and voipRecorderUI that every
 * handler uses.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using BradaTro.Utilits;
using BradaTro.TCP;
using SIP_Recorder;
using BradaTro.Serialization;    

namespace RecIt
    {
    /// <summary>
    /// Owns one settings tab page on the main form; all lasting state (settings, recent files,
    /// connection) lives on mf and is read and replaced from here.
    /// </summary>
    public sealed class SettingsRecordersUI : IDisposable
        {
        private MainForm mf;        
        /// <summary>
        /// Static but assigned in the constructor, so the most recently built instance decides
        /// which dictionary SetUpMenu uses for captions.
        /// </summary>
        private static LaDic dic;                
        /// <summary>
        /// Tab page that holds the toolbar and the settings groups; the constructor removes its own
        /// Apply and Close buttons because the toolbar supplies those actions.
        /// </summary>
        public ButTabPage  btPage  ;
        public VoIPsettingsUI  voipRecorderUI  ;

        /// <summary>
        /// Started only when the run object has no UDP broadcast receiver yet; see
        /// RestartReadyNotyficationReceived.
        /// </summary>
        private System.Threading.Thread broadcastReceiverThread;
        
        // Меню интерфейса
        ///////////////////
        public  ToolStripMenuItem tsmiApplyToServer;        
        public  ToolStripMenuItem tsmiGetServerSettings;              
        private ToolStripMenuItem tsmiRecentSettings;
        //
        // панель с иконками меню
        private ToolStrip toolStripSettings ;
        private ToolStripButton openToolStripButton ;
        private ToolStripButton saveToolStripButton ;
        private ToolStripButton saveasToolStripButton ;
        public ToolStripButton applyToServerStripButton ;
        public ToolStripButton getFromServerToolStripButton;
        private ToolStripButton closeStripButton ;
        private ToolStripSeparator toolStripSeparator ;
        /// <summary>
        /// Zero-size box on the main form that handlers focus first. Taking focus off the settings
        /// control being edited lets that control finish its edit before the handler reads the
        /// screen.
        /// </summary>
        public TextBox fakeTextBox;

        //
        
        // Конструктор
        public SettingsRecordersUI( MainForm mf ) 
            {
            this.mf = mf;            
            
            // Copied into the static field so SetUpMenu can look up captions without going through
            // mf.
            dic = mf.laDic;
            
            btPage = new ButTabPage( mf, Orientation.Vertical);
            btPage.Text = UseDictionary.TextFromDic( "textRecordesSettingsPage", mf.dic.current_dic ); ;
            btPage.bName = "SettingsRecorders";            
            // The page's own Apply and Close buttons are removed; the toolbar built in SetUpMenu
            // replaces them.
            btPage.Controls.Remove( btPage.btnApply );
            btPage.Controls.Remove( btPage.btnClose );
            // The page is put on the top tab control right away; its content is added later by
            // SetUpControls.
            mf.TopTabControl.Controls.Add( btPage );
            }

        public void SetUpControls() 
            {
            // Needs no size or position on screen, only the ability to take focus.
            fakeTextBox = new TextBox();
            fakeTextBox.Size = new System.Drawing.Size(0, 0);
            fakeTextBox.Location = new System.Drawing.Point( 0,0 );
            mf.Controls.Add( fakeTextBox );
            
            // Компоненты интерфейса            
            SetUpMenu();

            voipRecorderUI = new VoIPsettingsUI( mf );
            // With a split container the VoIP controls get both panels to lay out in; without one
            // they get nulls.
            if( btPage.splitCntr != null )
                voipRecorderUI.SetUpControls( btPage.splitCntr.Panel1, btPage.splitCntr.Panel2 );
            else
                voipRecorderUI.SetUpControls( null, null );

            // With a split, the VoIP group goes on the left panel and the bindings group on the
            // right. Without a split only the VoIP group is placed, and the panel is resized to
            // its height.
            if( btPage.splitCntr != null ) 
                {
                btPage.splitCntr.Panel1.Controls.Add( voipRecorderUI.grpVoIP );                
                btPage.splitCntr.Panel2.Controls.Add( voipRecorderUI.grpBindings );                
                }
            else
                {
                btPage.btPanel.Controls.Add( voipRecorderUI.grpVoIP );
                btPage.btPanel.Size = new System.Drawing.Size( btPage.btPanel.Size.Width, voipRecorderUI.grpVoIP.Size.Height );
                }
            }        
            
        
        // Методы для работы с меню и настройками       
        private void tsmiOpen_Click( object sender, EventArgs e )
            {
            // Every handler focuses the hidden box first so that a pending edit is finished before
            // the settings are read.
            fakeTextBox.Focus();
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = "XML File(*.xml)|*.xml";

            if( open.ShowDialog() == DialogResult.OK ) 
                {
                // Moves the chosen path to the front with no duplicate. For example, [a, b, c] and
                // picking c gives [c, a, b]; picking d gives [d, a, b, c].
                if( mf.lastSettingsFiles.Contains( open.FileName ) ) 
                    {
                    mf.lastSettingsFiles.Remove( open.FileName );
                    }
                mf.lastSettingsFiles.Insert( 0, open.FileName );
                // Replaces mf.cfgMr; Save later writes through this manager, and it stays replaced
                // even when the file fails to load.
                mf.cfgMr = new CfgManager( mf.lastSettingsFiles[0] );
                mf.cfgMr.DeserializeSettings();
                // A null result means the file did not deserialize. The path is taken out of the
                // list again, and mf.settings and the screen keep the previous settings.
                if( mf.cfgMr.settings == null ) 
                    {
                    MessageBox.Show( "INCORRECT SETTINGS FILE!!!" );
                    mf.lastSettingsFiles.Remove( open.FileName );
                    }
                else
                    {
                    // mf.settings is swapped before the screens are refreshed. SetupBindingsFiles
                    // rebinds the SIP extension box to the new object and derives the binding file
                    // names from the opened file.
                    mf.settings = mf.cfgMr.settings;
                    SetupBindingsFiles( mf.lastSettingsFiles[0] );
                    voipRecorderUI.ReflectSettingsToScreen();
                    voipRecorderUI.mgcpControl.ReflectSettingsToScreen();
                    voipRecorderUI.trunkControl.ReflectSettingsToScreen();
                    // The users page may not exist yet, so it is refreshed only when present.
                    if(mf.usersUI != null)
                        mf.usersUI.UpdateWithNewSettings();
                    UpdateRecentMenuItem();
                    }
                }
            }  
          

        private void tsmiGetServerSettings_Click( object sender, EventArgs e )
            {
            fakeTextBox.Focus();

            // Asks the server for its settings with a single NEED_SETTINGS element whose text is
            // the current local time.
            SendMess( mf, false, null, new string[] { "NEED_SETTINGS" }, new string[] { DateTime.Now.ToString() }, null, null );
            }

        private void tsmiSave_Click( object sender, EventArgs e )
            {
            // Validates every child control of the main form before the settings check reads them.
            mf.ValidateChildren();
            fakeTextBox.Focus();

            // Nothing is written when the VoIP settings check fails.
            if( voipRecorderUI.ChecKSettingsCorrect() ) 
                {                
                // Copies the screen into mf.settings before serialization, otherwise the file
                // would hold the values from the last load.
                voipRecorderUI.ReflectSettingsFromScreen();

                // Saves in place: the target is the current file at index 0, and the name is
                // stored inside the settings too.
                mf.settings.CurrentSettingsFileName = mf.lastSettingsFiles[0];

                mf.cfgMr.SerializeSettings( mf.settings, mf.lastSettingsFiles[0] );
                SetupBindingsFiles( mf.lastSettingsFiles[0] );
                // The MGCP and trunk screens are read after SetupBindingsFiles has set the binding
                // file names from the saved file's name.
                voipRecorderUI.mgcpControl.ReflectSettingsFromScreen();
                voipRecorderUI.trunkControl.ReflectSettingsFromScreen();
                // recent.txt is overwritten in the process's current directory, one path per line,
                // current file first, in the same order as the list.
                using( StreamWriter f = new StreamWriter( "recent.txt", false ) ) 
                    {
                    foreach( string s in mf.lastSettingsFiles )
                        f.WriteLine( s );
                    }

                UpdateRecentMenuItem();
                }
            }

        /// <summary>
        /// Works like Save but writes to a new path chosen in a dialog; mf.cfgMr is not replaced,
        /// the existing manager just writes to that path.
        /// </summary>
        private void tsmiSaveAs_Click( object sender, EventArgs e )
            {
            fakeTextBox.Focus();

            mf.ValidateChildren();

            if( voipRecorderUI.ChecKSettingsCorrect() ) 
                {
                SaveFileDialog save = new SaveFileDialog();
                save.Filter = "XML File(*.xml)|*.xml";
                if( save.ShowDialog() == DialogResult.OK ) 
                    {
                    voipRecorderUI.ReflectSettingsFromScreen();
                    // The new path moves to the front with no duplicate, exactly as in Open.
                    if( mf.lastSettingsFiles.Contains( save.FileName ) ) 
                        {
                        mf.lastSettingsFiles.Remove( save.FileName );
                        }
                    mf.lastSettingsFiles.Insert( 0, save.FileName );
                    mf.settings.CurrentSettingsFileName = mf.lastSettingsFiles[0];
                    mf.cfgMr.SerializeSettings( mf.settings, mf.lastSettingsFiles[0] );
                    SetupBindingsFiles( mf.lastSettingsFiles[0] );
                    voipRecorderUI.mgcpControl.ReflectSettingsFromScreen( );
                    voipRecorderUI.trunkControl.ReflectSettingsFromScreen( );
                    using( StreamWriter f = new StreamWriter( "recent.txt", false ) ) 
                        {
                        foreach( string s in mf.lastSettingsFiles )
                            f.WriteLine( s );
                        }

                    UpdateRecentMenuItem();
                    }
                }
            }

        private void tsmiApplyToServer_Click( object sender, EventArgs e ) 
            {
            fakeTextBox.Focus();
            mf.ValidateChildren();

            // ApplyToServer shows its own dialogs, so its result is not acted on here.
            if( ApplyToServer() ) { }
            
            }

        /// <summary>
        /// The clicked item's text is the file path. Loading runs the same sequence as Open without
        /// a dialog, and items for missing files are disabled so they never get here.
        /// </summary>
        private void tsmiRecentFileSelected_Click( object sender, EventArgs e ) 
            {
            ToolStripMenuItem tmi = (ToolStripMenuItem)sender;
            
            if( mf.lastSettingsFiles.Contains( tmi.Text ) ) 
                {
                mf.lastSettingsFiles.Remove( tmi.Text );
                }
            mf.lastSettingsFiles.Insert( 0, tmi.Text );
            // As in Open, mf.cfgMr is replaced before the load is known to work.
            mf.cfgMr = new CfgManager( mf.lastSettingsFiles[0] );
            mf.cfgMr.DeserializeSettings();
            if( mf.cfgMr.settings == null ) 
                {
                MessageBox.Show( "INCORRECT SETTINGS FILE!!!" );
                // On a failed load the path leaves the list, but the item stays in the menu until
                // it is rebuilt.
                mf.lastSettingsFiles.Remove( tmi.Text );
                }
            else
                {
                mf.settings = mf.cfgMr.settings;
                SetupBindingsFiles( mf.lastSettingsFiles[0] );
                voipRecorderUI.ReflectSettingsToScreen();
                voipRecorderUI.mgcpControl.ReflectSettingsToScreen();
                voipRecorderUI.trunkControl.ReflectSettingsToScreen();
                if(mf.usersUI != null)
                    mf.usersUI.UpdateWithNewSettings();
                UpdateRecentMenuItem();
                // Focus moves to the hidden box only after a successful load.
                fakeTextBox.Focus();
                }            
            }

        private void tsmiClose_Click( object sender, EventArgs e )
            {
            fakeTextBox.Focus();
            // Closing goes through btnClose_Click, so the unsaved-changes question is asked here
            // too.
            this.btnClose_Click( null, null );
            }

        private void recentOpenedToolStripButton_Click( object sender, EventArgs e )
            {            
            fakeTextBox.Focus();
            // The list is rebuilt before it is shown, so files deleted since the last build appear
            // disabled.
            UpdateRecentMenuItem();
            tsmiRecentSettings.ShowDropDown();
            }

        private void UpdateRecentMenuItem()
            {
            // The dropdown is hidden and emptied, then rebuilt in the order of
            // mf.lastSettingsFiles.
            tsmiRecentSettings.HideDropDown();
            tsmiRecentSettings.DropDownItems.Clear();
            foreach( string s in mf.lastSettingsFiles ) 
                {
                if( File.Exists( s ) ) 
                    {
                    tsmiRecentSettings.DropDownItems.Add( s );
                    // Removing the handler before adding it keeps each item at one subscription.
                    tsmiRecentSettings.DropDownItems[ tsmiRecentSettings.DropDownItems.Count - 1].Click -= new System.EventHandler( tsmiRecentFileSelected_Click );
                    tsmiRecentSettings.DropDownItems[ tsmiRecentSettings.DropDownItems.Count - 1].Click += new System.EventHandler( tsmiRecentFileSelected_Click );
                    }
                else
                    {
                    // Paths whose file no longer exists are still listed but disabled, so clicking
                    // them does nothing.
                    tsmiRecentSettings.DropDownItems.Add( s );
                    tsmiRecentSettings.DropDownItems[ tsmiRecentSettings.DropDownItems.Count - 1].Enabled = false;
                    }
                }
            //
            mf.Text = "   RecIt   " + mf.lastSettingsFiles[0];
            }

        public void SetupBindingsFiles( string fileName ) 
            {
            // The binding change runs on the UI thread through Invoke, so this method may be
            // called from another thread. The box is reached through mf.recSettUI rather than this
            // instance.
            mf.Invoke((Action)(() => 
                {
                // Bindings are cleared first because a second binding on the same Text property
                // would be rejected; this lets the box follow a newly loaded settings object.
                mf.recSettUI.voipRecorderUI.rtbxSipExts.DataBindings.Clear();
                mf.recSettUI.voipRecorderUI.rtbxSipExts.DataBindings.Add( "text", mf.settings, "sipExts" );            
                }));


            // The binding file names come from the settings file name. For example,
            // D:\cfg\site.xml gives D:\cfg\siteipPhones.bns and D:\cfg\sitetrunks.bns, with no
            // separator before the suffix.
            MainForm.ipPhponesFileName = Path.GetDirectoryName( fileName ) + @"\" + Path.GetFileNameWithoutExtension( fileName ) + "ipPhones.bns";
            MainForm.trunksFileName = Path.GetDirectoryName( fileName ) + @"\" + Path.GetFileNameWithoutExtension( fileName ) + "trunks.bns";
            }

        // Приём 
        public void RestartReadyNotyficationReceived( string connectionName ) 
            {
            // The handler unsubscribes itself, so each subscription handles one notification.
            mf.recRun.messReceiver.EvtRestartReadyNotification -= new RestartReadyNotification( RestartReadyNotyficationReceived );

            // A broadcast receiver thread is started only if the run object has none yet, so
            // repeated notifications do not start extra receivers.
            if( mf.recRun != null )
                if( mf.recRun.udpBroadcastReceiver == null ) 
                    {
                    broadcastReceiverThread = new System.Threading.Thread( new System.Threading.ThreadStart( mf.recRun.BroadcastReceiver ) );
                    broadcastReceiverThread.Name = "UDP Broadcast Receiver";
                    broadcastReceiverThread.Start();
                    }
            // Only a notification naming this client's own connection at the server makes it send
            // RESTARTNOW.
            if( connectionName == mf.recRun.myConnectionNameAtServer )
                SendMess( mf, false, null, new string[] { "RESTARTNOW" }, new string[] { "WONTRATSER" }, null, null );
            }

        public void EvtErrorNotificationReceived( MainForm mf, string errorNotification ) 
            {
            string ans = string.Empty;

            // The message box is centred on the main form. For example, a form at X 100 with width
            // 800 gives X 500. The server's error text goes on a new line after the localized
            // explanation.
            BradaTro.FORMS.LaMessBox.ShowMy( mf.laDic, mf.DesktopLocation.X + mf.Width / 2, mf.DesktopLocation.Y + mf.Height / 2, 
                UseDic.GetText( "applySettings", mf.laDic.c_dic ),
                UseDic.GetText( "sentSettingsIncorrect", mf.laDic.c_dic )
                + "\r\n" + errorNotification,
                null, MessageBoxButtons.OK, null, null, null, ref ans);
            }

        public static void BroadastMessReceived( MainForm mf, string restartNotification ) 
            {
            // The client reconnects only when the run object exists, a server IP is known and the
            // broadcast text matches exactly; any other broadcast is ignored.
            if( mf.recRun != null && !String.IsNullOrEmpty( mf.lastServerIP ) && restartNotification == "RECITSVC BACK TO SERVICE" )  
                mf.recRun.ReConnect( mf.lastServerIP, 0 );
            }
        // Отправка
        private Boolean ApplyToServer() 
            {
            // Users with config rights send the full set of messages. Users who can only add users
            // may send the settings as USERS_SETTINGS. Everyone else gets a refusal and false.
            if( mf.userRights._EditConfig ) 
                {
                // A failed check or a missing connection returns false before anything is sent.
                if( voipRecorderUI.ChecKSettingsCorrect() )
                    {
                    voipRecorderUI.ReflectSettingsFromScreen(); 

                    // Отправить настройки, если нужно ребутнуть
                        if( mf.recRun != null && mf.recRun.tcpClient != null ) 
                            {
                            string x = string.Empty;
                            // The user is warned that the service restarts; Cancel returns false
                            // with nothing sent.
                            if( BradaTro.FORMS.LaMessBox.ShowMy( mf.laDic, mf.DesktopLocation.X + mf.Width / 2, mf.DesktopLocation.Y + mf.Height / 2,
                                    UseDic.GetText( "serviceRestartCaption", mf.laDic.c_dic ),
                                    UseDic.GetText( "serviceRestartWarning", mf.laDic.c_dic ),
                                    null, MessageBoxButtons.OKCancel, null, null, null, ref x ) == DialogResult.Cancel ) 
                                
                                return false;
                            else
                                {
                                // The whole settings object is serialized to a string and sent
                                // under B64VALUE. It goes first, before the binding, filter and
                                // list messages that follow in a fixed order.
                                string b64Str = BinaryObjectSerialization.Serialization( mf.settings );
                                // Тотал сообщение
                                SendMess( mf, true, null, new string[] { "NEW_SETTINGS", "B64VALUE" }, new string[] { DateTime.Now.ToString(), b64Str }, null, null );

                                // Each array has one slot per grid row plus a header slot. Slot 0
                                // is IPPHONES/NEWFILE and gets no attribute because its attribute
                                // entries stay null. Two rows give IPPHONES, EXT Nr0=..., EXT
                                // Nr1=....
                                string[] elems = new string[voipRecorderUI.mgcpControl.dgvMgcpBindings.RowCount + 1];
                                string[] elemValues = new string[voipRecorderUI.mgcpControl.dgvMgcpBindings.RowCount + 1];
                                string[] attrs = new string[voipRecorderUI.mgcpControl.dgvMgcpBindings.RowCount + 1];
                                string[] attrValues = new string[voipRecorderUI.mgcpControl.dgvMgcpBindings.RowCount + 1];

                                elems[0] = "IPPHONES";
                                elemValues[0] = "NEWFILE";
                                for( int i = 0; i < voipRecorderUI.mgcpControl.dgvMgcpBindings.RowCount; i++ ) 
                                    {
                                    // Column 1 of each row becomes the element text and column 2
                                    // the attribute value; the attribute name is the row index,
                                    // e.g. Nr0.
                                    elems[i + 1] = "EXT";
                                    // An empty extension passes CheckMacs and goes empty.
                                    elemValues[i + 1] = Convert.ToString(voipRecorderUI.mgcpControl.dgvMgcpBindings.Rows[i].Cells[1].Value);
                                    attrs[i + 1] = "Nr" + i.ToString();
                                    attrValues[i + 1] = voipRecorderUI.mgcpControl.dgvMgcpBindings.Rows[i].Cells[2].Value.ToString();
                                    }
                                SendMess( mf, false, null, elems, elemValues, attrs, attrValues );

                                // The trunk grid is sent the same way, with a TRUNKS/NEWFILE
                                // header and one TRUNK element per row.
                                string[] elems2 = new string[voipRecorderUI.trunkControl.dgvTrunkBindings.RowCount + 1];
                                string[] elemValues2 = new string[voipRecorderUI.trunkControl.dgvTrunkBindings.RowCount + 1];
                                string[] attrs2 = new string[voipRecorderUI.trunkControl.dgvTrunkBindings.RowCount + 1];
                                string[] attrValues2 = new string[voipRecorderUI.trunkControl.dgvTrunkBindings.RowCount + 1];

                                elems2[0] = "TRUNKS";
                                elemValues2[0] = "NEWFILE";
                                for( int i = 0; i < voipRecorderUI.trunkControl.dgvTrunkBindings.RowCount; i++ ) 
                                    {
                                    elems2[i + 1] = "TRUNK";
                                    elemValues2[i + 1] = voipRecorderUI.trunkControl.dgvTrunkBindings.Rows[i].Cells[1].Value.ToString();
                                    attrs2[i + 1] = "Nr" + i.ToString();
                                    attrValues2[i + 1] = voipRecorderUI.trunkControl.dgvTrunkBindings.Rows[i].Cells[2].Value.ToString();
                                    }
                                SendMess( mf, true, null, elems2, elemValues2, attrs2, attrValues2 );

                                string filt = string.Empty;
                                // flt.txt, bl.txt and wl.txt are read whole from the application's
                                // base directory, not the current directory. A missing file throws
                                // from the StreamReader after the earlier messages have already
                                // gone out.
                                using( var sr = new StreamReader( Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flt.txt") ) ) 
                                    {
                                    filt = sr.ReadToEnd();
                                    }
                                // Each list is sent as a two-element message: a timestamp under
                                // the first name, then the file text.
                                SendMess( mf, true, null, new string[] { "FILTER", "FILTER_VALUE" }, new string[] { DateTime.Now.ToString(), filt }, null, null );

                                string bl = string.Empty;
                                using( var sr = new StreamReader( Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bl.txt") ) ) 
                                    {
                                    bl = sr.ReadToEnd();
                                    }
                                SendMess( mf, true, null, new string[] { "BL", "BL_VALUE" }, new string[] { DateTime.Now.ToString(), bl }, null, null );

                                string wl = string.Empty;
                                using( var sr = new StreamReader( Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wl.txt") ) ) 
                                    {
                                    wl = sr.ReadToEnd();
                                    }
                                SendMess( mf, true, null, new string[] { "WL", "WL_VALUE" }, new string[] { DateTime.Now.ToString(), wl }, null, null );

                                return true;
                                }
                            }
                    else return false;
                    }
                else return false; 
                }
            else 
                {
                // Without config rights but with user rights, the user must confirm that only user
                // settings take effect, and the full settings object is then sent as
                // USERS_SETTINGS.
                if( mf.userRights._AddUser ) 
                    {
                    if( MessageBox.Show( UseDictionary.TextFromDic( "rigthsAllowUsersOnly", mf.dic.current_dic ), UseDictionary.TextFromDic( "checkRights", mf.dic.current_dic ), MessageBoxButtons.YesNo ) == DialogResult.Yes )
                        {
                        // Отправить настройки пользователей
                        string b64Str = BinaryObjectSerialization.Serialization( mf.settings );
                        SendMess( mf, true, null, new string[] { "USERS_SETTINGS", "B64VALUE" }, new string[] { DateTime.Now.ToString(), b64Str }, null, null );
                        return true;
                        }
                    else
                        {
                        return false;
                        }
                    }
                else
                    {
                    // With neither right, a refusal is shown and nothing is sent.
                    MessageBox.Show( UseDictionary.TextFromDic( "rigthsNotAllow", mf.dic.current_dic ), UseDictionary.TextFromDic( "checkRights", mf.dic.current_dic ) );
                    return false;
                    }
                }
            }
                        
        //Закрыть страницу
        public void btnClose_Click( object sender, EventArgs e )
            {
            // When CompareSettings returns false the user is asked first; OK removes the page and
            // Cancel keeps it. When it returns true the page is removed without asking.
            if( !voipRecorderUI.CompareSettings() ) 
                {
                if( MessageBox.Show( UseDictionary.TextFromDic( "changesDone", mf.dic.current_dic ), UseDictionary.TextFromDic( "changesCaption", mf.dic.current_dic ), MessageBoxButtons.OKCancel ) == DialogResult.OK ) 
                    {
                    mf.TopTabControl.Controls.Remove( btPage );
                    }
                else return;
                }
            mf.TopTabControl.Controls.Remove( btPage );
            }

        private void TxbPsw_KeyPress( object sender, KeyEventArgs e )
            {
            }

        // ОБЩИЕ ПРОЦЕДУРЫ
        public static void SendMess( MainForm mf, Boolean sendToLocalHost, ConnectionInfo connection, string[] elements, string[] elementValues, string[] attributes, string[] attrValues ) 
            {            
            
            XmlDocument messDoc = SetDocument();


            for( int i = 0; i < elements.Length; i++ ) 
                {
                // Spaces in element names become hyphens, since XML names cannot contain spaces;
                // for example "NEW SETTINGS" becomes NEW-SETTINGS.
                XmlElement fileNameValue = messDoc.CreateElement( elements[i].Replace( " ", "-" ) );
                fileNameValue.InnerText = elementValues[i];
                // An element gets an attribute only when both attribute arrays exist and both
                // entries at i are non-null, which is how header slots are left bare.
                if( attributes != null && 
                    attrValues != null) 
                    {
                    if( attributes[i] != null &&
                        attrValues[i] != null ) 
                        {
                        XmlAttribute attNum = messDoc.CreateAttribute( attributes[i] );
                        attNum.Value = attrValues[i];
                        fileNameValue.SetAttributeNode( attNum );
                        }
                    }
                messDoc.DocumentElement.AppendChild( fileNameValue );
                }


            // Any send failure, including a missing run object or client, is logged to
            // errorLog.txt and not rethrown, so callers cannot tell whether a message left.
            try 
                {
                mf.recRun.tcpClient.Send( messDoc.OuterXml, false, false );
                }
            catch( Exception ex ) 
                {
                BradaTro.Log.LogUtils.WriteErrLog( ex, ex.StackTrace, true, "errorLog.txt" );
                }
            }

        /// <summary>
        /// Returns a fresh document with a single empty message root that SendMess appends its
        /// elements to.
        /// </summary>
        public static XmlDocument SetDocument() 
            {
            XmlDocument messDoc = new XmlDocument();
          
            messDoc.LoadXml( "<message></message>" );
            XmlElement root = messDoc.DocumentElement;
            messDoc.AppendChild( root );            
            return messDoc;
            }
        
    //=========================================================
    // МЕНЮ
    //=========================================================
        private void SetUpMenu()
            {
             // The recent-files item is created and filled before the strip exists; it is placed
             // on the strip as a dropdown between Open and Get from server.
             tsmiRecentSettings = new ToolStripMenuItem( UseDic.GetText( "recentSettings", dic.c_dic ) );
            UpdateRecentMenuItem();

            toolStripSettings = new ToolStrip();
            openToolStripButton = new ToolStripButton();
            getFromServerToolStripButton = new ToolStripButton();
            saveToolStripButton = new ToolStripButton();
            saveasToolStripButton = new ToolStripButton();
            applyToServerStripButton = new ToolStripButton();
            closeStripButton = new ToolStripButton();
            toolStripSeparator = new ToolStripSeparator();

            // The strip is neither auto-sized nor docked; it is placed by the fixed size and
            // location set below.
            toolStripSettings.AutoSize = false;
            toolStripSettings.Dock = DockStyle.None;
            toolStripSettings.Items.AddRange( new ToolStripItem[] { 
               openToolStripButton, tsmiRecentSettings, getFromServerToolStripButton, saveToolStripButton,
               saveasToolStripButton, applyToServerStripButton, closeStripButton } ); 

            // 
            // openStripButton
            // 
            openToolStripButton.Image = global::RecIt.Properties.Resources.open32;
            //
            tsmiRecentSettings.Image = global::RecIt.Properties.Resources.open_recent;

            // 
            // getFromServerToolStripButton
            //             
            getFromServerToolStripButton.Image = global::RecIt.Properties.Resources.server_out;

            // 
            // saveToolStripButton
            // 
            saveToolStripButton.Image = global::RecIt.Properties.Resources.save32;
            // 
            // saveasToolStripButton
            // 
            saveasToolStripButton.Image = global::RecIt.Properties.Resources.saveas32;
            // 
            // applyStripButton
            // 
            applyToServerStripButton.Image = global::RecIt.Properties.Resources.server_in;
            // 
            // closeStripButton
            // 
            closeStripButton.Image = global::RecIt.Properties.Resources.close32;

            // Buttons are sized 34 by 32 to fit the 32-pixel icons on a strip 34 pixels tall.
            openToolStripButton.Size = new System.Drawing.Size( 34, 32 );
            getFromServerToolStripButton.Size = new System.Drawing.Size( 34, 32 );            
            saveToolStripButton.Size = new System.Drawing.Size( 34, 32 );
            saveasToolStripButton.Size = new System.Drawing.Size( 34, 32 );
            applyToServerStripButton.Size = new System.Drawing.Size( 34, 32 );
            closeStripButton.Size = new System.Drawing.Size( 34, 32 );


            openToolStripButton.Text = UseDic.GetText( "open", dic.c_dic );
            getFromServerToolStripButton.Text = UseDic.GetText( "getFromServer", dic.c_dic );
            saveToolStripButton.Text = UseDic.GetText( "btnSave", dic.c_dic );
            saveasToolStripButton.Text = UseDic.GetText( "btnSaveAs", dic.c_dic );
            applyToServerStripButton.Text = UseDic.GetText( "applyToServer", dic.c_dic );
            
            closeStripButton.Text = UseDic.GetText( "Close", dic.c_dic );

            // 
            // toolStripSettings
            // 
            toolStripSettings.Size = new System.Drawing.Size( 990, 34 );
            // The strip is placed near the top left of the page.
            toolStripSettings.Location = new System.Drawing.Point( 8, 24 );
            btPage.Controls.Add( toolStripSettings );
            // Under Mono the items keep a layout made before the strip had its size.
            toolStripSettings.PerformLayout();


            //
            openToolStripButton.Click += new System.EventHandler( tsmiOpen_Click );
            getFromServerToolStripButton.Click += new System.EventHandler( tsmiGetServerSettings_Click );
            tsmiRecentSettings.Click +=new EventHandler(recentOpenedToolStripButton_Click);
            saveToolStripButton.Click += new System.EventHandler(tsmiSave_Click);
            saveasToolStripButton.Click += new System.EventHandler(tsmiSaveAs_Click);
            applyToServerStripButton.Click += new System.EventHandler(tsmiApplyToServer_Click);
            closeStripButton.Click += new System.EventHandler(tsmiClose_Click);
            // общие режимы
            if (mf.recRun == null || mf.recRun.tcpClient == null) 
                {
                getFromServerToolStripButton.Enabled = false;
                applyToServerStripButton.Enabled = false;
                }
            }
                
        /// <summary>
        /// Disposes the VoIP settings UI once and clears the field, so a second call does nothing.
        /// </summary>
        public void Dispose()
            {
            if( voipRecorderUI != null )
                {
                voipRecorderUI.Dispose();
                voipRecorderUI = null;
                }
            }

        /// <summary>
        /// The finalizer runs the same Dispose.
        /// </summary>
        ~SettingsRecordersUI()
            {
            Dispose();
            }
        }
    }
