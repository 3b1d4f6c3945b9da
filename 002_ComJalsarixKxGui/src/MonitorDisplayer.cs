/*
 * Draws a scaled-down map of the monitor layout as one labelled rectangle per screen, and marks
 * the screen the model reports as selected. SetModel0 reads the screens from an
 * IMonitorDisplayerModel and sorts them by X and by Y. It then gives each screen a cumulative gap
 * so that touching monitors are drawn apart, and fixes the control size; OnPaint draws from that
 * cached state. The control repaints on the model's selection event, so models should be swapped
 * through SetModel, which moves the subscription. DefaultMonitorDisplayModel supplies the local
 * screens labelled A, B, C in Screen.AllScreens order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
    class MonitorDisplayer : Control
    {
        /// <summary>
        /// The primary screen is drawn about this many pixels wide, and every other screen is
        /// scaled by the same ratio.
        /// </summary>
        private const int PRIMARY_SCREEN_WIDTH_SIZE = 60;
        private static readonly Padding PADDING = new Padding(10, 10, 10, 10);
        // Pad is not conisdered in ratio calculation, but considered in actual drawing
        private const int MONITOR_PAD = 8;
        /// <summary>
        /// Width of the extra inner border drawn on the selected monitor.
        /// </summary>
        private const int STROKE_SIZE = 2;
        
        private IMonitorDisplayerModel _model;
        /// <summary>
        /// Screen pixels per drawn pixel, found with integer division; for example a
        /// 1920-pixel-wide primary gives 32.
        /// </summary>
        private int _ratio;
        /// <summary>
        /// Both lists hold the same GDWithPad objects, so a pad set through the X list can be read
        /// through the Y list, and the reverse.
        /// </summary>
        private List<GDWithPad> _xSortedList;
        private List<GDWithPad> _ySortedList;
        private Size _preferredSize;

        /// <summary>
        /// Raised by the model when its selected screen changes; this control handles it only by
        /// repainting.
        /// </summary>
        internal delegate void MonitorSelectionChanged();

        private static readonly GDComparator GDXCOMPARATOR = new GDComparator(true);
        private static readonly GDComparator GDYCOMPARATOR = new GDComparator(false);

        public MonitorDisplayer(IMonitorDisplayerModel model)
        {
            SetModel0(model);
            this.BackColor = Color.White;
        }

        /// <summary>
        /// Rebuilds all cached layout state from the model: the ratio, both sorted lists, the
        /// per-monitor pads and the preferred size. It must run whole before painting, because
        /// OnPaint reads each of these.
        /// </summary>
        private void SetModel0(IMonitorDisplayerModel model)
        {
            if (_model != null)
            {
                // Unsubscribes from the previous model first, so its selection events no longer
                // repaint this control.
                _model.MonitorSelectionChangedEvent -= MonitorSelectionChangedHandler;
            }
            _model = model;
            _model.MonitorSelectionChangedEvent += MonitorSelectionChangedHandler;
            Rectangle primary = model.GetPrimaryScreen().Bounds;
            var primaryWidth = primary.Width;
            _ratio = primaryWidth / PRIMARY_SCREEN_WIDTH_SIZE;            
            List<GDWithPad> allMonitors = new List<GDWithPad>();
            foreach (ScreenWithName swn in model.GetScreens())
            {
                allMonitors.Add(new GDWithPad(swn.GetScreen, swn.DisplayName));
            }
            _xSortedList = GetSortedGraphicsDevices(allMonitors, GDXCOMPARATOR);
            _ySortedList = GetSortedGraphicsDevices(allMonitors, GDYCOMPARATOR);
            int counter=0;
            // The pad arrays are indexed like the sorted list they came from, which is why a
            // single counter walks both.
            foreach (int pad in GetXPad(_xSortedList))
            {
                _xSortedList[counter++].SetPadX(pad);
            }
            counter = 0;
            foreach (int pad in GetYPad(_ySortedList))
            {
                _ySortedList[counter++].SetPadY(pad);
            }
            // Setting Size here makes the control start at its preferred size; OnPaint centres the
            // drawing if the control is later made larger.
            _preferredSize = GetPreferredSize(_ratio, _xSortedList, _ySortedList);
            Size = _preferredSize;
        }

        public void SetModel(IMonitorDisplayerModel model)
        {
            SetModel0(model);
            // SetModel0 does not repaint, so an explicit Invalidate shows the new layout.
            Invalidate();
        }

        private void MonitorSelectionChangedHandler()
        {
            Invalidate();
        }

        /// <summary>
        /// Works out the size that fits the drawn layout: the scaled bounding box of all screens,
        /// plus the outer padding, plus every X pad and every Y pad.
        /// </summary>
        private static Size GetPreferredSize(int ratio, List<GDWithPad> xSortedList, List<GDWithPad> ySortedList)
        {
            // The union starts from an empty rectangle at 0,0, so the bounding box always includes
            // the origin.
            Rectangle u = new Rectangle();
            foreach (GDWithPad p in xSortedList)
            {
                u = Rectangle.Union(u,p.GetScreen().Bounds);
            }
            
            
            int actualWidth = u.Width / ratio;
            int actualHeight = u.Height / ratio;

            /*
             * A total padding of PADDING.left+right or top+bottom is considered actual in drawing, so we should increase in preferred size as well.
             */

            actualWidth += PADDING.Left + PADDING.Right;
            actualHeight += PADDING.Top + PADDING.Bottom;

            // Every monitor's pad is added, not only the largest, so the size leaves room for the
            // gaps however the monitors chain.
            foreach (GDWithPad widthMonitor in xSortedList)
            {
                actualWidth+=widthMonitor.GetPadX();
            }
            foreach (GDWithPad heightMonitor in ySortedList)
            {
                actualHeight+=heightMonitor.GetPadY();
            }
            return new Size(actualWidth, actualHeight);
        }

        /// <summary>
        /// Gives each monitor in X order a horizontal gap that grows by MONITOR_PAD along each
        /// chain of side-by-side monitors. For screens at X=0, 1920 and 3840, each 1920 wide, the
        /// pads are 0, 8 and 16. A monitor whose left edge touches no earlier monitor's right edge
        /// gets 0.
        /// </summary>
        private static int[] GetXPad(List<GDWithPad> l)
        {

            /*
             * pad array indexes represent the index from the sorted list. pad values represents the extra per monitor gap required to accomadate 
             * for a sucessfully adjancent(neighbour) monitors.
             */
            int adjust = 0;
            int[] pad = new int[l.Count];
            for (int i = 0; i < l.Count; i++)
            {
                GDWithPad current = l[i];
                if (i != 0)
                {
                    Rectangle cr = current.GetScreen().Bounds;
                    int leftMostValue = -1;
                    for (int j = 0; j < i; j++)
                    {
                        Rectangle pr = l[j].GetScreen().Bounds;
                        // adjust is added on both sides, so the test is only whether the current
                        // left edge equals an earlier monitor's right edge.
                        if (cr.X + adjust == pr.Width + pr.X + adjust)
                        {
                            leftMostValue = leftMostValue < pad[j] ? pad[j] : leftMostValue;
                        }
                    }
                    if (leftMostValue != -1)
                    {
                        // The new pad is built on the largest pad among the touching neighbours,
                        // so gaps add up along a row.
                        pad[i] = MONITOR_PAD + leftMostValue;
                    }
                }
                else
                {
                    Rectangle sb = current.GetScreen().Bounds;
                    // The first monitor in sorted order is the leftmost, and its negative X, if
                    // any, becomes adjust.
                    adjust = sb.X < 0 ? Math.Abs(sb.X) : 0;
                }
            }
            return pad;
        }

        /// <summary>
        /// Same as GetXPad, but on vertical edges: a monitor whose top edge meets an earlier
        /// monitor's bottom edge is pushed down by MONITOR_PAD more than that neighbour.
        /// </summary>
        private static int[] GetYPad(List<GDWithPad> l)
        {
            int adjust = 0;
            int[] pad = new int[l.Count];
            for (int i = 0; i < l.Count; i++)
            {
                GDWithPad current = l[i];
                if (i != 0)
                {
                    Rectangle cr = current.GetScreen().Bounds;
                    int topMostValue = -1;
                    for (int j = 0; j < i; j++)
                    {
                        Rectangle pr = l[j].GetScreen().Bounds;
                        if (cr.Y + adjust == pr.Height + pr.Y + adjust)
                        {
                            topMostValue = topMostValue < pad[j] ? pad[j] : topMostValue;
                        }
                    }
                    if (topMostValue != -1)
                    {
                        pad[i] = MONITOR_PAD + topMostValue;
                    }
                }
                else
                {
                    Rectangle sb = current.GetScreen().Bounds;
                    adjust = sb.Y < 0 ? Math.Abs(sb.Y) : 0;
                }
            }
            return pad;
        }

        /// <summary>
        /// Sorts a copy, so the list passed in keeps its own order.
        /// </summary>
        private static List<T> GetSortedGraphicsDevices<T>(List<T> list, IComparer<T> c)
        {
            List<T> sortedList = new List<T>(list);
            sortedList.Sort(c);
            return sortedList;
        }

        /// <summary>
        /// Screens are matched by DeviceName rather than by reference, since the model's Screen
        /// object may be a different instance for the same device.
        /// </summary>
        private bool IsSelectedMonitor(GDWithPad gdwp)
        {
            Screen selectedScreen = _model.GetSelectedScreen();
            return selectedScreen != null && gdwp.GetScreen().DeviceName.Equals(selectedScreen.DeviceName);
        }

        /// <summary>
        /// The proposed size is ignored, so layout code always gets the size cached by SetModel0.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            return _preferredSize;
        }

        /// <summary>
        /// Draws each screen at its scaled position plus its pad, with the whole layout shifted so
        /// that negative screen coordinates start at the padded origin.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            int adjustX = -1;
            int adjustY = 0;

            //Calculate display start for x and y to center the images.
            Size s = Size;
            Size ps = GetPreferredSize(Size.Empty);
            
            // Extra space around the preferred size is split evenly to centre the layout; a
            // smaller control clamps the start to 0 instead of drawing off the left or top.
            int startX = (s.Width- ps.Width) / 2;
            int startY = (s.Height - ps.Height) / 2;
            startX = startX < 0 ? 0 : startX;
            startY = startY < 0 ? 0 : startY;

            startX += PADDING.Left;
            startY += PADDING.Top;
            
            Pen pen = new Pen(Color.Black);

            //If no monitor selected
            bool defaultColor = _model.GetSelectedScreen() == null;

            foreach (GDWithPad sgp in _xSortedList)
            {
                Rectangle r = sgp.GetScreen().Bounds;
                // adjustX starts at -1 as a marker for the first pass; the first monitor in the X
                // list is the leftmost, so its negative X becomes the horizontal shift.
                if (adjustX == -1)
                {
                    //Atleast one monitor is to the left of primary monitor
                    adjustX = r.X < 0 ? Math.Abs(r.X) : 0;
                    // The vertical shift comes from the topmost monitor in the Y list, not from
                    // the leftmost monitor.
                    int yVal = _ySortedList[0].GetScreen().Bounds.Y;
                    adjustY = yVal < 0 ? Math.Abs(yVal) : 0;
                }

                // With a ratio of 32 and screens at X=-1920 and X=0, adjustX is 1920, so the left
                // screen is drawn at startX and the primary at startX + 8 + 60.
                int x = startX + sgp.GetPadX() + (adjustX + r.X) / _ratio;
                int y = startY + sgp.GetPadY() + (adjustY + r.Y) / _ratio;
                int width = r.Width / _ratio;
                int height = r.Height / _ratio;

                e.Graphics.DrawRectangle(pen, x, y, width, height); //adjusting for primary monitors and also availbility of space to right and bottom

                // With no selection, no monitor gets the thick border; otherwise only the one
                // matching by DeviceName does.
                if (!defaultColor && IsSelectedMonitor(sgp))
                {
                    Pen p = new Pen(Color.Black, STROKE_SIZE);
                    p.Alignment = PenAlignment.Inset; //Draws stroke on the border inside
                    // The inset stroke is moved in by one pixel, so it sits inside the thin
                    // outline instead of covering it.
                    e.Graphics.DrawRectangle(p, x + 1, y + 1, width - 1, height - 1);
                    p.Dispose();
                }

                // The label is measured first so that it can be centred inside the rectangle.
                Size size = TextRenderer.MeasureText(sgp.GetName(), Font);
                TextRenderer.DrawText(e.Graphics, sgp.GetName(), Font,
                    new Point(x + (width - size.Width) / 2, y + (height - size.Height) / 2), Color.Black);
            }

            pen.Dispose();
            //Graying out the the display
            if (!Enabled)
            {
                // An alpha of 192 out of 255 lays a mostly opaque control-coloured wash over the
                // whole control while it is disabled.
                Brush brush = new SolidBrush(Color.FromArgb(192, SystemColors.ControlLight));
                e.Graphics.FillRectangle(brush, 0, 0, Width, Height);
                brush.Dispose();
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Orders monitors by the X or the Y of their bounds, as chosen in the constructor;
        /// List.Sort does not keep the order of equal keys.
        /// </summary>
        private class GDComparator : IComparer<GDWithPad>
        {
            private bool x;

            public GDComparator(bool x)
            {
                this.x = x;
            }

            public int Compare(GDWithPad o1, GDWithPad o2)
            {
                Rectangle firstBounds = o1.GetScreen().Bounds;
                Rectangle secondBounds = o2.GetScreen().Bounds;
                if (x)
                {
                    return firstBounds.X.CompareTo(secondBounds.X);
                }
                return firstBounds.Y.CompareTo(secondBounds.Y);
            }
        }
        /// <summary>
        /// Holds a screen, its label and the two gaps worked out for it; the gaps are set after
        /// sorting and read by the size calculation and by OnPaint.
        /// </summary>
        private class GDWithPad
        {
            private readonly Screen _scr;
            private int _padX;
            private int _padY;
            private readonly string _name;
            public GDWithPad(Screen scr, string name)
            {
                _scr = scr;
                _name = name;
            }
            internal Screen GetScreen()
            {
                return _scr;
            }
            internal void SetPadX(int padX)
            {
                _padX = padX;
            }
            internal int GetPadX()
            {
                return _padX;
            }
            internal void SetPadY(int padY)
            {
                _padY = padY;
            }
            internal int GetPadY()
            {
                return _padY;
            }
            internal string GetName()
            {
                return _name;
            }
        }

    }

    /// <summary>
    /// Model over the local machine's screens that keeps the selected screen and tells listeners
    /// when it changes.
    /// </summary>
    class DefaultMonitorDisplayModel : IMonitorDisplayerModel
    {
        private Screen _selectedScreen;
        private readonly ScreenWithName[] _allScreens;

        private const string MONITOR_NAMES = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public DefaultMonitorDisplayModel()
        {
            Screen[] sysAllScreens = Screen.AllScreens;
            _allScreens = new ScreenWithName[sysAllScreens.Length];
            var monitorNames = MONITOR_NAMES.GetEnumerator();
            for (int i = 0; i < sysAllScreens.Length; i++)
            {
                monitorNames.MoveNext();
                // Each screen takes the next letter in Screen.AllScreens order, so the first is A
                // and the second is B.
                _allScreens[i] = new ScreenWithName(sysAllScreens[i], monitorNames.Current.ToString() ?? "");
            }
        }

        /// <summary>
        /// Returns a new list, so callers cannot change the stored array.
        /// </summary>
        public List<ScreenWithName> GetScreens()
        { 
            return new List<ScreenWithName>(_allScreens);
        }

        public Screen GetPrimaryScreen()
        {
            return Screen.PrimaryScreen;
        }

        public Screen GetSelectedScreen()
        {
            return _selectedScreen;
        }

        /// <summary>
        /// Raises the selection event straight after storing the screen, which makes a subscribed
        /// MonitorDisplayer repaint.
        /// </summary>
        public void SetSelectedScreen(Screen screen)
        {
            _selectedScreen = screen;
            this.MonitorSelectionChangedEvent();
        }

        public event MonitorDisplayer.MonitorSelectionChanged MonitorSelectionChangedEvent;

    }
}
