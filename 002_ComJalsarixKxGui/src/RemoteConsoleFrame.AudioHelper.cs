/*
 * Manages audio for the remote console window. AudioHelper decides whether the audio menu item is
 * enabled and puts the reason into its tooltip when it is not. ConnectAudioAction connects or
 * disconnects audio through the audio core and reacts to the core's Connected and Disconnected
 * events by updating the toolbar button, menu text, settings item, smart card helper and VM menu.
 * GetAudioBean builds the connection parameters once and refreshes the storage index and session
 * id on each call. AudioSettingsAction opens a settings dialog that reuses the bean that
 * ConnectAudioAction created.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.RcCore;
using log4net;

namespace Com.Jalsarix.KxGui
{
  public partial class RemoteConsoleFrame : Form, IHelpWindowOwner
  {

    private partial class AudioHelper : AdditionalVmHelper
    {
      /// <summary>
      /// Default instance built with null, so EvaluateEnabled and GetAudioBean can call it before
      /// SetAudioIndexHelper supplies a real one.
      /// </summary>
      private AudioIndexHelper _audioIndexHelper = new AudioIndexHelper(null);

      /// <summary>
      /// The empty handler means ToolTipChanged can be raised without a null check even when no one
      /// has subscribed.
      /// </summary>
      protected internal event ToolTipChangedHandler ToolTipChanged = (b) => { };

      public AudioHelper(ToolStripMenuItem menuItem, RcCore.RcCore rcCore, RemoteConsoleFrame parent) : base(rcCore, parent)
      {
        _menuItem = menuItem;
        // The core comes from the parent at construction and may be null, which EvaluateEnabled
        // checks before enabling the item.
        _audioCore = _parent.AudioApiCore;
      }

      public void SetAudioIndexHelper(AudioIndexHelper audioIndexHelper)
      {
        _audioIndexHelper = audioIndexHelper;
        // Audio availability depends on the index helper, so the menu state is recomputed as soon
        // as it changes.
        EvaluateEnabled();
      }

      public AudioIndexHelper AudioIndexHelper
      {
        get { return _audioIndexHelper; }
      }

      /// <summary>
      /// Counts the connected media among local mass storage, CD ISO and smart card, and reports
      /// true when at least two are connected. For example, ISO plus smart card gives a count of 2,
      /// which returns true.
      /// </summary>
      private Boolean IsBothVMMounted()
      {
        int count = 0;
        if (LocalMSConnected) count++;
        if (CdIsoConnected) count++;
        if (_parent.IsSmartCardConnected()) count++;
        return count >= 2;
      }

      public override void EvaluateEnabled()
      {
        // Every condition must hold. HDMI audio support replaces the group of checks for VM port
        // type, audio index availability and fewer than two mounted media.
        _menuItem.Enabled = IsSwitchCompleted() &&
                            _audioCore != null &&
                            AudioDevice.AudioDevicesAvailable &&
                            _rcCore.IsFeatureLicensed("audio") &&
                            (_rcCore.IsHdmiAudioSupported() || (_kvmPort.VmPortType && _audioIndexHelper.IsAudioAvailable() && ! IsBothVMMounted())) &&
                            _kvmPort.KvmPermission == RcCore.KvmPort.KvmPermissions.CONTROL &&
                            _parent.IsTopLeft;

        // A reason is given only once the switch has completed. The first matching check wins, in
        // this order: license, devices, VM port, permission, mounted media, top-left. If none
        // matches, the tooltip is an empty string.
        if (IsSwitchCompleted() && ! _menuItem.Enabled)
        {
          string msg = "";
          if (! _rcCore.IsFeatureLicensed("audio"))
          {
            msg = KxGuiResources.License_NoAudio;
          }
          else if (! AudioDevice.AudioDevicesAvailable)
          {
            msg = KxGuiResources.Audio_Menu_NoDevices;
          }
          else if (!_kvmPort.VmPortType || ! _audioIndexHelper.IsAudioAvailable())
          {
            // The KX4 CIM type selects its own message text, and the port name is formatted into
            // either text.
            string part1 = string.Format("KX4".Equals(_kvmPort.CimType) ? KxGuiResources.Audio_Menu_NotA_VM_CIM_KX4 : KxGuiResources.Audio_Menu_NotA_VM_CIM, _kvmPort.PortName);
            string part2 = KxGuiResources.Audio_Menu_Contact_SysAdm;
            msg = part1 + Environment.NewLine + part2;
          }
          else if (_kvmPort.KvmPermission != RcCore.KvmPort.KvmPermissions.CONTROL)
          {
            msg = string.Format(KxGuiResources.Audio_Menu_Perms_Denied, _kvmPort.PortName);
          }
          else if (IsBothVMMounted())
          {
            string part1 = KxGuiResources.Audio_Menu_Both_VM_Connected1;
            string part2 = KxGuiResources.Audio_Menu_Both_VM_Connected2;
            msg = part1 + Environment.NewLine + part2;
          }
          else if (!_parent.IsTopLeft)
          {
            msg = KxGuiResources.Audio_Menu_Not_Top_Left;
          }

          Logger.Info("AudioMenu is disabled because of - " + msg);

          _menuItem.ToolTipText = msg;
        }
        else
        {
          _menuItem.ToolTipText = null;
        }
        // Raised on every evaluation, with null when the item is enabled or the switch has not
        // completed.
        ToolTipChanged(_menuItem.ToolTipText);
      }
    }

    /// <summary>
    /// Connects and disconnects audio for the menu and toolbar. It subscribes to the core's events
    /// on construction, and Dispose must run to detach them.
    /// </summary>
    private class ConnectAudioAction : IDisposable, AudioErrorsAndMessageHandler
    {
      private RemoteConsoleFrame _parent;
      private AudioCore.AudioCore _audioCore;
      internal AudioBean _audioBean;
      private AudioHelper _audioHelper;
      /// <summary>
      /// Follows the core's Connected and Disconnected events rather than the user's request.
      /// </summary>
      public Boolean Connected { get; private set; }

      public ConnectAudioAction(AudioHelper audioHelper, RemoteConsoleFrame parent)
      {
        _parent = parent;
        _audioHelper = audioHelper;
        _audioCore = parent.AudioApiCore;
        _audioCore.Connected += AudioConnected;
        _audioCore.Disconnected += AudioDisconnected;
      }

      public void Dispose()
      {
        _audioCore.Connected -= AudioConnected;
        _audioCore.Disconnected -= AudioDisconnected;
      }

      private void AudioDisconnected(object sender, bool disconnectedlocally, Exception e)
      {
        // The message box appears only when a live connection dropped for a reason not started on
        // this side. A repeated Disconnected event after Connected is already false shows nothing.
        if (Connected && !disconnectedlocally)
        {
          MsgBox.Show(_parent, string.Format(KxGuiResources.Audio_DisconnectedText, _parent._portName), KxGuiResources.Audio_DisconnectedTitle, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
        Connected = false;
        // Removes the notification handler that AudioConnected attached, so handlers do not pile
        // up across reconnects.
        _audioCore.ReceivedNotification -= ReceivedAudioNotification;
        ToggleMenu(false);
        // Audio state feeds into the smart card and VM menu checks, so both are evaluated again.
        _parent._smartCardHelper.EvaluateEnabled();
        _parent.UpdateVMMenu();
      }

      private void AudioConnected(object sender)
      {
        Connected = true;
        _audioCore.ReceivedNotification += ReceivedAudioNotification;
        ToggleMenu(true);
        _parent._smartCardHelper.EvaluateEnabled();
        _parent.UpdateVMMenu();
      }

      private void ReceivedAudioNotification(object sender, Com.Jalsarix.Core.NotificationEvent evt)
      {
        NotificationReceived(_parent, evt);
        // The notification is shown first. A quit or an error then ends the session, which in turn
        // raises the core's Disconnected event.
        if (evt.IsQuit() || evt.IsError())
        {
          _audioCore.Disconnect();
        }
      }

      private void ConnectAudio()
      {
        if (_audioCore == null)
        {
          return;
        }
        // For each of speaker and microphone, the format of that connected device is preferred,
        // then the HDMI audio format. If neither applies, the index stays null.
        string audioIndex = null;
        string micIndex = null;
        AudioStatus statusSpeaker = _parent.RcApiCore.GetSpeakerStatus();
        if (statusSpeaker.Connected)
        {
          audioIndex = statusSpeaker.Format;
        }
        else if (_parent.RcApiCore.IsHdmiAudioSupported())
        {
          audioIndex = _parent.RcApiCore.GetHdmiAudioFormat();
        }
        AudioStatus statusMicroPhone = _parent.RcApiCore.GetMicrophoneStatus();
        if (statusMicroPhone.Connected)
        {
          micIndex = statusMicroPhone.Format;
        }
        else if (_parent.RcApiCore.IsHdmiAudioSupported())
        {
          micIndex = _parent.RcApiCore.GetHdmiAudioFormat();
        }

        // Any exception from building or showing the dialog is swallowed, so a failed connect
        // leaves the frame running.
        try {
          using (AudioDialog dlg = new AudioDialog(_audioCore, GetAudioBean(), audioIndex, micIndex, Logger, _parent, _parent._devicePreferencesManager)) {
            dlg.ShowDialog(_parent);
          }
        } catch {
        }
      }

      internal void DisconnectAudio(bool interactive)
      {
        // Interactive calls ask for confirmation first; answering No returns before anything is
        // disconnected.
        if (interactive && MsgBox.Show(_parent, KxGuiResources.Audio_ConfirmDisconnectMessage, KxGuiResources.Audio_ConfirmDisconnectTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
        {
          return;
        }
        if (_audioCore != null)
        {
          _audioCore.Disconnect();
        }
        if (interactive)
        {
          // Only a user-driven disconnect stores auto-connect as false and confirms success to the
          // user.
          AudioDialog.SaveFalseAsAutoConnectAudio(_parent._devicePreferencesManager);
          MsgBox.Show(_parent, KxGuiResources.Audio_DisconnectSuccessfulMessage, KxGuiResources.Audio_ConfirmDisconnectTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }

      public void ConnectAudioClicked(object sender, EventArgs e)
      {
        // One click handler serves both directions: a click disconnects when connected and opens
        // the connect dialog otherwise.
        if (Connected)
        {
          DisconnectAudio(true);
          return;
        }
        ConnectAudio();
      }

      private void ToggleMenu(bool connected)
      {
        _parent._audioButton.Checked = connected;
        _parent._audioButton.ToolTipText = connected ? KxGuiResources.Audio_DisconnectAudio : KxGuiResources.Audio_ConnectAudio;
        _parent._audioMenuItem.Text = connected ? KxGuiResources.Audio_DisconnectAudio : KxGuiResources.Audio_ConnectAudio;
        _parent._audioSettingsMenuItem.Enabled = connected;
      }

      public void ErrorMessage(Form parent, string msg)
      {
        MsgBox.Show(parent, msg, KxGuiResources.NOTIFICATION_TITLE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }

      public void NotificationReceived(Form parent, Com.Jalsarix.Core.NotificationEvent evt)
      {
        NotificationPopup.ShowNotificationEvent(parent, evt, _parent.KvmPort.PortName);
      }

      internal AudioBean GetAudioBean()
      {
        // The bean is created once and reused. Host, port, SSL, session and proxy values are
        // therefore fixed by the first call.
        if (_audioBean == null)
        {
          _audioBean = new AudioBean(_parent._deviceConnectionParams.Host,
                                    _parent._deviceConnectionParams.TcpPort,
                                    _parent._deviceConnectionParams.Ssl,
                                    _parent._deviceConnectionParams.GetRdmSession(_parent._kvmPort.UniquePortId),
                                    _parent._deviceConnectionParams.GetProxyConnectionIdVM(_parent._kvmPort.UniquePortId),
                                    _parent._deviceConnectionParams.ProxyUseSsl,
                                    _parent._deviceConnectionParams.EricKey,
                                    this);
        }

        // The index defaults to -1. It becomes 255 when HDMI audio is supported, and otherwise
        // comes from the index helper when audio is available. With no HDMI support and no audio
        // available, it stays -1.
        int msIndex = -1;
        if (_parent.RcApiCore.IsHdmiAudioSupported())
        {
          msIndex = 255;
        }
        else if (_audioHelper.AudioIndexHelper.IsAudioAvailable())
        {
          int msMsIndex = -1;
          // The smart card's own index is passed only when its bean exists; otherwise it stays -1.
          if (_parent._selectCardReaderAction._smartCardBean != null)
          {
            msMsIndex = _parent._selectCardReaderAction._smartCardBean.GetMsindex();
          }
          msIndex = _audioHelper.AudioIndexHelper.GetAudioIndex(_audioHelper.LocalMSConnected, _audioHelper.CdIsoConnected, _parent._selectCardReaderAction.Connected, _parent._localMsIndex, _parent._cdIsoMsIndex, msMsIndex);
        }
        _audioBean.MsIndex = msIndex;
        // The index and session id are refreshed on every call, even when the cached bean is
        // reused.
        _audioBean.RfbSessionId = _parent._rfbSessionId;
        return _audioBean;
      }
    }

    /// <summary>
    /// Opens the audio settings dialog for the connected session.
    /// </summary>
    private class AudioSettingsAction : IDisposable
    {
      private RemoteConsoleFrame _parent;
      private AudioSettingsDialog dlg;

      public AudioSettingsAction(RemoteConsoleFrame parent)
      {
        _parent = parent;
      }

      public void AudioSettingsClicked(object sender, EventArgs eventArgs)
      {
        if (_parent._audioCore == null)
        {
          return;
        }
        // The dialog is created on the first click, then reused and shown modally each time after
        // that. Dispose releases it.
        if (dlg == null)
        {
          dlg = new AudioSettingsDialog(_parent._audioCore, _parent._connectAudioAction._audioBean, _parent._devicePreferencesManager);
        }
        dlg.ShowDialog(_parent);
      }

      public void Dispose()
      {
        if (dlg != null)
        {
          dlg.Dispose();
        }
      }
    }

    public delegate void BoolPropertyNotifier(bool value);

    public delegate void GenericEventHandler();

  }
}
