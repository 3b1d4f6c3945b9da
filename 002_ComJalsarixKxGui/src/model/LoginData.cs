using System.Net;

namespace Com.Jalsarix.KxGui.model
{
    /// <summary>
    /// What the login dialog asks: the device's address, the user's name and password, and the port.
    /// </summary>
    public class LoginData
    {
        public IPEndPoint Endpoint { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string PortId { get; private set; }

        public LoginData(IPEndPoint endpoint, string username, string password, string portId)
        {
            Endpoint = endpoint;
            Username = username;
            Password = password;
            PortId = portId;
        }
    }
}
