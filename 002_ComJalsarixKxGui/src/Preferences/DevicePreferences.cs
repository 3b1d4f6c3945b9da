/*
 * Holds one device's display, connection and audio settings as a snapshot, where a null nullable
 * or string value means the setting is unset. It can be built from explicit values or from a
 * stored XmlDevicePreferences, whose *AsEnum properties supply the enum-typed values. IsDefault
 * reports whether every setting still holds its baseline value. Equals compares only the display,
 * connection and naming fields.
 */
using System;
using System.Xml.XPath;
using System.Xml.Serialization;
using log4net;
using log4net.Core;

using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Preferences
{
    public class DevicePreferences
    {
        /// <summary>
        /// For these nullable enums, null means no value was chosen for the device, and IsDefault
        /// counts that as default.
        /// </summary>
        public RcCoreConstants.ColorDepth? ColorDepth
        {
            get { return _colorDepth; }
        }

        public RcCoreConstants.Smoothing? Smoothing
        {
            get { return _smoothing; }
        }

        public RcCoreConstants.Compression? ConnectionSpeed
        {
            get { return _connectionSpeed; }
        }

        public RcCoreConstants.ColorSubsampling? ColorSubsampling
        {
            get { return _colorSubsampling; }
        }

        public RcCoreConstants.PreferredConnectionType? PreferredConnectionType
        {
            get { return _preferredConnectionType; }
        }

        public int? NoiseFilter
        {
            get { return _noiseFilter; }
        }

        public string SmartCardReaderName
        {
            get { return _smartCardReaderName; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }

        public string Description
        {
            get { return _description; }
        }

        public string DnsName
        {
            get { return _dnsName; }
            // Outside this assembly DnsName is read-only. The internal setter lets code in the
            // same assembly change it after construction, which is the one exception to the object
            // staying fixed, and is why _dnsName is not readonly.
            internal set { _dnsName = value; }
        }

        public string ProductType
        {
            get { return _productType; }
        }

        public string Port
        {
            get { return _port; }
        }

        public bool AutoConnectAudio
        {
            get { return _autoConnectAudio; }
        }
        public bool ConnectPlaybackDevice
        {
            get { return _connectPlaybackDevice; }
        }
        public string PlaybackDevice
        {
            get { return _playbackDevice; }
        }
        public string PlaybackFormat
        {
            get { return _playbackFormat; }
        }
        public int PlaybackBufferSize
        {
            get { return _playbackBufferSize; }
        }

        public bool ConnectCaptureDevice
        {
            get { return _connectCaptureDevice; }
        }
        public string CaptureDevice
        {
            get { return _captureDevice; }
        }
        public string CaptureFormat
        {
            get { return _captureFormat; }
        }
        public int CaptureBufferSize
        {
            get { return _captureBufferSize; }
        }

        /// <summary>
        /// Returns false at the first field that differs from the baseline. The baseline is: all
        /// nullable and string settings null, audio auto-connect off, playback connection on,
        /// capture connection off, playback buffer -1 or 40, and capture buffer -1 or 120. Example:
        /// a playback buffer of 40 with everything else at baseline is default, while 41 makes the
        /// result false.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                if (_colorDepth != null)
                    return false;
                if (_connectionSpeed != null)
                    return false;
                if (_colorSubsampling != null)
                    return false;
                if (_description != null)
                    return false;
                if (_dnsName != null)
                    return false;
                if (_ipAddress != null)
                    return false;
                if (_smartCardReaderName != null)
                    return false;
                if (_port != null)
                    return false;
                if (_productType != null)
                    return false;
                if (_smoothing != null)
                    return false;
                if (_autoConnectAudio)
                    return false;
                // The polarity is inverted here: the playback connection must be on to count as
                // default, unlike the other audio flags.
                if (!_connectPlaybackDevice)
                    return false;
                if (_playbackDevice != null)
                    return false;
                if (_playbackFormat != null)
                    return false;
                // -1 is accepted alongside 40. The values 40 and 120 are also the buffer arguments
                // in the fallback XmlDevicePreferences that DevicePreferencesManager builds.
                if (_playbackBufferSize != -1 && _playbackBufferSize != 40)
                    return false;
                if (_connectCaptureDevice)
                    return false;
                if (_captureDevice != null)
                    return false;
                if (_captureFormat != null)
                    return false;
                if (_captureBufferSize != -1 && _captureBufferSize != 120)
                    return false;
                if (_preferredConnectionType != null)
                    return false;
                if (_noiseFilter != null)
                    return false;
                return true;
            }
        }

        #region private fields
        private readonly RcCoreConstants.ColorDepth? _colorDepth;
        private readonly RcCoreConstants.Smoothing? _smoothing;
        private readonly RcCoreConstants.Compression? _connectionSpeed;
        private readonly RcCoreConstants.ColorSubsampling? _colorSubsampling;
        private readonly RcCoreConstants.PreferredConnectionType? _preferredConnectionType;
        private readonly int? _noiseFilter;
        private readonly string _smartCardReaderName;
        private readonly string _ipAddress;
        private readonly string _description;
        private string _dnsName;
        private readonly string _productType;
        private readonly string _port;
        private readonly bool _autoConnectAudio;
        private readonly bool _connectPlaybackDevice;
        private readonly string _playbackDevice;
        private readonly string _playbackFormat;
        private readonly int _playbackBufferSize;
        private readonly bool _connectCaptureDevice;
        private readonly string _captureDevice;
        private readonly string _captureFormat;
        private readonly int _captureBufferSize;
        #endregion

        /// <summary>
        /// Stores each argument in its matching field without validation; nulls mean unset. Many
        /// neighbouring parameters share a type, so callers must match positions carefully.
        /// </summary>
        public DevicePreferences(RcCoreConstants.ColorDepth? colorDepth,
                                 RcCoreConstants.Smoothing? smoothing,
                                 RcCoreConstants.Compression? connectionSpeed,
                                 RcCoreConstants.ColorSubsampling? colorSubsampling,
                                 RcCoreConstants.PreferredConnectionType? preferredConnectionType,
                                 int? noiseFilter,
                                 string smartCardReaderName,
                                 string ipAddress,
                                 string description,
                                 string dnsName,
                                 string productType,
                                 string port,
                                 bool autoConnectAudio,
                                 bool connectPlaybackDevice,
                                 string playbackDevice,
                                 string playbackFormat,
                                 int playbackBufferSize,
                                 bool connectCaptureDevice,
                                 string captureDevice,
                                 string captureFormat,
                                 int captureBufferSize)
        {
            XmlDevicePreferences prefs = new XmlDevicePreferences();
            if (connectionSpeed != null && connectionSpeed.HasValue)
            {
                prefs.ConnectionSpeed = connectionSpeed.ToString();
            }
            if (smoothing != null && smoothing.HasValue)
            {
                prefs.Smoothing = smoothing.ToString();
            }
            if (colorDepth != null && colorDepth.HasValue)
            {
                prefs.ColorDepth = colorDepth.ToString();
            }
            if (colorSubsampling != null && colorSubsampling.HasValue)
            {
                prefs.ColorSubsampling = colorSubsampling.ToString();
            }
            if (preferredConnectionType != null && preferredConnectionType.HasValue)
            {
                prefs.PreferredConnectionType = preferredConnectionType.ToString();
            }
            prefs.NoiseFilter = noiseFilter;
            prefs.SmartCardReaderName = smartCardReaderName;
            prefs.IpAddress = ipAddress;
            prefs.Description = description;
            prefs.DnsName = dnsName;
            prefs.ProductType = ProductType;
            prefs.Port = Port;
            prefs.AutoConnectAudio = autoConnectAudio;
            prefs.ConnectPlaybackDevice = connectPlaybackDevice;
            prefs.PlaybackDevice = playbackDevice;
            prefs.PlaybackFormat = playbackFormat;
            prefs.PlaybackBufferSize = playbackBufferSize;
            prefs.ConnectCaptureDevice = connectCaptureDevice;
            prefs.CaptureDevice = captureDevice;
            prefs.CaptureFormat = captureFormat;
            prefs.CaptureBufferSize = captureBufferSize;

            _smartCardReaderName = smartCardReaderName;
            _connectionSpeed = connectionSpeed;
            _smoothing = smoothing;
            _colorDepth = colorDepth;
            _colorSubsampling = colorSubsampling;
            _preferredConnectionType = preferredConnectionType;
            _noiseFilter = noiseFilter;
            _ipAddress = ipAddress;
            _description = description;
            _dnsName = dnsName;
            _productType = productType;
            _port = port;
            _autoConnectAudio = autoConnectAudio;
            _connectPlaybackDevice = connectPlaybackDevice;
            _playbackDevice = playbackDevice;
            _playbackFormat = playbackFormat;
            _playbackBufferSize = playbackBufferSize;
            _connectCaptureDevice = connectCaptureDevice;
            _captureDevice = captureDevice;
            _captureFormat = captureFormat;
            _captureBufferSize = captureBufferSize;
        }

        /// <summary>
        /// Converts a stored XmlDevicePreferences by passing its enum-typed *AsEnum views and raw
        /// values to the main constructor. The arguments must follow that constructor's parameter
        /// order exactly.
        /// </summary>
        public DevicePreferences(XmlDevicePreferences p) : this(p.ColorDepthAsEnum, p.SmoothingAsEnum, p.ConnectionSpeedAsEnum,
                                        p.ColorSubsamplingAsEnum, p.PreferredConnectionTypeAsEnum, p.NoiseFilter, p.SmartCardReaderName, p.IpAddress,
                                        p.Description, p.DnsName, p.ProductType, p.Port, p.AutoConnectAudio, p.ConnectPlaybackDevice,
                                        p.PlaybackDevice, p.PlaybackFormat, p.PlaybackBufferSize, p.ConnectCaptureDevice,
                                        p.CaptureDevice, p.CaptureFormat, p.CaptureBufferSize) { }

        /// <summary>
        /// Puts the six display and connection settings on separate lines, then appends the naming
        /// and address fields on one line; the audio settings are not included. A null nullable
        /// value prints as empty text.
        /// </summary>
        public override string ToString()
        {
            return "DevicePreferences : ColorDepth : " + ColorDepth + Environment.NewLine +
                   "ColorSubsampling : " + ColorSubsampling + Environment.NewLine +
                   "Smoothing : " + Smoothing + Environment.NewLine +
                   "ConnectionSpeed : " + ConnectionSpeed + Environment.NewLine +
                   "PreferredConnectionType: " + PreferredConnectionType + Environment.NewLine +
                   "NoiseFilter: " + NoiseFilter + Environment.NewLine +
                   "SmartCardReaderName : " + SmartCardReaderName +
                   "IpAddress: " + IpAddress +
                   "Description : " + Description +
                   "DnsName : " + DnsName +
                   "ProductType : " + ProductType +
                   "Port : " + Port;
        }

        /// <summary>
        /// Requires the exact runtime type, then compares the twelve display, connection and naming
        /// fields. Audio settings are not compared, so two instances that differ only in playback
        /// or capture settings are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType().Equals(typeof(DevicePreferences)))
            {
                DevicePreferences toCompare = obj as DevicePreferences;
                // Object.Equals on boxed nullables returns true for null against null and false
                // for null against a value. Two values are compared as their enum or int.
                return Object.Equals(ColorDepth, toCompare.ColorDepth)
                        && Object.Equals(Smoothing, toCompare.Smoothing)
                        && Object.Equals(ConnectionSpeed, toCompare.ConnectionSpeed)
                        && Object.Equals(ColorSubsampling, toCompare.ColorSubsampling)
                        && Object.Equals(PreferredConnectionType, toCompare.PreferredConnectionType)
                        && Object.Equals(NoiseFilter, toCompare.NoiseFilter)
                        && Object.Equals(SmartCardReaderName, toCompare.SmartCardReaderName)
                        && Object.Equals(IpAddress, toCompare.IpAddress)
                        && Object.Equals(Description, toCompare.Description)
                        && Object.Equals(DnsName, toCompare.DnsName)
                        && Object.Equals(ProductType, toCompare.ProductType)
                        && Object.Equals(Port, toCompare.Port);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
