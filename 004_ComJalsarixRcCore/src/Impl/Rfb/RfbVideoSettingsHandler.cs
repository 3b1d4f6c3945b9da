namespace Com.Jalsarix.RcCore.Impl.Rfb
{
  /// <summary>
  /// Base for video settings handlers. The request types are shared, and each subclass builds its
  /// own setting messages.
  /// </summary>
  abstract class RfbVideoSettingsHandler
  {
    public RfbVideoSettingsHandler(RfbHandler rfbHandler)
    {
      this.rfbHandler = rfbHandler;
    }

    /// <summary>
    /// Stores a copy made by the copy constructor, so later changes by the caller do not alter what
    /// is kept as the last settings.
    /// </summary>
    public void SetLastVideoSettings(VideoSettings videoSettings)
    {
      lastVideoSettings = new VideoSettings(videoSettings);
    }

    /// <summary>
    /// Request value 1 starts automatic updates of the video settings; value 2 stops them.
    /// </summary>
    public void RequestVideoSettingsUpdates()
    {
      rfbHandler.WriteVideoSettingsRequest(1u);
    }

    /// <summary>
    /// Request the KVM manager to stop automatic video setting updates.
    /// </summary>
    public void StopVideoSettingsUpdates()
    {
      rfbHandler.WriteVideoSettingsRequest(2u);
    }

    /// <summary>
    /// Sets specific video settings.
    /// </summary>
    /// <param name="settings">New video settings.</param>
    public abstract void SetVideoSettings(VideoSettings settings);

    /// <summary>
    /// Requests an automatic video sensing.
    /// </summary>
    public abstract void RequestVideoAutoSense();

    /// <summary>
    /// Requests an automatic video color calibration.
    /// </summary>
    public abstract void RequestVideoColorCalibration();

    /// <summary>
    /// Sets video noise filter.
    /// </summary>
    /// <param name="noiseFilter">New noise filter.</param>
    public abstract void SetNoiseFilter(int noiseFilter);

    /// <summary>
    /// Save current video settings.
    /// </summary>
    public abstract void SaveVideoSettings();

    /// <summary>
    /// Cancel video settings changes.
    /// </summary>
    public abstract void CancelVideoSettings();

    /// <summary>
    /// Reset video settings for all modes
    /// </summary>
    public abstract void ResetVideoSettingsAllModes();

    /// <summary>
    /// Reset video settings for this mode
    /// </summary>
    public abstract void ResetVideoSettingsThisMode();

    /// <summary>
    /// Reset video settings for this port
    /// </summary>
    public abstract void ResetVideoSettingsThisPort();

    /// <summary>
    /// Clear video settings cache
    /// </summary>
    public abstract void RequestVideoSettingsClearCache();

    protected RfbHandler rfbHandler;
    protected VideoSettings lastVideoSettings;
  }
}
