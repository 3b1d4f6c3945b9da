using System.Collections.Generic;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Holds one device's connection settings. Everything but the ERIC key is fixed at
    /// construction, and the per-port dictionaries are stored by reference, not copied.
    /// </summary>
    public class DeviceConnectionParams
    {
        // Search for DefaultPort to change them all
        public const int DefaultPort = 443;

        private readonly string _host;
        private readonly int _tcpPort;
        private readonly bool _ssl;
        private string _ericKey;

        // Java viewer params
        private readonly string _username;
        private readonly string _password;

        // RDM session ID
        private readonly string _rdmSession;

        // MCPP proxyConnectionId for port based access
        private readonly string _proxyConnectionId;
        private readonly string _proxyConnectionIdVM;
        private readonly string _proxyUseSsl;

        // RDM Session ID and MCPP proxyConnectionIds for bulk-/multiaccess mode
        private readonly Dictionary<string, string> _rdmSessionsByPort;
        private readonly Dictionary<string, string> _proxyConnectionIdByPort;
        private readonly Dictionary<string, string> _proxyConnectionIdVMByPort;

        /// <summary>
        /// Any of the string and dictionary arguments may be null. The Get* lookups then fall back
        /// to the single default value.
        /// </summary>
        internal DeviceConnectionParams(string host, int tcpPort, bool ssl, string ericKey,
            string username, string password, string rdmSession, 
            Dictionary<string, string> rdmSessionsByPort,
            string proxyConnectionId, Dictionary<string, string> proxyConnectionIdByPort,
            string proxyConnectionIdVM, Dictionary<string, string> proxyConnectionIdVMByPort, string proxyUseSsl)
        {
            _host = host;
            _username = username;
            _password = password;
            _rdmSession = rdmSession;
            _rdmSessionsByPort = rdmSessionsByPort;
            _proxyConnectionId = proxyConnectionId;
            _proxyConnectionIdByPort = proxyConnectionIdByPort;
            _proxyConnectionIdVM = proxyConnectionIdVM;
            _proxyConnectionIdVMByPort = proxyConnectionIdVMByPort;
            _proxyUseSsl = proxyUseSsl;
            _ericKey = ericKey;
            _ssl = ssl;
            // A zero or negative port becomes DefaultPort, so -1 or 0 gives 443. Callers never see
            // a non-positive TcpPort.
            _tcpPort = tcpPort <= 0 ? DefaultPort : tcpPort;
        }

        /// <summary>
        /// Short form for a connection that has no viewer credentials, RDM sessions or proxy IDs.
        /// All of those are left null.
        /// </summary>
        internal DeviceConnectionParams(string host, int tcpPort, bool ssl, string ericKey)
            : this(host, tcpPort, ssl, ericKey, null, null, null, null, null, null, null, null, null)
        {
        }
        
        /// <summary>
        /// Gets the RDM session for the given device port ID.
        /// The bulk-/multiaccess portId contains also the SIP address as prefix.
        /// If no matching session is found for the given portId, the
        /// default session is returned. That is eighter the session for
        /// port based access or the last used one for device settings.
        /// </summary>
        /// <returns>The session for the given portId or the default one</returns>
        public string GetRdmSession(string portId)
        {
            // ContainsKey is checked before the indexer so that a missing key falls back to the
            // default instead of throwing KeyNotFoundException. A null portId is rejected first
            // because Dictionary throws on a null key.
            if (_rdmSessionsByPort != null && portId != null && _rdmSessionsByPort.ContainsKey(portId))
                return _rdmSessionsByPort[portId];

            return _rdmSession;
        }

        public string Host
        {
            get { return _host; }
        }

        public int TcpPort
        {
            get { return _tcpPort; }
        }

        public bool Ssl
        {
            get { return _ssl; }
        }

        /// <summary>
        /// This is the only mutable field, so the key can be replaced after construction.
        /// </summary>
        public string EricKey
        {
            get { return _ericKey; }
            set { _ericKey = value; }
        }

        public string Username
        {
            get { return _username; }
        }

        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Gets the proxyConnectionId for the given device port ID.
        /// The bulk-/multiaccess portId contains also the SIP address as prefix.
        /// If no matching session is found for the given portId, the
        /// default proxyConnectionId is returned.
        /// Use GetProxyConnectionId only for Switch access.
        /// </summary>
        /// <returns>The proxyConnectionId for the given portId or the default one</returns>
        public string GetProxyConnectionId(string portId)
        {
            // Uses the same fallback rule as GetRdmSession, but looks in the switch-access proxy
            // map.
            if (_proxyConnectionIdByPort != null && portId != null && _proxyConnectionIdByPort.ContainsKey(portId))
                return _proxyConnectionIdByPort[portId];

            return _proxyConnectionId;
        }

        /// <summary>
        /// Gets the proxyConnectionId, which is only used for sense blade access.
        /// This Method is used for browser based access
        /// </summary>
        /// <returns>The proxyConnectionId for the given portId or the default one</returns>
        public string GetProxyConnectionIdVM(string portId)
        {
            // Uses the same fallback rule, but looks in the VM map. The VM and switch IDs are kept
            // apart and must not be mixed.
            if (_proxyConnectionIdVMByPort != null && portId != null && _proxyConnectionIdVMByPort.ContainsKey(portId))
                return _proxyConnectionIdVMByPort[portId];

            return _proxyConnectionIdVM;
        }

        public bool ProxyUseSsl
        {
            // The comparison is exact and case-sensitive. Only the string "yes" enables it; "Yes",
            // null or anything else gives false.
            get { return "yes".Equals(_proxyUseSsl); }
        }

        public override string ToString()
        {
            // The username, password and per-port maps are left out of this text.
            return "Host: " + _host + ", Port: " + _tcpPort + ", SSL : " + _ssl +
                ",\nEricKey: " + _ericKey + ", proxyConnectionId: " + _proxyConnectionId +
                ",\nproxyConnectionIdVM: " + _proxyConnectionIdVM + ", proxyUseSSL: " + _proxyUseSsl;
        }
    }
}
