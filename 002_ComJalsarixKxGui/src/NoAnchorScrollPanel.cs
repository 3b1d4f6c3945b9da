using System;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui {
    /// Panel containing a horizontal and vertical scrollbar. This can be used to display child controls
    /// not fitting inside the panel (like a remote content panel).
    /// The child is centered when it fits into the panel and scrolled otherwise.
    /// The child should not use anchors or other automatic placement control.
    internal class NoAnchorScrollPanel : Panel {
        #region member variables
        // the child control shown and scrolled inside the panel
        private readonly Control _child;

        // scroll bars for the panel
        private readonly HScrollBar _hScrollBar = new HScrollBar();
        private readonly VScrollBar _vScrollBar = new VScrollBar();

        //used when both scrollbars are present, filling the lower right corner beneath the scroll bars
        private readonly Panel _dummyPanel = new Panel();

        // set during scroll bars events to prevent hide-show loops
        private bool ignoreLayout;
        #endregion

        #region functions

        /// constructor
        /// child control to show inside the panel
        public NoAnchorScrollPanel(Control child) {
            _child = child;

            // The child is not added here, so whoever creates the panel must add it to Controls.
            Controls.Add(_hScrollBar);
            Controls.Add(_vScrollBar);
            Controls.Add(_dummyPanel);

            // With Minimum 0 the scroll value maps directly to a pixel offset of the child.
            _hScrollBar.Minimum = 0;
            _vScrollBar.Minimum = 0;

            _hScrollBar.SmallChange = 1;
            _vScrollBar.SmallChange = 1;
            _hScrollBar.Scroll += ScrollBar_Scroll;
            _vScrollBar.Scroll += ScrollBar_Scroll;

       }


        /// <summary>
        /// The panel asks for whatever size its child prefers, so a parent can size it to show the
        /// child without scrolling.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            return _child.GetPreferredSize(proposedSize);
        }

        /// called by scroll bars to adjust the position of child control
        /// the scroll bar that was adjusted
        /// scroll parameters
		private void ScrollBar_Scroll(object sender, ScrollEventArgs e) {
            // Moving the child raises a layout, which would otherwise reposition it and toggle the
            // scrollbars while the user is dragging.
            ignoreLayout = true;
            if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
            {
                // The child moves opposite to the scroll value, so a value of 120 puts its left
                // edge at -120.
                _child.Location = new System.Drawing.Point(-e.NewValue, _child.Location.Y);
            }
            else if(e.ScrollOrientation == ScrollOrientation.VerticalScroll)
            {
                _child.Location = new System.Drawing.Point(_child.Location.X, -e.NewValue);
            }
			ignoreLayout = false;
		}

        /// called by framework to layout child control and scrollbars
        protected override void OnLayout(LayoutEventArgs levent)
        {
            if (ignoreLayout)
            {
                //layout triggered by scrollbars, which we have already adjusted
                //avoids unwanted hide and show loops
                return;
            }

            // A filling child gets the full panel and no scrollbars. It is centred on its
            // preferred size, so the offset is negative when that size is larger than the panel.
            if (this._child.Dock == DockStyle.Fill)
            {
                _vScrollBar.Visible = false;
                _hScrollBar.Visible = false;
                _dummyPanel.Visible = false;

                _child.Size = new Size(this.Width, this.Height);
                var size = _child.GetPreferredSize(Size.Empty);
                int parentHalf = (this.Width - size.Width) / 2;
                int parentHalfY = (this.Height - size.Height) / 2;
                _child.Location = new System.Drawing.Point(parentHalf, parentHalfY);

                return;
            }

            // Size.Empty asks for the child's unconstrained size. This panel never imposes one.
            Size childSize = _child.GetPreferredSize(Size.Empty);

            // test if scrollbars are required
            var needHScrollBar = false;
            var needVScrollBar = false;

            // if child is larger than the panel it needs a scrollbar
            if (childSize.Width > this.Width)
            {
                needHScrollBar = true;
            }
            if (childSize.Height > this.Height)
            {
                needVScrollBar = true;
            }

            // A single scrollbar takes space from the other direction, so a child that fitted
            // before may now overflow there too. Both bars together never need this second check.
            if (needHScrollBar != needVScrollBar)
            {
                // if only one scrollbar is needed check for child larger than panel - other scrollbar
                if (!needHScrollBar && childSize.Width > this.Width - SystemInformation.VerticalScrollBarWidth)
                {
                    // other scrollbar is required so child is now larger than panel - other scrollbar
                    needHScrollBar = true;
                }
                if (!needVScrollBar && childSize.Height > this.Height - SystemInformation.HorizontalScrollBarHeight)
                {
                    // other scrollbar is required so child is now larger than panel - other scrollbar
                    needVScrollBar = true;
                }

            }

            // reset the scroll position when a scrollbar becomes visible
            if (!(_hScrollBar.Visible) & needHScrollBar)
                {
                _hScrollBar.Value = 0;
                }
            if (!(_vScrollBar.Visible) & needVScrollBar)
                {
                _vScrollBar.Value = 0;
                }

            // show scrollbars only if required
            _hScrollBar.Visible = needHScrollBar;
            _vScrollBar.Visible = needVScrollBar;

            // position scroll bars
            if (needHScrollBar)
            {
                // The bar lies along the bottom edge and stops short of the vertical bar when both
                // are shown.
                var left = 0;
                var top = this.Height - SystemInformation.HorizontalScrollBarHeight;
                var width = this.Width;
                if (needVScrollBar)
                {
                    width -= SystemInformation.VerticalScrollBarWidth;
                }
                var height = SystemInformation.HorizontalScrollBarHeight;
                _hScrollBar.Bounds = new System.Drawing.Rectangle(left, top, width, height);

                // set big horizontal scroll thumb
                var ratio = 10 * Math.Pow((double)(this.Width) / childSize.Width, 5);  // 10% at the same width
                // Keeps LargeChange at most the panel size.
                if (ratio < 1)
                {
                    ratio = 1;
                }
                _hScrollBar.LargeChange = (int)(this.Width / ratio);

                // calculate max for horizontal scrollbar (e.g. child moves left outside of panel)
                var max = childSize.Width - this.Width;
                if (needVScrollBar)
                {
                    max += SystemInformation.VerticalScrollBarWidth;
                }
                // LargeChange is added because the reachable range ends LargeChange - 1 below
                // Maximum.
                max += _hScrollBar.LargeChange;		// allow to scroll child size - panel size plus width of scrollbar
                // A user can only drag a scrollbar up to Maximum - LargeChange + 1, so this is the
                // highest value that stays reachable. For a 1600 px child in an 800 px panel with
                // a 17 px vertical bar: max = 817 + 800 = 1617 and safeMax = 818.
                var safeMax = max + 1 - _hScrollBar.LargeChange;
                if (_hScrollBar.Value > safeMax)
                {
                    _hScrollBar.Value = safeMax;
                }
                // The value is clamped before the new Maximum is set, so a shrinking child never
                // leaves the value past the reachable range.
                _hScrollBar.Maximum = max;
            }

            if (needVScrollBar)
            {
                // The bar lies along the right edge and stops short of the horizontal bar when
                // both are shown.
                var left = this.Width - SystemInformation.VerticalScrollBarWidth;
                var top = 0;
                var width = SystemInformation.VerticalScrollBarWidth;
                var height = this.Height;
                if (needHScrollBar)
                {
                    height -= SystemInformation.VerticalScrollBarWidth;
                }
                _vScrollBar.Bounds = new System.Drawing.Rectangle(left, top, width, height);

                // set big vertical scroll thumb
                var ratio = 10 * Math.Pow((double)(this.Height) / childSize.Height, 5);  // 10% at the same height
                if (ratio < 1)
                {
                    ratio = 1;
                }
                _vScrollBar.LargeChange = (int)(this.Height / ratio);

                // calculate max for vertical scrollbar (e.g. child moves up outside of panel)
                var max = childSize.Height - this.Height;
                if (needHScrollBar)
                {
                    max += SystemInformation.HorizontalScrollBarHeight;
                }
                max += _vScrollBar.LargeChange; 	// allow to scroll child size - panel size plus width of scrollbar
                var safeMax = max + 1 - _vScrollBar.LargeChange;
                if (_vScrollBar.Value > safeMax)
                {
                    _vScrollBar.Value = safeMax;
                }
                _vScrollBar.Maximum = max;
            }

            // show dummy panel in bottom right corner only when both scrollbars are visible
            _dummyPanel.Visible = needHScrollBar && needVScrollBar;
            if (_dummyPanel.Visible)
            {
                // The corner starts where the horizontal bar ends and the vertical bar ends, which
                // covers the square the two bars leave empty.
                var left = _hScrollBar.Width;
                var top = _vScrollBar.Height;
                var width = _vScrollBar.Width;
                var height = _hScrollBar.Height;
                var dummyBounds = new System.Drawing.Rectangle(left, top, width, height);
                _dummyPanel.Bounds = dummyBounds;
            }

            // A scrolled axis follows its bar value. An axis that fits is centred in the space
            // left beside the other bar.
            int childLeft = -_hScrollBar.Value;
            if (!needHScrollBar)
            {
                int width = this.Width;
                if (needVScrollBar)
                {
                    width -= SystemInformation.VerticalScrollBarWidth;
                }
                // The child fits in this axis, so the halved difference is zero or positive.
                childLeft = (width - childSize.Width) / 2;
            }

            int childTop = -_vScrollBar.Value;
            if (!needVScrollBar)
            {
                int height = this.Height;
                if (needHScrollBar)
                {
                    height -= SystemInformation.HorizontalScrollBarHeight;
                }
                childTop = (height - childSize.Height) / 2;
            }

			_child.Location = new System.Drawing.Point(childLeft, childTop);
        }
        #endregion
    }
}
