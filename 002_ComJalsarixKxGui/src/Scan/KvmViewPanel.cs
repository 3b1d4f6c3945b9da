using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Scan
{
	/// <summary>
	/// This KVM view panel can switch between a KVM view panel and a snapshot image (label).
	/// </summary>
    internal class KvmViewPanel : TableLayoutPanel
    {
		// port image holder implements snapshot image and KVM modes
		private PreviewImageHolder _imgHolder;
		// Don't use a direct reference because we need the flexibile layout engine of the panel.
		private Panel _kvmControl;
		// KVM port used currently (for double click event to be able to come from anywhere in the viewer)
		private KvmPort _currentPort;

		// panel switcher
		private Panel _controlContainer;
		private readonly ScanEventHandler _evtHandler;
		private readonly ScanFrame _scanFrame;

        public KvmViewPanel(ScanEventHandler evtHandler, ScanFrame scanFrame)
            : base()
        {
			this._evtHandler = evtHandler;
			this._scanFrame = scanFrame;

            // setup container (grid layout panel with only a single cell to completely fill its parent panel)
            this.SuspendLayout();
            ColumnCount = 1;
            RowCount = 1;

            RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

			// use control double buffering that doesn't flicker
			DoubleBuffered = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
			UpdateStyles();

			DoubleClick += DoubleClicked;
			// Repaints the whole area on resize because painting is fully user-drawn and
			// double-buffered.
			SizeChanged += (b, c) => this.Refresh();

			this.ResumeLayout();

			// Subscribed after layout is set up, so a video or snapshot event can already place
			// its child in the single cell.
			AddEventHandlers();
		}


		/// <summary>
		/// Handlers are detached only on disposing, so the event source keeps no reference to a
		/// disposed panel.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				RemoveEventHandlers();
			}

			base.Dispose(disposing);
		}

		private void AddControl(Panel c)
		{
			_controlContainer = new NoAnchorScrollPanel(c);
			_controlContainer.SuspendLayout();

			_controlContainer.Dock = DockStyle.Fill;
			_controlContainer.Margin = new Padding(0);
			_controlContainer.AutoSize = true;

			// Starts the child at the panel's size so the first layout pass fills the cell before
			// auto-sizing takes over.
			c.Size = this.Size;
			c.Margin = new Padding(0);
			c.AutoSize = true;
			c.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			c.Dock = DockStyle.Fill;

			_controlContainer.Controls.Add(c);
			Controls.Add(_controlContainer);

			_controlContainer.ResumeLayout();

			// add double click listeners to have the actual control visible
			// to the user in default size
			c.DoubleClick += Component_DoubleClick;
			_controlContainer.DoubleClick += Component_DoubleClick;
		}

		private void RemoveControl()
		{
			// The scroll wrapper and the snapshot holder are owned and disposed here; the live
			// video panel is just detached.
			Controls.Clear();
			if (_controlContainer != null)
			{
				_controlContainer.Controls.Clear();
				_controlContainer.Dispose();
				_controlContainer = null;
			}
			_kvmControl = null;
			if (_imgHolder != null)
			{
				_imgHolder.Dispose();
				_imgHolder = null;
			}
		}

		private void AddImage(Image img)
		{
			// Every switch tears down the previous view first, so at most one child is ever
			// present. VideoResolutionChanged relies on that when it uses Controls[0].
			RemoveControl();
			// A null snapshot, as sent on errors, leaves the panel empty.
			if (img != null)
			{
				_imgHolder = new PreviewImageHolder(img);
				AddControl(_imgHolder.GetPanel());
			}
		}

		private void AddKvm(Panel kvm)
		{
			RemoveControl();
			_kvmControl = kvm;
			AddControl(_kvmControl);
		}

			#region Event handling

		private void AddEventHandlers()
		{
			_evtHandler.VideoComponentAvailable += VideoComponentAvailable;
			_evtHandler.DisplayVideoEnd += DisplayVideoEnd;
			_evtHandler.DisplayVideoError += DisplayVideoError;
			_evtHandler.DisplayVideoCommunicationError += DisplayVideoCommunicationError;
			_evtHandler.VideoResolutionChanged += VideoResolutionChanged;
		}

		private void RemoveEventHandlers()
		{
			_evtHandler.VideoComponentAvailable -= VideoComponentAvailable;
			_evtHandler.DisplayVideoEnd -= DisplayVideoEnd;
			_evtHandler.DisplayVideoError -= DisplayVideoError;
			_evtHandler.DisplayVideoCommunicationError -= DisplayVideoCommunicationError;
			_evtHandler.VideoResolutionChanged -= VideoResolutionChanged;
		}

		private void VideoComponentAvailable(object sender, KvmPort port, Panel component)
		{
			// Only live video sets the port. Snapshots and errors keep the last port, so
			// double-clicking a snapshot still opens that target's console.
			_currentPort = port;
			AddKvm(component);
		}

		private void DisplayVideoEnd(object sender, KvmPort port, Image snapshot)
		{
			AddImage(snapshot);
		}

		private void DisplayVideoError(object sender, KvmPort port, int errorcode)
		{
			AddImage(null);
		}

		private void DisplayVideoCommunicationError(object sender, KvmPort port)
		{
			AddImage(null);
		}

		private void VideoResolutionChanged(object sender, KvmPort port, Size newSize)
		{
			if (this.HasChildren)
			{
				// Re-lays out the scroll wrapper so it picks up the new video size.
				Controls[0].PerformLayout();
			}
		}

			#endregion

			#region Double click event handling

		private void Component_DoubleClick(object sender, EventArgs e)
		{
			// needed because input area does not grab double click --> forward event
			OnDoubleClick(e);
		}

		private void DoubleClicked(object sender, EventArgs e)
		{
			if (_currentPort != null)
			{
				// Double-clicks on any child arrive here through OnDoubleClick.
				_scanFrame.ConnectRemoteConsole(_currentPort);
			}
		}

			#endregion
	}

	/// <summary>
	/// This class holds a grab after a connection was lost and provides functionality to only resize
	/// the image but keep the aspect ratio since the image is just assigned to a label.
	/// The panel inside of this class is stretchy but prevents the label shrink to zero which
	/// caused the underlyning panel to lose focus.
	/// </summary>
    internal class PreviewImageHolder : IDisposable
	{
		private AspectRatioLabel _lbl;
		private ContainerPanel _container;

		/// <summary>
		/// Creates a new holder.
		/// </summary>
		/// <param name="img">Image with any aspect ratio. The image may not be null.</param>
		public PreviewImageHolder(Image img)
		{
			_lbl = new AspectRatioLabel(img);
			_container = new ContainerPanel(_lbl);
			_lbl.SetContainer(_container);
		}

		public void Dispose()
		{
			// Disposing the label first releases its bitmaps before the container is destroyed.
			_lbl.Dispose();
			_container.Dispose();
		}

		/// <summary>
		/// Returns a panel that can be used to add grab to the actual UI.
		/// </summary>
		/// <returns>Panel</returns>
		public Panel GetPanel()
		{
			return _container;
		}

		/// <summary>
		/// Label that prevents the image from stretching.
		/// </summary>
        private class AspectRatioLabel : Label
		{
			private bool _disposed = false;
			private Panel _container;
			// deep-copy of the original image, used for scaling
			private Image _img;
			// last generated scaled image
			private Image _scaledImg;

			public AspectRatioLabel(Image img)
			{
				// Copies the pixels, so the caller keeps ownership of img and may dispose it.
				_img = new Bitmap(img);
				AutoSize = true;
				UpdateImage();
				// With AutoSize the size comes from GetPreferredSize, so every layout change
				// rebuilds the scaled bitmap.
				SizeChanged += (b, c) => UpdateImage();
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					// Detaches the bitmap before disposing it, so the label never paints a
					// disposed image.
					Image = null;
					_scaledImg.Dispose();
					_img.Dispose();
					_disposed = true;
				}
				
				base.Dispose(disposing);
			}

			/// <summary>
			/// Gets the dimension of an image that is placed inside a parent rectangle
			/// while maximizing the size of the image to occupy as much space as possible.
			/// </summary>
			/// <param name="rect">Parent rectangle/panel</param>
			/// <returns>Aspect ratio preserved dimension</returns>
			private Size GetScaledDimension(Size rect)
			{
				int rectWidth = rect.Width;
				int rectHeight = rect.Height;

				// issue: bad exception that cannot be caught gets thrown outside of UI thread if trying to accept low value from UI
				// this will suppress the exception (--> do not produce an error or exception)
				if (rectWidth == 0 || rectHeight == 0)
					return new Size(0, 0);

				// get the image's height per width ratio
				double imgRatio = _img.Height / (double)_img.Width;

				// get current image to rectangle ratios
				double ratioX = _img.Width / (double)rectWidth;
				double ratioY = _img.Height / (double)rectHeight;

				int scaledWidth, scaledHeight, cropY, cropX;

				// rectangle too wide? -> recalculate cutted area using valid ratio (borders)
				if (ratioX >= ratioY)
				{
					// Image 800x600 in a 400x400 rectangle gives ratioX 2 and ratioY 1.5, so the
					// height becomes 400*0.75+0.5, truncated to 300, and the result is 400x300.
					scaledHeight = (int)(rectWidth * imgRatio + 0.5);
					cropY = rectHeight - scaledHeight;

					return new Size(rectWidth, rectHeight - cropY);
				}
				// rectangle too narrow? -> recalculate cutted area using valid ratio (borders)
				else
				{
					// Image 600x800 in a 400x400 rectangle gives ratioX 1.5 and ratioY 2, so the
					// width becomes 400/1.333+0.5, truncated to 300, and the result is 300x400.
					scaledWidth = (int)(rectHeight / imgRatio + 0.5);
					cropX = rectWidth - scaledWidth;

					return new Size(rectWidth - cropX, rectHeight);
				}
			}

			/// <summary>
			/// Sets the container panel.
			/// </summary>
			/// <param name="container"></param>
			public void SetContainer(Panel container)
			{
				_container = container;
			}

			public override Size GetPreferredSize(Size proposedSize)
			{
				// Automatically get the best possible size for the image
				// inside the container while keeping its aspect ratio.
				if (!_disposed && _container != null && _img != null)
					return GetScaledDimension(_container.Size);
				else
					return new Size(1, 1);
			}

			private void UpdateImage()
			{
				if (this._disposed)
					return;
				int w = Size.Width;
				int h = Size.Height;

				// issue: bad exception that cannot be caught gets thrown outside of UI thread if trying to accept low value from UI
				// this will suppress the exception (--> do not produce an error or exception)
				if (w == 0 || h == 0)
					return;

				// generate new scaled image
				Image newScaled = new Bitmap(w, h);
				using (Graphics g = Graphics.FromImage(newScaled))
				{
					g.InterpolationMode = InterpolationMode.High;
					// Stretches the whole source image; the label size already has the image's
					// aspect ratio from GetPreferredSize.
					g.DrawImage(_img, new Rectangle(0, 0, w, h), new Rectangle(0, 0, _img.Width, _img.Height), GraphicsUnit.Pixel);
				}
				// release reference
				this.Image = null;
				// dispose stored image (if any was stored)
				if (_scaledImg != null)
					_scaledImg.Dispose();
				// put in the new image
				_scaledImg = Image = newScaled;
			}
		}

		// The container panel fills its area with the contained label and
		// reports the label's preferred size as its own.
		private class ContainerPanel : Panel
		{
			private readonly Control _containedControl;

			public ContainerPanel(Control containedControl)
			{
				this._containedControl = containedControl;

				// Takes the label's size before docking, so the first layout starts from the
				// label's own size.
				Size = new Size(containedControl.Size.Width, containedControl.Size.Height);
				Controls.Add(containedControl);
				containedControl.Dock = DockStyle.Fill;

				// relay double clicks
				containedControl.DoubleClick += (sender, e) => OnDoubleClick(e);
			}

			public override Size GetPreferredSize(Size proposedSize)
			{
				// Lets auto-sizing parents size the container to the aspect-correct label.
				return _containedControl.GetPreferredSize(proposedSize);
			}
		}
	}
}
