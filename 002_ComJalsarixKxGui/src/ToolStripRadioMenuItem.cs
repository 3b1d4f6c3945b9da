using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// A menu item that is one of a set of exclusive choices; RadioToolStripRenderer draws its check
    /// as a bullet.
    /// </summary>
    public class ToolStripRadioMenuItem : ToolStripMenuItem
    {
        public ToolStripRadioMenuItem(string text) : base(text)
        {
        }

        /// <summary>A click checks the item before the Click handlers run.</summary>
        protected override void OnClick(System.EventArgs e)
        {
            Checked = true;
            base.OnClick(e);
        }
    }

    /// <summary>
    /// Keeps one item of the group checked: a click checks the item, and checking an item unchecks
    /// the others.
    /// </summary>
    public class ToolStripRadioMenuItemGroup
    {
        private readonly List<ToolStripRadioMenuItem> items = new List<ToolStripRadioMenuItem>();

        public void addToolStripRadioMenuItem(ToolStripRadioMenuItem item)
        {
            items.Add(item);
            item.CheckedChanged += (s, e) =>
            {
                if (item.Checked)
                {
                    foreach (ToolStripRadioMenuItem other in items)
                    {
                        if (other != item) other.Checked = false;
                    }
                }
            };
        }
    }

    /// <summary>
    /// Draws the check of radio menu items as a bullet.
    /// </summary>
    public class RadioToolStripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            if (!(e.Item is ToolStripRadioMenuItem))
            {
                base.OnRenderItemCheck(e);
                return;
            }
            Rectangle r = e.ImageRectangle;
            int d = System.Math.Min(r.Width, r.Height) / 2;
            using (Brush b = new SolidBrush(e.Item.Enabled ? e.Item.ForeColor : SystemColors.GrayText))
            {
                e.Graphics.FillEllipse(b, r.X + (r.Width - d) / 2, r.Y + (r.Height - d) / 2, d, d);
            }
        }
    }
}
