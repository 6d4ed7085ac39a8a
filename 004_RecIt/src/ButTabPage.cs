using System;
using System.Drawing;
using System.Windows.Forms;

namespace RecIt
{
    /// <summary>
    /// A page of the main window's TopTabControl: Apply and Close buttons in the band under the
    /// tab header (where the settings and users pages put their toolbars instead), and below them
    /// a split layout, its panels one above the other (Horizontal) or side by side (Vertical).
    /// bName names the page, so that the main window opens each page once.
    /// </summary>
    public class ButTabPage : TabPage
    {
        private MainForm mf;
        public Button btnApply = new Button();
        public Button btnClose = new Button();
        public SplitContainer splitCntr = new SplitContainer();
        /// <summary>
        /// Holds the page's controls where a page has no split layout; these pages always have one.
        /// </summary>
        public Panel btPanel;
        public string bName;

        public ButTabPage(MainForm mf, Orientation orientation)
        {
            this.mf = mf;
            Size = mf.TopTabControl.DisplayRectangle.Size;

            btnApply.Text = UseDictionary.TextFromDic("Apply", mf.dic.current_dic);
            btnApply.Size = new Size(100, 26);
            btnApply.Location = new Point(8, 28);
            btnClose.Text = UseDictionary.TextFromDic("Close", mf.dic.current_dic);
            btnClose.Size = btnApply.Size;
            btnClose.Location = new Point(btnApply.Right + 10, btnApply.Top);
            btnApply.Click += new EventHandler(btnApply_Click);
            btnClose.Click += new EventHandler(btnClose_Click);

            splitCntr.Orientation = orientation;
            splitCntr.BorderStyle = BorderStyle.Fixed3D;
            splitCntr.Location = new Point(0, 62);
            splitCntr.Size = new Size(Width, Height - splitCntr.Top);
            splitCntr.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The run page's calls grid and the users grid need about 340 px above the splitter.
            splitCntr.SplitterDistance = orientation == Orientation.Horizontal ? Math.Min(340, splitCntr.Height / 2) : splitCntr.Width / 2;

            Controls.AddRange(new Control[] { btnApply, btnClose, splitCntr });
        }

        public void btnApply_Click(object sender, EventArgs e)
        {
            mf.ValidateChildren();
        }

        public void btnClose_Click(object sender, EventArgs e)
        {
            mf.TopTabControl.Controls.Remove(this);
        }
    }
}
