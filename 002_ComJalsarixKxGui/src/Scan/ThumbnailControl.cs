/*
 * Shows a KVM port thumbnail with a status LED image and a port label under it. The Active,
 * ImageSize and ThumbnailImage setters each call UpdateImage, which redraws the thumbnail into a
 * new bitmap the size of the image label and adds a loupe overlay while active. Clicks and double
 * clicks on the child controls are raised as this control's own events. The control disposes the
 * thumbnail and scaled images it holds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Scan
{
	public class ThumbnailControl : UserControl
	{
		private Image _scaledImage;
		private bool _active = false;
		private Image _thumbnailImage = null;
		private TargetState _targetState;
		private KvmPort _kvmPort;
		private ToolTip _tooltip = null;

		private Panel panelMain;
		private Label labelThumbnailImg;
		private Label labelStatusLed;
		private Label labelPort;
		
		// Constructors
		//
		public ThumbnailControl()
			: base()
		{
			InitializeComponent();
			// The setter also loads the LED bitmap for the state, so a new control starts with the
			// INACTIVE LED.
			State = TargetState.INACTIVE;
		}

		public ThumbnailControl(KvmPort port)
			: this()
		{
			Port = port;
		}

		// Properties
		// 
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_thumbnailImage != null)
				{
					_thumbnailImage.Dispose();
					_thumbnailImage = null;
				}
				if (_scaledImage != null)
				{
					_scaledImage.Dispose();
					_scaledImage = null;
				}
			}
			base.Dispose(disposing);
		}

		public bool Active
		{
			get { return _active; }
			set
			{
				this._active = value;
				// if active, use a color signalling mouse over state, otherwise use the normal control color
				this.BackColor = _active ? SystemColors.MenuHighlight : SystemColors.Control;
				UpdateImage();
			}
		}

		public Size ImageSize
		{
			get { return this.labelThumbnailImg.Size; }
			set
			{
                // Margins are taken before the image label is resized: with the default 249x254
                // control and 237x222 label they are 12x32, so an ImageSize of 100x80 makes the
                // control 112x112.
                int diffWidth = this.Size.Width - this.labelThumbnailImg.Size.Width;
                int diffHeight = this.Size.Height - this.labelThumbnailImg.Size.Height;
                this.Size = new Size(value.Width + diffWidth, value.Height + diffHeight);

                diffWidth = this.panelMain.Width - this.labelThumbnailImg.Size.Width;
                diffHeight = this.panelMain.Height - this.labelThumbnailImg.Size.Height;
                this.panelMain.Size = new Size(value.Width + diffWidth, value.Height + diffHeight);

                this.labelThumbnailImg.Size = value;
				this.labelPort.Size = new Size(value.Width + diffWidth - this.labelPort.Location.X, this.labelPort.Height);
				UpdateImage();
			}
		}

		public Image ThumbnailImage
		{
			get
			{
				return _thumbnailImage;
			}
			set
			{
				// The control takes ownership of the assigned image and disposes the one it held
				// before.
				if (_thumbnailImage != null)
				{
					_thumbnailImage.Dispose();
				}
				this._thumbnailImage = value;
				UpdateImage();
			}
		}

		public TargetState State
		{
			set
			{
				this._targetState = value;
				this.labelStatusLed.Image = ScanUtils.BitmapForState(_targetState);
			}
			get { return _targetState; }
		}

		// update method
		//
		private void UpdateImage()
		{
			int w = this.labelThumbnailImg.Size.Width;
			int h = this.labelThumbnailImg.Size.Height;

			// generate new scaled image
			Image newScaled = new Bitmap(w, h);
			using (Graphics g = Graphics.FromImage(newScaled))
			{
				g.InterpolationMode = InterpolationMode.High;
				if (this._thumbnailImage != null)
				{
					// The whole source image is stretched onto the label area, so its aspect ratio
					// is not kept.
					g.DrawImage(this._thumbnailImage, new Rectangle(0, 0, w, h), new Rectangle(0, 0, this._thumbnailImage.Width, this._thumbnailImage.Height), GraphicsUnit.Pixel);
				}
				if (_active)
				{
					try
					{
						System.Drawing.Imaging.ImageAttributes shad = new System.Drawing.Imaging.ImageAttributes();
						Bitmap loupe = KxGuiResources.img_Common_loupe_320;
						// The loupe's top-left pixel colour becomes transparent, so only the loupe
						// shape is drawn over the thumbnail.
						shad.SetColorKey(loupe.GetPixel(0, 0), loupe.GetPixel(0, 0));
						g.DrawImage(loupe, new Rectangle(0, 0, w, h), 0, 0, loupe.Width, loupe.Height, GraphicsUnit.Pixel, shad);
					}
					catch { }
				}
			}
			// put in the new image and release the previous one
			Image oldScaled = this._scaledImage;
			this._scaledImage = this.labelThumbnailImg.Image = newScaled;
			if (oldScaled != null)
				oldScaled.Dispose();
		}

		public KvmPort Port
		{
			get { return this._kvmPort; }
			private set
			{
				this._kvmPort = value;
				// A null port gives an empty label text and tooltip.
				string tooltipText = this._kvmPort != null ? ScanUtils.FormatPort(this._kvmPort) : "";
				this.labelPort.Text = tooltipText;
				// delete already attached tooltip to a control if there is one
				if (this._tooltip != null)
				{
					this._tooltip.RemoveAll();
					this._tooltip.Dispose();
				}
				this._tooltip = new ToolTip();
				this._tooltip.SetToolTip(this.labelPort, tooltipText);
			}
		}

		private void InitializeComponent()
		{
			this.panelMain = new Panel();
			this.labelPort = new Label();
			this.labelStatusLed = new Label();
			this.labelThumbnailImg = new Label();
			this.panelMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelMain
			// 
			this.panelMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.panelMain.BackColor = SystemColors.Control;
			this.panelMain.Controls.Add(this.labelPort);
			this.panelMain.Controls.Add(this.labelStatusLed);
			this.panelMain.Controls.Add(this.labelThumbnailImg);
			this.panelMain.Location = new Point(4, 4);
			this.panelMain.Margin = new Padding(4);
			this.panelMain.Name = "panelMain";
			this.panelMain.Size = new Size(241, 246);
			this.panelMain.TabIndex = 0;
			this.panelMain.DoubleClick += this.Component_DoubleClick;
			this.panelMain.Click += this.Component_Click;
			// 
			// labelPort
			// 
			this.labelPort.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.labelPort.AutoEllipsis = true;
			this.labelPort.Location = new Point(23, 228);
			this.labelPort.Name = "labelPort";
			this.labelPort.Size = new Size(218, 13);
			this.labelPort.TabIndex = 2;
			this.labelPort.Text = "port";
			this.labelPort.DoubleClick += this.Component_DoubleClick;
			this.labelPort.Click += this.Component_Click;
			// 
			// labelStatusLed
			// 
			this.labelStatusLed.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.labelStatusLed.Location = new Point(2, 228);
			this.labelStatusLed.Margin = new Padding(2);
			this.labelStatusLed.Name = "labelStatusLed";
			this.labelStatusLed.Size = new Size(16, 16);
			this.labelStatusLed.TabIndex = 1;
			this.labelStatusLed.DoubleClick += this.Component_DoubleClick;
			this.labelStatusLed.Click += this.Component_Click;
			// 
			// labelThumbnailImg
			// 
			this.labelThumbnailImg.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelThumbnailImg.BorderStyle = BorderStyle.Fixed3D;
			this.labelThumbnailImg.Location = new Point(2, 2);
			this.labelThumbnailImg.Margin = new Padding(2);
			this.labelThumbnailImg.Name = "labelThumbnailImg";
			this.labelThumbnailImg.Size = new Size(237, 222);
			this.labelThumbnailImg.TabIndex = 0;
			this.labelThumbnailImg.DoubleClick += this.Component_DoubleClick;
			this.labelThumbnailImg.Click += this.Component_Click;
			// 
			// ThumbnailControl
			// 
			this.AutoScaleDimensions = new SizeF(6f, 13f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Control;
			this.Controls.Add(this.panelMain);
			this.Name = "ThumbnailControl";
			this.Size = new Size(249, 254);
			this.panelMain.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		// relay clicks of the child controls to this control
		//
		private void Component_DoubleClick(object sender, EventArgs e)
		{
			// Wired to every child control in InitializeComponent, so a double click anywhere on
			// the thumbnail reaches this control's subscribers.
			OnDoubleClick(e);
		}

		private void Component_Click(object sender, EventArgs e)
		{
			OnClick(e);
		}
	}
}
