/*
 * Drives the recorder run page: it builds a tab whose grid shows one row per recording channel,
 * and it either runs a recorder in this process or connects over TCP to a recorder service
 * elsewhere. The Apply button steps through a Tag state of start, stop or disconnect. RunOnLocal
 * and SetupClient start the two modes, and Stop and TcpCancellation end them. Call events from the
 * recorder rewrite grid rows and tag each row with a PlayStates value, which the listen combo and
 * button read so that only one channel is heard at a time. In network mode, listening asks the
 * server over TCP to stream a channel to a UDP port this class picks, and a background thread
 * feeds the datagrams to the player; BroadcastReceiver waits separately for a restart notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using SIP_Recorder;
using BradaTro.TCP;
using System.Net;
using BradaTro.Utilits;
using Microsoft.Win32;
using BradaTro.FORMS;
using System.Threading;
using System.Net.NetworkInformation;
using Recit;
using NAudio.Wave;
using BradaTro.Log;
using System.Drawing;

namespace RecIt
{
/// <summary>
/// Holds both the page's controls and the connection state. SetUpControls must run after the
/// constructor and before any recorder or server event reaches the grid, because those events index
/// rows that SetUpColumns creates.
/// </summary>
public class RecRunining : IDisposable
	{
		MainForm mf;

		/// <summary>
		/// Tab page that hosts every control. When it has a split container, the upper panel takes
		/// the grid and listening controls and the lower panel takes the log; otherwise everything
		/// goes on its button panel.
		/// </summary>
		public ButTabPage btPage;
		Label lblLog = new Label();
		Label lblNIC = new Label();
		Label lblCurrentCalls = new Label();
		Label lblListenCall = new Label();
		Button btnListen = new Button();
		ComboBox cmbListenedChannel = new ComboBox();
		Label lblOutDevices = new Label();
		Label lblVolumes = new Label();
		/// <summary>
		/// Connection and status log; other threads write to it through InvokeRTBX.
		/// </summary>
		public RichTextBox rtxLog = new RichTextBox();
		TrackBar trbVolumeTo = new TrackBar();
		TrackBar trbVolumeFrom = new TrackBar();
		/// <summary>
		/// One row per channel, indexed by the channel index the recorder reports; each row's Tag
		/// holds its PlayStates value.
		/// </summary>
		public DataGridView dgvCalls = new DataGridView();
		Button btnCon2Server = new Button();
		Button btnRunSvc = new Button();
		Button btnStopSvc = new Button();
		Button btnReloadLists = new Button();
		ComboBox outDevices = new ComboBox();
		
		// settings objects;
		public SIP_Recorder.Recorder recorder;
		/// <summary>
		/// Non-null only while connected to a network recorder; SetChannelForListening uses its
		/// presence to choose between the local recorder and the server.
		/// </summary>
		public BradaTro.TCP.BralerioAppsSyncClient tcpClient;
		public char separator = ';';
		public MessageReceiver messReceiver;
		public IPAddress ip;
		public IPAddress myIp;
		/// <summary>
		/// Grid row index of the channel being heard, or -1 when none; while it is set, no other
		/// channel can be started.
		/// </summary>
		public int listenedChannel = -1;
		public int licensedChannels = -1;
		/// <summary>
		/// WaveOut output device index for the player, or -1 when the machine has no output device,
		/// in which case no player is created.
		/// </summary>
		int deviceNumber = 0;
		/// <summary>
		/// Local UDP port advertised to the server for streamed audio; setting it to -1 ends the
		/// receiver thread's loop.
		/// </summary>
		int udpPort;
		UdpClient udpClient;
		public UdpClient udpBroadcastReceiver;
		/// <summary>
		/// Created by RunOnLocal or SetupClient when an output device exists; the volume sliders
		/// and the receiver thread write into it.
		/// </summary>
		Recit.OnLinePlayer player;
		Thread tReceiver;

		public Tuple<string, int[], BradaTro.Settings.Options[]> rvdLicense;
		public string myConnectionNameAtServer;

		/// <summary>
		/// Replaces the page's default Apply and Close handlers with this class's own, so Apply
		/// starts or stops a recorder and Close tears the connection down before removing the page.
		/// The saved output device is read here so SetUpDeviceList can restore it, and the local
		/// IPv4 address is resolved once for later UDP setup.
		/// </summary>
		public RecRunining(MainForm mf)
		{
			this.mf = mf;
			btPage = new ButTabPage(mf, Orientation.Horizontal);
			btPage.Text = UseDictionary.TextFromDic("textRecorderRunPage", mf.dic.current_dic);
			btPage.Name = btPage.bName = "RecorderRun";
			btPage.btnApply.Text = UseDictionary.TextFromDic("startRecorder", mf.dic.current_dic);
			btPage.btnApply.Tag = "start";
			btPage.btnApply.Click -= btPage.btnApply_Click;
			btPage.btnApply.Click += new EventHandler(btnApply_Click);
			btPage.btnClose.Click -= btPage.btnClose_Click;
			btPage.btnClose.Click += new EventHandler(btnClose_Click);

			deviceNumber = mf.settings.deviceToListen;

			mf.TopTabControl.Controls.Add(btPage);

			messReceiver = new MessageReceiver(mf, this);
			GetMyIP();
		}

		/// <summary>
		/// Lays out and wires the page. Controls are placed relative to earlier ones, so their
		/// order matters: btnStopSvc goes 50 pixels right of btnRunSvc's right edge, which is only
		/// known once AutoSize has sized btnRunSvc. Event handlers are attached last, after the
		/// grid has its rows.
		/// </summary>
		public void SetUpControls()
		{
			btnRunSvc.Text = UseDictionary.TextFromDic("btnRunService", mf.dic.current_dic);
			btnStopSvc.Text = UseDictionary.TextFromDic("btnStopService", mf.dic.current_dic);
			btnReloadLists.Text = UseDictionary.TextFromDic("btnReloadLists", mf.dic.current_dic);
			btnRunSvc.AutoSize = true;
			btnStopSvc.AutoSize = true; ;
			btnReloadLists.AutoSize = true;

			// The three service buttons sit on the same row as Close, starting 60 pixels to its
			// right.
			btnRunSvc.Location = new Point(btPage.btnClose.Location.X + btPage.btnClose.Size.Width + 60, btPage.btnClose.Location.Y);
			btnStopSvc.Location = new Point(btnRunSvc.Location.X + btnRunSvc.Size.Width + 50, btnRunSvc.Location.Y);
			btnReloadLists.Location = new Point(btnStopSvc.Location.X + btnStopSvc.Size.Width + 50, btnStopSvc.Location.Y);

			lblCurrentCalls.Text = UseDictionary.TextFromDic("currentCalls", mf.dic.current_dic);
			lblCurrentCalls.AutoSize = true;
			lblCurrentCalls.Location = new Point(5, 30);

			lblListenCall.Text = UseDictionary.TextFromDic("Listen", mf.dic.current_dic);
			lblListenCall.Size = new System.Drawing.Size(110, 20);
			lblListenCall.Location = new Point(180, 14);

			cmbListenedChannel.Size = new System.Drawing.Size(50, 22);
			cmbListenedChannel.Location = new Point(300, 10);
			cmbListenedChannel.SelectedIndexChanged += new EventHandler(cmbListenedChannel_SelectedIndexChanged);

			btnListen.Size = new System.Drawing.Size(22, 22);
			btnListen.Image = RecIt.Properties.Resources.prohibition;
			btnListen.Tag = PlayStates.disabled;
			btnListen.Location = new Point(cmbListenedChannel.Location.X + cmbListenedChannel.Width + 5, cmbListenedChannel.Location.Y);
			btnListen.Click += new EventHandler(btnListen_Click);

			lblOutDevices.Text = UseDictionary.TextFromDic("outDevices", mf.dic.current_dic);
			lblOutDevices.Size = new System.Drawing.Size(180, 22);
			lblOutDevices.Location = new Point(btnListen.Location.X + btnListen.Width + 30, 14);

			outDevices.Size = new System.Drawing.Size(230, 24);
			outDevices.Location = new Point(lblOutDevices.Location.X + lblOutDevices.Width + 2, lblOutDevices.Location.Y - 2);
			// The list is filled before its change handler is hooked; see SetUpDeviceList.
			SetUpDeviceList();
			outDevices.SelectedIndexChanged += new EventHandler(outDevices_SelectedIndexChanged);

			if (btPage.splitCntr != null)
			{
				btPage.splitCntr.Panel1.Controls.AddRange(new Control[] {
				lblListenCall, cmbListenedChannel, btnListen,
				lblOutDevices, outDevices
				});
			}
			else
				btPage.btPanel.Controls.AddRange(new Control[] {
				lblListenCall, cmbListenedChannel, btnListen,
				lblOutDevices, outDevices
				});

			// The two volume sliders range from 0 to 100 and start at 50 and 40; they stay hidden
			// until a channel is listened to.
			trbVolumeTo.AutoSize = false;
			trbVolumeTo.Name = "trbVolume";
			trbVolumeTo.Orientation = Orientation.Horizontal;
			trbVolumeTo.Size = new System.Drawing.Size(184, 32);
			trbVolumeTo.TabIndex = 7;
			trbVolumeTo.Maximum = 100;
			trbVolumeTo.Value = 50;
			trbVolumeTo.BackColor = Color.LightBlue;
			trbVolumeTo.Anchor = AnchorStyles.Bottom;
			trbVolumeTo.Scroll += new EventHandler(trbVolume_Scroll);

			trbVolumeFrom.AutoSize = false;
			trbVolumeFrom.Name = "trbVolume";
			trbVolumeFrom.Orientation = Orientation.Horizontal;
			trbVolumeFrom.Size = new System.Drawing.Size(184, 32);
			trbVolumeFrom.TabIndex = 7;
			trbVolumeFrom.Maximum = 100;
			trbVolumeFrom.Value = 40;
			trbVolumeFrom.Anchor = AnchorStyles.Bottom;
			trbVolumeFrom.BackColor = Color.LightBlue;
			trbVolumeFrom.Scroll += new EventHandler(trbVolume_Scroll);
			if (btPage.splitCntr != null)
			{
				btPage.splitCntr.Panel1.Controls.AddRange(new Control[] {
				trbVolumeFrom, trbVolumeTo
				});
			}
			else
			{
				btPage.btPanel.Controls.Add(trbVolumeTo);
				btPage.btPanel.Controls.Add(trbVolumeFrom);
			}

			// The grid stretches with the page, and its width leaves a 30-pixel margin.
			dgvCalls.Name = "dgvcalls";
			dgvCalls.Size = new System.Drawing.Size( btPage.Size.Width- 30, 200);
			dgvCalls.Location = new System.Drawing.Point(5, 50);
			dgvCalls.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
			dgvCalls.RowHeadersVisible = false;

			lblVolumes.Text = UseDictionary.TextFromDic("volumes", mf.dic.current_dic);
			lblVolumes.Size = new System.Drawing.Size(120, 20);
			// The volume label and sliders sit under the grid, offset from the page's right edge:
			// From at width − 448 and To at width − 224.
			lblVolumes.Location = new Point(btPage.Size.Width - 284, dgvCalls.Location.Y + dgvCalls.Height + 10);
            lblVolumes.Anchor = AnchorStyles.Bottom;
			lblVolumes.Visible = false;

			trbVolumeTo.Location = new Point(btPage.Size.Width - 224, dgvCalls.Location.Y + dgvCalls.Height + 30);
			trbVolumeTo.Visible = false;

			trbVolumeFrom.Location = new Point(btPage.Size.Width - 448, dgvCalls.Location.Y + dgvCalls.Height + 30);
			trbVolumeFrom.Visible = false;

			// Passing -1 makes SetUpColumns take the channel count from settings.
			SetUpColumns(-1);
            
            btPage.Controls.AddRange(new Control[] { btnRunSvc, btnStopSvc, btnReloadLists });
            
			if (btPage.splitCntr != null)
			{
				btPage.splitCntr.Panel1.Controls.AddRange(new Control[] {
					dgvCalls, lblVolumes
				});
			}
			else
			{
				btPage.btPanel.Controls.Add(lblVolumes);
				btPage.btPanel.Controls.Add(dgvCalls);
			}

			lblLog.Text = UseDictionary.TextFromDic("connectionLog", mf.dic.current_dic);
			lblLog.AutoSize = true;
			lblLog.Location = new Point(5, 10);

			rtxLog.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
			// With a split container, the log fills the lower panel and leaves 170 pixels of its
			// height for other content.
			if (btPage.splitCntr != null)
				rtxLog.Size = new System.Drawing.Size(btPage.splitCntr.Size.Width - 30, btPage.splitCntr.Panel2.ClientSize.Height - 170);
			rtxLog.Location = new Point(5, lblLog.Location.Y + lblLog.Height + 10);
			
			if (btPage.splitCntr != null)
			{
				btPage.splitCntr.Panel2.Controls.AddRange(new Control[] { 
					lblLog, rtxLog
				});
			}
			else
			{
				btPage.btPanel.Controls.Add(rtxLog);
                btPage.btPanel.Controls.AddRange(new Label[] { lblCurrentCalls, lblLog });

				// Without a split container, the button panel grows so that it ends 20 pixels
				// below the log.
				btPage.btPanel.Size = new Size(btPage.btPanel.Size.Width, rtxLog.Bottom - btPage.Top +20);
			}

			btnRunSvc.Click +=new EventHandler(btnRunSvc_Click);
			btnStopSvc.Click += new EventHandler(btnStopSvc_Click);
			btnReloadLists.Click += new EventHandler(btnReloadLists_Click);
			dgvCalls.CellClick += new DataGridViewCellEventHandler(dgvCalls_CellClick);
			dgvCalls.ColumnWidthChanged += new DataGridViewColumnEventHandler(dgvCalls_ColumnWidthChanged);
		}

		/// <summary>
		/// Asks the connected server to reload its lists; with no server connection nothing is
		/// sent.
		/// </summary>
		private void btnReloadLists_Click(object sender, EventArgs e)
		{
			// sending message to client
			XmlDocument xDoc = Messages.SetDocument();
			XmlElement elRoot_mess = xDoc.CreateElement("RELOAD_LISTS");
			xDoc.DocumentElement.AppendChild(elRoot_mess);

			if (tcpClient != null)
				tcpClient.Send(xDoc.OuterXml, false, false);

		}

		/// <summary>
		/// Lists every WaveOut device by product name in device index order, so a combo index
		/// equals the device number passed to the player. With no device, listening is turned off
		/// entirely and deviceNumber becomes -1.
		/// </summary>
		private void SetUpDeviceList()
		{
			if (WaveOut.DeviceCount != 0)
			{
				for (int i = 0; i < WaveOut.DeviceCount; i++)
				{
					outDevices.Items.Add(WaveOut.GetCapabilities(i).ProductName);
				}
				// The saved device is selected before SelectedIndexChanged is hooked, so restoring
				// it neither reinitialises the player nor rewrites the settings. A saved device
				// that has gone gives way to the first.
				if (deviceNumber >= WaveOut.DeviceCount)
					deviceNumber = 0;
				outDevices.SelectedIndex = deviceNumber;
			}
			else
			{
				outDevices.Enabled = false;
				cmbListenedChannel.Enabled = false;
				btnListen.Enabled = false;
				deviceNumber = -1;

			}
		}

		/// <summary>
		/// A user's choice is applied to a running player at once and saved to settings, so the
		/// next start reuses it.
		/// </summary>
		private void outDevices_SelectedIndexChanged(object sender, EventArgs e)
		{
			deviceNumber = outDevices.SelectedIndex;
			if (player != null)
				player.ReInitWithDevice(deviceNumber);
			mf.settings.deviceToListen = deviceNumber;
			mf.cfgMr.SerializeSettings(mf.settings);
		}
		/// <summary>
		/// Starts an in-process recorder if none exists. Settings on the screen are pulled into
		/// mf.settings first, so the recorder starts from what the user sees. Handlers are attached
		/// to the recorder library's static events before RunRecorder, so no early call event is
		/// missed. If the recorder reports that it did not start, the handlers are removed, the
		/// recorder and player are closed, and Apply returns to its start state.
		/// </summary>
		public void RunOnLocal()
		{
			// Running recorder
			if (recorder == null)
			{
				mf.settings.demo = true;
				if(mf.recSettUI != null)
					mf.recSettUI.voipRecorderUI.ReflectSettingsFromScreen();
				recorder = new SIP_Recorder.Recorder(mf.settings, mf.settings.pbx);
				Recorder.EvtNewCallDetails += new CallDetailsHandler(Recorder_EvtNewCallDetails);
				MNTasMirror.EvtLogMess += new LogMessage(mnt_mirror_EvtLogMess);
				Recorder.ErrorEvent += new ErrorsHandler(Recorder_ErrorEvent);
				VRL.VoipRecLib.EvtUsedConnectionsQty += new VRL.UsedConnectionsQty(PrintUsedConnections);
				VRL.VoipRecLib.EvtRequestExpired += new VRL.RequestExpired(RequestExpired);

				if (recorder.mnt_mirror != null)
				{ recorder.mnt_mirror.RunTelnet(); }
				recorder.RunRecorder();

				// The recorder starts with no channel being listened to.
				recorder.vrl.SetChannelForListening(-1);

				string licInfo = "NOT ACTIVATED";
				if (recorder.vrl.license != null)
					licInfo = recorder.vrl.license.Item1;
				// The first argument is false here and true in SetupClient, where audio arrives by
				// UDP.
				if (deviceNumber != -1)
					player = new OnLinePlayer(false, deviceNumber);

				// Passing -1 sizes the grid from the recorder's licensed channel count.
				RemoveDgvRows(-1);
			}

			// if running at SPC absense (not executing inside Recorder settings section
			if (!recorder.Started)
			{
				// This check is also reached when a recorder already existed; a recorder that is
				// not started is then torn down the same way.
				Recorder.EvtNewCallDetails -= Recorder_EvtNewCallDetails;
				MNTasMirror.EvtLogMess -= mnt_mirror_EvtLogMess;
				Recorder.ErrorEvent -= Recorder_ErrorEvent;
				recorder.Close();
				if (player != null)
					player.Close();
				recorder = null;
				btPage.btnApply.Text = UseDictionary.TextFromDic("startRecorder", mf.dic.current_dic);
				btPage.btnApply.Tag = "start";
			}
		}

		/// <summary>
		/// Ends either mode and resets the grid and listening state. After Rows.Clear, RowCount is
		/// 0, so SetUpColumns receives 0, leaves the row count alone and initialises no rows; the
		/// grid is left with fresh columns and no channels. Closing the UDP client makes the
		/// receiver thread leave its loop within its 200 ms receive timeout.
		/// </summary>
		public void Stop()
		{
			if (recorder != null)
			{
				Recorder.EvtNewCallDetails -= Recorder_EvtNewCallDetails;
				MNTasMirror.EvtLogMess -= mnt_mirror_EvtLogMess;
				Recorder.ErrorEvent -= Recorder_ErrorEvent;
				recorder.Close();
				recorder = null;
			}
			dgvCalls.Rows.Clear();
			SetUpColumns(dgvCalls.RowCount);
			if(player != null)
				player.Close();
			trbVolumeFrom.Visible = false;
			trbVolumeTo.Visible = false;
			listenedChannel = -1;
			CloseUdpClient();
		}

		/// <summary>
		/// Maps each recorder call state onto the row at ChanIndex, which must be a valid row.
		/// Connected, updated and in-progress calls fill every column and tag the row enabled so it
		/// can be heard; ringing fills in the call parties but leaves the row disabled. Idle,
		/// start-of-record and expired states blank the row and disable it. CallDir 0 shows
		/// Undefined, 1 shows Outgoing, and any other value shows Incoming.
		/// </summary>
		public void Recorder_EvtNewCallDetails(SipStates state, int ChanIndex, string protocol, string CallerIP, string CallerID,
											 string CalleeIP, string CalleeID, string UniqueID, string AudioFile, string s64, int CallDir,
											 string DTMFstr, long records, DateTime connectTime)
		{
			//switch on operator to select call statuses
			switch (state)
			{
				//case when SIP CallStatus is Ringing
				case SipStates.OnCallOffered:
					{
						dgvCalls.Rows[ChanIndex].Cells[1].Value = "Ringing";
						dgvCalls.Rows[ChanIndex].Cells[2].Value = CallerIP;
						// Trailing colons are dropped from the IDs, so "201:" shows as "201".
						dgvCalls.Rows[ChanIndex].Cells[3].Value = CallerID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[4].Value = CalleeIP;
						dgvCalls.Rows[ChanIndex].Cells[5].Value = CalleeID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[6].Value = UniqueID;
						dgvCalls.Rows[ChanIndex].Cells[8].Value = CallDir == 0 ? "Undefined" : (CallDir == 1 ? "Outgoing" : "Incoming");
						dgvCalls.Rows[ChanIndex].Cells[9].Value = DTMFstr;
						// A ringing channel cannot be listened to yet; only OnCallConnected,
						// CallUpdated and CallInProgress enable it.
						dgvCalls.Rows[ChanIndex].Tag = PlayStates.disabled;

						break;
					}
				case SipStates.OnCallConnected:
					{
						dgvCalls.Rows[ChanIndex].Cells[1].Value = "Connected";
						dgvCalls.Rows[ChanIndex].Cells[2].Value = CallerIP;
						dgvCalls.Rows[ChanIndex].Cells[3].Value = CallerID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[4].Value = CalleeIP;
						dgvCalls.Rows[ChanIndex].Cells[5].Value = CalleeID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[6].Value = UniqueID;
						dgvCalls.Rows[ChanIndex].Cells[7].Value = AudioFile;
						dgvCalls.Rows[ChanIndex].Cells[8].Value = CallDir == 0 ? "Undefined" : (CallDir == 1 ? "Outgoing" : "Incoming");
						dgvCalls.Rows[ChanIndex].Cells[9].Value = DTMFstr;
						dgvCalls.Rows[ChanIndex].Cells[10].Value = "Start";
						dgvCalls.Rows[ChanIndex].Tag = PlayStates.enabled;
						break;
					}
				case SipStates.CallUpdated:
					{
						dgvCalls.Rows[ChanIndex].Cells[1].Value = "Connected";
						dgvCalls.Rows[ChanIndex].Cells[2].Value = CallerIP;
						dgvCalls.Rows[ChanIndex].Cells[3].Value = CallerID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[4].Value = CalleeIP;
						dgvCalls.Rows[ChanIndex].Cells[5].Value = CalleeID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[6].Value = UniqueID;
						dgvCalls.Rows[ChanIndex].Cells[7].Value = AudioFile;
						dgvCalls.Rows[ChanIndex].Cells[8].Value = CallDir == 0 ? "Undefined" : (CallDir == 1 ? "Outgoing" : "Incoming");
						dgvCalls.Rows[ChanIndex].Cells[9].Value = DTMFstr;
						dgvCalls.Rows[ChanIndex].Cells[10].Value = "Start";
						dgvCalls.Rows[ChanIndex].Tag = PlayStates.enabled;
						break;
					}
				case SipStates.CallInProgress:
					{
						dgvCalls.Rows[ChanIndex].Cells[1].Value = "Ringing(In Progress)";
						dgvCalls.Rows[ChanIndex].Cells[2].Value = CallerIP;
						dgvCalls.Rows[ChanIndex].Cells[3].Value = CallerID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[4].Value = CalleeIP;
						dgvCalls.Rows[ChanIndex].Cells[5].Value = CalleeID.TrimEnd(new char[] { ':' });
						dgvCalls.Rows[ChanIndex].Cells[6].Value = UniqueID;
						dgvCalls.Rows[ChanIndex].Cells[7].Value = AudioFile;
						dgvCalls.Rows[ChanIndex].Cells[8].Value = CallDir == 0 ? "Undefined" : (CallDir == 1 ? "Outgoing" : "Incoming");
						dgvCalls.Rows[ChanIndex].Cells[9].Value = DTMFstr;
						dgvCalls.Rows[ChanIndex].Cells[10].Value = "Start";
						dgvCalls.Rows[ChanIndex].Tag = PlayStates.enabled;
						break;
					}
				case SipStates.OnDtmfReceived:
					{
						dgvCalls.Rows[ChanIndex].Cells[9].Value = DTMFstr;
						break;
					}
				case SipStates.OnCallIdle:
					{
						dgvCalls.Rows[ChanIndex].Cells[1].Value = "Idle";
						dgvCalls.Rows[ChanIndex].Cells[2].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[3].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[4].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[5].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[6].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[7].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[8].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[9].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[10].Value = "No connection";
						dgvCalls.Rows[ChanIndex].Tag = PlayStates.disabled;
						// Column 6 is blanked first, so this row no longer counts as active when
						// CheckConnections scans for any call still up.
						CheckConnections();
						mnt_mirror_EvtLogMess("Channel  " + ChanIndex.ToString() + ": Returned to idle.");
						// A value of -1 means no record count was supplied.
						if (records != -1)
							mnt_mirror_EvtLogMess("Records: " + records.ToString());
						break;
					}
				case SipStates.RecordComplete:
					{
						mnt_mirror_EvtLogMess("Channel  " + ChanIndex.ToString() + ": Record completed.");
						break;
					}
                case SipStates.DatabaseRecordComplete:
                    {
                        if (records != -1)
                            mnt_mirror_EvtLogMess("Records: " + records.ToString());
                        break;
                    }
                case SipStates.StartRecord:
                    {
                        dgvCalls.Rows[ChanIndex].Cells[1].Value = "Idle";
                        dgvCalls.Rows[ChanIndex].Cells[2].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[3].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[4].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[5].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[6].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[7].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[8].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[9].Value = "";
                        dgvCalls.Rows[ChanIndex].Cells[10].Value = "No connection";
                        dgvCalls.Rows[ChanIndex].Tag = PlayStates.disabled;
                        mnt_mirror_EvtLogMess("Channel  " + ChanIndex.ToString() + ": Recording to file " + System.IO.Path.GetFileName(AudioFile) + "...");
                        break;
                    }
				case SipStates.Expired:
					{
						dgvCalls.Rows[ChanIndex].Cells[1].Value = "Expired";
						dgvCalls.Rows[ChanIndex].Cells[2].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[3].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[4].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[5].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[6].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[7].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[8].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[9].Value = "";
						dgvCalls.Rows[ChanIndex].Cells[10].Value = "No connection";
						dgvCalls.Rows[ChanIndex].Tag = PlayStates.disabled;
						mnt_mirror_EvtLogMess("Channel  " + ChanIndex.ToString() + ": Idle(Expired)");
						break;
					}
			}
		}

		/// <summary>
		/// Recorder log text reaches the log box through InvokeRTBX, which handles calls from other
		/// threads.
		/// </summary>
		void mnt_mirror_EvtLogMess(string mess)
		{
			InvokeRTBX(mess);
		}

		// Local recorder error handler
		void Recorder_ErrorEvent(string errorDescription)
		{
			// Errors are shown in a message box only when demo is set, which RunOnLocal always
			// sets before creating the recorder.
			if (Recorder.settings.demo)
			{ MessageBox.Show(errorDescription); }
		}
		/// <summary>
		/// Writes both counts on two lines, for example "SIP Connections:  3" followed by "MGCP
		/// Connections: 0".
		/// </summary>
		void PrintUsedConnections(int sip, int mgcp)
		{ mnt_mirror_EvtLogMess("SIP Connections:  " + sip.ToString() + "\r\nMGCP Connections: " + mgcp.ToString()); }
		/// <summary>
		/// Reuses the Expired branch of the call handler with empty call data, then logs the
		/// channel.
		/// </summary>
		void RequestExpired(int chanIdx)
		{
			Recorder_EvtNewCallDetails(
			SipStates.Expired,
			chanIdx,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			0,
			string.Empty,
			0,
			DateTime.Now);
			mnt_mirror_EvtLogMess("Request Expired for Channel: " + chanIdx.ToString());
		}

		/// <summary>
		/// Resolves host as a literal IP address or, failing that, by DNS, taking the first IPv4
		/// address. A DNS SocketException logs its error code and stops without creating a client;
		/// callers check tcpClient for null to detect failure. On success the TCP client is built
		/// with its three events hooked before connecting, a network-mode player is created, and
		/// the service buttons stay disabled until TcpCancellation enables them again.
		/// </summary>
		private void SetupClient(string host)
		{
			ip = null;
			try
			{
				ip = IPAddress.Parse(host);
			}
			catch
			{
				try
				{
					foreach (IPAddress adr in Dns.GetHostEntry(host).AddressList)
					{
						if (adr.AddressFamily == AddressFamily.InterNetwork)
						{
							// Getting IPAddress of My domain
							IPHostEntry iphost = Dns.GetHostEntry(Dns.GetHostName());
							ip = adr;
							break;
						}
					}
				}
				catch (SocketException se)
				{
					rtxLog.Text += se.SocketErrorCode.ToString() + "\n";
					return;
				}
			}
			if (ip == null)
			{
				rtxLog.Text += "Can't define IP address.\n";
			}
			else
			{
				tcpClient = new BradaTro.TCP.BralerioAppsSyncClient(ip.ToString(), Convert.ToInt32(mf.settings.SrvPort));
				tcpClient.RvdMessEvent += new ClientMessReceivedHandler(tcpClient_RvdMessEvent);
				tcpClient.ExceptionEvent += new ClientExceptionHandler(tcpClient_ExceptionEvent);
				tcpClient.ServerActionEvt += new ClientActionHandler(tcpClient_ActionEvt);

				tcpClient.SetupClient();
				tcpClient.Connect(ip.ToString(), Convert.ToInt32(mf.settings.SrvPort));
				if (deviceNumber != -1)
					player = new OnLinePlayer(true, deviceNumber);
				btnRunSvc.Enabled = btnStopSvc.Enabled = false;
			}
		}

		/// <summary>
		/// Server action texts go straight to the log.
		/// </summary>
		void tcpClient_ActionEvt(int hSocket, string mess)
		{
			InvokeRTBX(mess);
		}

		/// <summary>
		/// The TCP client raises this event, possibly off the thread that owns the controls, so the
		/// teardown and the offline indicators run through mf.Invoke. The log line with its
		/// timestamp is added afterwards.
		/// </summary>
		void tcpClient_ExceptionEvent(Socket socket, string errorMess, SocketError errCode)
		{
			mf.Invoke(new Action(() =>
			{
				TcpCancellation(null);
				mf.helpStripMenuActivationItem.Enabled = false;
				mf.pboxConnection.Image = global::RecIt.Properties.Resources.network_status_offline_icon;
				mf.pboxToolTip.SetToolTip(mf.pboxConnection, UseDic.GetText("serverOffLine", mf.laDic.c_dic));
				if (mf.recSettUI != null)
				{
					mf.recSettUI.applyToServerStripButton.Enabled = false;
					mf.recSettUI.getFromServerToolStripButton.Enabled = false;
				}
				if (mf.usersUI != null)
				{
					mf.usersUI.applyToServerStripButton.Enabled = false;
				}
			}));
			InvokeRTBX(errorMess + "\r\nAt " + DateTime.Now.ToString());
		}

		/// <summary>
		/// Every server message is handed to MessageReceiver, which may call back into this class,
		/// for example TcpCancellation with the received text.
		/// </summary>
		void tcpClient_RvdMessEvent(Socket socket, string rvdMess, string errorMess, bool error)
		{
			messReceiver.ProcessMessage(socket, rvdMess, errorMess, error);
		}

		/// <summary>
		/// Ends a server session and expects tcpClient to be set. The handlers are removed first so
		/// that nothing raised while closing re-enters them. The UDP stop request and CLIENTCLOSED
		/// are sent while the client still exists, since both go through it. When rvdMess is given,
		/// its Cause text is logged, and a cause starting with "Restart" is passed to the message
		/// receiver after Stop has cleared the page.
		/// </summary>
		public void TcpCancellation(string rvdMess)
		{
			tcpClient.RvdMessEvent -= tcpClient_RvdMessEvent;
			tcpClient.ExceptionEvent -= tcpClient_ExceptionEvent;
			tcpClient.ServerActionEvt -= tcpClient_ActionEvt;
			SetChannelForListening(-1);
			btPage.btnApply.Text = UseDictionary.TextFromDic("startRecorder", mf.dic.current_dic);
			btPage.btnApply.Tag = "start";
			// A short pause separates the UDP stop request from the goodbye message.
			Thread.Sleep(50);
			SayBy();
			tcpClient.Disconnect();
			// The sends are asynchronous: the socket is closed once they have gone.
			Thread.Sleep(200);
			tcpClient.Dispose();
			tcpClient = null;
			string cause = "";
			if (rvdMess != null)
			{
				XmlDocument xRv = new XmlDocument();
				// With no resolver, the server text is parsed without fetching any external
				// entities.
				xRv.XmlResolver = null;
				xRv.LoadXml(rvdMess);
				// FindNode returns null when there is no Cause element; the empty string keeps the
				// StartsWith check below from failing.
				cause = FindNode(xRv, "Cause", null, null, null, null, null) ?? "";
				rtxLog.Text += "Disconnected. Cause: " + cause + "\n";
			}
			btnRunSvc.Enabled = btnStopSvc.Enabled = true;
			mf.helpStripMenuActivationItem.Enabled = false;
			mf.pboxConnection.Image = global::RecIt.Properties.Resources.network_status_offline_icon;
			mf.pboxToolTip.SetToolTip(mf.pboxConnection, UseDic.GetText("serverOffLine", mf.laDic.c_dic));
			if (mf.recSettUI != null)
			{
				mf.recSettUI.getFromServerToolStripButton.Enabled = false;
				mf.recSettUI.applyToServerStripButton.Enabled = false;
			}

			Stop();

			if (cause.StartsWith("Restart"))
			{
				messReceiver.On_EvtRestartReadyNotification(cause);
			}
		}

		/// <summary>
		/// Takes the first IPv4 address of this host. The UDP receiver binds to this address, and
		/// it is sent to the server together with the port. On a DNS SocketException the error code
		/// goes to the log and myIp stays null.
		/// </summary>
		private void GetMyIP()
		{
			string myHostname = IPGlobalProperties.GetIPGlobalProperties().HostName;
			myIp = null;
			try
			{
				foreach (IPAddress adr in Dns.GetHostEntry(myHostname).AddressList)
				{
					if (adr.AddressFamily == AddressFamily.InterNetwork)
					{
						// Getting IPAddress of My domain
						IPHostEntry iphost = Dns.GetHostEntry(Dns.GetHostName());
						myIp = adr;

						break;
					}
				}
			}
			catch (SocketException se)
			{
				rtxLog.Text += se.SocketErrorCode.ToString() + "\n";
				return;
			}
		}

		/// <summary>
		/// Tells the server that this client is leaving; nothing is sent when not connected.
		/// </summary>
		private void SayBy()
		{
			XmlDocument xDoc = Messages.SetDocument();
			XmlElement elRoot_mess = xDoc.CreateElement("CLIENTCLOSED");
			xDoc.DocumentElement.AppendChild(elRoot_mess);

			if (tcpClient != null)
				tcpClient.Send(xDoc.OuterXml, false, false);

		}

		/// <summary>
		/// Appends a line to the log and scrolls to its end. When mf.InvokeRequired is true the
		/// update runs through mf.Invoke instead of directly. Null text is ignored.
		/// </summary>
		public void InvokeRTBX(string stateOrError)
		{
			if (stateOrError != null)
			{if (mf.InvokeRequired)
					{
						mf.Invoke(new Action(() =>
						{
							rtxLog.Text += stateOrError + "\r\n";
							rtxLog.SelectionStart = rtxLog.Text.Length;
							rtxLog.ScrollToCaret();
						}));
					}
			else
				{
					rtxLog.Text += stateOrError + "\r\n";
					rtxLog.SelectionStart = rtxLog.Text.Length;
					rtxLog.ScrollToCaret();
				}
				
			}
		}

		// this affects in demo mode
		public void RemoveDgvRows(int licensedChns)
		{
			// Sets the row count to the smaller of the configured channel count and the licence.
			// With -1 the licence is read from the recorder, which must then exist: a licence of 0
			// caps the grid at 4 rows, so 10 configured channels show 4, while 10 configured and 6
			// licensed show 6. A given licensedChns is capped the same way, so 6 against 8
			// configured gives 6. SetUpColumns then initialises exactly those rows.
			if (licensedChns == -1)
			{
				if (recorder.vrl.licensedChnQty == 0)
				{
					if (mf.settings.sip_channels_qty < 4)
					{
						dgvCalls.RowCount = mf.settings.sip_channels_qty;
					}
					else
						dgvCalls.RowCount = 4;
				}
				else
				{// for sip, mgcp, or sip+mgcp when all channels for one protocol are eaten off
					if (mf.settings.sip_channels_qty < recorder.vrl.licensedChnQty)
						dgvCalls.RowCount = mf.settings.sip_channels_qty;
					else
						dgvCalls.RowCount = recorder.vrl.licensedChnQty;
				}
				SetUpColumns(dgvCalls.RowCount);
			}
			else
			{
				if (licensedChns < mf.settings.sip_channels_qty)
					dgvCalls.RowCount = licensedChns;
				else
					dgvCalls.RowCount = mf.settings.sip_channels_qty;
				
				SetUpColumns(dgvCalls.RowCount);
			}
			dgvCalls.Refresh();
		}

		/// <summary>
		/// Shades every cell of a playing row light blue and every other cell white. Each row must
		/// carry a PlayStates tag, which SetUpColumns gives to the rows it initialises.
		/// </summary>
		private void PaintDgvRows()
		{
			foreach (DataGridViewRow dgv in dgvCalls.Rows)
			{
				foreach (DataGridViewCell dgc in dgv.Cells)
					dgc.Style.BackColor = (PlayStates)dgv.Tag == PlayStates.playing ? Color.LightBlue : Color.White;
			}
		}

		/// <summary>
		/// Builds eleven columns and initialises the channel rows. With -1 the count comes from
		/// settings.chanNum; 0 leaves the row count untouched and initialises no rows. Setting
		/// ColumnCount to 10 drops any earlier eleventh column, so the button column added next
		/// keeps the total at 11 on repeated calls. Row i is labelled i+1 and added to the listen
		/// combo as i+1, so a combo index equals a row index.
		/// </summary>
		private void SetUpColumns(int licensedChns)
		{
			int chanNum;
			if (licensedChns == -1)
				chanNum = mf.settings.chanNum;
			else
				chanNum = licensedChns;

			if (chanNum != 0)
				dgvCalls.RowCount = chanNum;

			// assign columns quantity
			dgvCalls.ColumnCount = 10;

			//add button listen column
			DataGridViewButtonColumn ButCol = new DataGridViewButtonColumn();
			dgvCalls.Columns.Add(ButCol);

			cmbListenedChannel.Items.Clear();

			HeadersTexts();

			for (int i = 0; i < chanNum; i++)
			{
				dgvCalls.Rows[i].Cells[0].Value = (i + 1).ToString();
				dgvCalls.Rows[i].Cells[1].Value = "Idle";
				dgvCalls.Rows[i].Cells[6].Value = null;
				dgvCalls.Rows[i].Cells[10].Value = "No connection";
				dgvCalls.Rows[i].Tag = PlayStates.disabled;
				cmbListenedChannel.Items.Add(i+1);
			}

			// Restores the widths saved by dgvCalls_ColumnWidthChanged from "dgvcalls.cws" in the
			// working directory, one "Name:Width" line per column, for example "Status:120". The
			// width handler is detached meanwhile, so applying saved widths does not rewrite the
			// file. A missing file or an unreadable line raises an exception that is swallowed.
			try
			{
				using (StreamReader sr = new StreamReader(dgvCalls.Name + ".cws"))
				{
					dgvCalls.ColumnWidthChanged -= dgvCalls_ColumnWidthChanged;
					while (!sr.EndOfStream)
					{
						string str = sr.ReadLine();
						for (int i = 0; i < dgvCalls.Columns.Count; i++)
						{
							if (dgvCalls.Columns[i].Name == str.Split(':')[0])
							{
								dgvCalls.Columns[i].Width = Convert.ToInt32(str.Split(':')[1]);
							}
						}
					}
					dgvCalls.ColumnWidthChanged += dgvCalls_ColumnWidthChanged;
				}
			}
			catch { }

			// Headers wrap and are centred, cells are centred, and sorting is off, so row order
			// keeps matching channel index.
			for (int i = 0; i < 11; i++)
			{
				dgvCalls.Columns[i].HeaderCell.Style.WrapMode = DataGridViewTriState.True;
				dgvCalls.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
				dgvCalls.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
				dgvCalls.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
			}
			// No blank new row appears at the bottom, so the row count stays equal to the channel
			// count.
			dgvCalls.AllowUserToAddRows = false;
		}

		/// <summary>
		/// The column names serve as dictionary keys for the header texts and as keys in the saved
		/// width file. The Listen column stays hidden.
		/// </summary>
		public void HeadersTexts()
		{
			dgvCalls.Columns[0].Name = "channelNr";
			dgvCalls.Columns[1].Name = "Status";
			dgvCalls.Columns[2].Name = "CallerIP";
			dgvCalls.Columns[3].Name = "CallerIDr";
			dgvCalls.Columns[4].Name = "CalleeIP";
			dgvCalls.Columns[5].Name = "CalleeID";
			dgvCalls.Columns[6].Name = "UniqueID";
			dgvCalls.Columns[7].Name = "AudioFile";
			dgvCalls.Columns[8].Name = "CallDir";
			dgvCalls.Columns[9].Name = "DTMFStr";
			dgvCalls.Columns[10].Name = "Listen";

			for (int i = 0; i < 11; i++)
				dgvCalls.Columns[i].HeaderText = UseDictionary.TextFromDic(dgvCalls.Columns[i].Name, mf.dic.current_dic);

			dgvCalls.Columns[10].Visible = false;
		}

		/// <summary>
		/// Returns the inner text of the first element matching //NodeName, optionally filtered by
		/// an attribute value, or of a child chosen the same way; returns null when either is
		/// missing. For example, ("Cause", with all other arguments null) builds "//Cause". The
		/// sub-path begins with the full "//" path, so it is searched from the document root, not
		/// only under the first match.
		/// </summary>
		public string FindNode(XmlDocument doc, string NodeName, string NodeAttr, string NodeAttrVal, string SubNodeName, string SubNodeAttr, string SubNodeAttrVal)
		{
			string nodeVal = null;
			string xPath = null; ;
			string subPath = null;
			if (NodeAttr != null)
			{ xPath = "//" + NodeName + "[@" + NodeAttr + " = '" + NodeAttrVal + "']"; }
			else
			{ xPath = "//" + NodeName; }
			XmlNode nodeFromPath = doc.DocumentElement.SelectSingleNode(xPath);
			if (nodeFromPath != null)
			{
				if (SubNodeName != null)
				{
					if (SubNodeAttr != null)
					{ subPath = xPath + "/" + SubNodeName + "[@" + SubNodeAttr + " = '" + SubNodeAttrVal + "']"; }
					else
					{ subPath = xPath + "/" + SubNodeName; }
					XmlNode subNodeVal = nodeFromPath.SelectSingleNode(subPath);
					if (subNodeVal != null)
					{ return subNodeVal.InnerText; }
				}
				else
				{ return nodeFromPath.InnerText; }
			}
			return nodeVal;
		}

		// for listen choose 
		private void cmbListenedChannel_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Mirrors the chosen row's state onto the listen button. Disabled rows show the
			// prohibition image and a playing row shows Stop. Enabled or stopped rows show Play
			// only when no channel is being heard, so a second channel cannot be started. An index
			// of -1, as when the combo is cleared, changes nothing.
			if (cmbListenedChannel.SelectedIndex != -1)
			{
				if ((PlayStates)dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag == PlayStates.disabled)
				{
					btnListen.Image = RecIt.Properties.Resources.prohibition;
					btnListen.Tag = PlayStates.disabled;
				}
				if ((PlayStates)dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag == PlayStates.enabled)
				{
					if(listenedChannel == -1)
					{
						btnListen.Image = RecIt.Properties.Resources.Media_Play;
						btnListen.Tag = PlayStates.enabled;
					}
					else
					{
						btnListen.Image = RecIt.Properties.Resources.prohibition;
						btnListen.Tag = PlayStates.disabled;
					}
				}
				if ((PlayStates)dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag == PlayStates.playing)
				{
					btnListen.Image = RecIt.Properties.Resources.Media_Stop;
					btnListen.Tag = PlayStates.playing;
				}
				if ((PlayStates)dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag == PlayStates.stopped)
				{
					if (listenedChannel == -1)
					{
						btnListen.Image = RecIt.Properties.Resources.Media_Play;
						btnListen.Tag = PlayStates.stopped;
					}
					else
					{
						btnListen.Image = RecIt.Properties.Resources.prohibition;
						btnListen.Tag = PlayStates.disabled;
					}
				}
				
			}
		}
		// on button "Listen" press
		private void btnListen_Click(object sender, EventArgs e)
		{
			// Requires the ListenOnLine right and acts on the row picked in the combo. Enabled or
			// stopped rows start playing only when no channel is being heard, a playing row stops,
			// and a disabled row closes any listening. Rows are repainted afterwards so the
			// channel being heard shows light blue.
			if (mf.userRights._ListenOnLine)
			{
				if (dgvCalls.Rows.Count == 0 || cmbListenedChannel.SelectedIndex == -1) return;
				switch ((PlayStates)dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag)
				{
					case PlayStates.disabled:
						{
							btnListen.Image = RecIt.Properties.Resources.prohibition;
							btnListen.Tag = PlayStates.disabled;
							CloseChannel(-1);
							break;
						}
					case PlayStates.enabled:
						{
							if (listenedChannel == -1)
							{
								btnListen.Image = RecIt.Properties.Resources.Media_Stop;
								btnListen.Tag = PlayStates.playing;
								dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag = PlayStates.playing;
								SetChannel(cmbListenedChannel.SelectedIndex);
							}
							break;
						}
					case PlayStates.playing:
						{
							btnListen.Image = RecIt.Properties.Resources.Media_Play;
							btnListen.Tag = PlayStates.stopped;
							dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag = PlayStates.stopped;
							CloseChannel(-1);
							break;
						}
					case PlayStates.stopped:
						{
							if (listenedChannel == -1)
							{
								btnListen.Image = RecIt.Properties.Resources.Media_Stop;
								btnListen.Tag = PlayStates.stopped;
								dgvCalls.Rows[cmbListenedChannel.SelectedIndex].Tag = PlayStates.playing;
								SetChannel(cmbListenedChannel.SelectedIndex);
							}
							break;
						}
				}
				PaintDgvRows();
			}
			else
			{
				MessageBox.Show(UseDictionary.TextFromDic("rigthsNotAllow", mf.dic.current_dic),
							UseDictionary.TextFromDic("checkRights", mf.dic.current_dic));
			}
		}
		/// <summary>
		/// Clicking any cell of a row selects that channel in the combo, which updates the listen
		/// button through the combo's change handler; header clicks, with row index -1, are
		/// ignored.
		/// </summary>
		private void dgvCalls_CellClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex != -1)
				cmbListenedChannel.SelectedIndex = e.RowIndex;
		}

		/// <summary>
		/// Saves every column's width as "Name:Width" lines to a file named after the grid,
		/// overwriting it; SetUpColumns reads the same file back. The handler is detached while
		/// writing so it cannot re-enter.
		/// </summary>
		void dgvCalls_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
		{
			dgvCalls.ColumnWidthChanged -= dgvCalls_ColumnWidthChanged;
			using (StreamWriter sw = new StreamWriter(((DataGridView)sender).Name + ".cws"))
			{
				for (int i = 0; i < dgvCalls.Columns.Count; i++)
					sw.WriteLine(dgvCalls.Columns[i].Name + ":" + dgvCalls.Columns[i].Width.ToString());
			}
			dgvCalls.ColumnWidthChanged += dgvCalls_ColumnWidthChanged;
		}

		/// <summary>
		/// Runs when a channel goes idle. If any row still has a UniqueID in column 6, a call is
		/// still up and nothing changes. Otherwise listening is dropped everywhere: the recorder or
		/// server is told -1, the sliders hide, the button shows the prohibition image, and the
		/// rows are repainted, through mf.Invoke when mf.InvokeRequired is true.
		/// </summary>
		private void CheckConnections()
		{
			//if nothing recorded Volume sliders hide
			for (int i = 0; i < dgvCalls.Rows.Count; i++)
			{
				if (dgvCalls[6, i].Value != null)
					if(!string.IsNullOrEmpty(dgvCalls[6, i].Value.ToString()))
					return;
			}
			listenedChannel = -1;
			SetChannelForListening(listenedChannel);
			if (mf.InvokeRequired)
			{
				mf.Invoke(new Action(() =>
				{
					trbVolumeTo.Visible = false;
					trbVolumeFrom.Visible = false;
					lblVolumes.Visible = false;
					btnListen.Image = RecIt.Properties.Resources.prohibition;
					btnListen.Tag = PlayStates.disabled;
					PaintDgvRows();
				}));
			}
			else
			{
				trbVolumeTo.Visible = false;
				trbVolumeFrom.Visible = false;
				lblVolumes.Visible = false;
				btnListen.Image = RecIt.Properties.Resources.prohibition;
				btnListen.Tag = PlayStates.disabled;
				PaintDgvRows();
			}
			
		}

		/// <summary>
		/// Both sliders map 0–100 to a volume of 0.0–1.0, so 40 gives 0.4, and scrolling either
		/// slider applies both. The sliders are shown only by SetChannel, which also starts the
		/// player.
		/// </summary>
		public void trbVolume_Scroll(object sender, EventArgs e)
		{
			player.volumeProviderTo.Volume = Convert.ToSingle(trbVolumeTo.Value) / 100f;
			player.volumeProviderFrom.Volume = Convert.ToSingle(trbVolumeFrom.Value) / 100f;
		}

		#region Timers


		/// <summary>
		/// The Tag drives the button: "start" asks through NetForm for a service host or the local
		/// recorder, "stop" ends a local run, and "disconnect" ends a server session. A service
		/// host counts when one is selected or typed. The button switches to disconnect only when
		/// SetupClient has produced a client, so a failed lookup leaves it at start.
		/// </summary>
		private void btnApply_Click(object sender, EventArgs e)
		{
			if (btPage.btnApply.Tag.ToString() == "start")
			{
				NetForm nf = new NetForm(mf);
				nf.ShowDialog();
				// The dialog reports cancellation through mf.nfCancel.
				if (mf.nfCancel)
				{
					nf.Close();
					return;
				}
				if ((nf.cmbPC.SelectedIndex != -1 && nf.rbtService.Checked) || (!string.IsNullOrEmpty(nf.cmbPC.Text) && nf.rbtService.Checked))
				{
					InvokeRTBX("Trying to connect to network recorder at " + nf.cmbPC.Text + "...");
					SetupClient(nf.cmbPC.Text);
					if (tcpClient != null)
					{
						btPage.btnApply.Text = UseDictionary.TextFromDic("btnDisconnect", mf.dic.current_dic);
						btPage.btnApply.Tag = "disconnect";
					}
					nf.Close();
					return;
				}

				if (nf.rbtLocal.Checked)
				{
					InvokeRTBX("Trying to connect to local recorder...");
					if (mf.settings.useMntAsMirror)
					{
						rtxLog.Text += "Opening telnet connection...\n";
						rtxLog.Refresh();
					}
					btPage.btnApply.Text = UseDictionary.TextFromDic("stopRecorder", mf.dic.current_dic);
					btPage.btnApply.Tag = "stop";
					RunOnLocal();

					nf.Close();
					return;
				}

				InvokeRTBX(
				"No any Recorder instance selected.");
			}
			// This check follows the start branch, which returns on success, so one click performs
			// a single transition.
			if (btPage.btnApply.Tag.ToString() == "stop")
			{
				btPage.btnApply.Text = UseDictionary.TextFromDic("startRecorder", mf.dic.current_dic);
				btPage.btnApply.Tag = "start";
				
				Stop();
			}
			if (btPage.btnApply.Tag.ToString() == "disconnect")
				TcpCancellation(null);
			InvokeRTBX("Disconnected by User.");
		}

		/// <summary>
		/// Rebuilds the server client when none exists and turns Apply into Disconnect on success.
		/// The rebuild runs only when mf.InvokeRequired is true, through mf.Invoke; otherwise only
		/// the log line is written.
		/// </summary>
		public void ReConnect(string serverIP, int attempt)
		{
			InvokeRTBX("Reconnecting to network recorder at " + serverIP + "...");
			if (mf.InvokeRequired)
			{
				mf.Invoke(new Action(() =>
				{
					if (tcpClient == null)
						SetupClient(serverIP);

					if (tcpClient != null)
					{
						btPage.btnApply.Text = UseDictionary.TextFromDic("btnDisconnect", mf.dic.current_dic);
						btPage.btnApply.Tag = "disconnect";
					}
				}));
		}
}

		
		/// <summary>
		/// Leaves any listened channel and ends the server session before the page is removed from
		/// the tab control.
		/// </summary>
		public void btnClose_Click(object sender, EventArgs e)
	    {
			if(tcpClient != null)
			{
				SetChannelForListening(-1);
				TcpCancellation(null);
			}
		    mf.TopTabControl.Controls.Remove(btPage);
	    }

		/// <summary>
		/// Requires the StopRunService right and a Windows administrator. The CheckRunService
		/// constructor does the work and is given false here and true in btnRunSvc_Click. Without
		/// administrator rights, a message box centred on the form explains why.
		/// </summary>
		private void btnStopSvc_Click(object sender, EventArgs e)
		{
			if (mf.userRights._StopRunService)
			{
				if (CheckIsAdmin.IsUserAdministrator())
				{
					CheckRunService crs = new CheckRunService(mf.settings, false, mf.dic);

				}
				else
				{
					string chose = String.Empty;
					LaMessBox.ShowMy(mf.laDic, mf.DesktopLocation.X + mf.Width / 2, mf.DesktopLocation.Y + mf.Height/2,
					UseDic.GetText("adminCheck", mf.laDic.c_dic),
					UseDic.GetText("adminRightNeed", mf.laDic.c_dic),
					MessageBoxButtons.OK, ref chose);
				}
			}
			else
			{
				MessageBox.Show(UseDictionary.TextFromDic("rigthsNotAllow", mf.dic.current_dic),
							UseDictionary.TextFromDic("checkRights", mf.dic.current_dic));
			}
		}

		/// <summary>
		/// Runs the same checks as btnStopSvc_Click, but passes true to CheckRunService.
		/// </summary>
		private void btnRunSvc_Click(object sender, EventArgs e)
		{
			if (mf.userRights._StopRunService)
			{
				if (CheckIsAdmin.IsUserAdministrator())
				{
					CheckRunService crs = new CheckRunService(mf.settings, true, mf.dic);
				}
				else
				{
					string chose = String.Empty;
					LaMessBox.ShowMy(mf.laDic, mf.DesktopLocation.X + mf.Width / 2, mf.DesktopLocation.Y + mf.Height / 2,
					UseDic.GetText("adminCheck", mf.laDic.c_dic),
					UseDic.GetText("adminRightNeed", mf.laDic.c_dic),
					MessageBoxButtons.OK, ref chose);
				}
			}
			else
			{
				MessageBox.Show(UseDictionary.TextFromDic("rigthsNotAllow", mf.dic.current_dic),
							UseDictionary.TextFromDic("checkRights", mf.dic.current_dic));
			}
		}
		#endregion

		#region channels Players control and initiating
		// after button listen press
		private void SetChannel(int chn)
		{
			// Stores the channel before telling the recorder or server, because the UDP receiver
			// thread passes listenedChannel to the player with each packet. The sliders appear
			// together with it.
			listenedChannel = chn;
			SetChannelForListening(listenedChannel);
			trbVolumeTo.Visible = true;
			trbVolumeFrom.Visible = true;
			lblVolumes.Visible = true;
				player.StartPlayer(listenedChannel);
		}

		/// <summary>
		/// Callers always pass -1. The short pause comes before the stop request goes to the
		/// recorder or server, and the player is then stopped with -1.
		/// </summary>
		private void CloseChannel(int chn)
		{
			listenedChannel = chn;
			Thread.Sleep(150);
			SetChannelForListening(listenedChannel);
			trbVolumeTo.Visible = false;
			trbVolumeFrom.Visible = false;
			lblVolumes.Visible = false;
			if(player != null)
				player.StopPlayer(listenedChannel);
		}
		#endregion

		#region UDP Sender/Receiver

		/// <summary>
		/// Picks a random start in 12000–13999 and returns the first of the next 500 ports with no
		/// active UDP listener; a start of 12500, for example, checks 12500–12999. If all of them
		/// are taken, FirstOrDefault gives 0 and the method returns -1.
		/// </summary>
		private int FindInactiveUdpPort()
		{
			Random rand = new Random();
			int portStartIndex = rand.Next(12000,14000);
			int randomPort = rand.Next(12000, 14000);
			int numberOfPortsToCheck = 500;
			IEnumerable<int> possiblePorts = Enumerable.Range(randomPort, numberOfPortsToCheck);
			IEnumerable<int> activeUdpListenerPorts = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(used => used.Port);
			IEnumerable<int> openPorts = possiblePorts.Except(activeUdpListenerPorts);
			int port = openPorts.FirstOrDefault();
			if (port > 0)
			{
				Console.WriteLine("Found free UDP End Point Port: " + port);
				return port;
			}
			else
			{ return -1; }
		}

		/// <summary>
		/// In local mode the index goes straight to the in-process recorder. In server mode, a
		/// channel index opens the UDP path only when no receiver exists yet, while -1 sends a
		/// SETUP_UDP_CONNECTION with REQUIRED_CHN -1 so the server stops streaming, then closes the
		/// receiver.
		/// </summary>
		private void SetChannelForListening(int chnIndex)
		{
			if (tcpClient == null && recorder != null)
			{ 
				recorder.vrl.SetChannelForListening(chnIndex);
			}
			else
			{
				if (chnIndex != -1)
				{
					if (udpClient == null)
						SetUpUdpClient(chnIndex);
				}
				else
				{
				// Send the Message with disable request of UDP Listen
				if (udpPort != -1)
				{
					XmlDocument xDoc = Messages.SetDocument();
					XmlElement pTo = xDoc.CreateElement("SETUP_UDP_CONNECTION");
					pTo.InnerText = myIp.ToString() + ":" + udpPort.ToString();
					XmlElement rChn = xDoc.CreateElement("REQUIRED_CHN");
					rChn.InnerText = "-1";
					xDoc.DocumentElement.AppendChild(pTo);
					xDoc.DocumentElement.AppendChild(rChn);
					if (tcpClient != null)
						tcpClient.Send(xDoc.OuterXml, false, false);
					CloseUdpClient();
					}
				}
			}
		}

		//on Close UdpClient
		private void CloseUdpClient()
		{
			// Closing works by setting udpPort to -1. The receiver thread sees this at its next
			// loop check, at most one 200 ms receive timeout later, and closes and clears the
			// socket itself.
			if (udpClient != null)
			{
				try
				{
					udpPort = -1;
				}
				catch (Exception e)
				{
					Console.WriteLine("Exception: " + e.ToString() + "\n  " + e.Message);
				}
			}
		}
		// Creating UdpClient
		private void SetUpUdpClient(int chnIdx)
		{
			// ======= Find an Inactive udp Port and sends port number to server
			udpPort = FindInactiveUdpPort();
			if (udpPort != -1)
			{
				// Send the Message with port to Server
				XmlDocument xDoc = Messages.SetDocument();
				XmlElement pTo = xDoc.CreateElement("SETUP_UDP_CONNECTION");
				pTo.InnerText = myIp.ToString() + ":" + udpPort.ToString();
				XmlElement rChn = xDoc.CreateElement("REQUIRED_CHN");
				rChn.InnerText = chnIdx.ToString();
				xDoc.DocumentElement.AppendChild(pTo);
				xDoc.DocumentElement.AppendChild(rChn);
				if (tcpClient != null)
					tcpClient.Send(xDoc.OuterXml, false, false);
			}

			//====== Running in Separate thread the UdpClint listener
			tReceiver = new Thread(new ThreadStart(Receiver));
			tReceiver.Name = "UDP_ReceiverThread";
			tReceiver.Start();

			
		}
		// Setting up the receiver
		private void Receiver()
		{
			// Binds to myIp at udpPort and loops while udpPort is not -1. The 200 ms receive
			// timeout lets the loop keep checking udpPort. Timeouts are ignored silently, and
			// other errors are printed without ending the loop. When the loop ends, the socket is
			// closed and udpClient is cleared.
			try
			{
				udpClient = new UdpClient(new IPEndPoint(myIp, udpPort));
				udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 200);
				IPEndPoint rip = null; // A remote IP from Sender comes in here in Receive()

				while (udpPort != -1)
				{
					// Receive bytes. This is a synchronous call that will block the thread until the bytes are received.
					try
					{
						byte[] bytes = udpClient.Receive(ref rip);
						// Empty datagrams are skipped.
						if (bytes == null || bytes.Length == 0)
						{
							continue;
						}
						// Now, we have received bytes in one frame package.
						// Read packet (without timestamp and Payload Type)
						byte[] dataGram = new byte[bytes.Length-2];    // Create the buffer for the Payload data (without Timestamp and Payload type)
						Array.Copy(bytes, 2, dataGram, 0, dataGram.Length);
						player.PacketProcessing_EvtAudioBufferReceived(listenedChannel, null, null, Convert.ToInt16(bytes[1]), dataGram);
					}
					catch (SocketException ex)
					{
						if (ex.SocketErrorCode != SocketError.TimedOut)
							Console.WriteLine("Exception: " + ex.ToString() + "\n  " + ex.Message);
					}
					catch (Exception e)
					{
						Console.WriteLine("Exception: " + e.ToString() + "\n  " + e.Message);
					}
					
				}// While

				if (udpClient != null)
				{
					udpClient.Close();
					udpClient = null;
					Console.WriteLine("UDP client closed. ");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception: " + e.ToString() + "\n  " + e.Message);
			}
		}
		// end of Receiver(for separate thread)
		#endregion


		#region recorder restart reacting
		public void BroadcastReceiver()
		{
			// Runs on the calling thread until a notice arrives or the wait times out. The
			// settings UI handler is attached to the restart event before the socket opens and
			// removed again by UdpCancellation.
			try
			{
				messReceiver.EvtRestartNotification += new RestartNotification(SettingsRecordersUI.BroadastMessReceived);
				// Waits on port 60006 for a single restart notification and blocks the calling
				// thread for up to 10 s. One datagram is decoded as UTF-8 and passed on, and the
				// socket is then closed either way. The broadcast reaches a socket bound to the
				// wildcard address only (on Linux one bound to myIp never sees it).
				udpBroadcastReceiver = new UdpClient(new IPEndPoint(IPAddress.Any, 60006));
				udpBroadcastReceiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);
				IPEndPoint notifyIp = null;
				int recv = -1;
				try
				{
					byte[] bytes = udpBroadcastReceiver.Receive(ref notifyIp);
					recv = bytes.Length;
					if (bytes != null && recv != 0)
						messReceiver.On_EvtRestartNotification(mf, Encoding.UTF8.GetString(bytes));
					// Every outcome ends in UdpCancellation, so the port is released whether a
					// notice came, the wait timed out or binding failed.
					UdpCancellation();
				}
				catch (SocketException e)
				{
					// A timeout means no restart notice arrived within the window and is logged to
					// log.txt; other socket errors go to errorLog.txt.
					if (e.SocketErrorCode == SocketError.TimedOut)
						LogUtils.WriteLog("Server Restart: ", "Server has not been started in 10 sec interval", true, "log.txt");
					else
						LogUtils.WriteErrLog(e, "Server Restart error: \r\n" + e.Message, true, "errorLog.txt");
					UdpCancellation();
				}
				catch (Exception e)
				{
					LogUtils.WriteErrLog(e, "Server Restart Exception: \r\n" + e.Message, true, "errorLog.txt");
					UdpCancellation();
				}
			}
			catch (Exception e)
			{
				LogUtils.WriteErrLog(e, "Server Restart Global Exception: \r\n" + e.Message, true, "errorLog.txt");
				UdpCancellation();
			}
		}

		/// <summary>
		/// Does nothing when the socket was never created or is already closed, so the handler is
		/// detached only together with a live socket.
		/// </summary>
		void UdpCancellation()
		{
			if (udpBroadcastReceiver != null)
			{
				udpBroadcastReceiver.Close();
				udpBroadcastReceiver = null;
				messReceiver.EvtRestartNotification -= SettingsRecordersUI.BroadastMessReceived;
			}
		}
		#endregion

		/// <summary>
		/// When connected, performs the same teardown as closing the page, then closes the player
		/// and any local recorder.
		/// </summary>
		public void Dispose()
		{
			if (tcpClient != null)
			{
				SetChannelForListening(-1);
				TcpCancellation(null);
			}
			if (player != null)
				player.Close();
			if (recorder != null)
				recorder.Close();
		}
		/// <summary>
		/// The finalizer runs the same teardown.
		/// </summary>
		~RecRunining()
		{Dispose();}
	}
}
