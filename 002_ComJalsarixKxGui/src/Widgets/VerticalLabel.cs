/*
 * Draws the text of a control turned a quarter turn, and a panel outlined on every side except the
 * top. Both classes paint in OnPaint after the base painting. The label rotates the Graphics
 * transform before drawing its text at the origin.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui.Widgets
{
    /// <summary>
    /// A label whose text runs vertically, top to bottom or bottom up.
    /// </summary>
    public class VerticalLabel : Control
    {
        public enum DrawMode { TopBottom, BottomUp }

        public DrawMode TextDrawMode { get; set; }
        public TextRenderingHint RenderingMode { get; set; }

        private bool transparentBackground;

        /// <summary>Lets the parent's background show through.</summary>
        public bool TransparentBackground
        {
            get { return transparentBackground; }
            set
            {
                transparentBackground = value;
                // The style is switched on whichever value is set, so assigning Color.Transparent
                // below is accepted.
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                BackColor = value ? Color.Transparent : SystemColors.Control;
            }
        }

        public VerticalLabel()
        {
            // The control paints all of itself and redraws on every resize, so the rotated text
            // follows the new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.TextRenderingHint = RenderingMode;
            using (Brush brush = new SolidBrush(ForeColor))
            {
                if (TextDrawMode == DrawMode.BottomUp)
                {
                    // The origin moves to the bottom-left corner and a 270 degree turn makes the
                    // text's x axis run upward.
                    e.Graphics.TranslateTransform(0, Height);
                    e.Graphics.RotateTransform(270);
                }
                else
                {
                    // The origin moves to the top-right corner and a 90 degree turn makes the text
                    // run downward, with later lines falling further left.
                    e.Graphics.TranslateTransform(Width, 0);
                    e.Graphics.RotateTransform(90);
                }
                // Text is neither centred nor wrapped, so text longer than the control is cut off.
                e.Graphics.DrawString(Text, Font, brush, 0, 0);
            }
        }
    }

    /// <summary>
    /// A panel with a border on its left, right and bottom edges, open at the top.
    /// </summary>
    public class PanelWithNoTopBorder : Panel
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(SystemColors.ControlDark))
            {
                // Subtracting 1 puts the lines on the last visible pixel column and row.
                int r = ClientSize.Width - 1, b = ClientSize.Height - 1;
                // The line runs from the top-left corner down, across the bottom and up the right
                // side, so no line is drawn along the top.
                e.Graphics.DrawLines(pen, new[] { new Point(0, 0), new Point(0, b), new Point(r, b), new Point(r, 0) });
            }
        }
    }
}
