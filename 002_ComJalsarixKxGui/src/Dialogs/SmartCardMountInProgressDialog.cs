/*
 * Mounts a smart card reader session for one named reader and shows its progress, reporting
 * results through the shared SmartCardBean. OK or StartMounting checks that the reader still
 * exists, creates a session, stores it as the bean's transient session and starts it through an
 * asynchronous delegate; exceptions from that start come back on the owner's UI thread in
 * HandleMountErrors. The bean's property notifications, subscribed on Load and removed on Dispose,
 * drive the rest. A mount promotes the transient session and may save the reader for auto-mount,
 * while disconnect, quit or reader-status events close the dialog and report. A FormClosing
 * handler refuses ordinary closing, so the code closes through CloseDialog. In autoMode the
 * auto-mount checkbox is never created.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Helpers;
using System.ComponentModel;

using SmartCardReaderListener     = Com.Jalsarix.SmartCard.ISmartCardReaderListener;
using CardAccessErrorsListener    = Com.Jalsarix.SmartCard.ICardAccessErrorsListener;
using SmartCardReaderSessionEvent = Com.Jalsarix.SmartCard.ISmartCardSessionEventsListener;
using NotificationHandler         = Com.Jalsarix.Core.NotificationHandler;
using NotificationEvent           = Com.Jalsarix.Core.NotificationEvent;
using SmartCardReaderSession      = Com.Jalsarix.SmartCard.ISmartCardReaderSession;
using Form                        = System.Windows.Forms.Form;
using UIUtils           = Com.Jalsarix.KxGui.UIUtils;
using System.IO;
using System.Drawing;
using Com.Jalsarix.SmartCard;
using Com.Jalsarix.KxGui.Preferences;

namespace Com.Jalsarix.KxGui.Dialogs
{
    internal class SmartCardMountInProgressDialog: Form {

        /// <summary>
        /// When true, _autoMountChk is never created and stays null, so every use of the checkbox
        /// is guarded by !_autoMode.
        /// </summary>
        private Boolean _autoMode;
        private Button _btnOk;
        private CheckBox _autoMountChk;
        private ProgressBar _progressBar;
        private String _cardReaderName;
        private SmartCardBean _smartCardBean;
        /// <summary>
        /// Set by Cancel once mounting has started; it suppresses error reports from the mount that
        /// fails as a result of the cancellation.
        /// </summary>
        private Boolean _cancelled = false;
        /// <summary>
        /// Set just before the asynchronous start; Cancel only cancels the session and cleans bean
        /// state when this is true.
        /// </summary>
        private Boolean _startedMounting = false;
        private ISmartCardCore _smartCardCore;
        private DevicePreferencesManager _devicePreferencesManager;
        
        public SmartCardMountInProgressDialog(String cardReaderName, SmartCardBean smartCardBean, ISmartCardCore smartCardCore, DevicePreferencesManager devicePreferencesManager, Boolean autoMode)
            : base() {
            
            _autoMode = autoMode;
            _cardReaderName = cardReaderName;
            _smartCardBean = smartCardBean;
            _smartCardCore = smartCardCore;
            _devicePreferencesManager = devicePreferencesManager;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterParent;
            
            SuspendLayout();
            TableLayoutPanel promptPanel = new TableLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(9, 9, 9, 3),
                Margin = new Padding(0),
                BorderStyle = BorderStyle.FixedSingle,
                ColumnCount = 1,
                RowCount = 3,
            };
            // One full-width column with three auto-sized rows; the third row stays empty in auto
            // mode.
            promptPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            promptPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            promptPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            promptPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            promptPanel.SuspendLayout();
            Label _promptLabel = new Label() {
                Text = KxGuiResources.SmartCard_Progress_Label,
                AutoSize = true,
            };
            promptPanel.Controls.Add(_promptLabel, 0, 0);
            _promptLabel.TextAlign = ContentAlignment.MiddleLeft;
            _promptLabel.Dock = DockStyle.Fill;
            _progressBar = new ProgressBar() {
                AutoSize = true,
            };
            promptPanel.Controls.Add(_progressBar, 0, 1);
            _progressBar.Dock = DockStyle.Fill;
            if (!_autoMode) {
                _autoMountChk = new CheckBox() {
                    Text = KxGuiResources.SmartCard_Progress_AutoMount,
                    AutoSize = true,
                };
                _autoMountChk.Dock = DockStyle.Fill;
                promptPanel.Controls.Add(_autoMountChk, 0, 2);
            }
            promptPanel.Dock = DockStyle.Fill;
            promptPanel.ResumeLayout();            

            FlowLayoutPanel flowLayout = new FlowLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(9, 3, 9, 9),
                Margin = new Padding(0),
            };
            flowLayout.SuspendLayout();
            _btnOk = new Button() {
                Text = KxGuiResources.OK,
                AutoSize = true
            };
            _btnOk.Click += BtnOkClick;
            Button btnCancel = new Button() {
                AutoSize = true,
                Text = KxGuiResources.Cancel,
            };
            btnCancel.Click += BtnCancelClick;
            flowLayout.Controls.Add(_btnOk);
            flowLayout.Controls.Add(btnCancel);
            UIUtils.equalizeControls(_btnOk, btnCancel);
            flowLayout.ResumeLayout();

            TableLayoutPanel mainPanel = new TableLayoutPanel() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 1,
                RowCount = 2,
            };
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(promptPanel, 0, 0);
            mainPanel.Controls.Add(flowLayout, 0, 1);
            flowLayout.Anchor = AnchorStyles.Right;
            mainPanel.ResumeLayout();
            mainPanel.BorderStyle = BorderStyle.FixedSingle;
            
            Controls.Add(mainPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AcceptButton = _btnOk;
            MaximizeBox = false;
            MinimizeBox = false;
            // String.Format inserts cardReaderName into the title format from resources.
            Text = String.Format(KxGuiResources.SmartCard_Progress_Title, cardReaderName);
            Padding = new Padding(0);
            ResumeLayout(false);

            // While attached, this handler vetoes every close, including the title-bar close
            // button.
            FormClosing += SmartCardMountInProgressDialog_FormClosing;
            Load += SmartCardMountInProgressDialog_Load;
        }

        private void SmartCardMountInProgressDialog_Load(object sender, EventArgs e) {
            // For a 1920-pixel working area, minWidth is (int)(1920 * 0.3) = 576; a form
            // auto-sized to 400 pixels is widened to 576, and its saved height is reapplied after
            // AutoSize is turned off.
            int minWidth = (int) (Screen.FromControl(this).WorkingArea.Width * 0.3);
            int originalHeight = Height;
            if (Width < minWidth) {
                this.AutoSize = false;
                Width = minWidth;
                Height = originalHeight;
            }

            // Subscribing here and not in the constructor ties the listeners to the shown form;
            // Dispose removes these same four name and handler pairs, and DISCONNECTED and
            // CARD_READER_MOUNTED share one handler.
            _smartCardBean.AddPropertyChangeListener("QUIT_NOTIFICATION", PropertyChangedNotifications);
            _smartCardBean.AddPropertyChangeListener("DISCONNECTED", PropertyChangedSessionEvents);
            _smartCardBean.AddPropertyChangeListener("CARD_READER_STATUS", PropertyChangedCardStatus);
            _smartCardBean.AddPropertyChangeListener("CARD_READER_MOUNTED", PropertyChangedSessionEvents);
        }

        /// <summary>
        /// The IsDisposed check keeps the listeners from being removed and the base dispose from
        /// running a second time; listeners are removed only when disposing is true.
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            if (IsDisposed == false) {
                if (disposing == true) {
                    _smartCardBean.RemovePropertyChangeListener("CARD_READER_STATUS", PropertyChangedCardStatus);
                    _smartCardBean.RemovePropertyChangeListener("QUIT_NOTIFICATION", PropertyChangedNotifications);
                    _smartCardBean.RemovePropertyChangeListener("CARD_READER_MOUNTED", PropertyChangedSessionEvents);
                    _smartCardBean.RemovePropertyChangeListener("DISCONNECTED", PropertyChangedSessionEvents);
                }
                base.Dispose(disposing);
            }
        }
        
        private void PropertyChangedCardStatus(object sender, PropertyChangedEventArgs e) {
            // The cast requires the bean to raise this subtype; any other event args type throws
            // InvalidCastException here.
            SmartCardBean.PropertyChangedEventArgsWithValue statusArgs = (SmartCardBean.PropertyChangedEventArgsWithValue)e;
            // Any CARD_READER_STATUS change is treated as the reader being missing; the new value
            // is not inspected.
            if (statusArgs.PropertyName.Equals("CARD_READER_STATUS")) {
                NotifyCardReaderNotExisting();
            }
        }

        private void NotifyCardReaderNotExisting() {
            // Owner is captured before closing so the error message is still parented to the
            // window that opened the dialog.
            Form dialogOwner = Owner;
            CloseDialog();
            // HandleMountFailure clears the saved reader name only in auto mode.
            HandleMountFailure();
            _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.CARD_READER_DOES_NOT_EXIST, null, dialogOwner, Text);
        }

        private void PropertyChangedNotifications(object sender, PropertyChangedEventArgs e) {
            SmartCardBean.PropertyChangedEventArgsWithValue notificationArgs = (SmartCardBean.PropertyChangedEventArgsWithValue)e;
            Form dialogOwner = Owner;
                
            if(notificationArgs.PropertyName.Equals("QUIT_NOTIFICATION")) {
                // The dialog closes first, and then the notification is passed on; NewVal must be
                // a NotificationEvent for the cast to succeed.
                CloseDialog();
                _smartCardBean.NotificationReceived((NotificationEvent)notificationArgs.NewVal, dialogOwner, Text);
            }
        }

        private void PropertyChangedSessionEvents(object sender, PropertyChangedEventArgs e) {
            SmartCardBean.PropertyChangedEventArgsWithValue sessionArgs = (SmartCardBean.PropertyChangedEventArgsWithValue) e;
            Form dialogOwner = Owner;
            if (sessionArgs.PropertyName.Equals("CARD_READER_MOUNTED")) {
                // The transient session becomes the bean's session only once the mount is
                // confirmed.
                _smartCardBean.SetSession(_smartCardBean.GetTransientSession());
                if (!_autoMode) {
                    DevicePreferences preferences = _devicePreferencesManager.DevicePreferences;
                    // In manual mode, a checked box saves the reader name; an unchecked box clears
                    // a stored name, and when no name is stored nothing is persisted.
                    if (_autoMountChk.Checked) {
                        // The bean's reader name was set to _cardReaderName in BtnOkClick before
                        // the session started.
                        SaveCardReaderName(_smartCardBean.GetCardReaderName(), _devicePreferencesManager);
                    }
                    else if (preferences.SmartCardReaderName != null) {
                        SaveCardReaderName(null, _devicePreferencesManager);
                    }
                }                
                CloseDialog();
            } else if (sessionArgs.PropertyName.Equals("DISCONNECTED")) {
                CloseDialog();
                // NewVal carries the exception that ended the session; null means a plain
                // disconnect, which closes the dialog without any message.
                Object hadException = sessionArgs.NewVal;
                if (hadException != null) {
                    if (hadException is IOException) {
                        _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.COMMUNICATION_ERROR_OCCURED, hadException, dialogOwner, Text);
                    } else {
                        _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.UNKNOWN_ERROR, hadException, dialogOwner, Text);
                    }                    
                }
            }
        }

        private void BtnCancelClick(object sender, EventArgs e) {
            // Before mounting starts, Cancel only closes; afterwards _cancelled is set before
            // CancelSession so that HandleMountErrors ignores the failure that follows.
            if (_startedMounting) {
                _cancelled = true;
                _smartCardBean.CancelSession();
                SmartCardReaderDialog.CleanState(_smartCardBean);
            }
            CloseDialog();
        }
        
        private static void SmartCardMountInProgressDialog_FormClosing(object sender, FormClosingEventArgs e) {
            // Static and stateless, it refuses every close request; CloseDialog detaches it first.
            e.Cancel = true;
        }

        private void BtnOkClick(object sender, EventArgs e) {
        
            // The reader list is checked again right before mounting; if the reader is gone, the
            // dialog reports it and returns without disabling anything.
            if (!_smartCardCore.GetAvailableSmartCardReaders().Contains(_cardReaderName)) {
                NotifyCardReaderNotExisting();
                return;
            }
            // sender must be a Button; StartMounting passes _btnOk.
            Button okBtn = (Button) sender;
            // Disabling OK stops a second session from being started while the first is mounting.
            okBtn.Enabled = false;
            _smartCardBean.SetCardReaderName(_cardReaderName);
            _progressBar.Style = ProgressBarStyle.Marquee;
            if (!_autoMode) {
                _autoMountChk.Enabled = false;
            }
            SmartCardReaderSession session;
            // Which factory method is used depends on whether the bean holds an RDM session; both
            // receive the same host, port, SSL mode, ids, owner and tag.
            if (_smartCardBean.GetRdmSession() != null) {
                session = _smartCardCore.CreateCardReaderSessionWithRdmSessionId(_cardReaderName, _smartCardBean.GetHost(), _smartCardBean.GetPort(), _smartCardBean.IsSslMode(), _smartCardBean.GetRfbSessionId(), _smartCardBean.GetMsindex(), _smartCardBean.GetRdmSession(), Owner, _smartCardBean.GetTag());
            } else {
                session = _smartCardCore.CreateCardReaderSessionWithEricKey(_cardReaderName, _smartCardBean.GetHost(), _smartCardBean.GetPort(), _smartCardBean.IsSslMode(), _smartCardBean.GetRfbSessionId(), _smartCardBean.GetMsindex(), _smartCardBean.GetEricKey(), Owner, _smartCardBean.GetTag());            
            }
            // Stored as transient; PropertyChangedSessionEvents promotes it when
            // CARD_READER_MOUNTED arrives.
            _smartCardBean.SetTransientSession(session);
            AsyncMount mount = new AsyncMount(Mount);
            // Set before BeginInvoke so that a Cancel right after the start already cancels the
            // session.
            _startedMounting = true;
            // Delegate BeginInvoke runs Mount on a thread-pool thread, a .NET Framework feature.
            // The completion callback also runs there, so it marshals HandleMountErrors onto the
            // owner's UI thread with Control.BeginInvoke. That needs Owner, passed as the async
            // state, to be a non-null Control.
            mount.BeginInvoke(session, _smartCardBean.GetNewSmartCardReaderListener(session), _smartCardBean.GetNewCardAccessErrorsListener(session), _smartCardBean.GetNewNotificationListener(session), _smartCardBean.GetNewSmartCardSessionEventsListener(session), delegate(IAsyncResult result) {
                AsyncCallback handleErrors = HandleMountErrors;
                ((Control)result.AsyncState).BeginInvoke(handleErrors, result);
            }, Owner);
        }

        /// <summary>
        /// The signature mirrors Mount, so BeginInvoke takes these five arguments plus the callback
        /// and the state.
        /// </summary>
        private delegate void AsyncMount(SmartCardReaderSession session, SmartCardReaderListener scrl, CardAccessErrorsListener cael, NotificationHandler.ReceivedNotificationHandler nl, SmartCardReaderSessionEvent ssel);

        private void HandleMountErrors(IAsyncResult result) {
            // The result from delegate BeginInvoke is a remoting AsyncResult, whose AsyncDelegate
            // returns the delegate needed for EndInvoke.
            AsyncMount mount = (AsyncMount) ((System.Runtime.Remoting.Messaging.AsyncResult) result).AsyncDelegate;
            Form dialogOwner = Owner;
            try {
                // EndInvoke rethrows whatever session.Start threw; on success nothing happens
                // here, and closing is left to the CARD_READER_MOUNTED notification.
                mount.EndInvoke(result);
            } catch (Com.Jalsarix.SmartCard.SmartCardIncompatibleProtoException e) {
                if (!_cancelled) {
                    CloseDialog();
                    SmartCardReaderDialog.CleanState(_smartCardBean);
                    _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.INCOMPATIBLE_VERSION_OF_DEVICE_PROTOCOL, e, dialogOwner, Text);
                }
            } catch (IOException e) {
                if (!_cancelled) {
                    CloseDialog();
                    SmartCardReaderDialog.CleanState(_smartCardBean);
                    _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.COMMUNICATION_ERROR_OCCURED, e, dialogOwner, Text);
                }
            } catch (Exception e) {
                if (!_cancelled) {
                    CloseDialog();
                    SmartCardReaderDialog.CleanState(_smartCardBean);
                    _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.UNKNOWN_ERROR, e, dialogOwner, Text);
                }
            }
        }

        private void HandleMountFailure() {
            if (_autoMode) {
                SaveCardReaderName(null, _devicePreferencesManager);
            }
        }

        public static void Mount(SmartCardReaderSession session, SmartCardReaderListener scrl, CardAccessErrorsListener cael, NotificationHandler.ReceivedNotificationHandler nl, SmartCardReaderSessionEvent ssel) {
            // Runs on the worker thread; any exception surfaces later through EndInvoke in
            // HandleMountErrors.
            session.Start(scrl, cael, nl, ssel);
        }
        
        /// <summary>
        /// Rebuilds the preferences by copying every other field and replacing only the reader
        /// name, with null clearing it; a field added to DevicePreferences must also be passed
        /// here, or it will not carry over into the saved preferences.
        /// </summary>
        internal static void SaveCardReaderName(String cardReaderName, DevicePreferencesManager manager) {
            DevicePreferences existing = manager.DevicePreferences;
            manager.PersistDevicePreferences(
                new DevicePreferences(existing.ColorDepth, existing.Smoothing, 
                                      existing.ConnectionSpeed, existing.ColorSubsampling,
                                      existing.PreferredConnectionType, existing.NoiseFilter,
                                      cardReaderName, existing.IpAddress, existing.Description,
                                      existing.DnsName, existing.ProductType, existing.Port, existing.AutoConnectAudio, existing.ConnectPlaybackDevice,
                                      existing.PlaybackDevice, existing.PlaybackFormat, existing.PlaybackBufferSize, existing.ConnectCaptureDevice, 
                                      existing.CaptureDevice, existing.CaptureFormat, existing.CaptureBufferSize)
                );
        }

        public void StartMounting() {
            // Starts mounting in code with the same checks and UI changes as clicking OK; the null
            // event args are not used.
            BtnOkClick(_btnOk, null);
        }

        /// <summary>
        /// Every code path that ends the dialog uses this method, because the FormClosing handler
        /// would otherwise veto the close.
        /// </summary>
        private void CloseDialog() {
            /* prevent hooked closing listener from kicking in */
            this.FormClosing -= SmartCardMountInProgressDialog_FormClosing;
            this.Close();
        }
    }
}
