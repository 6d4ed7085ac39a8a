/*
 * Lists the network adapters reported by VoipRecLib and lets the user pick one for the settings
 * form's adapter combo box. The constructor takes that combo box from the parent form. The Load
 * handler places the window over the main form and adds one row per adapter. Apply copies the
 * chosen row index into the combo box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VRL;


namespace RecIt
{
    public sealed class NicListForm : Form
    {
        private ComboBox cmbNic;
        private VoIPsettingsUI parentForm;
        private ListBox listBox1;
        private Label label1;
        private Button btnApply;
        private Button btnCancel;

        public NicListForm(VoIPsettingsUI parentForm)
        {
            this.cmbNic = parentForm.cmbNIC;
            this.parentForm = parentForm;
            // InitializeComponent reads parentForm.mf.dic for the button captions, so parentForm
            // must be assigned before this call.
            this.InitializeComponent();           
        }

        private  void Form1_Load(object sender, EventArgs e)
        {
            // The window is centred on the main form, then shifted 10 right and 60 down; with the
            // main form at X 100 and width 1000, and this form 740 wide, X is 100 + 500 - 370 + 10
            // = 240.
            this.Location = new Point(parentForm.mf.DesktopLocation.X + parentForm.mf.Size.Width/2 - Size.Width/2 + 10, parentForm.mf.DesktopLocation.Y + parentForm.mf.Size.Height/2 - Size.Height/2 + 60);

            int cnt = VoipRecLib.GetNICCount();
            for (short i = 0; i < cnt; i++)
            {
                // Each row reads as "index : description - MAC friendly-name IP: address".
                string vv = i + " : " + VoipRecLib.GetNICDescription(i) + " - " + VoipRecLib.GetNIC_MAC(i) + " "
                    + VoipRecLib.GetNIC_FriendlyName(i) + " IP: " + VoipRecLib.GetNIC_IP(i);
                
                listBox1.Items.Add(vv);
            }
        }

        private void InitializeComponent()
        {
            listBox1 = new ListBox();
            label1 = new Label();
            SuspendLayout();
            listBox1.FormattingEnabled = true;
            listBox1.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            listBox1.Location = new Point(12, 35);
            listBox1.Name = "listBox1";
            listBox1.Size = new Size(708, 162);
            listBox1.TabIndex = 0;
            btnApply = new Button
                {
                    Size = new Size(80, 23),
                    Text = UseDictionary.TextFromDic("Apply", parentForm.mf.dic.current_dic),
                    Anchor = AnchorStyles.Bottom
                };

            btnCancel = new Button
            {
                Size = new Size(80, 23),
                Text = UseDictionary.TextFromDic("Close", parentForm.mf.dic.current_dic),
                Anchor = AnchorStyles.Bottom
            };
            label1.AutoSize = true;
            label1.Location = new Point(12, 10);
            label1.Name = "label1";
            label1.Size = new Size(146, 13);
            label1.TabIndex = 1;
            label1.Text = "Available Network Interfaces:";
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(732, 262);
            btnApply.Location = new Point(Size.Width/3 - btnApply.Size.Width/2, 212);
            btnCancel.Location = new Point(Size.Width/3*2 - btnCancel.Size.Width/2, 212);
            Controls.Add(label1);
            Controls.Add(listBox1);
            Controls.AddRange(new[] {btnApply, btnCancel});
            Name = "Form1";
            Text = "NIC List";
            this.Icon = Properties.Resources.Devices_media_tape_icon;
            this.Load += Form1_Load;
            btnApply.Click += btnApply_Click;
            btnCancel.Click += btnCancel_Click;
            ResumeLayout(false);
            PerformLayout();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            // The list rows are added in adapter index order, so a row's index is taken to be the
            // same adapter's index in the settings combo box. With no row selected the box keeps
            // its adapter.
            if (listBox1.SelectedIndex != -1)
            {
                cmbNic.SelectedIndex = listBox1.SelectedIndex;
                cmbNic.ForeColor = Color.Black;
            }
            Close();
        }
    }

}
