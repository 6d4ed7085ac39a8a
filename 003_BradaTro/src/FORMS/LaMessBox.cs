using System.Drawing;
using System.Windows.Forms;
using BradaTro.Utilits;

namespace BradaTro.FORMS
{
    /// <summary>
    /// A message box centred at a given screen point, its buttons captioned from the caption
    /// dictionary (keys OK and Cancel; the key itself when missing). The chosen button comes back
    /// as the result and, by name, in chose. The icon, default button and options are not shown.
    /// </summary>
    public static class LaMessBox
    {
        public static DialogResult ShowMy(LaDic dic, int x, int y, string caption, string text, MessageBoxButtons buttons, ref string chose)
        {
            return ShowMy(dic, x, y, caption, text, null, buttons, null, null, null, ref chose);
        }

        public static DialogResult ShowMy(LaDic dic, int x, int y, string caption, string text, IWin32Window owner, MessageBoxButtons buttons,
            MessageBoxIcon? icon, MessageBoxDefaultButton? defaultButton, MessageBoxOptions? options, ref string chose)
        {
            using (Form box = new Form())
            {
                box.Text = caption;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.MinimizeBox = box.MaximizeBox = box.ShowInTaskbar = false;
                box.StartPosition = FormStartPosition.Manual;
                box.AutoSize = true;
                box.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                FlowLayoutPanel body = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(10) };
                body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(400, 0) });

                FlowLayoutPanel buttonRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Padding = new Padding(10) };
                // Only OKCancel gives two buttons; every other MessageBoxButtons value shows a
                // single OK.
                DialogResult[] results = buttons == MessageBoxButtons.OKCancel ? new[] { DialogResult.OK, DialogResult.Cancel } : new[] { DialogResult.OK };
                // Added backwards because the row flows right to left: Cancel goes in first and
                // sits at the right edge, and OK ends up to its left.
                for (int i = results.Length - 1; i >= 0; i--)
                {
                    string name = results[i].ToString();
                    // GetText gives null for a missing key, so the caption falls back to the
                    // result's name, e.g. "OK".
                    string shown = dic != null && dic.c_dic != null ? UseDic.GetText(name, dic.c_dic) : null;
                    Button button = new Button { Text = shown ?? name, DialogResult = results[i] };
                    buttonRow.Controls.Add(button);
                    if (i == 0)
                        box.AcceptButton = button;
                    // Escape presses Cancel, or OK when it is alone; the close box still returns
                    // Cancel.
                    if (results[i] == DialogResult.Cancel || results.Length == 1)
                        box.CancelButton = button;
                }
                FlowLayoutPanel all = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
                all.Controls.Add(body);
                all.Controls.Add(buttonRow);
                box.Controls.Add(all);

                // Centred on Load, once AutoSize has fixed Width and Height; e.g. a 300x150 box
                // for (800,600) lands at (650,525).
                box.Load += (s, e) => box.Location = new Point(x - box.Width / 2, y - box.Height / 2);
                DialogResult result = box.ShowDialog(owner);
                // chose gets the result's name, not the shown caption.
                chose = result.ToString();
                return result;
            }
        }
    }
}
