/*
 * Lets the user enter a registration key and shows the software's activation state. On load it
 * positions and localizes itself, then either shows the license held by the recorder or sends a
 * state request over the TCP client. Apply sends the typed key as an XML message. Results come
 * back through mf.recRun.messReceiver.EvtUpdateActivationForm, which is subscribed on load and
 * removed on closing, and UpdateForm moves each result onto the UI thread. Clicking the status
 * icon opens a read-only dialog that lists mf.recRun.rvdLicense.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using BradaTro.Settings;
using BradaTro.TCP;
using BradaTro.Utilits;
using System.Linq;
using RecIt.Properties;

namespace RecIt
{
	public class ActivationFORM : Form
	{		
		string rs = "";
		private LaDic dic; 
		private int px;
        private int py;
        private Ltypes licTypes;
		private MainForm mf;
        private SIP_Recorder.Recorder recorder;
        private BralerioAppsSyncClient tcpClient;

		private Label lblRegKey;
		private TextBox txbRegKey;
		private Button btnApply;
		private Button btnClose;
		private PictureBox pbxActivationStatus;
		private Label lblResult;
		private IContainer components = null;

        public ActivationFORM(LaDic dic, MainForm mf, SIP_Recorder.Recorder recorder, BralerioAppsSyncClient tcpClient, int px, int py)
        {
            this.recorder = recorder;
            this.tcpClient = tcpClient;
			this.dic=dic; 
			this.px=px;
			this.py=py;
			this.mf=mf;
			InitializeComponent();
		}
 
		private void ActivationFORM_Load(object sender, EventArgs e)
		{
			// A value of -1 in either coordinate means no anchor point, so the form is centered on
			// screen. Otherwise the form is centered on (px, py); for example, px=500 with a Width
			// of 460 puts the left edge at 270.
			if(px!=-1 && py!=-1) DesktopLocation = new Point(px-Width/2, py-Height/2);
			else StartPosition=FormStartPosition.CenterScreen;
			licTypes = new Ltypes();

			Text=UseDic.GetText("softActivation", dic.c_dic);
			lblRegKey.Text=UseDic.GetText("enterRegKey", dic.c_dic);
			btnApply.Text=UseDic.GetText("Apply", dic.c_dic);
			btnClose.Text=UseDic.GetText("Close", dic.c_dic);
		
			if(recorder!=null)
			{
				// The local license is shown as activated only when it exists and its entry at
				// index lExpirationDays has a nonzero value; its Item1 becomes the state text and
				// the cause is empty.
				if(recorder.vrl.license!=null && recorder.vrl.license.Item3[(int)BradaTro.Settings.Ltypes.LicenseSettings.lExpirationDays].value!=0)
					UpdateForm(recorder.vrl.license.Item1, "", true);
			}
			else
			{
				XmlDocument doc = Messages.SetDocument();
				XmlElement req = doc.CreateElement("ACTIVATE_KEY_STATE_REQUEST");  
				req.InnerText = DateTime.Now.ToString();

				XmlElement state = doc.CreateElement("STATE_REQUEST");
				// The text box has no text set before Load, so this element goes out empty.
				state.InnerText = txbRegKey.Text;
				doc.DocumentElement.AppendChild(req);
				doc.DocumentElement.AppendChild(state);
				// With no client, nothing is sent and the form keeps its default look until an
				// update event arrives.
				if(tcpClient!=null) tcpClient.Send(doc.OuterXml, false, false);
			}
			pbxActivationStatus.Click+= pbxActivationStatus_Click;

			// This subscription must be removed in FormClosing; otherwise the receiver keeps
			// raising updates into a closed form.
			mf.recRun.messReceiver.EvtUpdateActivationForm += UpdateForm;
		}

        private void pbxActivationStatus_Click(object sender, EventArgs e)
        {
			// With no received license, clicking the icon does nothing.
			if(mf.recRun.rvdLicense!=null)
			{
				Form LicenseViewForm = new Form();
				LicenseViewForm.Size = new Size(748, 472);
				RichTextBox rtbLicenseOptions = new System.Windows.Forms.RichTextBox();
				rtbLicenseOptions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
								| AnchorStyles.Left | AnchorStyles.Right;
				rtbLicenseOptions.BackColor = System.Drawing.Color.White;
				rtbLicenseOptions.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F); 
				rtbLicenseOptions.Location = new System.Drawing.Point(0, 0);
				rtbLicenseOptions.Name = "rtbLicenseOptions";
				rtbLicenseOptions.ReadOnly = true;
				rtbLicenseOptions.Size = new System.Drawing.Size(752, 464);
				rtbLicenseOptions.TabIndex = 0;
				rtbLicenseOptions.Text = "";

				LicenseViewForm.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
				LicenseViewForm.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
				LicenseViewForm.ClientSize = new System.Drawing.Size(748, 472);
				LicenseViewForm.Controls.Add(rtbLicenseOptions);
				LicenseViewForm.Name = "LicenseViewForm";
				LicenseViewForm.Text = "License Options";
				LicenseViewForm.ResumeLayout(false);
				
				// A null options array is reported as a wrong registration key, and no option
				// lines are listed.
				int[] lmo = mf.recRun.rvdLicense.Item2;

				StringBuilder view = new StringBuilder("License Main Options:\r\n");
				if(lmo==null) view.AppendLine("Wrong Registration Key!");
				else
				{
					// These are reverse lookups from a stored code to its name. When no entry
					// matches, FirstOrDefault yields a pair with a null Key, so only the label is
					// printed.
					view.AppendLine("Server Type: "+BradaTro.Settings.Ltypes.serverTypes.FirstOrDefault(x => x.Value == Convert.ToInt16(lmo[(int)Ltypes.MainOptions.serverType])).Key);
					view.AppendLine("Trial period: "+BradaTro.Settings.Ltypes.trialPeriods.FirstOrDefault(x => x.Value == Convert.ToInt16(lmo[(int)Ltypes.MainOptions.trialPeriod])).Key);
					view.AppendLine("Maximum Clients: "+lmo[(int)Ltypes.MainOptions.maxClients]);

					for(int i=0;i<mf.recRun.rvdLicense.Item3.Length;i++)
					{
						// Trial entries get a tab and "Trial"; for other entries null is appended,
						// which adds nothing.
						view.AppendLine(mf.recRun.rvdLicense.Item3[i].name+": "+mf.recRun.rvdLicense.Item3[i].value+(mf.recRun.rvdLicense.Item3[i].trial ? "\tTrial" : null));
					}
				}
				// A USB license replaces the whole listing with the device ID; for example,
				// "USB_1234" becomes "USB Device ID: 1234".
				if(mf.recRun.rvdLicense.Item1.StartsWith("USB_"))
				{
					view.Clear();
					view.Append(mf.recRun.rvdLicense.Item1.Replace("USB_", "USB Device ID: "));
				}

				rtbLicenseOptions.Text = view.ToString();

				LicenseViewForm.ShowDialog();
			}
        }
        
        private void UpdateForm(string actState, string cause, bool activated)
        {
            // The update event can be raised off the UI thread, and controls may only be changed
            // on the thread that created them.
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() =>
                {
                    UpdateLicenseStatus(actState, cause, activated);

                }));
            }
            else
            {
                UpdateLicenseStatus(actState, cause, activated);
            }
        }
        
        public void UpdateLicenseStatus(string actState, string cause, bool activated)
        {
            if (activated)
            {
				pbxActivationStatus.Image = Resources.Mark_24;

				// A USB license hides key entry, disables Apply and shows a USB image instead of
				// the result text.
				if(actState.StartsWith("USB"))
				{
					pbxActivationStatus.Location=new Point(pbxActivationStatus.Location.X-30, pbxActivationStatus.Location.Y-5);
					pbxActivationStatus.Size=new Size(40, 80);
					txbRegKey.Visible=false;
					lblRegKey.Text=UseDic.GetText("usbUsed", dic.c_dic);
					pbxActivationStatus.Image=Resources.usb_stick;
					lblResult.Visible=false;
					btnApply.Enabled=false;
				}
				else
				{
					txbRegKey.Visible=true;
					// A state starting with "NOT" still shows the cross and the cause, even though
					// activated is true.
					if(actState.StartsWith("NOT"))
					{
						lblResult.Text = "LICENSE: "+cause;
						pbxActivationStatus.Image = Resources.cross_shield;
					}
					else
					{
						lblResult.Text = "LICENSE: "+actState;
					}
					lblResult.Visible=true;
				}
            }
            else
            {
				pbxActivationStatus.Image = Resources.cross_shield;
				txbRegKey.Visible=true;
				lblResult.Text = "LICENSE: "+cause;
				lblResult.Visible=true;
            }
        }
        
        private void btnApply_Click(object sender, EventArgs e)
        {		
			// Keys shorter than 56 characters are ignored silently unless they equal the clear
			// text; a 55-character key, for example, sends nothing.
			if(txbRegKey.Text.Length<56 && txbRegKey.Text != "CLEAR_REGISTRY_KEY_PLACEHOLDER") return;

			lblResult.Text="";
			XmlDocument doc = Messages.SetDocument();
			XmlElement act = doc.CreateElement("ACTIVATE_KEY");
			act.InnerText = "NOT_NULL";

			XmlElement reg = doc.CreateElement("REGISTRATION_KEY");
			reg.InnerText = txbRegKey.Text;

			doc.DocumentElement.AppendChild(act);
			doc.DocumentElement.AppendChild(reg);
			// The server's reply is not read here; it arrives later through the update event.
			if(tcpClient!=null) tcpClient.Send(doc.OuterXml, false, false);

			// After the clear command is sent, the box is filled with asterisks.
			if(txbRegKey.Text == "CLEAR_REGISTRY_KEY_PLACEHOLDER")
				txbRegKey.Text="******************************";
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

		private void ActivationFORM_FormClosing(object sender, FormClosingEventArgs e)
		{
			mf.recRun.messReceiver.EvtUpdateActivationForm -= UpdateForm;
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && components!=null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			lblRegKey = new Label();
			txbRegKey = new TextBox();
			btnApply = new Button();
			btnClose = new Button();
			pbxActivationStatus = new PictureBox();
			lblResult = new Label();
			((ISupportInitialize)pbxActivationStatus).BeginInit();
			SuspendLayout();

			lblRegKey.AutoSize = true;
			lblRegKey.Location = new Point(16, 36);
			lblRegKey.Name = "lblRegKey";
			lblRegKey.Size = new Size(115, 13);
			lblRegKey.TabIndex = 0;
			lblRegKey.Text = "Enter Registration Key:";

			txbRegKey.Location = new Point(200, 34);
			txbRegKey.Name = "txbRegKey";
			txbRegKey.Size = new Size(208, 20);
			txbRegKey.TabIndex = 1;

			btnApply.Location = new Point(112, 96);
			btnApply.Name = "btnApply";
			btnApply.Size = new Size(75, 23);
			btnApply.TabIndex = 2;
			btnApply.Text = "Apply";
			btnApply.UseVisualStyleBackColor = true;
			btnApply.Click += btnApply_Click;

			btnClose.Location = new Point(272, 96);
			btnClose.Name = "btnClose";
			btnClose.Size = new Size(75, 23);
			btnClose.TabIndex = 3;
			btnClose.Text = "Close";
			btnClose.UseVisualStyleBackColor = true;
			btnClose.Click += btnClose_Click;

			pbxActivationStatus.Location = new Point(416, 32);
			pbxActivationStatus.Name = "pbxActivationStatus";
			pbxActivationStatus.Size = new Size(32, 24);
			pbxActivationStatus.TabIndex = 4;
			pbxActivationStatus.TabStop = false;

			lblResult.AutoSize = true;
			lblResult.Location = new Point(16, 64);
			lblResult.Name = "lblResult";
			lblResult.Size = new Size(83, 13);
			lblResult.TabIndex = 5;
			lblResult.Text = "Server reported:";
			lblResult.Visible = false;

			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(456, 143);
			Controls.Add(lblResult);
			Controls.Add(pbxActivationStatus);
			Controls.Add(btnClose);
			Controls.Add(btnApply);
			Controls.Add(txbRegKey);
			Controls.Add(lblRegKey);
			Icon = Resources.key__arrow;
			Name = "ActivationFORM";
			Text = "Software Activation";
			FormClosing += ActivationFORM_FormClosing;
			Load += ActivationFORM_Load;
			((ISupportInitialize)pbxActivationStatus).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
    }
}
