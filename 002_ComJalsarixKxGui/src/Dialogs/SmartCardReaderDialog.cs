/*
 * Lists the smart card readers reported by the core, sorted and capped at eight, and lets the user
 * mount the selected one through a modal mount-in-progress dialog, unmount it, or simulate a card
 * removal and reinsertion. The bean must be handed in with SetSmartCardBean before the form
 * becomes visible, because the visibility handler uses it directly to read the current session and
 * card state and to register property-change listeners. Those listeners then feed session and
 * card-status changes into two small handler objects. Each handler combines the mount state with
 * either the chosen reader name or the card-inserted flag to decide whether its button is enabled.
 * Closing removes the same listeners and clears the bean reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.SmartCard;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Smart Card Reader dialog for the KX2 SmartCardGui.
    /// </summary>
    internal class SmartCardReaderDialog : Form
    {
        /// <summary>
        /// Supplies the list of available readers and is passed on to the mount dialog.
        /// </summary>
        private readonly ISmartCardCore _smartCardCore;
        /// <summary>
        /// Passed to the mount dialog, and used on unmount to clear the saved reader name.
        /// </summary>
        private readonly DevicePreferencesManager _devicePreferencesManager;

        /// <summary>
        /// Shows the reader name of the mounted session, or the none-selected text when there is no
        /// session.
        /// </summary>
        private readonly Label _selectedCardReader;
        private readonly ListBox _detectedCardReaders;
        private readonly Button _btnRefreshList;
        /// <summary>
        /// Not readonly: it is set from outside through SetSmartCardBean and set back to null by
        /// BtnCloseClick, which marks the listeners as already removed.
        /// </summary>
        private SmartCardBean _smartCardBean;
        private readonly Button _btnMount;
        private readonly Button _btnRemoveReinsert;
        private readonly Button _btnUnmount;
        /// <summary>
        /// Owns the Remove/Reinsert button's enabled state, so nothing else should set that
        /// button's Enabled directly.
        /// </summary>
        private readonly BtnRemoveReinsertHandler _btnRemoveReinsertHandler;
        /// <summary>
        /// Owns the Mount button's enabled state from the mount flag and the selected reader name.
        /// </summary>
        private readonly BtnMountHandler _btnMountHandler;

        public SmartCardReaderDialog(ISmartCardCore smartCardCore, DevicePreferencesManager devicePreferencesManager)
        {
            _smartCardCore = smartCardCore;
            _devicePreferencesManager = devicePreferencesManager;

            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Layout is suspended while the controls are built and resumed at the end of the
            // constructor.
            SuspendLayout();

            TableLayoutPanel mainTLP = new TableLayoutPanel();
            mainTLP.SuspendLayout();
            mainTLP.AutoSize = true;
            mainTLP.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainTLP.Padding = new Padding(9, 9, 9, 9);
            mainTLP.Margin = new Padding(0);
            mainTLP.ColumnCount = 1;
            // The four rows hold, in order, the selected reader, the detected list, the limitation
            // message and the button panel.
            mainTLP.RowCount = 4;
            mainTLP.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainTLP.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTLP.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTLP.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTLP.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            GroupBox selectedCardReaderGB = new GroupBox();
            selectedCardReaderGB.AutoSize = true;
            selectedCardReaderGB.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            selectedCardReaderGB.Dock = DockStyle.Fill;
            // Adds 3 pixels to the group box's default left, right and bottom padding, and keeps
            // its top padding.
            selectedCardReaderGB.Padding = new Padding(selectedCardReaderGB.Padding.Left + 3, selectedCardReaderGB.Padding.Top, selectedCardReaderGB.Padding.Right + 3, selectedCardReaderGB.Padding.Bottom + 3);
            selectedCardReaderGB.Text = KxGuiResources.SmartCardDlg_SelectedCardReader;
            _selectedCardReader = new Label();
            _selectedCardReader.Text = KxGuiResources.SmartCardDlg_NoneSelected;
            _selectedCardReader.AutoSize = true;
            _selectedCardReader.TextAlign = ContentAlignment.MiddleLeft;
            _selectedCardReader.Dock = DockStyle.Fill;
            selectedCardReaderGB.Controls.Add(_selectedCardReader);
            mainTLP.Controls.Add(selectedCardReaderGB, 0, 0);

            GroupBox detectedCardReadersTLP = new GroupBox();
            detectedCardReadersTLP.AutoSize = true;
            detectedCardReadersTLP.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            detectedCardReadersTLP.Dock = DockStyle.Fill;
            detectedCardReadersTLP.Padding = new Padding(detectedCardReadersTLP.Padding.Left + 3, detectedCardReadersTLP.Padding.Top, detectedCardReadersTLP.Padding.Right + 3, detectedCardReadersTLP.Padding.Bottom + 3);
            detectedCardReadersTLP.Text = KxGuiResources.SmartCardDlg_CardReadersDetected;
            // This list box always asks for a height of eight rows, which matches the eight-item
            // cap in LoadCardReaders.
            _detectedCardReaders = new FixedSizeListBox();
            _detectedCardReaders.AutoSize = true;
            _detectedCardReaders.Dock = DockStyle.Fill;
            // Each selection change passes the selected reader name to the mount handler, which
            // re-evaluates the Mount button.
            _detectedCardReaders.SelectedIndexChanged += DetectedCardReadersSelectedIndexChanged;
            detectedCardReadersTLP.Controls.Add(_detectedCardReaders);
            mainTLP.Controls.Add(detectedCardReadersTLP, 0, 1);

            Label limitationMessageLbl = new Label();
            limitationMessageLbl.Font = new Font(limitationMessageLbl.Font, FontStyle.Bold | FontStyle.Italic);
            limitationMessageLbl.ForeColor = ColorTranslator.FromHtml("#0000ff");
            limitationMessageLbl.Text = KxGuiResources.SmartCardDlg_LimitationMessage1;
            limitationMessageLbl.Text += Environment.NewLine + KxGuiResources.SmartCardDlg_LimitationMessage2;
            limitationMessageLbl.AutoSize = true;
            limitationMessageLbl.Margin = new Padding(3, 3, 3, 6);
            mainTLP.Controls.Add(limitationMessageLbl, 0, 2);

            FlowLayoutPanel btnPanel = new FlowLayoutPanel();
            btnPanel.WrapContents = false;
            btnPanel.AutoSize = true;
            btnPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btnPanel.Padding = Padding.Empty;
            btnPanel.Margin = Padding.Empty;
            btnPanel.SuspendLayout();

            _btnMount = new Button();
            _btnMount.Text = KxGuiResources.SmartCardDlg_Mount;
            _btnMount.AutoSize = true;
            // The handler keeps a reference to the button and the dialog, so it can read the bean,
            // core and preferences when it is clicked.
            _btnMountHandler = new BtnMountHandler(_btnMount, this);
            _btnMount.Click += _btnMountHandler.BtnMountClick;

            _btnRefreshList = new Button();
            _btnRefreshList.AutoSize = true;
            _btnRefreshList.Text = KxGuiResources.SmartCardDlg_RefreshList;
            _btnRefreshList.Click += BtnRefreshListClick;

            _btnRemoveReinsert = new Button();
            _btnRemoveReinsertHandler = new BtnRemoveReinsertHandler(_btnRemoveReinsert, this);
            _btnRemoveReinsert.Click += _btnRemoveReinsertHandler.BtnRemoveReinsertClick;
            _btnRemoveReinsert.AutoSize = true;
            _btnRemoveReinsert.Text = KxGuiResources.SmartCardDlg_RemoveReinsert;
            // Starts disabled; the handler enables it only once a session is mounted and a card is
            // reported inserted.
            _btnRemoveReinsert.Enabled = false;

            _btnUnmount = new Button();
            _btnUnmount.Click += BtnUnmountClick;
            _btnUnmount.AutoSize = true;
            _btnUnmount.Text = KxGuiResources.SmartCardDlg_Unmount;

            Button btnClose = new Button();
            btnClose.Click += BtnCloseClick;
            btnClose.AutoSize = true;
            btnClose.Text = KxGuiResources.Close;

            btnPanel.Controls.Add(_btnMount);
            btnPanel.Controls.Add(_btnRefreshList);
            btnPanel.Controls.Add(_btnRemoveReinsert);
            btnPanel.Controls.Add(_btnUnmount);
            btnPanel.Controls.Add(btnClose);
            Control[] btns = new Control[] {_btnMount, _btnRefreshList, _btnRemoveReinsert, _btnUnmount, btnClose};
            UIUtils.equalizeControls(btns);

            btnPanel.ResumeLayout();
            // Anchored to the right and bottom, so the buttons sit in the lower-right corner of
            // their row.
            btnPanel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            mainTLP.Controls.Add(btnPanel, 0, 3);
            mainTLP.Dock = DockStyle.Fill;
            mainTLP.ResumeLayout();
            this.Controls.Add(mainTLP);

            // Enter triggers Mount and Escape triggers the Close button.
            AcceptButton = _btnMount;
            CancelButton = btnClose;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            this.Text = KxGuiResources.SmartCardDlg_Title;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            // Resumes layout without forcing an immediate layout pass; the form lays out when it
            // is shown.
            ResumeLayout(false);

            // Listener registration waits until the form is visible, because the bean is only
            // supplied after construction.
            VisibleChanged += SmartCardReaderDialog_VisibleChanged;
            FormClosed += SmartCardReaderDialog_FormClosed;
        }

        /// <summary>
        /// Remove listeners when the dialog closes by any means.
        /// </summary>
        private void SmartCardReaderDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The null check skips cleanup when the Close button has already removed the listeners
            // and cleared the bean.
            if (_smartCardBean != null)
                BtnCloseClick(sender, e);
        }

        /// <summary>
        /// Remove listeners on close.
        /// </summary>
        void BtnCloseClick(object sender, EventArgs e)
        {
            // Removes exactly the event names and handlers registered in
            // SmartCardReaderDialog_VisibleChanged, and needs _smartCardBean to be non-null.
            _smartCardBean.RemovePropertyChangeListener("CARD_READER_SESSION", PropertyChangedMountUnmountEvents);
            _smartCardBean.RemovePropertyChangeListener("CARD_CARD_STATUS", PropertyChangedCardStateEvents);

            _smartCardBean.RemovePropertyChangeListener("QUIT_NOTIFICATION", PropertyChangedNotifications);
            _smartCardBean.RemovePropertyChangeListener("NOTIFICATION_FROM_SERVER", PropertyChangedNotifications);

            _smartCardBean.RemovePropertyChangeListener("DISCONNECTED", PropertyChangedSessionEvents);

            _smartCardBean.RemovePropertyChangeListener("NO_PROTO_SPPORTED", PropertyChangedCardAccessErrorEvents);

            // Clearing the reference makes the later FormClosed call a no-op.
            _smartCardBean = null;
        }

        /// <summary>
        /// Quit session.
        /// </summary>
        void BtnUnmountClick(object sender, EventArgs e)
        {
            _smartCardBean.QuitSession();
            // Passing null clears the reader name stored in device preferences.
            SmartCardMountInProgressDialog.SaveCardReaderName(null, _devicePreferencesManager);
        }

        /// <summary>
        /// Refresh list of available card readers
        /// </summary>
        void BtnRefreshListClick(object sender, EventArgs e)
        {
            LoadCardReaders();
        }

        /// <summary>
        /// Card reader selected change.
        /// </summary>
        void DetectedCardReadersSelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the mount handler then disables
            // Mount.
            _btnMountHandler.SetCardReaderName((String)_detectedCardReaders.SelectedItem);
        }

        /// <summary>
        /// On Show Do all the Listners registrations and Initializations.
        /// </summary>
        void SmartCardReaderDialog_VisibleChanged(object sender, EventArgs e)
        {
            // VisibleChanged also fires when the form is hidden; only the shown case loads readers
            // and registers listeners.
            if (Visible)
            {
                LoadCardReaders();

                // Each listener is added here and removed in BtnCloseClick; showing the dialog
                // again without closing it first would register the same handler twice.
                _smartCardBean.AddPropertyChangeListener("CARD_READER_SESSION", PropertyChangedMountUnmountEvents);
                // The listener only reports later changes, so the current session is applied right
                // away to set the buttons and label.
                enableDisableOnMountUnMount(_smartCardBean.GetSession());

                _smartCardBean.AddPropertyChangeListener("CARD_CARD_STATUS", PropertyChangedCardStateEvents);
                // Seeds the card-inserted flag with the current state for the same reason.
                _btnRemoveReinsertHandler.SetCardInserted(_smartCardBean.IsCardInserted());

                _smartCardBean.AddPropertyChangeListener("QUIT_NOTIFICATION", PropertyChangedNotifications);
                _smartCardBean.AddPropertyChangeListener("NOTIFICATION_FROM_SERVER", PropertyChangedNotifications);

                _smartCardBean.AddPropertyChangeListener("DISCONNECTED", PropertyChangedSessionEvents);

                //When there is an error trying to acquire a proper session
                _smartCardBean.AddPropertyChangeListener("NO_PROTO_SPPORTED", PropertyChangedCardAccessErrorEvents);

                // Focus goes to the reader list when it has entries, otherwise to Refresh so the
                // user can rescan.
                if (_detectedCardReaders.Items.Count > 0)
                    _detectedCardReaders.Select();
                else
                    _btnRefreshList.Select();
            }
        }

        /// <summary>
        /// Load Card Reader list.
        /// </summary>
        private void LoadCardReaders()
        {
            // The list is sorted with an ordinal comparison and only its first eight entries are
            // shown. For example, ten readers gives nDetected = 8, and the two last in ordinal
            // order are dropped.
            List<String> availableCardReaders = _smartCardCore.GetAvailableSmartCardReaders();
            availableCardReaders.Sort(StringComparer.Ordinal);
            int nDetected = availableCardReaders.Count > 8 ? 8 : availableCardReaders.Count;
            String[] detectedCardReadersStr = new String[nDetected];
            availableCardReaders.CopyTo(0, detectedCardReadersStr, 0, nDetected);

            _detectedCardReaders.Items.Clear();
            _detectedCardReaders.Items.AddRange(detectedCardReadersStr);

            // Selecting index 0 raises SelectedIndexChanged, which hands the first reader name to
            // the mount handler. With no readers, nothing is selected.
            if (availableCardReaders.Count > 0)
                _detectedCardReaders.SelectedIndex = 0;
        }

        /// <summary>
        /// Check and handle state changes in Mount/Unmount operations.
        /// </summary>
        private void PropertyChangedMountUnmountEvents(object sender, PropertyChangedEventArgs e0)
        {
            // The cast expects the bean to raise its PropertyChangedEventArgsWithValue subtype,
            // which carries the new value in NewVal.
            SmartCardBean.PropertyChangedEventArgsWithValue e1 = (SmartCardBean.PropertyChangedEventArgsWithValue)e0;
            // NewVal is the new session, and null means unmounted.
            if (e1.PropertyName.Equals("CARD_READER_SESSION"))
                enableDisableOnMountUnMount((ISmartCardReaderSession)e1.NewVal);
        }

        /// <summary>
        /// Check and handle state changes for Remove/Reinsert operations.
        /// </summary>
        private void PropertyChangedCardStateEvents(object sender, PropertyChangedEventArgs e0)
        {
            SmartCardBean.PropertyChangedEventArgsWithValue e1 = (SmartCardBean.PropertyChangedEventArgsWithValue)e0;
            // NewVal is a boxed Boolean telling whether a card is inserted.
            if (e1.PropertyName.Equals("CARD_CARD_STATUS"))
                enableDisableOnCardStatus((Boolean)e1.NewVal);
        }
        
        /// <summary>
        /// Check for Notification change events.
        /// </summary>
        private void PropertyChangedNotifications(object sender, PropertyChangedEventArgs e0)
        {
            SmartCardBean.PropertyChangedEventArgsWithValue e1 = (SmartCardBean.PropertyChangedEventArgsWithValue)e0;
            // One handler serves both notification names. It forwards the NotificationEvent to the
            // bean with this dialog as owner and its title as caption.
            if (e1.PropertyName.Equals("QUIT_NOTIFICATION") || e1.PropertyName.Equals("NOTIFICATION_FROM_SERVER"))
                _smartCardBean.NotificationReceived((NotificationEvent)e1.NewVal, this, this.Text);
        }

        /// <summary>
        /// Check for session state change events.
        /// </summary>
        private void PropertyChangedSessionEvents(object sender, PropertyChangedEventArgs e0)
        {
            SmartCardBean.PropertyChangedEventArgsWithValue e1 = (SmartCardBean.PropertyChangedEventArgsWithValue)e0;
            if (e1.PropertyName.Equals("DISCONNECTED"))
            {
                // A null cause shows nothing. An IOException is reported as a communication error,
                // and any other cause as an unknown error.
                Object cause = e1.NewVal;
                if (cause != null)
                {
                    if (cause is IOException)
                        _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.COMMUNICATION_ERROR_OCCURED, cause, this, this.Text);
                    else
                        _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.UNKNOWN_ERROR, cause, this, this.Text);
                }
            }
        }

        /// <summary>
        /// Check for card access protocol errors.
        /// </summary>
        private void PropertyChangedCardAccessErrorEvents(object sender, PropertyChangedEventArgs e0)
        {
            SmartCardBean.PropertyChangedEventArgsWithValue e1 = (SmartCardBean.PropertyChangedEventArgsWithValue)e0;
            // The protocol error carries no cause object, so null is passed.
            if (e1.PropertyName.Equals("NO_PROTO_SPPORTED"))
                _smartCardBean.ErrorOrMessage(SmartCardUIErrorCodes.NO_SUPPORTED_PROTOCOL, null, this, this.Text);
        }

        /// <summary>
        /// Check appropriate fields to be enabled/disabled based on whether the card is mounted and/or card insersion / removal state.
        /// </summary>
        private void enableDisableOnMountUnMount(ISmartCardReaderSession session)
        {
            // Mount state depends only on whether a session object exists.
            Boolean mounted = session != null;
            _btnUnmount.Enabled = mounted;
            _btnRemoveReinsertHandler.SetMounted(mounted);
            _btnMountHandler.SetMounted(mounted);
            if (mounted)
            {
                // While mounted, the label shows the bean's reader name rather than the list
                // selection.
                _selectedCardReader.Text = _smartCardBean.GetCardReaderName();
            }
            else
            {
                _selectedCardReader.Text = KxGuiResources.SmartCardDlg_NoneSelected;
                // Forces the card flag to false on unmount, so Remove/Reinsert is disabled even if
                // no card-status event follows.
                enableDisableOnCardStatus(false);
            }
        }

        /// <summary>
        /// Enables / Disables RemoveReinsert button depending on whether we are connected to the device and card is inserted/removed respectively.
        /// </summary>
        private void enableDisableOnCardStatus(Boolean inserted)
        {
            _btnRemoveReinsertHandler.SetCardInserted(inserted);
        }

        /// <summary>
        /// Update the active smart card bean.
        /// </summary>
        public void SetSmartCardBean(SmartCardBean smartCardBean)
        {
            // Must be called before the dialog is shown, since VisibleChanged dereferences this
            // field.
            _smartCardBean = smartCardBean;
        }

        /// <summary>
        /// Reset SmartCardBean state, ignoring any active smartcard session.
        /// </summary>
        public static void CleanState(SmartCardBean smartCardBean)
        {
            // Static and independent of any dialog instance. It clears the transient session and
            // reader name and resets the four listener groups on the given bean.
            smartCardBean.SetTransientSession(null);
            smartCardBean.SetCardReaderName(null);
            smartCardBean.ResetSmartCardReaderListener();
            smartCardBean.ResetNotificationListener();
            smartCardBean.ResetSmartCardSessionEventsListener();
            smartCardBean.ResetCardAccessErrorsListener();
        }

        #region Customized UI components
        /// <summary>
        /// Keeps the Remove/Reinsert button enabled only when both flags are true. For example,
        /// mounted = true with cardInserted = false leaves it disabled, and a later
        /// SetCardInserted(true) enables it.
        /// </summary>
        private class BtnRemoveReinsertHandler
        {
            private bool _mounted;
            private bool _cardInserted;
            private readonly Button _button;
            private readonly SmartCardReaderDialog _parent;
            public BtnRemoveReinsertHandler (Button button, SmartCardReaderDialog parent)
            {
                _button = button;
                _parent = parent;
            }

            internal void BtnRemoveReinsertClick(Object sender, EventArgs e)
            {
                // Acts on the bean's current session; the button is only enabled while a session
                // is mounted.
                _parent._smartCardBean.GetSession().SimulateRemoveAndReinsert();
            }

            public void SetMounted(bool mounted) { _mounted = mounted; EvaluateEnabled(); }
            public void SetCardInserted(bool cardInserted) { _cardInserted = cardInserted; EvaluateEnabled(); }
            private void EvaluateEnabled()
            {
                _button.Enabled = _mounted && _cardInserted;
            }
        }

        /// <summary>
        /// Enables Mount only when nothing is mounted and a reader name is set. For example, an
        /// unmounted state with "Reader A" selected enables it, and SetMounted(true) disables it
        /// again.
        /// </summary>
        private class BtnMountHandler
        {
            private bool _mounted;
            private string _cardReaderName;
            private readonly Button _button;
            private readonly SmartCardReaderDialog _parent;
            public BtnMountHandler(Button button, SmartCardReaderDialog parent)
            {
                _button = button;
                _parent = parent;

            }

            internal void BtnMountClick(Object sender, EventArgs e)
            {
                // The mount dialog receives the chosen reader name plus the parent's bean, core
                // and preferences manager, together with a false flag.
                SmartCardMountInProgressDialog smartCardMount = new SmartCardMountInProgressDialog(_cardReaderName,
                                                                                                   _parent._smartCardBean, _parent._smartCardCore,
                                                                                                   _parent._devicePreferencesManager, false);
                // ShowDialog blocks until the mount dialog closes. A form shown modally is not
                // disposed on close, so it is disposed explicitly here.
                smartCardMount.ShowDialog(_parent);
                smartCardMount.Dispose();
            }

            public void SetMounted(bool mounted) { _mounted = mounted; EvaluateEnbled(); }
            public void SetCardReaderName(string cardReaderName) { _cardReaderName = cardReaderName; EvaluateEnbled(); }
            private void EvaluateEnbled()
            {
                _button.Enabled = !_mounted && _cardReaderName != null;
            }
        }

        /// <summary>
        /// A list box whose preferred height is always eight rows, whatever the number of items.
        /// </summary>
        private class FixedSizeListBox : ListBox
        {
            public FixedSizeListBox()
            {
                HorizontalScrollbar = true;
                // IntegralHeight is off so the control keeps the computed height instead of
                // snapping it to whole rows.
                IntegralHeight = false;
            }

            public override Size GetPreferredSize(Size proposedSize)
            {
                Size size = base.GetPreferredSize(proposedSize);
                // The width comes from the base size. For example, ItemHeight 13 with margins of 3
                // and 3 gives 13 × 8 + 6 = 110, before the scrollbar height is added.
                size.Height = (ItemHeight * 8) + Margin.Top + Margin.Bottom;
                // Room for the horizontal scrollbar is reserved even when it is hidden, so a long
                // reader name never hides the eighth row.
                size.Height += SystemInformation.HorizontalScrollBarHeight; //grab the height of the horizontal scrollbar in case it shows
                return size;
            }
        }
        #endregion
    }
}
