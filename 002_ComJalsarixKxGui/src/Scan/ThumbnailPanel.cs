/*
 * Shows one ThumbnailControl per scanned port in a single row or column, in the order of the ports
 * array, and keeps each thumbnail's state and image in step with the scan. It subscribes to the
 * ScanEventHandler events: a new connection marks its port active and clears that thumbnail, video
 * status and errors set the state, and the end of video stores the snapshot. A click resumes the
 * scan at that port, and a double-click opens a remote console for it through ScanFrame. Changing
 * Orientation or ThumbnailSize rebuilds the layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Scan {

    class ThumbnailPanel : TableLayoutPanel {
        /// <summary>
        /// Keyed by port and sorted by PortSorter, so enumerating Values yields thumbnails in the
        /// order of the ports array.
        /// </summary>
        SortedDictionary<KvmPort, ThumbnailControl> _thumbnails;

        public Orientation Orientation {
            set {
                _orientation = value;
                AddThumbnails();
            }
            get {
                return _orientation;
            }
        }

        private Orientation _orientation;

        public Size ThumbnailSize {
            set {
                _thumbnailSize = value;
                AddThumbnails();
            }
            get {
                return _thumbnailSize;
            }
        }

        private Size _thumbnailSize;
        private readonly ScanFrame _scanFrame;
        private ScanEventHandler _evtHandler;

        /// <summary>
        /// Marks only the given port's thumbnail as active; every other thumbnail is made inactive
        /// and its state reset to INACTIVE, so a null value resets all of them.
        /// </summary>
        private KvmPort Port {
            set {
                _port = value;

                foreach (KeyValuePair<KvmPort, ThumbnailControl> pair in _thumbnails) {
                    if ((_port != null) && (pair.Key == _port)) {
                        pair.Value.Active = true;
                    } else {
                        pair.Value.Active = false;
                        pair.Value.State = TargetState.INACTIVE;
                    }
                }
            }

            get {
                return _port;
            }
        }

        private KvmPort _port;

        /// <summary>
        /// Orders ports by their reference position in the array: for [A, B, C], Compare(C, A) is 2
        /// - 0 = 2, so C sorts after A. A port that is not in the array gets position -1.
        /// </summary>
        private class PortSorter : IComparer<KvmPort> {
            private readonly KvmPort[] _ports;

            public PortSorter(KvmPort[] ports) {
                _ports = ports;
            }
            public int Compare(KvmPort x, KvmPort y) {
                int xpos = -1;
                int ypos = -1;
                for (int i = 0; i < _ports.Length; i++) {
                    KvmPort port = _ports[i];
                    if (port == x) {
                        xpos = i;
                    }
                    if (port == y) {
                        ypos = i;
                    }
                }
                return xpos - ypos;
            }
        }

        public ThumbnailPanel(KvmPort[] ports, ScanFrame scanFrame, Orientation orientation, Size thumbnailSize, ScanEventHandler evtHandler) {
            _scanFrame = scanFrame;
            _orientation = orientation;
            _thumbnailSize = thumbnailSize;
            _evtHandler = evtHandler;

            // GrowAndShrink lets the panel size itself to fit the thumbnails as AddThumbnails lays
            // them out.
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            CreateThumbnails(ports);
            AddThumbnails();
            AddEventHandlers();
        }

        /// <summary>
        /// Unsubscribes first, so the event source no longer holds this panel or calls into it,
        /// then disposes the thumbnails it created.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                RemoveEventHandlers();
                foreach (ThumbnailControl control in _thumbnails.Values) {
                    control.Dispose();
                }
                _thumbnails.Clear();
            }

            base.Dispose(disposing);
        }

        void CreateThumbnails(KvmPort[] ports) {
            _thumbnails = new SortedDictionary<KvmPort, ThumbnailControl>(new PortSorter(ports));
            for (int i = 0; i < ports.Length; i++) {
                ThumbnailControl thumbnail = new ThumbnailControl(ports[i]);
                _thumbnails[ports[i]] = thumbnail;
                thumbnail.DoubleClick += new EventHandler(ThumbnailPanel_DoubleClick);
                thumbnail.Click += new EventHandler(ThumbnailPanel_Click);
            }
        }

        void ThumbnailPanel_Click(object sender, EventArgs e) {
            ThumbnailControl control = (ThumbnailControl)sender;
            _scanFrame.ResumeAt(control.Port);
        }

        void ThumbnailPanel_DoubleClick(object sender, EventArgs e) {
            ThumbnailControl control = (ThumbnailControl)sender;
            _scanFrame.ConnectRemoteConsole(control.Port);
        }

        /// <summary>
        /// Controls.Clear only detaches the thumbnails; the same instances are laid out again.
        /// Horizontal gives N columns and 1 row, with thumbnail i in cell (i, 0); vertical gives 1
        /// column and N rows, with thumbnail i in cell (0, i).
        /// </summary>
        void AddThumbnails() {
            SuspendLayout();
            Controls.Clear();
            this.ColumnCount = (_orientation == Orientation.Horizontal) ? _thumbnails.Count : 1;
            this.RowCount = (_orientation == Orientation.Vertical) ? _thumbnails.Count : 1;

            int itemCount = 0;
            foreach (ThumbnailControl thumbnail in _thumbnails.Values) {
                thumbnail.ImageSize = _thumbnailSize;
                this.Controls.Add(thumbnail, (_orientation == Orientation.Horizontal) ? itemCount : 0, (_orientation == Orientation.Horizontal) ? 0 : itemCount);
                itemCount++;
            }
            ResumeLayout(true);
        }
        /// <summary>
        /// With forceOldState set, the state changes only when the thumbnail is currently in that
        /// state; passing null changes it unconditionally.
        /// </summary>
        void SetTargetState(KvmPort port, TargetState state, TargetState? forceOldState) {
            ThumbnailControl thumbnail = _thumbnails[port];
            if (thumbnail != null) {
                if ((forceOldState == null) || (forceOldState == thumbnail.State)) {
                    thumbnail.State = state;
                }
            }
        }
        void SetTargetState(KvmPort port, TargetState state) {
            SetTargetState(port, state, null);
        }

        void SetTargetImage(KvmPort port, Image img) {
            ThumbnailControl thumbnail = _thumbnails[port];
            if (thumbnail != null) {
                thumbnail.ThumbnailImage = img;
            }
        }

		void AddEventHandlers() {
			_evtHandler.VideoComponentAvailable += new ScanEventHandler.VideoComponentAvailableHandler(VideoComponentAvailable);
			_evtHandler.DisplayVideoStart += new ScanEventHandler.DisplayVideoStartHandler(DisplayVideoStart);
			_evtHandler.DisplayVideoEnd += new ScanEventHandler.DisplayVideoEndHandler(DisplayVideoEnd);
			_evtHandler.DisplayVideoError += new ScanEventHandler.DisplayVideoErrorHandler(DisplayVideoError);
			_evtHandler.DisplayVideoCommunicationError += new ScanEventHandler.DisplayVideoCommunicationErrorHandler(DisplayVideoCommunicationError);
			_evtHandler.VideoStatusChanged += new ScanEventHandler.VideoStatusChangedHandler(VideoStatusChanged);
		}

		/// <summary>
		/// New delegates built from the same target and method compare equal, so these -= calls
		/// remove the subscriptions added in AddEventHandlers.
		/// </summary>
		void RemoveEventHandlers() {
			_evtHandler.VideoComponentAvailable -= new ScanEventHandler.VideoComponentAvailableHandler(VideoComponentAvailable);
			_evtHandler.DisplayVideoStart -= new ScanEventHandler.DisplayVideoStartHandler(DisplayVideoStart);
			_evtHandler.DisplayVideoEnd -= new ScanEventHandler.DisplayVideoEndHandler(DisplayVideoEnd);
			_evtHandler.DisplayVideoError -= new ScanEventHandler.DisplayVideoErrorHandler(DisplayVideoError);
			_evtHandler.DisplayVideoCommunicationError -= new ScanEventHandler.DisplayVideoCommunicationErrorHandler(DisplayVideoCommunicationError);
			_evtHandler.VideoStatusChanged -= new ScanEventHandler.VideoStatusChangedHandler(VideoStatusChanged);
		}

		/// <summary>
		/// STABLE maps to CONNECTED; UNKNOWN, NO_VIDEO and UNSTABLE map to DOWN; any other status
		/// leaves INACTIVE.
		/// </summary>
		void VideoStatusChanged(object sender, KvmPort port, RcCoreConstants.VideoStatus videostatus) {
			TargetState state = TargetState.INACTIVE;
			switch (videostatus) {
				case RcCoreConstants.VideoStatus.STABLE:
					state = TargetState.CONNECTED;
					break;

				case RcCoreConstants.VideoStatus.UNKNOWN:
				case RcCoreConstants.VideoStatus.NO_VIDEO:
				case RcCoreConstants.VideoStatus.UNSTABLE:
					state = TargetState.DOWN;
					break;
			}
			SetTargetState(port, state);
		}

		/// <summary>
		/// A new connection is starting for this port: it becomes the active thumbnail and its
		/// state and image are cleared. The component itself is not used here.
		/// </summary>
		void VideoComponentAvailable(object sender, KvmPort port, Panel component) {
			this.Port = port;
			SetTargetState(port, TargetState.INACTIVE);
			SetTargetImage(port, null);
		}

		/// <summary>
		/// Applies only while the thumbnail is still INACTIVE, so a DOWN state already set by
		/// VideoStatusChanged is not overwritten with CONNECTED when the switch completes.
		/// </summary>
		void DisplayVideoStart(object sender, KvmPort port, bool novideo) {
			SetTargetState(port, novideo ? TargetState.INACTIVE : TargetState.CONNECTED, TargetState.INACTIVE);
		}

		/// <summary>
		/// A null snapshot keeps the thumbnail's previous image.
		/// </summary>
		void DisplayVideoEnd(object sender, KvmPort port, Image snapshot) {
			SetTargetState(port, TargetState.INACTIVE);
			if (snapshot != null) {
				SetTargetImage(port, snapshot);
			}
		}

		/// <summary>
		/// Both refused ports and communication errors show as BUSY, whatever the error code.
		/// </summary>
		void DisplayVideoError(object sender, KvmPort port, int errorcode) {
			SetTargetState(port, TargetState.BUSY);
		}

		void DisplayVideoCommunicationError(object sender, KvmPort port) {
			SetTargetState(port, TargetState.BUSY);
		}
    }
}
