/*
 * Tests the Jalsarix core library end to end without a real device. They check the big-endian
 * monitoring streams and protocol message framing in memory, a version handshake run over a
 * loopback socket by small subclasses of the core and protocol client, and SOCKS5 and HTTP CONNECT
 * proxy clients talking to scripted peers. Each network test starts a TcpListener on port 0 and
 * serves one connection on a background thread, and a string array carries what that thread saw
 * back to the test thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Threading;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.Core.Impl.Proxy;
using log4net;
using Xunit;

namespace Jalsarix.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Shared by every test: it is passed to the core, the protocol client and the proxy
        /// clients.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("test");

        /// <summary>
        /// Both fields go into the message's own buffer first; sOut.Write(this) then sends them.
        /// The test below relies on that buffer being emptied after each send.
        /// </summary>
        private class Msg : ProtocolMessage
        {
            public override void Write(MonitoringDataOutputStream sOut)
            {
                WriteByte(7);
                WriteUnsignedShort(0x1234);
                sOut.Write(this);
            }
        }

        [Fact]
        public void StreamsRoundTripBigEndianWithPushBackAndEnd()
        {
            // The second argument of both stream constructors is always false in these tests.
            MemoryStream ms = new MemoryStream();
            MonitoringDataOutputStream o = new MonitoringDataOutputStream(ms, false);
            o.WriteInt(0x01020304);
            o.WriteUnsignedInt(0xFFFFFFFE);
            o.WriteShort(-2);
            o.WriteLong(-5);
            o.WriteUTF("h\u00e9");
            o.WriteBoolean(true);
            // Only the first int is checked byte by byte: 0x01020304 must come out most
            // significant byte first.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ms.ToArray().Take(4));
            // Written sizes: 4+4+2+8 = 18 for the numbers and 1 for the boolean, so the expected
            // 24 leaves five bytes for the string. A second call returning 0 shows the counter
            // resets.
            Assert.Equal(24, o.GetAndClearOut());
            Assert.Equal(0, o.GetAndClearOut());

            MonitoringDataInputStream i = new MonitoringDataInputStream(new MemoryStream(ms.ToArray()), false);
            Assert.Equal(0x01020304, i.ReadInt());
            Assert.Equal(0xFFFFFFFE, i.ReadUnsignedInt());
            byte[] two = new byte[2];
            // These are the two bytes of the short -2 (0xFF 0xFE). Stall pushes them back, so the
            // next read sees them again as the unsigned value 65534.
            i.ReadFully(two);
            i.Stall(two, 0, 2);
            Assert.Equal((ushort)0xFFFE, i.ReadUnsignedShort());
            Assert.Equal(-5L, i.ReadLong());
            Assert.Equal("h\u00e9", i.ReadUTF());
            Assert.True(i.ReadBoolean());
            // Counting each byte read, the pushed-back pair would be read twice. Expecting 24, the
            // same as the writer's count, means those two bytes count only once.
            Assert.Equal(24, i.GetAndClearIn());
            Assert.Throws<EndOfStreamException>(() => i.ReadByte());
        }

        [Fact]
        public void ProtocolMessageIsSentInOneWriteAndCleared()
        {
            CountingStream cs = new CountingStream();
            MonitoringDataOutputStream o = new MonitoringDataOutputStream(cs, false);
            Msg m = new Msg();
            // If the buffer were not cleared, the second send would carry six bytes, not three.
            m.Write(o);
            m.Write(o);
            Assert.Equal(2, cs.Writes);
            Assert.Equal(new byte[] { 7, 0x12, 0x34, 7, 0x12, 0x34 }, cs.ToArray());
        }

        /// <summary>
        /// Counts only calls to the array overload of Write. That is how the test tells one write
        /// per message from one write per field.
        /// </summary>
        private class CountingStream : MemoryStream
        {
            public int Writes;
            public override void Write(byte[] buffer, int offset, int count)
            {
                Writes++;
                base.Write(buffer, offset, count);
            }
        }

        private class TestCore : CoreImpl
        {
            public TestCore() : base(Log, null) { }
            protected override string GetCoreType() { return "TEST"; }
            /// <summary>
            /// Opening the connection goes through ConnectNetwork, which uses this connector. Open
            /// then hands the connector back so the client can be initialized on it.
            /// </summary>
            protected override NetworkConnector LoadDeviceConnector() { return new NetworkConnector(logger, null); }
            public NetworkConnector Open(int port, string proxyId)
            {
                ConnectNetwork("127.0.0.1", port, false, proxyId, false);
                return connector;
            }
        }

        private class TestClient : NetworkProtocolClient
        {
            public string Version;
            protected override string GetProtocolName() { return "TST"; }
            protected override void LoadPdus() { }
            protected override ProtocolException LoadException(string s) { return null; }
            /// <summary>
            /// Sends an 11-byte hello, then reads a 16-character reply such as "JLSRX TST 01.02\n".
            /// Characters 10–11 ("01") give major 1 and 13–14 ("02") give minor 2, and the reply is
            /// echoed back before the handshake is marked finished.
            /// </summary>
            protected override void NegotiateProtocolVersion()
            {
                sOut.Write(StringEncoding.StringToAnsi("JLSRX TST P"));
                Version = sIn.ReadString(16);
                versionMajor = int.Parse(Version.Substring(10, 2));
                versionMinor = int.Parse(Version.Substring(13, 2));
                sOut.Write(StringEncoding.StringToAnsi(Version));
                InitialHandshakeFinished();
            }
            /// <summary>
            /// This only drains incoming message types until shouldRun turns false. The handshake
            /// test ends when the peer closes the socket.
            /// </summary>
            protected override void ProcessProtocol()
            {
                while (shouldRun)
                {
                    ReadServerMessageType();
                }
            }
        }

        [Fact]
        public void HandshakeAgainstLoopbackPeerRaisesConnectedThenDisconnectedOnce()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // These are written on the peer thread and read only after peer.Join succeeds.
            byte[] prefix = null, hello = new byte[11], echo = new byte[16];
            Thread peer = new Thread(() =>
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    // The peer takes 36 bytes that the connector sends before the client's hello;
                    // only the first five are checked below.
                    prefix = ReadN(s, 4 + 31 + 1);
                    hello = ReadN(s, 11);
                    byte[] version = Encoding.ASCII.GetBytes("JLSRX TST 01.02\n");
                    s.Write(version, 0, 16);
                    echo = ReadN(s, 16);
                }
            });
            peer.Start();
            TestCore core = new TestCore();
            int connected = 0, disconnected = 0;
            core.Connected += sender => connected++;
            core.Disconnected += (sender, locally, e) => disconnected++;
            TestClient client = new TestClient();
            client.Init(core.Open(port, "a"), Log, core);
            client.Connect("u", "p", null, null);
            Assert.True(peer.Join(5000));
            // Waits up to 50 × 100 ms = 5 s for the disconnect, which follows the peer closing its
            // end.
            for (int i = 0; i < 50 && disconnected == 0; i++) Thread.Sleep(100);
            l.Stop();

            Assert.Equal(new byte[] { 0, 0, 0, 36, (byte)'<' }, prefix.Take(5));
            Assert.Equal("JLSRX TST P", Encoding.ASCII.GetString(hello));
            Assert.Equal("JLSRX TST 01.02\n", Encoding.ASCII.GetString(echo));
            // Each number is padded to two digits and joined by the given separator.
            Assert.Equal("01_02", ProtocolHandler.GetVersionString(1, 2, '_'));
            Assert.Equal(1, connected);
            Assert.Equal(1, disconnected);
        }

        /// <summary>
        /// A single Stream.Read may return fewer bytes than asked for, so this loops until n bytes
        /// have arrived. A return of 0 means the other side closed, and that becomes an
        /// EndOfStreamException.
        /// </summary>
        private static byte[] ReadN(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int off = 0; off < n; )
            {
                int r = s.Read(b, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return b;
        }

        /// <summary>
        /// A proxy peer on loopback: it reads the request with the given reader, answers, then
        /// echoes one byte through the tunnel.
        /// </summary>
        private static TcpListener Peer(Func<NetworkStream, string> serve, string[] seen)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new Thread(() =>
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    seen[0] = serve(s);
                    // Adds one to the byte it receives, so the test can tell that this answer came
                    // through the tunnel.
                    s.WriteByte((byte)(s.ReadByte() + 1));
                }
            }).Start();
            return l;
        }

        [Fact]
        public void Socks5ProxyConnectsWithUserAndPassword()
        {
            string[] seen = new string[1];
            TcpListener l = Peer(s =>
            {
                // SOCKS5 greeting: version, method count and two method codes. The reply {5, 2}
                // picks username/password authentication.
                byte[] greet = ReadN(s, 4);
                s.Write(new byte[] { 5, 2 }, 0, 2);
                // Sub-negotiation: version byte, user length (auth[1]), the user, a length byte,
                // then the password. {1, 0} reports success.
                byte[] auth = ReadN(s, 2);
                string user = Encoding.ASCII.GetString(ReadN(s, auth[1]));
                string pass = Encoding.ASCII.GetString(ReadN(s, ReadN(s, 1)[0]));
                s.Write(new byte[] { 1, 0 }, 0, 2);
                // Connect request header: version, command, reserved, address type, then a length
                // byte for the domain name. The port follows in big-endian order, e.g. 443 = 1·256
                // + 187.
                byte[] req = ReadN(s, 5);
                string host = Encoding.ASCII.GetString(ReadN(s, req[4]));
                byte[] port = ReadN(s, 2);
                s.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 80 }, 0, 10);
                return user + ":" + pass + "@" + host + ":" + (port[0] * 256 + port[1]);
            }, seen);
            int proxyPort = ((IPEndPoint)l.LocalEndpoint).Port;
            IProxyClient p = new ProxyClientFactory(Log).CreateProxyClient(ProxyType.Socks5, "127.0.0.1", proxyPort, "bob", "pw");
            TcpClient tunnel = p.CreateConnection("device.example", 443);
            tunnel.GetStream().WriteByte(41);
            Assert.Equal(42, tunnel.GetStream().ReadByte());
            l.Stop();
            Assert.Equal("bob:pw@device.example:443", seen[0]);
        }

        [Fact]
        public void HttpProxyConnectsAndReportsRefusal()
        {
            string[] seen = new string[1];
            TcpListener l = Peer(s =>
            {
                StringBuilder sb = new StringBuilder();
                while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)s.ReadByte());
                byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n");
                s.Write(ok, 0, ok.Length);
                return sb.ToString().Split('\r')[0];
            }, seen);
            IProxyClient p = new HttpProxyClient(Log, "127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
            TcpClient tunnel = p.CreateConnection("10.9.8.7", 5000);
            tunnel.GetStream().WriteByte(1);
            Assert.Equal(2, tunnel.GetStream().ReadByte());
            l.Stop();
            Assert.Equal("CONNECT 10.9.8.7:5000 HTTP/1.0", seen[0]);

            TcpListener refusing = new TcpListener(IPAddress.Loopback, 0);
            refusing.Start();
            new Thread(() =>
            {
                using (TcpClient c = refusing.AcceptTcpClient())
                {
                    byte[] no = Encoding.ASCII.GetBytes("HTTP/1.0 403 Forbidden\r\n\r\n");
                    c.GetStream().Write(no, 0, no.Length);
                    // Keeps the socket open long enough for the client to read the 403 status
                    // before the connection drops.
                    Thread.Sleep(200);
                }
            }).Start();
            IProxyClient q = new HttpProxyClient(Log, "127.0.0.1", ((IPEndPoint)refusing.LocalEndpoint).Port);
            // A non-200 status must surface as a ProxyException, not as a returned connection.
            Assert.Throws<ProxyException>(() => q.CreateConnection("10.9.8.7", 5000));
            refusing.Stop();
        }
    }
}
