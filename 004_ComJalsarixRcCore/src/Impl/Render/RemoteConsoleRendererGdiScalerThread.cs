using System;
using System.Linq;
using System.Threading;
using System.Drawing;
using Com.Jalsarix.RcCore.Impl;
using System.Windows.Forms;
using log4net;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Render {
    /// <summary>
    /// Rendering of remote console KVM session containing a second thread for incremental bitmap scaling
    /// </summary>
    class RemoteConsoleRendererGdiScalerThread : RemoteConsoleRendererGdi {

        /// <summary>
        /// Bitmap back buffer
        /// </summary>
        private BitmapBackBufferGdiScalerThread bmpBuffer;
        /// <summary>
        /// On Screen Display (OSD)
        /// </summary>
        private RemoteConsoleOsdGdi osd;

        /// <summary>
        /// Current scaler thread
        /// </summary>
        private Thread scalerThread;
        /// <summary>
        /// Flag indication the scaler thread should stop
        /// </summary>
        private bool scalerShouldRun;
        /// <summary>
        /// Flag indicating scaling work is pending for the scaler thread
        /// </summary>
        private bool scalerPending;
        /// <summary>
        /// Scaler thread condition variable lock
        /// </summary>
        private object scalerCond = new object();

        /// <summary>
        /// Bounds for scaling operation
        /// This contains the scaling bounds for both source and destination
        /// Source bounds are the exact rectangle of change, while destination bounds are the exact rectangle of change after the scale is applied
        /// This means the bounds can have different dimensions if the bounds intersect an edge
        /// For example: (if the remote resolution was 1920x1080)
        /// Source rectangle: (1915, 1075) to (1919, 1079) containing changes
        /// Destination rectangle: (1912, 1071) to (1919, 1079); It is different than source because it must include extra data to scale the pixels with interpolation
        /// </summary>
        internal Rectangle scalingRectangle = Rectangle.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="rcCoreImpl"></param>
        public RemoteConsoleRendererGdiScalerThread(ILog logger, RcCoreImpl rcCoreImpl) : base(logger, rcCoreImpl) {
        }

        public override String GetRendererType()
        {
            // This name is shown to tell the threaded software renderer apart from the other
            // renderers.
            return "Software with threads";
        }

        /// <summary>
        /// Do RemoteConsole close operation
        /// </summary>
        public override void Close() {
            base.Close();

            // The thread is stopped after base.Close, and the join waits at most one second.
            StopScalerThread();
        }

        /// <summary>
        /// Set horizontal and vertical scaling
        /// </summary>
        /// <param name="xs">scaling horizontal</param>
        /// <param name="ys">scaling vertical</param>
        public override void SetScaling(double xs, double ys) {
            base.SetScaling(xs, ys);
            
            // Any change of scale can start or stop the background scaler.
            AdjustScalerThread();
        }

        /// <summary>
        /// Configure scale-to-fit option including optionally keeping the aspect ratio.
        /// </summary>
        /// <param name="fit">scale remote console to fit window</param>
        /// <param name="keepAr">scaling keeps aspect ratio</param>
        /// <param name="size">size of the space to fit in</param>
        public override void SetScaleToFit(bool fit, bool keepAr, Size size) {
            base.SetScaleToFit(fit, keepAr, size);
            
            AdjustScalerThread();
        }

        protected override void LoadDependencies() {
           // This is a separate field from the one in the GDI base class, which stays null here;
           // only the scaler-thread buffer is used.
           _bmpBuffer = bmpBuffer =  new BitmapBackBufferGdiScalerThread(this);
            _osd = osd = new RemoteConsoleOsdGdi(this);
        }

        /// <summary>
        /// Set sizes of renderer
        /// </summary>
        /// <param name="size"></param>
        protected override void SetSizes(Size size) {
            // After a size change, the scaled copy and the dirty rectangle must both be rebuilt.
            base.SetSizes(size);
            
            // Reset scaling as source size may now be different
            ResetScaling();
            AdjustScalerThread();
        }

        protected override void OnSizeChanged(EventArgs e) {
            // Reset runs before base handling, so the buffer size matches before any repaint.
            ResetScaling();
            AdjustScalerThread();
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Reset
        /// Sets image size and resets scaling rendering involved so that the upcoming image data fits.
        /// </summary>
        private void ResetScaling() {
            // The whole screen is marked dirty and the scaled size is set while imageMtx is held,
            // so the scaler never sees a half-updated pair.
            lock (imageMtx) {
                scalingRectangle = new Rectangle(x : 0, y : 0, width : resolution.Width, height : resolution.Height);
                bmpBuffer.UpdateScalingSize(IsScaling() ? (Size?)GetPreferredSize() : (Size?)null);
            }

            lock (scalerCond) {
                // The pulse wakes the scaler so the full-screen rescale starts without waiting for
                // new data.
                scalerPending = true;
                Monitor.Pulse(scalerCond);
            }
        }

        protected override void Render(PaintEventArgs e) {
          if ((bmpBuffer == null) || (bmpBuffer.Image == null)) {
            return;
          }

          // Based on code from GDI render

          Rectangle src = new Rectangle(x: 0, y: 0, width: resolution.Width, height: resolution.Height);
          Rectangle dst = src;
          // Calculate needed scaling
          if (IsScaling()) {
            Size size = GetPreferredSize(this.Size);
            dst = new Rectangle(x: 0, y: 0, width: size.Width, height: size.Height);
          }

          // GDI uses OS back buffer
          // Set clipping region to current need paint ara
          e.Graphics.SetClip(e.ClipRectangle);
          if (osd.OsdBlank()) {
            using (Brush brush = new SolidBrush(Color.Black)) {
              e.Graphics.FillRectangle(brush, 0, 0, dst.Width, dst.Height);
            }
          } else {
            // With scaling on, the buffer Image is presumably the already scaled copy, so
            // DrawImage here only copies pixels.
            e.Graphics.DrawImage((Image)bmpBuffer.Image, dst, src, GraphicsUnit.Pixel);
          }

          if (osd.OsdShow()) {
            osd.RenderOsd(e.Graphics, new Size(dst.Width, dst.Height));
          }

          IncreaseFps();
        }

        protected override void DrawRemoteConsoleDataLocked(Rectangle dataRect, Rectangle changedRect, int[] imageData) {
            base.DrawRemoteConsoleDataLocked(dataRect, changedRect, imageData);
            // Changes are accumulated as a union until the scaler consumes them. An empty
            // rectangle means nothing is pending.
            scalingRectangle = (scalingRectangle.IsEmpty) ? changedRect : Rectangle.Union(scalingRectangle, changedRect);
            lock (scalerCond) {
                // Monitor.Pulse wakes the scaler only if it is already waiting; the pending flag
                // makes it run another pass if it is busy scaling.
                scalerPending = true;
                Monitor.Pulse(scalerCond);
            }
        }

        /// <summary>
        /// Adjust scaler processing by starting/stopping scaler thread depending on scaling configuration
        /// </summary>
        private void AdjustScalerThread() {
            if (IsScaling()) {
                StartScalerThread();
            } else {
                StopScalerThread();
            }
        }

        /// <summary>
        /// Perform renderering operation
        /// </summary>
        public override void Render() {
            // While scaling, the scaler thread drives the output, so no repaint is requested here.
            if (!IsScaling()) {
                // in scaled rendering the OS back buffer is not in use
                // use default rendering mechanism in this case
                base.Render();
            }
        }

        /// <summary>
        /// Start scaler thread
        /// </summary>
        private void StartScalerThread() {
            // If a thread is already running, this call does nothing, so repeated adjustments
            // never start a second scaler.
            if (scalerThread == null) {
                scalerShouldRun = true;
                scalerPending = true;
                // The first pass covers the whole screen, so the scaled copy starts out complete.
                scalingRectangle = new Rectangle(x: 0, y: 0, width: resolution.Width, height: resolution.Height);
                scalerThread = new Thread(new ThreadStart(ScalerThread));
                scalerThread.IsBackground = true;
                scalerThread.Start();
            }
        }

        /// <summary>
        /// Stop scaler thread
        /// </summary>
        private void StopScalerThread() {
            if (scalerThread != null) {
                lock (scalerCond) {
                    scalerShouldRun = false;
                    Monitor.Pulse(scalerCond);
                }
                // The wait is bounded at one second, after which the reference is dropped even if
                // the thread is still running.
                scalerThread.Join(1000);
                scalerThread = null;
            }
        }
        
        /// <summary>
        /// Scaler thread execution function
        /// </summary>
        private void ScalerThread() {
            while (true) {
                lock (scalerCond) {
                    // The thread waits until work is pending before each pass. The stop flag is checked
                    // under the same lock that StopScalerThread uses to set it.
                    while (scalerShouldRun && !scalerPending) {
                        Monitor.Wait(scalerCond);
                    }
                    if (!scalerShouldRun) {
                        break;
                    }
                    scalerPending = false;
                }
                // Scaling runs outside scalerCond, so new changes can still be posted and pulsed
                // while a pass is in progress.
                bmpBuffer.ScaleImage(imageMtx, interpolation: interpolation);
            }
        } // end of ScalerThread()
    } // end of class RemoteConsoleRendererGdiScalerThread
}
