using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using global::RecIt;
using Xunit;

namespace Tests.RecIt {
    /// <summary>The Activation dialog (Help, Activation) and its licence options viewer.</summary>
    public class ActivationTests {
        [Fact]
        public void TheDialogShowsTheUnlicensedStateIgnoresAShortKeyAndTheServiceRefusesALongOne() {
            using (var svc = new global::Tests.RecItSvc.Service())
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                // shown holds the result before any key, after a 55-character key, after a
                // 56-character key, and the viewer's text.
                string[] shown = client.Run(c => new ActivationSteps().Run(c));
                Assert.Equal("LICENSE: ", shown[0]);
                Assert.Equal("LICENSE: ", shown[1]);
                Assert.StartsWith("LICENSE: Activation refused for ", shown[2]);
                // A licence state in the service's form: the viewer marks the trial options.
                Assert.Contains("Recorder Channels: 8\tTrial", shown[3]);
                Assert.Contains("SMS Gateways: 0", shown[3]);
                Assert.DoesNotContain("SMS Gateways: 0\tTrial", shown[3]);
            }
        }

        public class ActivationSteps : ClientSide {
            protected override string[] Steps() {
                Connect();
                // Begin, not On: the click does not return while the dialog is open, so closed()
                // is only awaited after dialog.Close.
                Action closed = Begin(() => mf.helpStripMenuActivationItem.PerformClick());
                ActivationFORM dialog = c.Window<ActivationFORM>();
                Label result = Field<Label>(dialog, "lblResult");
                TextBox key = Field<TextBox>(dialog, "txbRegKey");
                Button apply = Field<Button>(dialog, "btnApply");
                var shown = new string[4];
                // ACTIVATE_KEY_STATE_REQUEST: not activated.
                Until(() => On(() => result.Visible));
                shown[0] = On(() => result.Text);
                // A key shorter than 56 characters is not sent: the result stays.
                On(() => { key.Text = new string('K', 55); apply.PerformClick(); });
                // A short key sends nothing, so there is no change to wait for; the pause only
                // gives a wrong send time to show.
                Thread.Sleep(500);
                shown[1] = On(() => result.Text);
                On(() => { key.Text = new string('K', 56); apply.PerformClick(); });
                Until(() => On(() => result.Text != ""));
                shown[2] = On(() => result.Text);

                // One element per option, spaces in its name made dashes, Trial="True" and 8 only
                // for Recorder Channels, others Trial="False" and 0: "<Recorder-Channels
                // Trial="True">8</Recorder-Channels>".
                string options = string.Concat(global::BradaTro.Settings.Ltypes.SetUpOptionsArray().Select(o =>
                    "<" + o.name.Replace(" ", "-") + " Trial=\"" + (o.name == "Recorder Channels") + "\">" + (o.name == "Recorder Channels" ? 8 : 0) + "</" + o.name.Replace(" ", "-") + ">"));
                // The licence state is handed straight to the receiver as though the service had
                // sent it.
                mf.recRun.messReceiver.ProcessMessage(null, "<message><ACTIVATION_STATE_ACK>TRIAL 30 days??5</ACTIVATION_STATE_ACK><MainParameter0>5</MainParameter0>"
                    + "<MainParameter1>2</MainParameter1><MainParameter2>3</MainParameter2><MainParameter3>0</MainParameter3>" + options + "</message>", null, false);
                // A click on the licence state icon opens the viewer.
                PictureBox icon = Field<PictureBox>(dialog, "pbxActivationStatus");
                // Begin again: the viewer is found and closed from this thread while the click may
                // not yet have returned.
                Action viewed = Begin(() => Click(icon));
                Form viewer = Shown<Form>(f => f.Name == "LicenseViewForm");
                shown[3] = On(() => All(viewer).OfType<RichTextBox>().First().Text);
                On(() => viewer.Close());
                viewed();
                // Disposed here, like the dialogs Modal answers.
                Dispose(viewer);
                On(() => dialog.Close());
                closed();
                return shown;
            }
        }
    }
}
