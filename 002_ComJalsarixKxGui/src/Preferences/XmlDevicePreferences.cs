/*
 * Holds one device's connection and audio preferences in a form XmlSerializer reads and writes
 * under a DevicePreferences root. Enum-valued settings are stored as strings and checked with
 * Enum.Parse in their setters. They are exposed again as nullable enums through XmlIgnore
 * properties, so the XML holds names while callers get typed values. Two internal constructors
 * fill the object from separate values or from a DevicePreferences plus an address, setting each
 * enum string only when a value is present.
 */
using System;
using Com.Jalsarix.RcCore;
using System.Xml.Serialization;

namespace Com.Jalsarix.KxGui.Preferences
{
    [XmlRoot("DevicePreferences")]
    public class XmlDevicePreferences
    {
        private string _deviceIp;
        private string _colorDepth;
        private string _smoothing;
        private string _connectionSpeed;
        private string _colorSubsampling;
        private string _preferredConnectionType;
        /// <summary>
        /// Null means no value was given; it passes through unchecked in both directions.
        /// </summary>
        private int? _noiseFilter;
        private string _smartCardReaderName;

        /// <summary>
        /// This length limit applies to SmartCardReaderName only; the other string properties have
        /// no limit.
        /// </summary>
        private const int ValueMaxLength = 8192;

        #region Properties
        public string DeviceIp
        {
            get { return _deviceIp; }
            set
            {
                // Null throws, but any other string, including an empty one, is stored unchanged.
                if (value == null)
                    throw new ArgumentNullException("DeviceIp", "DeviceIp Cannot be null");
                _deviceIp = value;
            }
        }

        public string ColorDepth 
        {
            get { return _colorDepth; }
            set
            {
                // The parse result is discarded and only serves to throw for a name not in the
                // enum, so the stored text keeps the caller's casing. Enum.Parse also accepts
                // numeric text, so "2" passes. A null value throws, so once one of these
                // enum-backed strings is set it cannot go back to null.
                Enum.Parse(typeof(RcCoreConstants.ColorDepth), value, true); 
                _colorDepth = value; 
            }
        }

        /// <summary>
        /// XmlIgnore keeps this typed view out of the XML, leaving the string as the only
        /// serialized form. The getter parses again on each read and returns null while the string
        /// is unset. Because ignoreCase is true, text stored in any casing maps to the same member.
        /// </summary>
        [XmlIgnore]
        public RcCoreConstants.ColorDepth? ColorDepthAsEnum
        {
            get { return (ColorDepth == null) ? (RcCoreConstants.ColorDepth?)null : (RcCoreConstants.ColorDepth)Enum.Parse(typeof(RcCoreConstants.ColorDepth), ColorDepth, true); }
        }

        public string Smoothing
        {
            get { return _smoothing; }
            set 
            {
                // Uses the same validate-then-store pattern as ColorDepth, checked against the
                // Smoothing enum.
                Enum.Parse(typeof(RcCoreConstants.Smoothing), value, true); 
                _smoothing = value;
            }
        }

        [XmlIgnore]
        public RcCoreConstants.Smoothing? SmoothingAsEnum
        {
            get { return (Smoothing == null) ? (RcCoreConstants.Smoothing?)null : (RcCoreConstants.Smoothing)Enum.Parse(typeof(RcCoreConstants.Smoothing), Smoothing, true); }
        }

        public string ConnectionSpeed 
        {
            get { return _connectionSpeed; }
            set
            {
                // Stored under the name ConnectionSpeed but validated against the Compression
                // enum, which is also the type ConnectionSpeedAsEnum returns.
                Enum.Parse(typeof(RcCoreConstants.Compression), value, true); 
                _connectionSpeed = value; 
            }
        }

        [XmlIgnore]
        public RcCoreConstants.Compression? ConnectionSpeedAsEnum
        {
            get { return (ConnectionSpeed == null) ? (RcCoreConstants.Compression?)null : (RcCoreConstants.Compression)Enum.Parse(typeof(RcCoreConstants.Compression), ConnectionSpeed, true); }
        }

        public string ColorSubsampling
        {
            get { return _colorSubsampling; }
            set
            {
                Enum.Parse(typeof(RcCoreConstants.ColorSubsampling), value, true); 
                _colorSubsampling = value; 
            }
        }

        [XmlIgnore]
        public RcCoreConstants.ColorSubsampling? ColorSubsamplingAsEnum
        {
            get { return (ColorSubsampling == null) ? (RcCoreConstants.ColorSubsampling?)null : (RcCoreConstants.ColorSubsampling)Enum.Parse(typeof(RcCoreConstants.ColorSubsampling), ColorSubsampling, true); }
        }

        public string PreferredConnectionType
        {
            get { return _preferredConnectionType; }
            set
            {
                Enum.Parse(typeof(RcCoreConstants.PreferredConnectionType), value, true); 
                _preferredConnectionType = value; 
            }
        }

        [XmlIgnore]
        public RcCoreConstants.PreferredConnectionType? PreferredConnectionTypeAsEnum
        {
            get { return (PreferredConnectionType == null) ? (RcCoreConstants.PreferredConnectionType?)null : (RcCoreConstants.PreferredConnectionType)Enum.Parse(typeof(RcCoreConstants.PreferredConnectionType), PreferredConnectionType, true); }
        }

        public int? NoiseFilter
        {
            get { return _noiseFilter; }
            set { _noiseFilter = value; }
        }

        public string SmartCardReaderName
        {
            get { return _smartCardReaderName; }
            set
            {
                // Null is allowed and means unset, while a non-null name must be 1 to 8192
                // characters. An empty string throws rather than clearing the value.
                if (value != null && (value.Length > ValueMaxLength || value.Length == 0))
                    throw new ArgumentOutOfRangeException("SmartCardReaderName", string.Format("Name cannot be empty or more than {0} characters", ValueMaxLength));
                _smartCardReaderName = value;
            }
        }

        /// <summary>
        /// These are plain text fields with no validation; null is accepted.
        /// </summary>
        public string IpAddress { get; set; }            
        public string Description { get; set; }
        public string DnsName { get; set; }
        public string ProductType { get; set; }
        public string Port { get; set; }

        /// <summary>
        /// XmlSerializer only overwrites elements it finds, so these defaults stand when the XML
        /// lacks a setting: auto-connect audio off, playback on, capture off.
        /// </summary>
        private bool _autoConnectAudio = false;
        private bool _connectPlaybackDevice = true;
        /// <summary>
        /// Playback and capture buffer sizes both start at -1, and nothing in this class checks
        /// their range.
        /// </summary>
        private int _playbackBufferSize = -1;
        private bool _connectCaptureDevice = false;
        private int _captureBufferSize = -1;

        public bool AutoConnectAudio                               
        { 
            get { return _autoConnectAudio; } 
            set { _autoConnectAudio = value; }                
        }

        public bool ConnectPlaybackDevice                               
        { 
            get { return _connectPlaybackDevice; } 
            set { _connectPlaybackDevice = value; }                
        }

        public string PlaybackDevice { get; set; }            
        public string PlaybackFormat { get; set; }

        public int PlaybackBufferSize
        {
            get { return _playbackBufferSize; }
            set { _playbackBufferSize = value; }
        }

        public bool ConnectCaptureDevice                               
        { 
            get { return _connectCaptureDevice; } 
            set { _connectCaptureDevice = value; }                
        }

        public string CaptureDevice { get; set; }            
        public string CaptureFormat { get; set; }

        public int CaptureBufferSize
        {
            get { return _captureBufferSize; }
            set { _captureBufferSize = value; }
        }

        #endregion

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. It leaves every enum string
        /// null and the audio fields at their field defaults.
        /// </summary>
        public XmlDevicePreferences() 
        {
        }

        internal XmlDevicePreferences(
            RcCoreConstants.Compression? connectionSpeed,
            RcCoreConstants.Smoothing? smoothing,
            RcCoreConstants.ColorDepth? colorDepth,
            RcCoreConstants.ColorSubsampling? colorSubsampling,
            RcCoreConstants.PreferredConnectionType? preferredConnectionType,
            int? noiseFilter,
            string deviceIp,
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
            // Each enum string is set only when the nullable has a value, because the setter's
            // Enum.Parse would throw on null. A missing value leaves the string null, so the
            // matching AsEnum property returns null too; for example, a null smoothing gives
            // Smoothing null and SmoothingAsEnum null.
            if (connectionSpeed.HasValue)
                this.ConnectionSpeed = connectionSpeed.ToString();

            if (smoothing.HasValue)
                this.Smoothing = smoothing.ToString();

            if (colorDepth.HasValue)
                this.ColorDepth = colorDepth.ToString();

            if (colorSubsampling.HasValue)
                this.ColorSubsampling = colorSubsampling.ToString();

            if (preferredConnectionType.HasValue)
                this.PreferredConnectionType = preferredConnectionType.ToString();

            // These go through their setters, so a null deviceIp or an empty smartCardReaderName
            // makes the constructor throw.
            this.NoiseFilter = noiseFilter;
            this.DeviceIp = deviceIp;
            this.SmartCardReaderName = smartCardReaderName;
            this.IpAddress = ipAddress;
            this.Description = description;
            this.DnsName = dnsName;
            this.ProductType = productType;
            this.Port = port;
            this.AutoConnectAudio = autoConnectAudio;
            this.ConnectPlaybackDevice = connectPlaybackDevice;
            this.PlaybackDevice = playbackDevice;
            this.PlaybackFormat = playbackFormat;
            this.PlaybackBufferSize = playbackBufferSize;
            this.ConnectCaptureDevice = connectCaptureDevice;
            this.CaptureDevice = captureDevice;
            this.CaptureFormat = captureFormat;
            this.CaptureBufferSize = captureBufferSize;
        }

        /// <summary>
        /// The device address comes from the separate argument, not from p, and is stored through
        /// DeviceIp, so it must not be null.
        /// </summary>
        internal XmlDevicePreferences(DevicePreferences p, string deviceAddress)
        {
            // ToString on a set nullable gives the member name, or the number for a value outside
            // the enum, and either form passes the setter's parse.
            if(p.ConnectionSpeed.HasValue)
                this.ConnectionSpeed = p.ConnectionSpeed.ToString();

            if(p.Smoothing.HasValue)
                this.Smoothing = p.Smoothing.ToString();

            if(p.ColorDepth.HasValue)
                this.ColorDepth = p.ColorDepth.ToString();

            if (p.ColorSubsampling.HasValue)
                this.ColorSubsampling = p.ColorSubsampling.ToString();

            if (p.PreferredConnectionType.HasValue)
                this.PreferredConnectionType = p.PreferredConnectionType.ToString();

            this.NoiseFilter = p.NoiseFilter;
            this.SmartCardReaderName = p.SmartCardReaderName;
            this.IpAddress = p.IpAddress;
            this.Description = p.Description;
            this.DnsName = p.DnsName;
            this.ProductType = p.ProductType;
            this.Port = p.Port;
            this.DeviceIp = deviceAddress;
            this.AutoConnectAudio = p.AutoConnectAudio;
            this.ConnectPlaybackDevice = p.ConnectPlaybackDevice;
            this.PlaybackDevice = p.PlaybackDevice;
            this.PlaybackFormat = p.PlaybackFormat;
            this.PlaybackBufferSize = p.PlaybackBufferSize;
            this.ConnectCaptureDevice = p.ConnectCaptureDevice;
            this.CaptureDevice = p.CaptureDevice;
            this.CaptureFormat = p.CaptureFormat;
            this.CaptureBufferSize = p.CaptureBufferSize;
        }

        /// <summary>
        /// Builds a multi-line dump with one label and value per line; unset strings and a null
        /// NoiseFilter print as empty text after their label.
        /// </summary>
        public override string ToString()
        {
            return ("XmlDevicePreferences : " + this.DeviceIp) + Environment.NewLine +
            "ColorDepth : " + this.ColorDepth + Environment.NewLine +
            "ColorSubsampling : " + this.ColorSubsampling + Environment.NewLine +
            "Smoothing : " + this.Smoothing + Environment.NewLine +
            "ConnectionSpeed : " + this.ConnectionSpeed + Environment.NewLine +
            "PreferredConnectionType : " + this.PreferredConnectionType + Environment.NewLine +
            "NoiseFilter: " + this.NoiseFilter + Environment.NewLine +
            "SmartCardReaderName : " + this.SmartCardReaderName + Environment.NewLine +
            "IpAddress : " + this.IpAddress + Environment.NewLine +
            "Description : " + this.Description + Environment.NewLine +
            "DnsName : " + this.DnsName + Environment.NewLine +
            "ProductType : " + this.ProductType + Environment.NewLine +
            "Port : " + this.Port + Environment.NewLine +
            "AutoConnectAudio : " + this.AutoConnectAudio + Environment.NewLine +
            "ConnectPlaybackDevice : " + this.ConnectPlaybackDevice + Environment.NewLine +
            "PlaybackDevice : " + this.PlaybackDevice + Environment.NewLine +
            "PlaybackFormat : " + this.PlaybackFormat + Environment.NewLine +
            "PlaybackBufferSize : " + this.PlaybackBufferSize + Environment.NewLine +
            "ConnectCaptureDevice : " + this.ConnectCaptureDevice + Environment.NewLine +
            "CaptureDevice : " + this.CaptureDevice + Environment.NewLine +
            "CaptureFormat : " + this.CaptureFormat + Environment.NewLine +
            "CaptureBufferSize : " + this.CaptureBufferSize;
        }
    }
}
