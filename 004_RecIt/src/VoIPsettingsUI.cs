using System;
using System.Windows.Forms;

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

        public VoIPsettingsUI(MainForm mf)
        {
            this.mf = mf;
        }

        public void SetUpControls(Control panel1, Control panel2)
        {
            grpVoIP.Text = UseDictionary.TextFromDic("grpVoIP", mf.dic.current_dic);
            grpBindings.Text = UseDictionary.TextFromDic("grpBindings", mf.dic.current_dic);
            mgcpControl = new MgcpToMacControl(grpBindings, mf);
            trunkControl = new TrunksToSipControl(grpBindings, mf);
        }

        public void ReflectSettingsToScreen()
        {
        }

        public void ReflectSettingsFromScreen()
        {
        }

        public bool ChecKSettingsCorrect()
        {
            return mgcpControl.CheckMacs() && trunkControl.CheckExtsOrSip();
        }

        public bool CompareSettings()
        {
            return mgcpControl.CompareSettings() && trunkControl.CompareSettings();
        }

        public void Dispose()
        {
            mgcpControl.Dispose();
        }
    }
}
